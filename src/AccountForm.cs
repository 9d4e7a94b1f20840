/*
 * Shows the account dialogs over the Word window. Account sends a guest, meaning one with no
 * stored token, to LoginForm. Anyone signed in goes to AccountForm, after the profile is loaded
 * from the server in the background. LoginForm signs in through ApiClient and, on success, stores
 * that client's token in Settings.Token and closes with OK, which makes Account refresh the
 * ribbon. AccountForm builds its text from the profile dictionary, opens the site's pages already
 * signed in through a handoff code, and on sign-out clears the token and refreshes the ribbon.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace DraroLio
{
    internal static partial class Core
    {
        // The account menu: the sign-in dialog for a guest, the account page when signed in.
        public static void Account(Action refreshRibbon)
        {
            // A null or empty token is the guest state; refreshRibbon runs only when the sign-in
            // dialog ends with OK, so a closed sign-in leaves the ribbon as it was.
            if (string.IsNullOrEmpty(Settings.Token))
            {
                using (LoginForm login = new LoginForm())
                    if (login.ShowDialog(new WordWindow()) == DialogResult.OK) refreshRibbon();
                return;
            }
            ApiClient api = new ApiClient();
            // The profile is fetched before the page is built, as its heading and lines come from
            // it; a null result still works, since AccountForm.Value treats a missing dictionary
            // as missing keys.
            Dictionary<string, object> me = Background.Run(L.T("Yuklanmoqda…"), () => api.Me());
            using (AccountForm page = new AccountForm(api, me, refreshRibbon))
                page.ShowDialog(new WordWindow());
        }

        /// <summary>
        /// Gives a form the shared frame: the caption is brand, dash and title, the border is fixed
        /// with no maximise or minimise, there is no taskbar button, it opens centred, and it is
        /// sized by client area (360 by 290 for sign-in). It returns the same form, though the
        /// constructors here ignore the result.
        /// </summary>
        internal static Form Dialog(Form f, string title, int width, int height)
        {
            f.Text = Brand + " — " + title;
            f.Font = Theme.Base;
            f.BackColor = Color.White;
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MaximizeBox = f.MinimizeBox = false;
            f.ShowInTaskbar = false;
            f.StartPosition = FormStartPosition.CenterScreen;
            f.AutoScaleMode = AutoScaleMode.Font;
            f.ClientSize = new Size(width, height);
            return f;
        }
    }

    // Sign-in: email and password; the token is kept through Settings.Token.
    internal class LoginForm : Form
    {
        private readonly TextBox email = new TextBox();
        private readonly TextBox password = new TextBox { UseSystemPasswordChar = true };
        private readonly Label error = new Label();

        public LoginForm()
        {
            Core.Dialog(this, L.T("hisobga kirish"), 360, 290);
            Label title = new Label { Text = L.T("Hisobingizga kiring"), Font = Theme.Big, ForeColor = Theme.Ink, Left = 20, Top = 16, AutoSize = true };
            Label emailTitle = new Label { Text = "Email", Left = 20, Top = 58, Width = 320, ForeColor = Theme.Soft };
            email.SetBounds(20, 78, 320, 24);
            Label passTitle = new Label { Text = L.T("Parol"), Left = 20, Top = 110, Width = 320, ForeColor = Theme.Soft };
            password.SetBounds(20, 130, 320, 24);
            // The error line sits between the password box and the button and is 36 pixels high,
            // room for a message of two lines.
            error.SetBounds(20, 160, 320, 36);
            error.ForeColor = Theme.Red;
            Button enter = Theme.Btn(L.T("Kirish"), 20, 200, 320);
            enter.Click += (a, b) => SignIn();
            // With AcceptButton set, Enter in either box clicks Kirish and so runs SignIn.
            AcceptButton = enter;
            LinkLabel register = new LinkLabel { Text = L.T("Roʻyxatdan oʻtish"), Left = 20, Top = 244, AutoSize = true, LinkColor = Theme.Soft };
            // These links open the plain site pages with no handoff code, as a guest has no
            // session to pass on.
            register.LinkClicked += (a, b) => Theme.OpenUrl(Settings.ServerUrl + "/register");
            LinkLabel forgot = new LinkLabel { Text = L.T("Parolni unutdingizmi?"), Left = 190, Top = 244, AutoSize = true, LinkColor = Theme.Soft };
            forgot.LinkClicked += (a, b) => Theme.OpenUrl(Settings.ServerUrl + "/forgot-password");
            Controls.AddRange(new Control[] { title, emailTitle, email, passTitle, password, error, enter, register, forgot });
        }

        private void SignIn()
        {
            // Only the email is trimmed; the password is sent exactly as typed, spaces included.
            string e = email.Text.Trim(), p = password.Text;
            // Empty fields are caught here, before any request, and reported in the error line.
            if (e.Length == 0 || p.Length == 0) { error.Text = L.T("Email va parolni kiriting."); return; }
            ApiClient api = new ApiClient();
            // A server refusal shows its message in the error line and keeps the dialog open for
            // another try; a cancelled wait changes nothing.
            try
            {
                // Login runs with this dialog as owner; api.Token is read only after it returns,
                // as the token comes from the same client object Login used.
                Background.Run(L.T("Kirilmoqda…"), () => api.Login(e, p), this);
                Settings.Token = api.Token;
                // Setting DialogResult closes the modal dialog, and Account then refreshes the
                // ribbon.
                DialogResult = DialogResult.OK;
            }
            catch (ApiException ex) { error.Text = ex.Message; }
            catch (OperationCanceledException) { }
        }
    }

    // The account page: the plan and today's use, the site's account pages, and sign-out.
    internal class AccountForm : Form
    {
        private readonly ApiClient api;
        private readonly Action refreshRibbon;

        public AccountForm(ApiClient api, Dictionary<string, object> me, Action refreshRibbon)
        {
            this.api = api;
            this.refreshRibbon = refreshRibbon;
            Core.Dialog(this, L.T("hisob"), 400, 300);
            // The plan comes from the profile, then from the client's own Plan, then "free": with
            // no profile and no Plan, the default case below shows Hammasi bepul.
            string plan = Value(me, "plan") ?? api.Plan ?? "free";
            string words = Value(me, "words_today") ?? "0";
            var lines = new List<string>();
            string heading;
            // Four cases: premium, trial and expired are named, and any other value, "free"
            // included, is shown as the free plan.
            switch (plan)
            {
                case "premium":
                    heading = L.T("Premium faol");
                    lines.Add(L.F("{0} gacha", Value(me, "premium_until")));
                    lines.Add(L.F("Bugun {0} ta soʻz tekshirildi. Cheklov yoʻq.", words));
                    break;
                case "trial":
                    // A trial with no DaysLeft known shows 0 days.
                    heading = L.F("Bepul sinov: {0} kun qoldi", api.DaysLeft ?? 0);
                    lines.Add(L.F("Bugun {0} ta soʻz tekshirildi. Tarjima ham ochiq.", words));
                    lines.Add(L.T("Hozir sotib olsangiz, Premium sinov tugagan kundan boshlanadi."));
                    break;
                case "expired":
                    heading = L.T("Bepul sinov muddati tugadi");
                    lines.Add(L.T("Imlo tekshirish uchun Premium obunani tanlang."));
                    break;
                default:
                    heading = L.T("Hammasi bepul");
                    lines.Add(L.F("Bugun {0} ta soʻz tekshirildi. Tarjima ham ochiq.", words));
                    break;
            }
            Label who = new Label { Text = Value(me, "email") ?? string.Empty, Left = 20, Top = 14, Width = 360, ForeColor = Theme.Soft };
            Label head = new Label { Text = heading, Font = Theme.Big, ForeColor = Theme.Ink, Left = 20, Top = 36, AutoSize = true };
            Label body = new Label { Text = string.Join("\n", lines), Left = 20, Top = 70, Width = 360, Height = 70, ForeColor = Theme.Ink };
            Controls.AddRange(new Control[] { who, head, body });

            // Buttons stack 36 pixels apart from y = 150. For premium, sign-out lands at 186 and
            // the version at 226. For other plans, buy takes 186, sign-out 222 and the version
            // 262, still inside the 300-pixel client area.
            int y = 150;
            Button manage = Theme.Btn(L.T("Hisobni boshqarish"), 20, y, 360);
            manage.Click += (a, b) => OpenSite("/account");
            Controls.Add(manage);
            if (plan != "premium")
            {
                Button buy = Theme.Btn(L.T("Premium olish"), 20, y += 36, 360);
                buy.Click += (a, b) => OpenSite("/premium");
                Controls.Add(buy);
            }
            Button logout = Theme.Btn(L.T("Hisobdan chiqish"), 20, y += 36, 360);
            logout.Click += (a, b) => SignOut();
            Controls.Add(logout);
            Controls.Add(new Label { Text = L.F("Versiya {0}", Updater.InstalledVersion), Left = 20, Top = y + 40, AutoSize = true, ForeColor = Theme.Soft });
        }

        /// <summary>
        /// Null when the dictionary is null, the key is missing or its value is null; anything else
        /// goes through Convert.ToString, so a numeric words_today of 120 becomes "120".
        /// </summary>
        private static string Value(Dictionary<string, object> me, string key)
        {
            object v;
            return me != null && me.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : null;
        }

        // The site opens already signed in, through a one-time code.
        private void OpenSite(string path)
        {
            // An ApiException goes to Core.ShowApiError together with refreshRibbon; a cancelled
            // wait opens nothing.
            try
            {
                // A new code is asked for on each click and escaped with Uri.EscapeDataString,
                // giving for example ServerUrl + "/account?code=" + code.
                string code = Background.Run(L.T("Ochilmoqda…"), () => api.HandoffCode(), this);
                Theme.OpenUrl(Settings.ServerUrl + path + "?code=" + Uri.EscapeDataString(code));
            }
            catch (ApiException ex) { Core.ShowApiError(ex, refreshRibbon); }
            catch (OperationCanceledException) { }
        }

        private void SignOut()
        {
            // Only a cancelled wait is caught here, and the local sign-out below goes ahead even
            // then.
            try { Background.Run(L.T("Chiqilmoqda…"), () => { api.Logout(); return true; }, this); }
            catch (OperationCanceledException) { }
            // Clearing the token is what makes the next Account call show the sign-in dialog; the
            // ribbon is refreshed before the page closes.
            Settings.Token = null;
            refreshRibbon();
            Close();
        }
    }
}
