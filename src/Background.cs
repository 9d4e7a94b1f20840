using System;
using System.Drawing;
using System.Windows.Forms;

namespace DraroLio;

// Runs a job on a background thread and shows a small cancellable
// progress dialog, so a slow job never freezes the host application.
// UI work from the thread must Invoke back to the main thread; the
// dialog belongs to the main thread.
internal class ProgressForm : Form
{
    public bool Cancelled;

    public ProgressForm(string text)
    {
        Text = Core.Brand;
        Font = Theme.Base;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ControlBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(320, 112);
        TopMost = true;
        Label label = new Label { Text = text, Left = 16, Top = 14, Width = 288,
            Height = 20, ForeColor = Theme.Ink };
        ProgressBar bar = new ProgressBar { Left = 16, Top = 40, Width = 288, Height = 14,
            Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30 };
        Button cancel = Theme.Btn(L.T("Bekor qilish"), 204, 70, 100);
        // Sets the flag before closing, so Run can tell a user cancellation apart from normal
        // completion.
        cancel.Click += (a, b) => { Cancelled = true; Close(); };
        CancelButton = cancel;
        Controls.AddRange(new Control[] { label, bar, cancel });
    }
}

internal static class Background
{
    public static T Run<T>(string text, Func<T> work, IWin32Window owner = null)
    {
        // These locals are written by the worker thread and read only once ShowDialog has
        // returned.
        T result = default(T);
        Exception error = null;
        bool done = false;
        using (ProgressForm dlg = new ProgressForm(text))
        {
            System.Threading.Thread t = new System.Threading.Thread(() =>
            {
                try { result = work(); }
                catch (Exception ex) { error = ex; }
                finally
                {
                    done = true;
                    // Closing has to be marshalled to the UI thread; if the handle is already
                    // gone, BeginInvoke throws, and that exception is swallowed.
                    try { dlg.BeginInvoke((MethodInvoker)(() => { if (!dlg.IsDisposed) dlg.Close(); })); }
                    catch { /* window vanished with the add-in */ }
                }
            });
            t.IsBackground = true;
            // The thread starts only after the dialog is shown, so a fast job cannot try to close
            // a window that has no handle yet.
            dlg.Shown += (a, b) => t.Start();
            dlg.ShowDialog(owner ?? new WordWindow());
            // Cancelling does not stop the worker thread; it keeps running as a background thread
            // and its result is discarded.
            if (!done || dlg.Cancelled)
            {
                Log.Write("foydalanuvchi bekor qildi: " + text);
                throw new OperationCanceledException();
            }
        }
        // Rethrown with the stack trace it had on the worker thread.
        if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
        return result;
    }
}
