using System;
using System.Collections.Generic;

namespace DraroLio
{
    /// <summary>One piece of text as the checker sees it, wherever it came from.</summary>
    internal class TextItem
    {
        /// <summary>
        /// A CellLoc in worksheets, a text range in slides.
        /// </summary>
        public object Loc;       // what can be written back to
        public string Label;     // where it is: a cell, a slide
        public string Text;
        public int Slide;        // 0 when not a slide
    }

    /// <summary>A worksheet cell: the document is located again by name and position.</summary>
    internal class CellLoc
    {
        public string Sheet;
        public int Row;
        public int Col;
    }

    /// <summary>The document has been changed since it was looked at.</summary>
    internal class StaleException : Exception { }

    /// <summary>An Office application the tool works inside.</summary>
    internal abstract class OfficeHost
    {
        protected readonly object App;
        protected OfficeHost(object app) { App = app; }

        public abstract string Name { get; }

        /// <summary>What the checker shows the mistakes of.</summary>
        public abstract List<TextItem> CollectForCheck();

        /// <summary>What is translated or changed: selected text when there is a selection, otherwise
        /// all of the text, so that translation and cleaning do not stop at a selection.</summary>
        public abstract List<TextItem> CollectForEdit(bool translate);

        /// <summary>Replaces the whole text of one piece, keeping its formatting.</summary>
        public abstract void Write(TextItem item, string text);

        /// <summary>Scrolls to a mistake and selects it, so that the window opens above it.</summary>
        public abstract void Reveal(ErrorItem e);

        /// <summary>Replaces one failed word, in place.</summary>
        public abstract void Replace(ErrorItem e, string with);

        /// <summary>Where the failed word now is in its text, from how far the collected text is
        /// valid: the position is used only if the same word is still there.</summary>
        public static int Locate(string text, ErrorItem e)
        {
            // e.Start is kept only if the same word is still there where it was reported.
            if (e.Start >= 0 && e.End <= text.Length && text.Substring(e.Start, e.End - e.Start) == e.Word)
                return e.Start;
            int i = text.IndexOf(e.Word, StringComparison.Ordinal);
            // The word is gone from the text, so the edit is refused rather than applied to the
            // wrong place.
            if (i < 0) throw new StaleException();
            return i;
        }
    }

    /// <summary>Worksheets: the selection when it covers more than one cell, otherwise the used range.</summary>
    internal class ExcelHost : OfficeHost
    {
        /// <summary>
        /// Collection stops after this many text cells, so a huge sheet is only partly checked.
        /// </summary>
        private const int MaxCells = 100000;

        public ExcelHost(object app) : base(app) { }
        public override string Name { get { return "Excel"; } }

        private static string Column(int c)
        {
            string s = string.Empty;
            // Column numbers are bijective base 26: 1 gives A, 26 gives Z, 27 gives AA, 28 gives
            // AB.
            for (; c > 0; c = (c - 1) / 26) s = (char)('A' + (c - 1) % 26) + s;
            return s;
        }

        /// <summary>The contiguous areas to be worked with. A selection of one cell is considered to
        /// mean the whole sheet; otherwise the selection is used, which can be several areas.</summary>
        private IEnumerable<object> Areas(out object sheet)
        {
            sheet = null;
            try { sheet = Com.Get(App, "ActiveSheet"); } catch { }
            if (sheet == null) return null;
            object sel = null;
            try { sel = Com.Get(App, "Selection"); } catch { }
            object range = null;
            // CountLarge is read as a double because a whole-sheet selection can exceed the int
            // range.
            try { if (sel != null && Convert.ToDouble(Com.Get(sel, "CountLarge")) > 1) range = sel; } catch { }
            if (range == null) range = Com.Get(sheet, "UsedRange");
            var list = new List<object>();
            object areas = Com.Get(range, "Areas");
            // Areas are 1-based in COM; each contiguous block of a multi-area selection is read
            // separately.
            for (int n = Com.Int(areas, "Count"), i = 1; i <= n; i++) list.Add(Com.Get(areas, "Item", i));
            return list;
        }

