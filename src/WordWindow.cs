using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace DraroLio;

// Parent window for the add-in's modal dialogs.
internal class WordWindow : IWin32Window
{
    /// <summary>
    /// Uses the host process's main window, so dialogs stay modal to the host; where the process
    /// reports none (Mono always does), the first open form stands for it.
    /// </summary>
    public WordWindow()
    {
        Handle = Process.GetCurrentProcess().MainWindowHandle;
        if (Handle == IntPtr.Zero && Application.OpenForms.Count > 0) Handle = Application.OpenForms[0].Handle;
    }
    public IntPtr Handle { get; private set; }
}
