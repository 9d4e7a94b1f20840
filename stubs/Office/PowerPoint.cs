// Stand-in for PowerPoint's object model: slides of shapes (text frames, groups, tables) held in
// memory, live text ranges, the window's selection and view. Only the members the add-in calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace DraroLio.Stubs.Office.PowerPoint
{
    public class Application
    {
        /// <summary>
        /// Version is fixed at "16.0" in this stub, while PowerPoint reports the version that is
        /// installed.
        /// </summary>
        public string Version { get { return "16.0"; } }
        public Presentation ActivePresentation { get; private set; }
        public Window ActiveWindow { get; private set; }
        /// <summary>A text or the selection or the slide changed (the list follows).</summary>
        public event Action Changed;
        internal void Touch() { if (Changed != null) Changed(); }

        /// <summary>Slides parted by a line "---", text frames by a blank line, a frame's lines its paragraphs.</summary>
        public Presentation Open(string content)
        {
            // PowerPoint opens a presentation from a file through Presentations.Open; this stub
            // instead builds one from the given text, makes it the active presentation and gives
            // it a new window.
            var p = new Presentation(this);
            foreach (string part in ("\n" + (content ?? "").Replace("\r\n", "\n") + "\n").Split(new[] { "\n---\n" }, StringSplitOptions.None))
            {
                var slide = p.AddSlide();
                foreach (string frame in part.Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries))
                    if (frame.Trim().Length > 0) slide.Shapes.Add(Shape.TextBox(this, frame.Trim('\n').Replace('\n', '\r')));
            }
            ActivePresentation = p;
            ActiveWindow = new Window(this);
            return p;
        }
    }

    public class Presentation
    {
        readonly Application app;
        internal Presentation(Application app) { this.app = app; Slides = new Slides(); }
        public Slides Slides { get; private set; }
        public Slide AddSlide() { var s = new Slide(Slides.List.Count + 1); Slides.List.Add(s); return s; }
    }

    public class Slides
    {
        internal readonly List<Slide> List = new List<Slide>();
        public int Count { get { return List.Count; } }
        [IndexerName("Item")]
        public Slide this[int i] { get { return List[i - 1]; } }
    }

    public class Slide
    {
        internal Slide(int index) { SlideIndex = index; Shapes = new Shapes(); }
        public int SlideIndex { get; private set; }
        public Shapes Shapes { get; private set; }
    }

    public class Shapes
    {
        internal readonly List<Shape> List = new List<Shape>();
        public int Count { get { return List.Count; } }
        [IndexerName("Item")]
        public Shape this[int i] { get { return List[i - 1]; } }
        public void Add(Shape s) { List.Add(s); }
    }

    public class Shape
    {
        public const int msoTrue = -1, msoFalse = 0, msoTextBox = 17, msoGroup = 6, msoTable = 19;
        public int Type { get; private set; }
        public Shapes GroupItems { get; private set; }
        public Table Table { get; private set; }
        public TextFrame TextFrame { get; private set; }
        public int HasTable { get { return Table != null ? msoTrue : msoFalse; } }
        public int HasTextFrame { get { return TextFrame != null ? msoTrue : msoFalse; } }

        public static Shape TextBox(Application app, string text) { return new Shape { Type = msoTextBox, TextFrame = new TextFrame(app, text) }; }
        public static Shape Group(params Shape[] items)
        {
            var s = new Shape { Type = msoGroup, GroupItems = new Shapes() };
            foreach (var i in items) s.GroupItems.Add(i);
            return s;
        }
        public static Shape NewTable(Application app, string[,] cells) { return new Shape { Type = msoTable, Table = new Table(app, cells) }; }
    }

    public class Table
    {
        readonly Cell[,] cells;
        internal Table(Application app, string[,] texts)
        {
            cells = new Cell[texts.GetLength(0), texts.GetLength(1)];
            for (int r = 0; r < texts.GetLength(0); r++)
                for (int c = 0; c < texts.GetLength(1); c++) cells[r, c] = new Cell(Shape.TextBox(app, texts[r, c] ?? ""));
            Rows = new Lines(texts.GetLength(0));
            Columns = new Lines(texts.GetLength(1));
        }
        public Lines Rows { get; private set; }
        public Lines Columns { get; private set; }
        public Cell Cell(int row, int col) { return cells[row - 1, col - 1]; }
    }

    public class Lines { internal Lines(int n) { Count = n; } public int Count { get; private set; } }

    public class Cell { internal Cell(Shape shape) { Shape = shape; } public Shape Shape { get; private set; } }

    public class TextFrame
    {
        internal readonly Application App;
        internal string Text;
        readonly List<WeakReference> live = new List<WeakReference>();
        internal TextFrame(Application app, string text) { App = app; Text = text; }
        public int HasText { get { return Text.Length > 0 ? Shape.msoTrue : Shape.msoFalse; } }
        public TextRange TextRange { get { return new TextRange(this, 0, Text.Length); } }
        public string Plain { get { return Text; } }

        internal void Track(TextRange r) { live.RemoveAll(w => !w.IsAlive); live.Add(new WeakReference(r)); }

        internal void Replace(int s, int e, string with, TextRange self)
        {
            Text = Text.Substring(0, s) + with + Text.Substring(e);
            int delta = with.Length - (e - s);
            foreach (var w in live)
            {
                var r = w.Target as TextRange;
                if (r != null && r != self) r.MoveFor(s, e, with.Length, delta);
            }
            if (self != null) self.SetSpan(s, s + with.Length);
            App.Touch();
        }
    }

    public class TextRange
    {
        internal readonly TextFrame Frame;
        int start, end;
        internal TextRange(TextFrame frame, int s, int e) { Frame = frame; SetSpan(s, e); frame.Track(this); }

        internal void SetSpan(int s, int e) { start = Math.Max(0, Math.Min(s, Frame.Text.Length)); end = Math.Max(start, Math.Min(e, Frame.Text.Length)); }
        internal void MoveFor(int s, int e, int n, int delta)
        {
            start = Word.Range.Move(start, s, e, n, delta, true);
            end = Math.Max(start, Word.Range.Move(end, s, e, n, delta, false));
        }
        internal int From { get { return start; } }

        public string Text { get { return Frame.Text.Substring(start, end - start); } set { Frame.Replace(start, end, value ?? "", this); } }
        public int Length { get { return end - start; } }
        public int Count { get { return Spans().Count; } }

        /// <summary>The paragraphs of this range: each keeps its '\r' but the last.</summary>
        List<int[]> Spans()
        {
            var list = new List<int[]>();
            string t = Frame.Text;
            int p = start;
            do
            {
                int cr = t.IndexOf('\r', p);
                int e = cr < 0 || cr >= end ? end : cr + 1;
                list.Add(new[] { p, e });
                p = e;
            } while (p < end);
            return list;
        }

        public TextRange Paragraphs() { return this; }
        public TextRange Paragraphs(int index) { var s = Spans()[index - 1]; return new TextRange(Frame, s[0], s[1]); }
        /// <summary>One run a paragraph.</summary>
        public TextRange Runs() { return this; }
        /// <summary>
        /// Runs(index) here returns the whole paragraph. In PowerPoint a run ends wherever
        /// character formatting changes, so one paragraph can hold several runs.
        /// </summary>
        public TextRange Runs(int index) { return Paragraphs(index); }
        public TextRange Characters(int Start, int Length) { return new TextRange(Frame, start + Start - 1, start + Start - 1 + Length); }
        public void Select() { Frame.App.ActiveWindow.Selection.SelectText(this); }
    }

    public class Window
    {
        internal Window(Application app) { Selection = new Selection(app); View = new View(app); }
        public Selection Selection { get; private set; }
        public View View { get; private set; }
    }

    public class View
    {
        readonly Application app;
        internal View(Application app) { this.app = app; }
        /// <summary>
        /// Slide is a 1-based slide number in this stub, while View.Slide in PowerPoint returns the
        /// Slide object itself.
        /// </summary>
        public int Slide { get; private set; } = 1;
        public void GotoSlide(int index) { Slide = index; app.Touch(); }
    }

    public class Selection
    {
        public const int ppSelectionNone = 0, ppSelectionShapes = 2, ppSelectionText = 3;
        readonly Application app;
        internal Selection(Application app) { this.app = app; }

        public int Type { get; private set; }
        public Shapes ShapeRange { get; private set; } = new Shapes();
        public Slides SlideRange { get; private set; } = new Slides();
        public TextRange TextRange { get; private set; }

        /// <summary>Shapes of one slide, as when frames are clicked in the list.</summary>
        public void SelectShapes(Slide slide, IEnumerable<Shape> shapes)
        {
            ShapeRange = new Shapes();
            foreach (var s in shapes) ShapeRange.Add(s);
            SlideRange = new Slides();
            if (slide != null) SlideRange.List.Add(slide);
            Type = ShapeRange.Count > 0 ? ppSelectionShapes : ppSelectionNone;
            TextRange = null;
            app.Touch();
        }

        internal void SelectText(TextRange r)
        {
            var slide = app.ActivePresentation.Slides.List.FirstOrDefault(s => s.Shapes.List.Any(sh => Holds(sh, r.Frame)));
            SlideRange = new Slides();
            if (slide != null) SlideRange.List.Add(slide);
            // On a text selection this stub leaves ShapeRange empty, while PowerPoint returns the
            // shape that holds the selected text.
            ShapeRange = new Shapes();
            TextRange = r;
            Type = ppSelectionText;
            app.Touch();
        }

        internal static bool Holds(Shape s, TextFrame f)
        {
            if (s.TextFrame == f) return true;
            if (s.GroupItems != null && s.GroupItems.List.Any(g => Holds(g, f))) return true;
            if (s.Table != null)
                for (int r = 1; r <= s.Table.Rows.Count; r++)
                    for (int c = 1; c <= s.Table.Columns.Count; c++) if (s.Table.Cell(r, c).Shape.TextFrame == f) return true;
            return false;
        }
    }
}
