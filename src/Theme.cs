/*
 * Holds the colors and fonts shared by the add-in's forms and panes, plus factories for a standard
 * system-drawn button and for opening a URL.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace DraroLio;

// Shared palette and small UI factories.
internal static class Theme
{
    public static readonly Color Ink = Color.FromArgb(29, 37, 71);
    public static readonly Color Red = Color.FromArgb(198, 47, 59);
    public static readonly Color Soft = Color.FromArgb(93, 100, 128);
    public static readonly Font Base = new Font("Segoe UI", 9f);
    public static readonly Font Bold = new Font("Segoe UI", 9f, FontStyle.Bold);
    public static readonly Font Big = new Font("Segoe UI", 13f, FontStyle.Bold);

    /// <summary>
    /// Buttons share a height of 28 pixels; width defaults to 170.
    /// </summary>
    public static Button Btn(string text, int x, int y, int w = 170)
    {
        return new Button { Text = text, Left = x, Top = y, Width = w, Height = 28, Font = Base,
            FlatStyle = FlatStyle.System };
    }

    public static void OpenUrl(string url)
    {
        // Shell execution opens the URL with its default handler; any failure is ignored.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { /* no browser available */ }
    }
}
