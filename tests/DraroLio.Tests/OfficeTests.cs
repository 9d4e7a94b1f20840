using System.Collections.Generic;
using System.Linq;
using Xunit;
using P = DraroLio.Stubs.Office.PowerPoint;
using X = DraroLio.Stubs.Office.Excel;

namespace DraroLio.Tests
{
    // Excel's and PowerPoint's jobs, from the ribbon callbacks, through OfficeAddin and the hosts.
    public class OfficeTests
    {
        /// <summary>
        /// Tabs separate cells and newlines separate rows: A2 holds "kitobb", A3 "Toshkent
        /// shaharr", and B3 is a formula that also contains "kitobb".
        /// </summary>
        const string Sheet = "Soʻz\tIzoh\nkitobb\tmaktabga olib boraman\nToshkent shaharr\t=\"kitobb formula\"";

        static X.Application Excel()
        {
            var app = new X.Application();
            app.Open(Sheet);
            return app;
        }

        [Fact]
        public void E1_check_the_sheet_leaving_formulas_and_replace_in_the_cell()
        {
            var app = Excel();
            using (var s = new Session("Excel", app))
            {
                s.Call("OnCheck", "DraroLioCheck");
                // The two text-cell misspellings appear in sheet order; the "kitobb" inside the
                // formula is not flagged.
                Assert.Equal(new[] { "kitobb", "shaharr" }, s.Cards);
                Assert.Contains(Ui.Run(() => Ui.All(s.Pane).Select(c => c.Text).ToList()), t => t == "A3");
                // Clicking a card selects its cell, A3, which is row 3, column 1.
                Ui.Run(() => Ui.Click(s.Pane, "shaharr"));
                Assert.Equal(new[] { 3, 1 }, new[] { app.Selection.Row, app.Selection.Column });
                // Clicking the suggestion writes it into A2 and removes that card.
                Ui.Run(() => Ui.Click(s.Pane, "kitob"));
                Assert.Equal("kitob", app.ActiveSheet.GetRaw(2, 1));
                Assert.Equal("=\"kitobb formula\"", app.ActiveSheet.GetRaw(3, 2));
                Assert.Equal(new[] { "shaharr" }, s.Cards);
            }
        }

        [Fact]
        public void E2_to_Cyrillic_over_the_selected_range_only()
        {
            var app = Excel();
            using (var s = new Session("Excel", app))
            {
                // Selects column 2, rows 1 to 3, so A2 stays Latin and only B1 and B2 are
                // transliterated, while the B3 formula is left as it is.
                Ui.Run(() => new X.Range(app.ActiveSheet, 1, 2, 3, 2).Select());
                s.Call("OnCyrillic", "DraroLioCyrillic");
                // "h" becomes ҳ, so "Izoh" turns into "Изоҳ".
                Assert.Equal("Изоҳ", app.ActiveSheet.GetRaw(1, 2));
                Assert.Equal("мактабга олиб бораман", app.ActiveSheet.GetRaw(2, 2));
                Assert.Equal("=\"kitobb formula\"", app.ActiveSheet.GetRaw(3, 2));
                Assert.Equal("kitobb", app.ActiveSheet.GetRaw(2, 1));
            }
        }

        [Fact]
        public void E3_translate_the_cells_in_place_after_sign_in()
        {
            var app = Excel();
            using (var s = new Session("Excel", app))
            {
                // The sign-in comes after the Session is created because creating it resets the
                // token.
                Env.SignIn();
                s.Call("OnTranslate", "DraroLioTrEn");
                Assert.Equal("to school olib go", app.ActiveSheet.GetRaw(2, 2));
                Assert.Equal("=\"kitobb formula\"", app.ActiveSheet.GetRaw(3, 2));
            }
        }

        [Fact]
        public void Without_a_task_pane_the_check_ends_in_a_summary()
        {
            // With no task pane, the findings arrive in one message box listing cell, word and
            // first suggestion.
            using (var s = new Session("Excel", Excel(), panes: false))
            {
                var messages = new List<string>();
                Ui.Expect(Ui.Answer(messages));
                s.Call("OnCheck", "DraroLioCheck");
                Assert.Equal("2 ta xato topildi:\n\nA2: kitobb → kitob\nA3: shaharr → shahar", messages.Single());
            }
        }

