/*
 * Each test builds a Word application from a text, wraps it in a Session, invokes the add-in's
 * ribbon callbacks by name through s.Call, and asserts on the document's text, its marked words,
 * the pane's cards and its status text. Some tests change shared settings such as
 * Settings.AutoCheck, Settings.Dictionary and L.Lang, and some sign in through Env.SignIn before
 * features that need an account. Registration is checked first, then ribbon texts, checking, the
 * pane's actions, the dialog used without a pane, the deep check, checking as you type, the
 * context menu, clearing, script conversion and translation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DraroLio.Stubs.Office;
using Microsoft.Win32;
using Xunit;

namespace DraroLio.Tests
{
    // Word's jobs, from the callbacks Office makes, through Connect, against the stand-ins.
    public class WordTests
    {
        /// <summary>
        /// Three paragraphs of 7, 6 and 7 words, 20 in all, with four misspellings: "kitobb" twice,
        /// "shaharr" and "yashaymizz"; W2's status line rests on these counts.
        /// </summary>
        const string Sample = "Bugun havo juda yaxshi. Men maktabga boraman.\nBu kitobb juda qiziqarli, kitobb yaxshi.\nToshkent goʻzal shaharr. Biz shu yerda yashaymizz.";

        [Fact]
        public void A5_registration_makes_Office_load_the_addin()
        {
            // Registering with false first must leave Word with no add-in entries, so the true
            // call that follows is seen to write them.
            ComRegistry.Register(typeof(Connect).Assembly.Location, false);
            try
            {
                Assert.Empty(ComRegistry.Addins("Word"));
                ComRegistry.Register(typeof(Connect).Assembly.Location, true);
                // Key names differ by host: Word's is "DraroLio.Connect", Excel's
                // "DraroLio.ExcelConnect", PowerPoint's "DraroLio.PowerPointConnect"; each must
                // hold LoadBehavior 3.
                foreach (var app in new[] { "Word", "Excel", "PowerPoint" })
                    using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\" + app + @"\Addins\DraroLio." + (app == "Word" ? "" : app) + "Connect"))
                        Assert.Equal(3, Convert.ToInt32(k.GetValue("LoadBehavior")));
                using (var s = new Session("Word", Word.App(Sample)))
                {
                    // The session's add-in must be a Connect, and the task pane's registered name
                    // must create a SidePane.
                    Assert.IsType<Connect>(s.Addin);
                    Assert.IsType<SidePane>(ComRegistry.Create("DraroLio.TaskPane"));
                    // Loaded later, from the add-ins dialog: Word's add-in still starts its timer,
                    // and Excel's keeps a factory handed over before the connection.
                    Array custom = new object[0];
                    var ribbon = new RibbonUI();
                    bool invalidated = false;
                    ribbon.Invalidated += () => invalidated = true;
                    var word = new Connect();
                    // AfterStartup is the mode Office uses when an add-in is switched on while the
                    // host already runs; the test passes once the ribbon handed over gets
                    // invalidated.
                    Ui.Run(() => { word.OnConnection(Word.App(Sample), Interop.ext_ConnectMode.AfterStartup, null, ref custom); word.OnRibbonLoad(ribbon); });
                    Assert.True(Ui.WaitFor(() => invalidated));
                    Ui.Run(() => word.OnDisconnection(Interop.ext_DisconnectMode.UserClosed, ref custom));
                    var excel = new ExcelConnect();
                    var factory = new TaskPaneFactory();
                    var sheet = new Stubs.Office.Excel.Application();
                    sheet.Open("kitobb");
                    // Order matters here: the factory arrives before OnConnection, and the check
                    // must still open exactly one pane through it.
                    Ui.Run(() => { excel.CTPFactoryAvailable(factory); excel.OnConnection(sheet, Interop.ext_ConnectMode.AfterStartup, null, ref custom); excel.OnCheck(new RibbonControl("DraroLioCheck")); });
                    Assert.Single(factory.Panes);
                }
            }
            finally { ComRegistry.Register(typeof(Connect).Assembly.Location, true); }
        }

        [Fact]
        public void W1_ribbon_texts_tips_and_states_in_the_interface_language()
        {
            using (var s = new Session("Word", Word.App(Sample)))
            {
                // The interface starts in Uzbek; labels, tips and toggle states are read through
                // the same Get callbacks Office calls.
                Assert.Equal("Tekshirish", s.Call("GetLabel", "DraroLioCheck"));
                Assert.Equal("Imloni tekshirish", s.Call("GetScreentip", "DraroLioCheck"));
                Assert.StartsWith("Hujjatdagi", (string)s.Call("GetSupertip", "DraroLioCheck"));
                Assert.Equal("Kirish", s.Call("GetLabel", "DraroLioUser"));
                Assert.Equal(false, s.Call("GetAutoPressed", "DraroLioAuto"));
                // Changing the setting alone, with no ribbon event, is expected to change the
                // pressed state.
                Settings.AutoCheck = true;
                Assert.Equal(true, s.Call("GetAutoPressed", "DraroLioAuto"));
                // Switching the language changes the next labels without reloading the ribbon.
                L.Lang = "ru";
                Assert.Equal("Проверить", s.Call("GetLabel", "DraroLioCheck"));
                Assert.Equal("На русский", s.Call("GetLabel", "DraroLioTrRu"));
                Assert.Equal("Войти", s.Call("GetLabel", "DraroLioUser"));
                // The deep check shows once the server's features say so.
                Assert.True(Ui.WaitFor(() => (bool)ComRegistry.Invoke(s.Addin, "GetDeepVisible", new RibbonControl("DraroLioDeep")), 8000));
                // The Word document's ribbon XML must carry a text context menu, which W7's Ctx
                // callbacks fill.
                Assert.Contains("contextMenu idMso=\"ContextMenuText\"", (string)Ui.Run(() => ComRegistry.Invoke(s.Addin, "GetCustomUI", "Microsoft.Word.Document")));
            }
        }

        [Fact]
        public void W2_check_marks_the_wrong_words_and_lists_them()
        {
            var app = Word.App(Sample);
            using (var s = new Session("Word", app))
            {
                var d = app.ActiveDocument;
                // Nothing is selected yet, so this first check covers the whole document.
                s.Call("OnCheck", "DraroLioCheck");
                Assert.Equal(new[] { "kitobb", "kitobb", "shaharr", "yashaymizz" }, Word.Marked(d));
                Assert.Equal(new[] { "kitobb", "kitobb", "shaharr", "yashaymizz" }, s.Cards);
                // 20 words and 4 mistakes, matching the Sample counts above.
                Assert.Equal("20 ta soʻz: 4 ta imlo xatosi.", Ui.Run(() => s.Pane.StatusText));
                // A mark is also a text colour, checked here at the start of "shaharr".
                Assert.Equal(WordDoc.TextMarkColor, d.FormatAt(d.Text.IndexOf("shaharr")).Color);
                // Word's own spelling underlines are expected off after a check, and marking must
                // leave the document's saved flag set.
                Assert.False(d.ShowSpellingErrors);
                Assert.True(d.Saved);
                // With a selection, only what it covers; the earlier cards are all let go.
                var before = Ui.Run(() => Ui.All(s.Pane).OfType<LinkLabel>().Where(l => l.Font.Strikeout).ToList());
                // From "Toshkent" to just before the final paragraph mark, which is the last
                // sentence with its two mistakes.
                Ui.Run(() => app.Selection.Set(d.Text.IndexOf("Toshkent"), d.Text.Length - 1));
                s.Call("OnCheck", "DraroLioCheck");
                Assert.All(before, l => Assert.True(l.IsDisposed));
                Assert.Equal(new[] { "shaharr", "yashaymizz" }, s.Cards);
                // Marks outside the selection go too, so only the last sentence's two remain.
                Assert.Equal(new[] { "shaharr", "yashaymizz" }, Word.Marked(d));
            }
        }

        [Fact]
        public void W3_the_pane_selects_replaces_skips_and_learns()
        {
            var app = Word.App(Sample);
            using (var s = new Session("Word", app))
            {
                var d = app.ActiveDocument;
                s.Call("OnCheck", "DraroLioCheck");
                // Clicking a card's word selects it in the document; clicking a suggestion then
                // replaces it and drops that card and its mark.
                Ui.Run(() => Ui.Click(s.Pane, "shaharr"));
                Assert.Equal("shaharr", app.Selection.Text);
                Ui.Run(() => Ui.Click(s.Pane, "shahar"));
                Assert.Contains("goʻzal shahar. Biz", d.Text);
                Assert.Equal(new[] { "kitobb", "kitobb", "yashaymizz" }, s.Cards);
                Assert.Equal(new[] { "kitobb", "kitobb", "yashaymizz" }, Word.Marked(d));
                // Learning one card takes the word's other cards and marks too.
                Ui.Run(() => Ui.Click(s.Pane, "Lugʻatga qoʻshish"));
                Assert.Equal(new[] { "yashaymizz" }, s.Cards);
                Assert.Equal(new[] { "yashaymizz" }, Word.Marked(d));
                Assert.Contains("kitobb", Settings.Dictionary);
                // The learnt word also reaches the server, which is only awaited, not expected at
                // once.
                Assert.True(Ui.WaitFor(() => Env.Server.Suggested.Contains("kitobb")));
                // Skipping the last card removes its mark but leaves the text, which ends the
                // review.
                Ui.Run(() => Ui.Click(s.Pane, "Oʻtkazib yuborish"));
                Assert.Empty(s.Cards);
                Assert.Empty(Word.Marked(d));
                Assert.Contains("yashaymizz", d.Text);
                Assert.Equal("Hamma xatolar koʻrib chiqildi.", Ui.Run(() => s.Pane.StatusText));
                // The pane's clear link.
                s.Call("OnCheck", "DraroLioCheck");
                Ui.Run(() => Ui.Click(s.Pane, "Tozalash"));
                Assert.Empty(Word.Marked(d));
                Assert.Equal("Belgilar olib tashlandi.", Ui.Run(() => s.Pane.StatusText));
                // The account line, with today's use.
                Assert.Contains(Ui.Run(() => Ui.All(s.Pane).Select(c => c.Text).ToList()), t => t.StartsWith("Mehmon: ") && t.EndsWith(" / 10000000 soʻz  •  Kirish"));
            }
        }

        [Fact]
        public void W4_without_a_task_pane_the_spelling_dialog_steps_through_the_mistakes()
        {
            var app = Word.App("Bu kitobb yaxshi. Toshkent shaharr.");
            // With panes: false the check falls back to the step-by-step spelling dialog.
            using (var s = new Session("Word", app, panes: false))
            {
                var seen = new List<string>();
                var messages = new List<string>();
                // For the first dialog the handler records the title's tail, the selected word and
                // the remaining count, replaces, records where the selection moved, then skips.
                Ui.Expect(f =>
                {
                    // Splitting on '—' keeps the text after the dash, so the entry starts with a
                    // space.
                    seen.Add(f.Text.Split('—').Last() + "|" + app.Selection.Text + "|" + Ui.All(f).First(c => c.Text.StartsWith("Qolgan")).Text);
                    Ui.Click(f, "Almashtirish");
                    seen.Add(app.Selection.Text);
                    Ui.Click(f, "Oʻtkazib yuborish");
                }, Ui.Answer(messages));
                s.Call("OnCheck", "DraroLioCheck");
                // Two mistakes remain at first; after "kitobb" is replaced the selection sits on
                // "shaharr", which is then skipped.
                Assert.Equal(new[] { " Imlo tekshiruvi|kitobb|Qolgan xatolar: 2", "shaharr" }, seen);
                // The newline-free text comes back ending in a \r paragraph mark.
                Assert.Equal("Bu kitob yaxshi. Toshkent shaharr.\r", app.ActiveDocument.Text);
                // Only the replacement counts as corrected; the skip does not.
                Assert.Equal(new[] { "Tekshiruv tugadi. 1 ta soʻz tuzatildi." }, messages);
                Assert.Empty(Ui.Unexpected);
            }
        }

        [Fact]
        public void W5_deep_check_asks_for_sign_in_then_lists_its_findings_beside_spelling()
        {
            var app = Word.App("Men men maktabga boraman lekin kitobb yaxshi.");
            using (var s = new Session("Word", app))
            {
                var messages = new List<string>();
                // Answering "No" to the sign-in prompt must leave no pane opened.
                Ui.Expect(Ui.Answer(messages, "No"));
                s.Call("OnDeep", "DraroLioDeep");
                Assert.StartsWith("Chuqur tekshirish uchun hisobingizga kiring", messages.Single());
                Assert.Null(s.Pane);
                Env.SignIn();
                s.Call("OnDeep", "DraroLioDeep");
                // The deep findings, "Men␣men" for the doubled word and "boraman", come before the
                // spelling card "kitobb", in that order.
                Assert.Equal(new[] { "Men␣men", "boraman", "kitobb" }, s.Cards);
                // Two cards carry the AI tag, and only one card offers learning.
                Assert.Equal(2, Ui.Run(() => Ui.All(s.Pane).Count(c => c.Text == "Sunʼiy intellekt")));
                Assert.Equal(1, Ui.Run(() => Ui.All(s.Pane).Count(c => c.Text == "Lugʻatga qoʻshish")));
                Assert.StartsWith("Chuqur: ", Ui.Run(() => Ui.All(s.Pane).Single(c => c.Text.StartsWith("Chuqur:")).Text));
            }
        }

        [Fact]
        public void W6_a_paragraph_edited_and_left_is_checked_as_you_type()
        {
            var app = Word.App("Birinchi qator.\nIkkinchi qator.");
            using (var s = new Session("Word", app))
            {
                var d = app.ActiveDocument;
                // Passing true as the toggle's pressed state turns the setting on.
                s.Call("OnAutoToggle", "DraroLioAuto", true);
                Assert.True(Settings.AutoCheck);
                // The 1200 ms pauses separate three steps: enter the first paragraph, edit it,
                // then leave it.
                Ui.Run(() => app.Selection.Set(3, 3));
                Thread.Sleep(1200);
                // Inserts "Bu kitobb ", 10 characters, at the start and puts the caret right after
                // it, still inside the edited paragraph.
                Ui.Run(() => { d.Range(0, 0).Text = "Bu kitobb "; app.Selection.Set(10, 10); });
                Thread.Sleep(1200);
                // Moving into the second paragraph leaves the edited one; only then is "kitobb"
                // expected to be marked, and nothing else.
                Ui.Run(() => { int i = d.Text.IndexOf("Ikkinchi"); app.Selection.Set(i, i); });
                Assert.True(Ui.WaitFor(() => Word.Marked(d).SequenceEqual(new[] { "kitobb" })));
                // Index 3 is the "k" of the inserted "kitobb".
                Assert.Equal(WordDoc.TextMarkColor, d.FormatAt(3).Color);
            }
        }

        [Fact]
        public void W7_right_click_on_a_marked_word_offers_its_suggestions()
        {
            var app = Word.App(Sample);
            using (var s = new Session("Word", app))
            {
                var d = app.ActiveDocument;
                s.Call("OnCheck", "DraroLioCheck");
                // Two characters into "shaharr", so the caret lies inside a marked word.
                int at = d.Text.IndexOf("shaharr") + 2;
                Ui.Run(() => app.Selection.Set(at, at));
                // Slots S0 and S1 show and S2 does not, with "shahar" in S0.
                Assert.Equal(true, s.Call("GetCtxVisible", "DraroLioCtx0S0"));
                Assert.Equal(true, s.Call("GetCtxVisible", "DraroLioCtx0S1"));
                Assert.Equal(false, s.Call("GetCtxVisible", "DraroLioCtx0S2"));
                Assert.Equal(true, s.Call("GetCtxVisible", "DraroLioCtx0Learn"));
                Assert.Equal("shahar", s.Call("GetCtxLabel", "DraroLioCtx0S0"));
                Assert.EndsWith(": oʻtkazib yuborish", (string)s.Call("GetCtxLabel", "DraroLioCtx0Skip"));
                // Choosing S0 replaces the word and removes both its mark and its card.
                s.Call("OnCtx", "DraroLioCtx0S0");
                Assert.Contains("goʻzal shahar. Biz", d.Text);
                Assert.DoesNotContain("shaharr", Word.Marked(d));
                Assert.DoesNotContain("shaharr", s.Cards);
                // Skip: the mark goes, the word stays, for this session.
                at = d.Text.IndexOf("yashaymizz") + 1;
                Ui.Run(() => app.Selection.Set(at, at));
                s.Call("OnCtx", "DraroLioCtx0Skip");
                Assert.Equal(new[] { "kitobb", "kitobb" }, Word.Marked(d));
                // Position 2 is inside "Bugun", which carries no mark, so the skip item hides.
                Ui.Run(() => app.Selection.Set(2, 2));
                Assert.Equal(false, s.Call("GetCtxVisible", "DraroLioCtx0Skip"));
            }
        }

        [Fact]
        public void W8_clear_brings_Words_squiggles_back_and_full_clear_keeps_them_off()
        {
            var app = Word.App(Sample);
            using (var s = new Session("Word", app))
            {
                var d = app.ActiveDocument;
                s.Call("OnCheck", "DraroLioCheck");
                // Clear removes marks and their colour and turns Word's squiggles back on, unlike
                // the full clear below.
                s.Call("OnClear", "DraroLioClear");
                Assert.Empty(Word.Marked(d));
                Assert.DoesNotContain(Enumerable.Range(0, d.Length), i => d.FormatAt(i).Color == WordDoc.TextMarkColor);
                Assert.True(d.ShowSpellingErrors);
                Assert.Empty(s.Cards);
                Assert.Equal("Belgilar olib tashlandi.", Ui.Run(() => s.Pane.StatusText));
                s.Call("OnCheck", "DraroLioCheck");
                // Full clear removes the marks as well but leaves both of Word's proofing displays
                // off.
                s.Call("OnFullClear", "DraroLioFullClear");
                Assert.Empty(Word.Marked(d));
                Assert.False(d.ShowSpellingErrors);
                Assert.False(d.ShowGrammaticalErrors);
            }
        }

        [Fact]
        public void W9_to_Cyrillic_for_the_whole_document_and_to_Latin_for_a_selection()
        {
            var app = Word.App("Bugun havo yaxshi.\nToshkent goʻzal shahar.");
            using (var s = new Session("Word", app))
            {
                var d = app.ActiveDocument;
                // Nothing is selected, so the whole document is converted.
                s.Call("OnCyrillic", "DraroLioCyrillic");
                Assert.Equal("Бугун ҳаво яхши.\rТошкент гўзал шаҳар.\r", d.Text);
                // Selects the first paragraph up to, but not including, its mark; only that part
                // goes back to Latin.
                Ui.Run(() => app.Selection.Set(0, d.Text.IndexOf('\r')));
                s.Call("OnLatin", "DraroLioLatin");
                Assert.Equal("Bugun havo yaxshi.\rТошкент гўзал шаҳар.\r", d.Text);
            }
        }

        [Fact]
        public void W10_translate_a_selection_in_place_or_the_whole_document_into_a_new_one()
        {
            var app = Word.App("Bu kitob yaxshi.\nSalom shahar.");
            using (var s = new Session("Word", app))
            {
                var d = app.ActiveDocument;
                var messages = new List<string>();
                Ui.Expect(Ui.Answer(messages, "No"));
                // Translation needs an account; answering "No" to the prompt stops it.
                s.Call("OnTranslate", "DraroLioTrEn");
                Assert.StartsWith("Tarjima uchun hisobingizga kiring", messages.Single());
                Env.SignIn();
                // A whole-document translation opens a second document and leaves the source text
                // as it was.
                s.Call("OnTranslate", "DraroLioTrRu");
                Assert.Equal(2, app.All.Count);
                Assert.Equal("Это книга хороший.\rПривет город.\r", app.All[1].Text);
                Assert.Equal("Bu kitob yaxshi.\rSalom shahar.\r", d.Text);
                // Characters 0 to 16 are exactly "Bu kitob yaxshi.", which is then translated in
                // place while the second paragraph stays.
                Ui.Run(() => { app.Activate(d); d.Range(0, 16).Select(); });
                s.Call("OnTranslate", "DraroLioTrEn");
                Assert.Equal("This book good.\rSalom shahar.\r", d.Text);
            }
        }
    }
}
