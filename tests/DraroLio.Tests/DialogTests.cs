/*
 * Drives the add-in's dialogs through ribbon callbacks in a Session and checks the results in
 * Settings, ribbon labels, message texts and the log. A callback that opens a modal form returns
 * only after that form is closed, so each test queues its form handlers with Ui.Expect before
 * making the call, and the handlers run in the order the forms appear. The server failures are
 * produced by pointing Settings.OverrideServerUrl at a tight server, a bad token or a closed port.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DraroLio.Stubs.Server;
using Xunit;
using X = DraroLio.Stubs.Office.Excel;

namespace DraroLio.Tests
{
    // The account, settings and server answers, from the ribbon, against the stand-ins.
    public class DialogTests
    {
        /// <summary>
        /// Takes the first two text boxes in control-tree order as email and password, then clicks
        /// the button whose text is the localized "Kirish".
        /// </summary>
        static void SignInWith(Form f, string email, string password)
        {
            var boxes = Ui.All(f).OfType<TextBox>().ToList();
            boxes[0].Text = email;
            boxes[1].Text = password;
            Ui.Click(f, L.T("Kirish"));
        }

        /// <summary>
        /// The error line is the last label drawn in Theme.Red; Last throws if the form shows none.
        /// </summary>
        static string Error(Form f) { return Ui.All(f).OfType<Label>().Last(l => l.ForeColor == Theme.Red).Text; }

        [Fact]
        public void A1_sign_in_the_account_page_by_plan_and_sign_out()
        {
            using (var s = new Session("Word", Word.App("Salom")))
            {
                var seen = new List<string>();
                // All three attempts happen in one login form: empty boxes give the first error, a
                // wrong password the second, and the right password signs in.
                Ui.Expect(f =>
                {
                    Ui.Click(f, "Kirish");
                    seen.Add(Error(f));
                    SignInWith(f, "trial@example.com", "wrong");
                    seen.Add(Error(f));
                    SignInWith(f, "trial@example.com", "trial123");
                });
                // While signed out, this button opens the login form that the handler above
                // drives.
                s.Call("OnAccount", "DraroLioUser");
                Assert.Equal(new[] { "Email va parolni kiriting.", "Email yoki parol notoʻgʻri." }, seen);
                Assert.False(string.IsNullOrEmpty(Settings.Token));
                // Once signed in, the same ribbon button reads "Hisob" instead of "Kirish".
                Assert.Equal("Hisob", s.Call("GetLabel", "DraroLioUser"));

                var page = new List<string>();
                // Signed in, the button opens the account page; its texts are collected before the
                // two buttons are clicked.
                Ui.Expect(f => { page.AddRange(Ui.All(f).Select(c => c.Text)); Ui.Click(f, "Premium olish"); Ui.Click(f, "Hisobdan chiqish"); });
                s.Call("OnAccount", "DraroLioUser");
                Assert.Contains("Bepul sinov: 7 kun qoldi", page);
                Assert.Contains("Premium olish", page);
                Assert.Contains("Versiya 1.0.0", page);
                Assert.Null(Settings.Token);
                Assert.Equal("Kirish", s.Call("GetLabel", "DraroLioUser"));
                // No form appeared that lacked a queued handler, including any the Premium button
                // might open.
                Assert.Equal(new string[0], Ui.Unexpected);
            }
        }

        [Fact]
        public void A2_settings_switch_the_language_and_typing_check_is_Word_only()
        {
            var excel = new X.Application();
            excel.Open("kitob");
            using (var s = new Session("Excel", excel))
            {
                bool? enabled = null;
                // In Excel the typing-check box is disabled; choosing index 2 and then cancelling
                // must leave the language at "uz".
                Ui.Expect(f => { enabled = Ui.All(f).OfType<CheckBox>().Single().Enabled; Ui.All(f).OfType<ComboBox>().Single().SelectedIndex = 2; Ui.Click(f, "Bekor qilish"); });
                s.Call("OnSettings", "DraroLioSettings");
                Assert.False(enabled);
                Assert.Equal("uz", Settings.UiLang);
            }
            using (var s = new Session("Word", Word.App("Salom")))
            {
                // A check runs first so that the side pane exists and its button can be found in
                // Russian later.
                s.Call("OnCheck", "DraroLioCheck");
                Ui.Expect(f =>
                {
                    // Index 1 is Russian, as the following asserts show.
                    Ui.All(f).OfType<ComboBox>().Single().SelectedIndex = 1;
                    Ui.All(f).OfType<CheckBox>().Single().Checked = true;
                    Ui.Click(f, "Saqlash");
                });
                s.Call("OnSettings", "DraroLioSettings");
                Assert.Equal("ru", Settings.UiLang);
                Assert.True(Settings.AutoCheck);
                // Saving relabels both the ribbon and the open pane straight away.
                Assert.Equal("Проверить", s.Call("GetLabel", "DraroLioCheck"));
                Assert.NotNull(Ui.Run(() => Ui.Find<Button>(s.Pane, "Проверить орфографию")));
            }
        }

        [Fact]
        public void A3_server_failures_quota_sign_in_lost_and_no_network()
        {
            var app = Word.App("Bu kitob yaxshi.");
            using (var tight = new SpellServer { GuestLimit = 1 }.Start())
            using (var s = new Session("Word", app))
            {
                var messages = new List<string>();
                var login = new List<string>();
                // Quota: the answer asks, and yes opens the sign-in.
                Settings.OverrideServerUrl = tight.Url;
                // Two handlers in order: the quota question is answered Yes, then the form it
                // opens is recorded by type and closed.
                Ui.Expect(Ui.Answer(messages, "Yes"), f => { login.Add(f.GetType().Name); f.Close(); });
                s.Call("OnCheck", "DraroLioCheck");
                Assert.Equal("Bugungi soʻz limiti tugadi (1 ta soʻz).\n\nHisobga kirasizmi yoki roʻyxatdan oʻtasizmi?", messages.Single());
                Assert.Equal(new[] { "LoginForm" }, login);
                // The pane's status line keeps only the first line of the quota message.
                Assert.Equal("Bugungi soʻz limiti tugadi (1 ta soʻz).", Ui.Run(() => s.Pane.StatusText));

                // A 401 drops the sign-in.
                Settings.OverrideServerUrl = Env.Server.Url;
                // The server does not know this token, so the translate call gets a 401.
                Settings.Token = "gone";
                // Selects "Bu kitob", the first eight characters, so the translation has text to
                // work on.
                Ui.Run(() => app.ActiveDocument.Range(0, 8).Select());
                Ui.Expect(Ui.Answer(messages));
                s.Call("OnTranslate", "DraroLioTrEn");
                Assert.Equal("Tarjima uchun hisobingizga kiring.", messages.Last());
                // A 401 clears the stored token, which signs the user out.
                Assert.Null(Settings.Token);

                // No server at all.
                Settings.OverrideServerUrl = "http://127.0.0.1:9";
                // The network failure shows a single message box.
                Ui.Expect(Ui.Answer(messages));
                s.Call("OnLatin", "DraroLioLatin");
                Assert.StartsWith("Server bilan bogʻlanib boʻlmadi (http://127.0.0.1:9)", messages.Last());
                // Every failure leaves a log line: server answers with their status and message
                // start, network errors with the endpoint path.
                string log = File.ReadAllText(Log.PathName);
                Assert.Contains("server: 402 Bugungi", log);
                Assert.Contains("server: 401 Tarjima", log);
                Assert.Contains("tarmoq xatosi /v1/transliterate-batch", log);
            }
        }

        [Fact]
        public void Updater_downloads_a_newer_build_and_starts_it_at_shutdown()
        {
            Env.Reset();
            string offered = typeof(SpellServer).Assembly.Location;
            string target = Path.Combine(Settings.Dir, Path.GetFileName(offered));
            if (File.Exists(target)) File.Delete(target);
            using (var srv = new SpellServer { UpdateVersion = "1.0.0", UpdateFile = offered }.Start())
            {
                Settings.OverrideServerUrl = srv.Url;
                Updater.Check();
                // An offered version equal to the add-in's own 1.0.0 causes no download.
                Assert.False(File.Exists(target));
                srv.UpdateVersion = "1.2.0";
                Updater.Check();
                Assert.True(File.Exists(target));
                // Starting the downloaded file is deferred to shutdown and logged with its path.
                Updater.ApplyOnShutdown();
                Assert.Contains("yangilanish ishga tushirildi: " + target, File.ReadAllText(Log.PathName));
            }
            // A server that can't be reached leaves a log line only.
            Settings.OverrideServerUrl = "http://127.0.0.1:9";
            Updater.Check();
            // The expected tail is built with L.F, so it follows the current UI language ("uz"
            // after Reset) and ends the log with a newline.
            Assert.EndsWith("yangilanish: " + L.F("Server bilan bogʻlanib boʻlmadi ({0}). Internetni tekshiring yoki brauzerda shu manzil ochilishini koʻring.", "http://127.0.0.1:9") + "\n",
                File.ReadAllText(Log.PathName));
            Env.Reset();
        }
    }
}
