using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace DraroLio;

// Parent window for the add-in's modal dialogs.
internal class WordWindow : IWin32Window
{
    /// <summary>
    /// Uses the host process's main window, so dialogs stay modal to the host; the handle may be
    /// zero if the process has no main window.
    /// </summary>
    public WordWindow() { Handle = Process.GetCurrentProcess().MainWindowHandle; }
    public IntPtr Handle { get; private set; }
}
