// Stand-in for Excel's object model: one workbook of sheets held in memory, with ranges,
// areas, values, formulas and characters. Only the members the add-in calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace DraroLio.Stubs.Office.Excel
{
    public class Application
    {
        /// <summary>
        /// Fixed at "16.0" in this stub, unlike Excel, which reports its own version.
        /// </summary>
        public string Version { get { return "16.0"; } }
        public Workbook ActiveWorkbook { get; private set; }
        public Worksheet ActiveSheet { get; internal set; }
        public Range Selection { get; internal set; }
        /// <summary>
        /// A bare object in this stub, unlike Excel's Window with its own members.
        /// </summary>
        public object ActiveWindow { get; } = new object();
        public bool ScreenUpdating { get; set; } = true;
        /// <summary>A cell's content or the selection changed (the grid follows).</summary>
        public event Action Changed;
        internal void Touch() { if (Changed != null) Changed(); }

        /// <summary>A tab-separated sheet: one row a line; a cell starting with "=" is a formula.</summary>
        public Workbook Open(string tsv, string sheetName = "Sheet1")
        {
            ActiveWorkbook = new Workbook(this);
            var sheet = ActiveWorkbook.Add(sheetName);
            string[] lines = (tsv ?? "").Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
            for (int r = 0; r < lines.Length; r++)
            {
                string[] cells = lines[r].Split('\t');
                for (int c = 0; c < cells.Length; c++) if (cells[c].Length > 0) sheet.SetRaw(r + 1, c + 1, cells[c]);
            }
            ActiveSheet = sheet;
            Selection = sheet[1, 1];
            return ActiveWorkbook;
        }
    }

    public class Workbook
    {
        readonly Application app;
        internal readonly List<Worksheet> Sheets = new List<Worksheet>();
        internal Workbook(Application app) { this.app = app; }
        internal Worksheet Add(string name) { var s = new Worksheet(app, name); Sheets.Add(s); return s; }

        [IndexerName("Worksheets")]
        public Worksheet this[object name]
        {
            get { return name is int ? Sheets[(int)name - 1] : Sheets.First(s => s.Name == Convert.ToString(name)); }
        }
    }

    public class Worksheet
    {
        internal readonly Application App;
        readonly Dictionary<Tuple<int, int>, string> raw = new Dictionary<Tuple<int, int>, string>();
        internal Worksheet(Application app, string name) { App = app; Name = name; }

        public string Name { get; private set; }
        public int MaxRow { get { return raw.Count == 0 ? 1 : raw.Keys.Max(k => k.Item1); } }
        public int MaxCol { get { return raw.Count == 0 ? 1 : raw.Keys.Max(k => k.Item2); } }

        /// <summary>What was typed into the cell: a text, a number or a formula.</summary>
        public string GetRaw(int r, int c) { string v; return raw.TryGetValue(Tuple.Create(r, c), out v) ? v : null; }
        public void SetRaw(int r, int c, string v)
        {
            if (string.IsNullOrEmpty(v)) raw.Remove(Tuple.Create(r, c)); else raw[Tuple.Create(r, c)] = v;
            App.Touch();
        }

        /// <summary>
        /// UsedRange always starts at A1 in this stub, unlike Excel, where it starts at the first
        /// used row and column.
        /// </summary>
        public Range UsedRange { get { return new Range(this, 1, 1, MaxRow, MaxCol); } }

        [IndexerName("Cells")]
        public Range this[int row, int col] { get { return new Range(this, row, col, row, col); } }

        public void Activate() { App.ActiveSheet = this; App.Touch(); }

        internal object Value(int r, int c)
        {
            string v = GetRaw(r, c);
            if (v == null) return null;
            double d;
            if (v.StartsWith("="))
                // A formula's value: a quoted text is that text; anything else shows as written.
                return v.Length > 2 && v[1] == '"' && v.EndsWith("\"") ? v.Substring(2, v.Length - 3) : v;
            return double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? (object)d : v;
        }
    }

    public class Range
    {
        internal readonly Worksheet Sheet;
        internal readonly List<int[]> Blocks;   // each {r1, c1, r2, c2}

        public Range(Worksheet sheet, int r1, int c1, int r2, int c2) : this(sheet, new List<int[]> { new[] { r1, c1, r2, c2 } }) { }
        internal Range(Worksheet sheet, List<int[]> blocks) { Sheet = sheet; Blocks = blocks; }

        int[] B { get { return Blocks[0]; } }
        public int Row { get { return B[0]; } }
        public int Column { get { return B[1]; } }
        public double CountLarge { get { return Blocks.Sum(b => (double)(b[2] - b[0] + 1) * (b[3] - b[1] + 1)); } }
        public Areas Areas { get { return new Areas(Blocks.Select(b => new Range(Sheet, b[0], b[1], b[2], b[3])).ToList()); } }

        object Shape(Func<int, int, object> cell)
        {
            if (B[0] == B[2] && B[1] == B[3]) return cell(B[0], B[1]);
            var a = (object[,])Array.CreateInstance(typeof(object), new[] { B[2] - B[0] + 1, B[3] - B[1] + 1 }, new[] { 1, 1 });
            for (int r = B[0]; r <= B[2]; r++)
                for (int c = B[1]; c <= B[3]; c++) a[r - B[0] + 1, c - B[1] + 1] = cell(r, c);
            return a;
        }

        public object Value2
        {
            get { return Shape(Sheet.Value); }
            // Setting Value2 writes only the range's top-left cell in this stub, unlike Excel,
            // which puts a single value into every cell of the range.
            set { Sheet.SetRaw(Row, Column, value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture)); }
        }
        public object Formula { get { return Shape((r, c) => Sheet.GetRaw(r, c) ?? ""); } }

        [IndexerName("Characters")]
        public Characters this[int start, int length] { get { return new Characters(this, start, length); } }

        public void Select() { Sheet.App.ActiveSheet = Sheet; Sheet.App.Selection = this; Sheet.App.Touch(); }
    }

    public class Areas
    {
        readonly List<Range> list;
        internal Areas(List<Range> list) { this.list = list; }
        public int Count { get { return list.Count; } }
        [IndexerName("Item")]
        public Range this[int n] { get { return list[n - 1]; } }
    }

    /// <summary>Part of a cell's text, 1-based: setting Text replaces that part.</summary>
    public class Characters
    {
        readonly Range cell;
        readonly int start, length;
        internal Characters(Range cell, int start, int length) { this.cell = cell; this.start = start; this.length = length; }
        public string Text
        {
            get { string v = cell.Sheet.GetRaw(cell.Row, cell.Column) ?? ""; return v.Substring(start - 1, Math.Min(length, v.Length - start + 1)); }
            set
            {
                string v = cell.Sheet.GetRaw(cell.Row, cell.Column) ?? "";
                int len = Math.Min(length, v.Length - start + 1);
                cell.Sheet.SetRaw(cell.Row, cell.Column, v.Substring(0, start - 1) + value + v.Substring(start - 1 + len));
            }
        }
    }
}
