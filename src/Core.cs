/*
 * Runs ribbon commands one at a time through Safe, which holds a single busy flag and turns every
 * exception into a dialog box. Server errors go to ShowApiError, which shows a plain notice, asks
 * whether to open the account page, or clears the stored token, depending on the quota flag, the
 * "code" detail and the status. AccountText and AccountLabel build the account button's caption
 * from the plan and the token. Image turns embedded resources into ribbon pictures through
 * PictureConverter. LoadFeaturesInBackground asks the server once whether the deep check is on and
 * publishes the answer through DeepAvailable and FeaturesVersion.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace DraroLio
{
    // =======================================================================
    //  Core — commands, status, account menu, entry points
    // =======================================================================
    internal static partial class Core
    {
        /// <summary>
        /// Used as the caption of every message box in this class.
        /// </summary>
        internal const string Brand = "Xato.uz";

        /// <summary>
        /// Plain bool guard, not locked: it stops a second Safe call on the same thread (for
        /// example, from a click handled while a dialog inside the action is open) from starting
        /// another action.
        /// </summary>
        private static bool busy;

        public static bool Busy { get { return busy; } }

        // One running action at a time.
        public static void Safe(Action action, Action refreshRibbon)
        {
            // A call made while busy is dropped silently, with no message and no ribbon refresh.
            if (busy) { return; }
            busy = true;
            try
            {
                action();
            }
            catch (OperationCanceledException)
            {
                // The user asked to stop — nothing to report.
            }
            catch (ApiException ex)
            {
                Log.Write("server: " + ex.Status + " " + ex.Message);
                ShowApiError(ex, refreshRibbon);
            }
            catch (Exception ex)
            {
                Log.Error("amal", ex);
                MessageBox.Show(new WordWindow(),
                    L.T("Kutilmagan xato:") + " " + ex.Message + "\n\n" + L.T("Batafsil:") + " " + Log.PathName,
                    Brand, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Cleared in finally, so a failing or cancelled action does not leave every later
                // command blocked.
                busy = false;
                Cursor.Current = Cursors.Default;
            }
        }

        public static void Info(string text)
        {
            MessageBox.Show(new WordWindow(), text, Brand,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public static bool Ask(string text)
        {
            return MessageBox.Show(new WordWindow(), text, Brand,
                MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes;
        }

        public static string Code(ApiException e)
        {
            // Returns an empty string when there is no Detail or no "code" entry, so callers can
            // compare without null checks.
            return e.Detail != null && e.Detail.ContainsKey("code")
                ? Convert.ToString(e.Detail["code"]) : string.Empty;
        }

        public static void ShowApiError(ApiException e, Action refreshRibbon)
        {
            // For example, a quota answer with code "deep_limit" only gets an information box. A
            // quota answer with any other code gets a yes/no prompt. A 401 clears the token and
            // then falls through to the warning box.
            string code = Code(e);

            // Polite "try again later" limits have a code and do not mention
            // an account.
            if (e.IsQuota && (code == "fair_use" || code == "translate_limit" || code == "deep_limit"))
            {
                Info(e.Message);
                return;
            }

            // Any other quota answer: offer the account (or Premium) page.
            if (e.IsQuota)
            {
                object registered;
                // Counts as registered only when Detail has a "registered" entry that converts to
                // true. Otherwise the sign-in or sign-up prompt is shown.
                bool isRegistered = e.Detail != null && e.Detail.TryGetValue("registered", out registered)
                    && Convert.ToBoolean(registered);
                if (Ask(e.Message + "\n\n" + (isRegistered
                        ? L.T("Premium sahifasini ochaymi?")
                        : L.T("Hisobga kirasizmi yoki roʻyxatdan oʻtasizmi?"))))
                {
                    Account(refreshRibbon);
                }
                return;
            }

            // Only 401 drops the session. The token is cleared before refreshing the ribbon so
            // that the ribbon shows the signed-out state.
            if (e.Status == 401)
            {
                // The session is gone or no longer works.
                Settings.Token = null;
                refreshRibbon();
            }
            MessageBox.Show(new WordWindow(), e.Message, Brand,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        // Sign-in is only needed where the server has to know who is asking.
        // Returns true when it is ready to go.
        public static bool EnsureLoggedIn(string why, Action refreshRibbon)
        {
            if (!string.IsNullOrEmpty(Settings.Token)) { return true; }
            if (Ask(why + "\n\n" + L.T("Hozir kirasizmi?"))) { Account(refreshRibbon); }
            // Re-reads the token after the dialog, so true means Account actually left a token
            // behind, not only that the user answered Yes.
            return !string.IsNullOrEmpty(Settings.Token);
        }

        public static string AccountText(ApiClient api)
        {
            switch (api.Plan)
            {
                case "premium": return L.T("Premium") + "  •  " + L.T("Hisob");
                case "free": return L.T("Bepul") + "  •  " + L.T("Hisob");
                case "trial": return L.F("Bepul sinov: {0} kun qoldi", api.DaysLeft) + "  •  " + L.T("Hisob");
                case "expired": return L.T("Sinov muddati tugadi") + "  •  " + L.T("Premium olish");
                default:
                    // Any plan not listed, including null, is treated as a guest. Usage is clamped
                    // to the limit: 5200 used of 5000 shows "5000 / 5000". This expects WordsLimit
                    // to have a value whenever WordsUsed does.
                    string used = api.WordsUsed.HasValue
                        ? L.F("{0} / {1} soʻz", Math.Min(api.WordsUsed.Value, api.WordsLimit.Value), api.WordsLimit.Value)
                        : string.Empty;
                    return L.T("Mehmon:") + " " + used + "  •  " + L.T("Kirish");
            }
        }

        public static string AccountLabel
        {
            get { return string.IsNullOrEmpty(Settings.Token) ? L.T("Kirish") : L.T("Hisob"); }
        }

        // --- ribbon images -----------------------------------------------

        public static object Image(string name)
        {
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("DraroLio." + name))
                using (System.Drawing.Image src = System.Drawing.Image.FromStream(s))
                {
                    // Redraws the resource onto a new 32-bit ARGB bitmap, so the picture is built
                    // from that pixel format whatever format the embedded file uses.
                    Bitmap flat = new Bitmap(src.Width, src.Height, PixelFormat.Format32bppArgb);
                    using (Graphics g = Graphics.FromImage(flat))
                    {
                        g.DrawImage(src, 0, 0, src.Width, src.Height);
                    }
                    // flat is disposed as soon as ToPicture returns.
                    using (flat) return PictureConverter.ToPicture(flat);
                }
            }
            catch
            {
                // Any failure, including a resource that is not found, gives null rather than an
                // exception.
                return null;
            }
        }

        // =====================================================================
        //  Server features (deep check availability)
        // =====================================================================

        private static volatile bool deepAvailable;
        private static int featuresVersion;

        public static bool DeepAvailable { get { return deepAvailable; } }
        public static int FeaturesVersion { get { return featuresVersion; } }

        // Fetched off the UI thread, so the ribbon can learn about the deep
        // check without a restart.  One attempt, a few seconds after start-up;
        // if it fails the feature stays off.
        public static void LoadFeaturesInBackground()
        {
            Thread worker = new Thread(delegate()
            {
                try
                {
                    Thread.Sleep(3000);
                    Dictionary<string, object> data = new ApiClient().Features();
                    bool on = data != null && data.ContainsKey("deep_check")
                        && Convert.ToBoolean(data["deep_check"]);
                    // The version only moves when the value flips. For example, a first reply with
                    // deep_check true takes the flag from false to true and the version from 0 to
                    // 1. A reply of false leaves both unchanged.
                    if (on != deepAvailable)
                    {
                        deepAvailable = on;
                        Interlocked.Increment(ref featuresVersion);
                    }
                    Log.Write("server imkoniyatlari: chuqur tekshirish " + (on ? "bor" : "yoʻq"));
                }
                catch (Exception ex)
                {
                    Log.Write("imkoniyatlar: " + ex.Message);
                }
            });
            // As a background thread it does not keep the process alive if it is still sleeping or
            // waiting on the server at exit.
            worker.IsBackground = true;
            worker.Priority = ThreadPriority.BelowNormal;
            worker.Start();
        }

        // Account/settings dialog.
        public static SettingsForm ShowSettings(bool autoSupported)
        {
            SettingsForm form = new SettingsForm(autoSupported);
            form.ShowDialog(new WordWindow());
            // Returned after the modal dialog closes, so the caller can read what was chosen.
            return form;
        }
    }

    // Turns an image into the picture object the ribbon expects.
    internal class PictureConverter : AxHost
    {
        /// <summary>
        /// Private, so the class is never created. It exists only to reach AxHost's protected
        /// static conversion method.
        /// </summary>
        private PictureConverter() : base(string.Empty)
        {
        }

        public static object ToPicture(System.Drawing.Image image)
        {
            return GetIPictureDispFromPicture(image);
        }
    }
}
