// Stand-in for Office's window: the ribbon strip built from the add-in's XML, the document
// views (Word's text, Excel's grid, PowerPoint's list of frames), the task panes docked at the
// right, and Word's right-click menu.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using W = DraroLio.Stubs.Office.Word;
using X = DraroLio.Stubs.Office.Excel;
using P = DraroLio.Stubs.Office.PowerPoint;

namespace DraroLio.Stubs.Office
{
    public class MainForm : Form
    {
        readonly AddinHost host;
        readonly FlowLayoutPanel ribbon = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 96, BackColor = Color.FromArgb(243, 243, 243) };
        readonly List<Action> refresh = new List<Action>();
        readonly ToolTip tips = new ToolTip();
        readonly Dictionary<object, Panel> paneHosts = new Dictionary<object, Panel>();
        readonly TabControl tabs = new TabControl { Dock = DockStyle.Fill };
        readonly Dictionary<W.Document, TabPage> docTabs = new Dictionary<W.Document, TabPage>();

        public MainForm(string app, object application, bool panes)
        {
            Text = app + " — Office stand-in";
            Width = 1200; Height = 760;
            host = new AddinHost(app, application, panes);
            if (host.Factory != null) host.Factory.Created += Dock;
            Controls.Add(tabs);
            Controls.Add(ribbon);
            var word = application as W.Application;
            if (word != null)
            {
                foreach (var d in word.All) AddDocument(d);
                word.DocumentOpened += AddDocument;
                tabs.SelectedIndexChanged += (a, b) => { var d = docTabs.FirstOrDefault(p => p.Value == tabs.SelectedTab).Key; if (d != null) word.Activate(d); };
                word.ActiveChanged += d => { TabPage t; if (docTabs.TryGetValue(d, out t)) tabs.SelectedTab = t; };
            }
            if (application is X.Application) AddPage("Sheet1", ((X.Application)application).ActiveWindow, new SheetView((X.Application)application));
            if (application is P.Application) AddPage("Slides", ((P.Application)application).ActiveWindow, new SlideView((P.Application)application));
            Load += (a, b) => { host.Start(); BuildRibbon(); };
            FormClosing += (a, b) => host.Stop();
        }

        void AddDocument(W.Document d) { docTabs[d] = AddPage(d.Name, d.Window, new DocumentView(d, this)); }

        TabPage AddPage(string title, object window, Control view)
        {
            var page = new TabPage(title);
            var paneHost = new Panel { Dock = DockStyle.Right, Width = 0, Visible = false };
            view.Dock = DockStyle.Fill;
            page.Controls.Add(view);
            page.Controls.Add(paneHost);
            paneHosts[window] = paneHost;
            tabs.TabPages.Add(page);
            tabs.SelectedTab = page;
            return page;
        }

        /// <summary>A task pane the add-in made: docked at the right of its window.</summary>
        void Dock(CustomTaskPane pane)
        {
            Panel target;
            if (!paneHosts.TryGetValue(pane.Window, out target)) return;
            pane.ContentControl.Dock = DockStyle.Fill;
            target.Controls.Add(pane.ContentControl);
            Action sync = () => { target.Width = pane.Width; target.Visible = pane.Visible; };
            pane.Changed += sync;
            sync();
        }

        // ------------------------------------------------------------ ribbon