        private List<TextItem> Collect()
        {
            object sheet;
            var areas = Areas(out sheet);
            if (areas == null) return null;
            string name = Com.Str(sheet, "Name");
            var items = new List<TextItem>();
            foreach (object area in areas)
            {
                int r0 = Com.Int(area, "Row");
                int c0 = Com.Int(area, "Column");
                // A one-cell area does not come back as an array, and Value2 is all that is needed here.
                object value = Com.Get(area, "Value2");
                object formula = Com.Get(area, "Formula");
                object[,] values = value as object[,];
                object[,] formulas = formula as object[,];
                if (values == null)
                {
                    // A single cell gives a scalar Value2 rather than an array, so it is added
                    // directly.
                    Add(items, name, r0, c0, value, formula);
                    continue;
                }
                // The array bounds are not assumed to start at 0 or 1; the offset from the lower
                // bound gives the sheet row and column.
                int rl = values.GetLowerBound(0), cl = values.GetLowerBound(1);
                for (int r = rl; r <= values.GetUpperBound(0); r++)
                    for (int c = cl; c <= values.GetUpperBound(1); c++)
                    {
                        Add(items, name, r0 + r - rl, c0 + c - cl, values[r, c], formulas == null ? null : formulas[r, c]);
                        if (items.Count >= MaxCells) return items;
                    }
            }
            return items;
        }

        private static void Add(List<TextItem> items, string sheet, int row, int col, object value, object formula)
        {
            var s = value as string;
            if (string.IsNullOrEmpty(s) || s.Trim().Length == 0) return;
            string f = formula as string;
            // Cells with a formula are skipped even when their value is text, since writing the
            // value would replace the formula.
            if (f != null && f.StartsWith("=")) return; // formulas are not changed
            items.Add(new TextItem
            {
                Loc = new CellLoc { Sheet = sheet, Row = row, Col = col },
                Label = Column(col) + row,
                Text = s,
            });
        }

        public override List<TextItem> CollectForCheck() { return Collect(); }
        public override List<TextItem> CollectForEdit(bool translate) { return Collect(); }

        private object Cell(CellLoc loc)
        {
            object book = Com.Get(App, "ActiveWorkbook");
            // The cell is found again by sheet name in the active workbook, so a renamed sheet or
            // another workbook fails here.
            object sheet = Com.Get(book, "Worksheets", loc.Sheet);
            return Com.Get(sheet, "Cells", loc.Row, loc.Col);
        }

        public override void Write(TextItem item, string text)
        {
            Com.Set(Cell((CellLoc)item.Loc), "Value2", text);
        }

        public override void Reveal(ErrorItem e)
        {
            var loc = (CellLoc)((TextItem)e.Loc).Loc;
            object sheet = Com.Get(Com.Get(App, "ActiveWorkbook"), "Worksheets", loc.Sheet);
            Com.Call(sheet, "Activate");
            Com.Call(Com.Get(sheet, "Cells", loc.Row, loc.Col), "Select");
        }

        public override void Replace(ErrorItem e, string with)
        {
            object cell = Cell((CellLoc)((TextItem)e.Loc).Loc);
            object f = Com.Get(cell, "Formula");
            string v = Com.Get(cell, "Value2") as string;
            // A cell that now holds a formula or no text is treated as changed since it was
            // collected.
            if (v == null || f is string && ((string)f).StartsWith("=")) throw new StaleException();
            int i = OfficeHost.Locate(v, e);
            // Only short texts are edited through Characters, which keeps the formatting of parts
            // of the cell; the result is read back and compared.
            if (v.Length <= 255)
            {
                try
                {
                    Com.Set(Com.Get(cell, "Characters", i + 1, e.Word.Length), "Text", with);
                    if (Com.Get(cell, "Value2") as string == v.Substring(0, i) + with + v.Substring(i + e.Word.Length)) return;
                }
                catch { }
            }
            // a cell format may be made of parts; whole-cell rewriting is a last resort
            Com.Set(cell, "Value2", v.Substring(0, i) + with + v.Substring(i + e.Word.Length));
        }
    }