        static P.Application Slides()
        {
            var app = new P.Application();
            // "---" starts a new slide and a blank line starts a new shape, so slide 2 has the
            // "Ikkinchi slayd" box as shape 1, and the group and table added below become shapes 2
            // and 3.
            app.Open("Salom dunyo\nBu birinchi slaydd\n\nMen maktabga boraman\n---\nIkkinchi slayd");
            var slide = app.ActivePresentation.Slides[2];
            slide.Shapes.Add(P.Shape.Group(P.Shape.TextBox(app, "Guruh ichida kitobb")));
            slide.Shapes.Add(P.Shape.NewTable(app, new[,] { { "Jadval shaharr", "" } }));
            return app;
        }

        /// <summary>
        /// Slide and shape indexes start at 1.
        /// </summary>
        static string Frame(P.Application app, int slide, int shape) { return app.ActivePresentation.Slides[slide].Shapes[shape].TextFrame.TextRange.Text; }

        [Fact]
        public void P1_check_all_slides_or_the_selected_shapes_and_replace_in_the_frame()
        {
            var app = Slides();
            using (var s = new Session("PowerPoint", app))
            {
                s.Call("OnCheck", "DraroLioCheck");
                // Slide 1 comes first, then on slide 2 the word inside the group and then the one
                // in the table.
                Assert.Equal(new[] { "slaydd", "kitobb", "shaharr" }, s.Cards);
                Ui.Run(() => Ui.Click(s.Pane, "shaharr"));
                // Clicking a card moves the view to slide 2 and selects the word in the table
                // cell.
                Assert.Equal(2, app.ActiveWindow.View.Slide);
                Assert.Equal("shaharr", app.ActiveWindow.Selection.TextRange.Text);
                Ui.Run(() => Ui.Click(s.Pane, "kitob"));
                Assert.Equal("Guruh ichida kitob", app.ActivePresentation.Slides[2].Shapes[2].GroupItems[1].TextFrame.TextRange.Text);
                var first = app.ActivePresentation.Slides[1];
                // With only shape 1 of slide 1 selected, the check covers that shape alone.
                Ui.Run(() => app.ActiveWindow.Selection.SelectShapes(first, new[] { first.Shapes[1] }));
                s.Call("OnCheck", "DraroLioCheck");
                Assert.Equal(new[] { "slaydd" }, s.Cards);
                Ui.Run(() => Ui.Click(s.Pane, "slayd"));
                // Inside a frame, paragraphs are joined with \r.
                Assert.Equal("Salom dunyo\rBu birinchi slayd", Frame(app, 1, 1));
            }
        }

        [Fact]
        public void P2_to_Latin_on_a_text_selection_keeps_the_paragraph_marks()
        {
            var app = new P.Application();
            app.Open("Салом дунё\nБу биринчи слайд\n\nМен мактабга бораман");
            using (var s = new Session("PowerPoint", app))
            {
                // Characters 1 to 27 cover "Салом дунё", the paragraph mark and "Бу биринчи слайд"
                // (10 + 1 + 16), that is the whole first shape.
                Ui.Run(() => app.ActivePresentation.Slides[1].Shapes[1].TextFrame.TextRange.Characters(1, 27).Select());
                s.Call("OnLatin", "DraroLioLatin");
                Assert.Equal("Salom dunyo\rBu birinchi slayd", Frame(app, 1, 1));
                Assert.Equal("Мен мактабга бораман", Frame(app, 1, 2));
            }
        }

        [Fact]
        public void P3_translate_by_paragraphs_in_place()
        {
            var app = new P.Application();
            app.Open("Salom dunyo\nBu kitob yaxshi");
            using (var s = new Session("PowerPoint", app))
            {
                Env.SignIn();
                s.Call("OnTranslate", "DraroLioTrEn");
                // Each paragraph is translated on its own and the \r between them is kept.
                Assert.Equal("Hello dunyo\rThis book good", Frame(app, 1, 1));
            }
        }
    }
}