        void BuildRibbon()
        {
            foreach (var a in host.Addins)
            {
                // Any add-in's Invalidate reruns the refresh of every bound control in the strip,
                // where Office re-queries only that add-in's controls.
                a.Ribbon.Invalidated += () => { if (InvokeRequired) BeginInvoke((Action)Refresh_); else Refresh_(); };
                foreach (var g in a.Xml.Descendants(Addin.Ns + "group"))
                {
                    var box = new Panel { Width = 10, Height = 88, Margin = new Padding(2), BorderStyle = BorderStyle.FixedSingle };
                    var row = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = false };
                    var title = new Label { Dock = DockStyle.Bottom, Height = 18, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.DimGray };
                    Bind(a, g, null, text => title.Text = text, null);
                    // Only a group's direct children are built, and any element that is not a
                    // toggleButton or menu becomes a plain button, while Office draws each control
                    // type in its own way.
                    foreach (var c in g.Elements()) row.Controls.Add(Build(a, c));
                    box.Controls.Add(row);
                    box.Controls.Add(title);
                    ribbon.Controls.Add(box);
                    refresh.Add(() => box.Width = Math.Max(row.PreferredSize.Width, title.PreferredWidth) + 8);
                }
            }
            Refresh_();
        }

        public void Refresh_() { foreach (var r in refresh) r(); }

        static RibbonControl ControlOf(XElement e) { return new RibbonControl((string)e.Attribute("id"), (string)e.Attribute("tag")); }

        /// <summary>Asks the element's get* callbacks now and on every Invalidate.</summary>
        void Bind(Addin a, XElement e, Control c, Action<string> label, Action<bool> pressed)
        {
            var ctl = ControlOf(e);
            Action r = () =>
            {
                string get = (string)e.Attribute("getLabel");
                label(get != null ? Convert.ToString(a.Call(get, ctl)) : (string)e.Attribute("label") ?? ctl.Id);
                if (c != null)
                {
                    string vis = (string)e.Attribute("getVisible");
                    // Only getVisible is asked in this stub; a static visible attribute and any
                    // enabled or getEnabled setting are ignored, while Office honours them.
                    c.Visible = vis == null || Convert.ToBoolean(a.Call(vis, ctl));
                    string tip = (string)e.Attribute("getScreentip"), sup = (string)e.Attribute("getSupertip");
                    // Screentip and supertip are joined into one plain tooltip here, where Office
                    // shows them as a titled box.
                    tips.SetToolTip(c, (tip == null ? "" : a.Call(tip, ctl) + "\n") + (sup == null ? "" : a.Call(sup, ctl)));
                }
                string p = (string)e.Attribute("getPressed");
                if (pressed != null && p != null) pressed(Convert.ToBoolean(a.Call(p, ctl)));
            };
            refresh.Add(r);
        }

        Control Build(Addin a, XElement e)
        {
            var ctl = ControlOf(e);
            string action = (string)e.Attribute("onAction");
            if (e.Name.LocalName == "toggleButton")
            {
                var t = new CheckBox { Appearance = Appearance.Button, AutoSize = true, MinimumSize = new Size(60, 60), TextAlign = ContentAlignment.MiddleCenter };
                bool quiet = false;
                Bind(a, e, t, s => t.Text = s, v => { quiet = true; t.Checked = v; quiet = false; });
                t.CheckedChanged += (x, y) => { if (!quiet && action != null) a.Call(action, ctl, t.Checked); };
                return t;
            }
            var b = new Button { AutoSize = true, MinimumSize = new Size(60, 60), Name = ctl.Id };
            Bind(a, e, b, s => b.Text = s, null);
            if (e.Name.LocalName == "menu")
            {
                var menu = new ContextMenuStrip();
                // A menu offers only its button children; other item types that Office would show
                // are left out.
                foreach (var item in e.Elements(Addin.Ns + "button"))
                {
                    var ictl = ControlOf(item);
                    var mi = new ToolStripMenuItem { Name = ictl.Id };
                    Bind(a, item, null, s => mi.Text = s, null);
                    string act = (string)item.Attribute("onAction");
                    mi.Click += (x, y) => a.Call(act, ictl);
                    menu.Items.Add(mi);
                }
                b.Click += (x, y) => menu.Show(b, new Point(0, b.Height));
            }
            else if (action != null) b.Click += (x, y) => a.Call(action, ctl);
            return b;
        }

        /// <summary>Word's right-click menu: the add-in's items for ContextMenuText.</summary>
        internal void ShowContextMenu(Control at, Point where)
        {
            var menu = new ContextMenuStrip();
            foreach (var a in host.Addins)
                foreach (var cm in a.Xml.Descendants(Addin.Ns + "contextMenu").Where(x => (string)x.Attribute("idMso") == "ContextMenuText"))
                    foreach (var item in cm.Elements(Addin.Ns + "button"))
                    {
                        var ctl = ControlOf(item);
                        string vis = (string)item.Attribute("getVisible");
                        if (vis != null && !Convert.ToBoolean(a.Call(vis, ctl))) continue;
                        string get = (string)item.Attribute("getLabel");
                        var mi = new ToolStripMenuItem(get != null ? Convert.ToString(a.Call(get, ctl)) : (string)item.Attribute("label"));
                        string act = (string)item.Attribute("onAction");
                        mi.Click += (x, y) => a.Call(act, ctl);
                        menu.Items.Add(mi);
                    }
            // Cut and Copy are always disabled here, unlike Word's working commands.
            menu.Items.Add(new ToolStripMenuItem("Cut") { Enabled = false });
            menu.Items.Add(new ToolStripMenuItem("Copy") { Enabled = false });
            menu.Show(at, where);
        }
    }

    /// <summary>Word's document view: editable text with the marks shown; the caret is the Selection.</summary>
    class DocumentView : RichTextBox
    {
        readonly W.Document doc;
        string shown = "";
        bool rendering, editing, scheduled;
        Font under;
        readonly Timer poll = new Timer { Interval = 150 };
        int lastStart = -1, lastLength = -1;

        public DocumentView(W.Document doc, MainForm form)
        {
            this.doc = doc;
            HideSelection = false;
            Font = new Font(FontFamily.GenericSansSerif, 11f);
            doc.Changed += () => { if (!editing) Schedule(); };
            doc.Selection.Moved += () => { if (!editing) Schedule(); };
            HandleCreated += (a, b) => Render();
            TextChanged += (a, b) => FromView();
            poll.Tick += (a, b) => SyncSelection();
            poll.Start();
            MouseUp += (a, b) =>
            {
                if (b.Button != MouseButtons.Right) return;
                int i = GetCharIndexFromPosition(b.Location);
                if (i < SelectionStart || i > SelectionStart + SelectionLength) { Select(i, 0); }
                SyncSelection();
                form.ShowContextMenu(this, b.Location);
            };
        }

        static string Display(string t) { return t.Replace('\r', '\n').Replace('\v', '\n'); }

        void Schedule()
        {
            if (scheduled || !IsHandleCreated) return;
            scheduled = true;
            BeginInvoke((Action)Render);
        }

        static Color ColorOf(int bgr) { return bgr == W.Fmt.Automatic ? Color.Black : Color.FromArgb(bgr & 0xFF, (bgr >> 8) & 0xFF, (bgr >> 16) & 0xFF); }

        void Render()
        {
            scheduled = false;
            rendering = true;
            try
            {
                // Laid out afresh each time, as Mono can misplace the marks of lines typed into,
                // and Select, as SelectAll selects nothing while the caret is at the end. The last
                // paragraph mark is not shown, so the caret can't pass it.
                Text = "";
                Text = Display(doc.Length > 0 ? doc.Text.Remove(doc.Length - 1) : "");
                Select(0, TextLength);
                SelectionColor = Color.Black;
                SelectionFont = Font;
                under = under ?? new Font(Font, FontStyle.Underline);
                for (int i = 0; i < doc.Length;)
                    {
                        var f = doc.FormatAt(i);
                        int j = i + 1;
                        while (j < doc.Length && doc.FormatAt(j).Equals(f)) j++;
                        if (!f.Equals(W.Fmt.Plain))
                        {
                            Select(i, j - i);
                            SelectionColor = ColorOf(f.Color);
                            if (f.Underline != 0) SelectionFont = under;
                        }
                        i = j;
                    }
                shown = Text;
                Select(doc.Selection.Start, doc.Selection.End - doc.Selection.Start);
                lastStart = SelectionStart; lastLength = SelectionLength;
            }
            finally { rendering = false; }
        }

        /// <summary>Typing: the changed part of the view is written into the document.</summary>
        void FromView()
        {
            if (rendering) return;
            string now = Text;
            int p = 0, q = 0;
            while (p < now.Length && p < shown.Length && now[p] == shown[p]) p++;
            while (q < now.Length - p && q < shown.Length - p && now[now.Length - 1 - q] == shown[shown.Length - 1 - q]) q++;
            editing = true;
            try
            {
                doc.Range(p, shown.Length - q).Text = now.Substring(p, now.Length - p - q).Replace('\n', '\r');
                shown = now;
            }
            finally { editing = false; }
            SyncSelection();
        }

        void SyncSelection()
        {
            if (rendering || !IsHandleCreated || (SelectionStart == lastStart && SelectionLength == lastLength)) return;
            lastStart = SelectionStart; lastLength = SelectionLength;
            editing = true;
            try { doc.Application.Activate(doc); doc.Selection.Set(lastStart, lastStart + lastLength); }
            finally { editing = false; }
        }
    }

    /// <summary>Excel's grid: edits write the cells, the selected cells are the Selection.</summary>
    class SheetView : DataGridView
    {
        readonly X.Application app;
        bool filling;

        public SheetView(X.Application app)
        {
            this.app = app;
            AllowUserToAddRows = false;
            RowHeadersWidth = 60;
            app.Changed += () => { if (!filling && IsHandleCreated) BeginInvoke((Action)Fill); };
            HandleCreated += (a, b) => Fill();
            CellEndEdit += (a, b) =>
            {
                if (filling) return;
                filling = true;
                try { app.ActiveSheet.SetRaw(b.RowIndex + 1, b.ColumnIndex + 1, Convert.ToString(this[b.ColumnIndex, b.RowIndex].Value)); }
                finally { filling = false; }
            };
            SelectionChanged += (a, b) =>
            {
                if (filling || SelectedCells.Count == 0) return;
                var cells = SelectedCells.Cast<DataGridViewCell>().ToList();
                filling = true;
                try
                {
                    var sheet = app.ActiveSheet;
                    // Any set of selected grid cells becomes one rectangular block spanning them,
                    // where Excel keeps a Ctrl-click selection as separate areas.
                    app.Selection = new X.Range(sheet, cells.Min(c => c.RowIndex) + 1, cells.Min(c => c.ColumnIndex) + 1,
                        cells.Max(c => c.RowIndex) + 1, cells.Max(c => c.ColumnIndex) + 1);
                }
                finally { filling = false; }
            };
        }

        void Fill()
        {
            filling = true;
            try
            {
                var sheet = app.ActiveSheet;
                int rows = sheet.MaxRow + 5, cols = sheet.MaxCol + 2;
                if (ColumnCount != cols)
                {
                    Columns.Clear();
                    for (int c = 1; c <= cols; c++) Columns.Add("C" + c, ((char)('A' + c - 1)).ToString());
                }
                if (RowCount != rows) RowCount = rows;
                for (int r = 0; r < rows; r++)
                {
                    Rows[r].HeaderCell.Value = (r + 1).ToString();
                    for (int c = 0; c < cols; c++) this[c, r].Value = sheet.GetRaw(r + 1, c + 1);
                }
                var s = app.Selection;
                ClearSelection();
                foreach (var b in s.Blocks)
                    for (int r = b[0]; r <= b[2] && r <= rows; r++)
                        for (int c = b[1]; c <= b[3] && c <= cols; c++) this[c - 1, r - 1].Selected = true;
            }
            finally { filling = false; }
        }
    }

    /// <summary>PowerPoint's list of every slide's frames: the selected rows are the Selection (shapes).</summary>
    class SlideView : Panel
    {
        readonly P.Application app;
        readonly ListView list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false };
        readonly RichTextBox detail = new RichTextBox { Dock = DockStyle.Bottom, Height = 120, ReadOnly = true, HideSelection = false };
        bool filling;

        public SlideView(P.Application app)
        {
            this.app = app;
            list.Columns.Add("Slide", 60);
            list.Columns.Add("Text", 700);
            Controls.Add(list);
            Controls.Add(detail);
            app.Changed += () => { if (!filling && IsHandleCreated) BeginInvoke((Action)Fill); };
            HandleCreated += (a, b) => Fill();
            list.SelectedIndexChanged += (a, b) =>
            {
                if (filling) return;
                var rows = list.SelectedItems.Cast<ListViewItem>().Select(i => (Tuple<P.Slide, P.Shape>)i.Tag).ToList();
                filling = true;
                try { app.ActiveWindow.Selection.SelectShapes(rows.Count == 0 ? null : rows[0].Item1, rows.Where(r => r.Item1 == rows[0].Item1).Select(r => r.Item2)); }
                finally { filling = false; }
                ShowDetail();
            };
        }

        static IEnumerable<string> Texts(P.Shape s)
        {
            if (s.TextFrame != null) yield return s.TextFrame.Plain;
            if (s.GroupItems != null) foreach (var g in s.GroupItems.List) foreach (var t in Texts(g)) yield return t;
            if (s.Table != null)
                for (int r = 1; r <= s.Table.Rows.Count; r++)
                    for (int c = 1; c <= s.Table.Columns.Count; c++) yield return s.Table.Cell(r, c).Shape.TextFrame.Plain;
        }

        void Fill()
        {
            filling = true;
            try
            {
                var sel = app.ActiveWindow.Selection;
                list.Items.Clear();
                foreach (var slide in app.ActivePresentation.Slides.List)
                    foreach (var shape in slide.Shapes.List)
                    {
                        var item = new ListViewItem(new[] { slide.SlideIndex.ToString(), string.Join(" | ", Texts(shape)).Replace('\r', '¶') }) { Tag = Tuple.Create(slide, shape) };
                        item.Selected = sel.ShapeRange.List.Contains(shape) || (sel.TextRange != null && P.Selection.Holds(shape, sel.TextRange.Frame));
                        list.Items.Add(item);
                    }
                var current = list.Items.Cast<ListViewItem>().FirstOrDefault(i => ((Tuple<P.Slide, P.Shape>)i.Tag).Item1.SlideIndex == app.ActiveWindow.View.Slide);
                if (current != null) current.EnsureVisible();
            }
            finally { filling = false; }
            ShowDetail();
        }

        void ShowDetail()
        {
            var sel = app.ActiveWindow.Selection;
            if (sel.TextRange != null)
            {
                detail.Text = sel.TextRange.Frame.Plain.Replace('\r', '\n');
                detail.Select(sel.TextRange.From, sel.TextRange.Length);
            }
            else detail.Text = string.Join("\n\n", sel.ShapeRange.List.SelectMany(Texts)).Replace('\r', '\n');
        }
    }
}