    /// <summary>Slides: frames, tables in frames, groups; and of those frames only the runs and
    /// paragraphs that have text; the selection is used only when part of it must be changed.</summary>
    internal class PowerPointHost : OfficeHost
    {
        private const int msoTrue = -1;
        private const int msoGroup = 6;
        private const int ppSelectionShapes = 2;
        private const int ppSelectionText = 3;

        public PowerPointHost(object app) : base(app) { }
        public override string Name { get { return "PowerPoint"; } }

        /// <summary>The text ranges of a shape, through groups and tables.</summary>
        private static IEnumerable<object> TextRanges(object shape)
        {
            var list = new List<object>();
            try
            {
                // A group is opened up and its items searched in turn; once a group is found, the
                // table and frame checks for the shape itself are skipped.
                if (Com.Int(shape, "Type") == msoGroup)
                {
                    var items = Com.Get(shape, "GroupItems");
                    for (int n = Com.Int(items, "Count"), i = 1; i <= n; i++)
                        list.AddRange(TextRanges(Com.Get(items, "Item", i)));
                    return list;
                }
            }
            catch { }
            try
            {
                // A table returns the text of its filled cells only, and the frame of the table
                // shape is not read as well.
                if (Com.Int(shape, "HasTable") == msoTrue)
                {
                    object table = Com.Get(shape, "Table");
                    int rows = Com.Int(Com.Get(table, "Rows"), "Count");
                    int cols = Com.Int(Com.Get(table, "Columns"), "Count");
                    for (int r = 1; r <= rows; r++)
                        for (int c = 1; c <= cols; c++)
                        {
                            object tf = Com.Get(Com.Get(Com.Call(table, "Cell", r, c), "Shape"), "TextFrame");
                            if (Com.Int(tf, "HasText") == msoTrue) list.Add(Com.Get(tf, "TextRange"));
                        }
                    return list;
                }
            }
            catch { }
            try
            {
                if (Com.Int(shape, "HasTextFrame") == msoTrue)
                {
                    object tf = Com.Get(shape, "TextFrame");
                    if (Com.Int(tf, "HasText") == msoTrue) list.Add(Com.Get(tf, "TextRange"));
                }
            }
            catch { }
            return list;
        }

        private object Presentation()
        {
            try { return Com.Get(App, "ActivePresentation"); } catch { return null; }
        }

        /// <summary>Text over everything on the slides, or of the selection only: the shapes that
        /// are selected, or of slides where they are.</summary>
        private List<TextItem> Frames(bool onlySelectedShapes)
        {
            object pres = Presentation();
            if (pres == null) return null;
            var items = new List<TextItem>();
            if (onlySelectedShapes)
            {
                object sel = Com.Get(Com.Get(App, "ActiveWindow"), "Selection");
                object shapes = Com.Get(sel, "ShapeRange");
                // Shapes in a selection are taken to lie on one slide; the first slide of the
                // selection labels them all.
                int slide = SlideOfSelection(sel);
                for (int n = Com.Int(shapes, "Count"), i = 1; i <= n; i++)
                    foreach (object tr in TextRanges(Com.Get(shapes, "Item", i))) AddRange(items, tr, slide);
                return items;
            }
            object slides = Com.Get(pres, "Slides");
            for (int n = Com.Int(slides, "Count"), i = 1; i <= n; i++)
            {
                object shapes = Com.Get(Com.Get(slides, "Item", i), "Shapes");
                for (int m = Com.Int(shapes, "Count"), k = 1; k <= m; k++)
                    foreach (object tr in TextRanges(Com.Get(shapes, "Item", k))) AddRange(items, tr, i);
            }
            return items;
        }

        private static int SlideOfSelection(object sel)
        {
            // 0 means no slide could be found, which the label and Reveal treat as no slide.
            try { return Com.Int(Com.Get(Com.Get(sel, "SlideRange"), "Item", 1), "SlideIndex"); }
            catch { return 0; }
        }

        private static void AddRange(List<TextItem> items, object tr, int slide)
        {
            string text = Com.Str(tr, "Text") ?? string.Empty;
            if (text.Trim().Length == 0) return;
            items.Add(new TextItem
            {
                Loc = tr,
                Text = text,
                Slide = slide,
                Label = slide > 0 ? L.F("{0}-slayd", slide) : string.Empty,
            });
        }

        private int SelectionType(out object sel)
        {
            sel = null;
            try { sel = Com.Get(Com.Get(App, "ActiveWindow"), "Selection"); return Com.Int(sel, "Type"); }
            catch { return 0; }
        }

        public override List<TextItem> CollectForCheck()
        {
            object sel;
            return Frames(SelectionType(out sel) == ppSelectionShapes);
        }

        public override List<TextItem> CollectForEdit(bool translate)
        {
            object sel;
            int type = SelectionType(out sel);
            List<TextItem> frames;
            if (type == ppSelectionText)
            {
                object tr = Com.Get(sel, "TextRange");
                // An empty text selection, such as just a caret, falls back to the selected shapes
                // or the whole presentation.
                if (Com.Int(tr, "Length") > 0)
                {
                    frames = new List<TextItem>();
                    AddRange(frames, tr, SlideOfSelection(sel));
                    return Split(frames, translate);
                }
            }
            frames = Frames(type == ppSelectionShapes);
            return frames == null ? null : Split(frames, translate);
        }

        /// <summary>Each frame's runs and paragraphs that have text.</summary>
        private static List<TextItem> Split(List<TextItem> frames, bool translate)
        {
            var items = new List<TextItem>();
            foreach (var f in frames)
            {
                // Translation works by paragraph so each sentence keeps its context; other edits
                // work by run so each piece keeps its own formatting.
                object units = translate ? Com.Call(f.Loc, "Paragraphs") : Com.Call(f.Loc, "Runs");
                for (int n = Com.Int(units, "Count"), i = 1; i <= n; i++)
                {
                    object u = Com.Call(f.Loc, translate ? "Paragraphs" : "Runs", i);
                    string raw = Com.Str(u, "Text") ?? string.Empty;
                    // A paragraph mark at the end is not in a replacement and is kept.
                    string text = raw.TrimEnd('\r', '\n', '\x0B');
                    if (text.Trim().Length == 0) continue;
                    // When a paragraph mark was trimmed, a Characters range without that mark is
                    // written to, so the mark stays.
                    object range = text.Length == raw.Length ? u : Com.Call(u, "Characters", 1, text.Length);
                    items.Add(new TextItem { Loc = range, Text = text, Slide = f.Slide, Label = f.Label });
                }
            }
            return items;
        }

        public override void Write(TextItem item, string text)
        {
            // One line feed shows as a new paragraph; a carriage return inside text breaks reading.
            Com.Set(item.Loc, "Text", text.Replace("\r\n", "\x0B").Replace('\n', '\x0B'));
        }

        public override void Reveal(ErrorItem e)
        {
            int slide = ((TextItem)e.Loc).Slide;
            try
            {
                if (slide > 0) Com.Call(Com.Get(Com.Get(App, "ActiveWindow"), "View"), "GotoSlide", slide);
            }
            catch { }
            try
            {
                object range = ((TextItem)e.Loc).Loc;
                string text = Com.Str(range, "Text") ?? string.Empty;
                int i = OfficeHost.Locate(text, e);
                Com.Call(Com.Call(range, "Characters", i + 1, e.Word.Length), "Select");
            }
            catch (StaleException) { throw; }
            catch { }
        }

        public override void Replace(ErrorItem e, string with)
        {
            object range = ((TextItem)e.Loc).Loc;
            string text = Com.Str(range, "Text") ?? string.Empty;
            int i = OfficeHost.Locate(text, e);
            // Characters is 1-based, hence i + 1.
            Com.Set(Com.Call(range, "Characters", i + 1, e.Word.Length), "Text", with);
        }
    }
}
