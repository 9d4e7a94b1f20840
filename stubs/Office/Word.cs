// Stand-in for Word's object model: an in-memory document with per-character colour and
// underline, live ranges, paragraphs, the selection and Find. Only the members the add-in calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DraroLio.Stubs.Office.Word
{
    public struct Fmt
    {
        public const int Automatic = unchecked((int)0xFF000000);
        public int Color, Underline, UnderlineColor;
        public static readonly Fmt Plain = new Fmt { Color = Automatic, Underline = 0, UnderlineColor = Automatic };
    }

    public class Application
    {
        readonly List<Document> docs = new List<Document>();
        Document active;
        /// <summary>
        /// Version is fixed at "16.0" in this stub, while Word reports the version that is
        /// installed.
        /// </summary>
        public string Version { get { return "16.0"; } }
        public Documents Documents { get; private set; }
        public UndoRecord UndoRecord { get; } = new UndoRecord();
        /// <summary>
        /// ScreenUpdating is only stored here and changes nothing. In Word, setting it to false
        /// stops the screen from redrawing until it is set back to true.
        /// </summary>
        public bool ScreenUpdating { get; set; } = true;
        /// <summary>A document was opened or added (the window shows a tab for it).</summary>
        public event Action<Document> DocumentOpened;
        public event Action<Document> ActiveChanged;

        public Application() { Documents = new Documents(this); }

        public Document ActiveDocument
        {
            // Word reports a missing document as a COMException with this message. This stub
            // throws InvalidOperationException instead, so a catch written only for COMException
            // does not catch it here.
            get { if (active == null) throw new InvalidOperationException("This command is not available because no document is open."); return active; }
        }
        public Selection Selection { get { return ActiveDocument.Selection; } }
        public Window ActiveWindow { get { return ActiveDocument.Window; } }

        public IList<Document> All { get { return docs; } }

        public Document Open(string text, string name)
        {
            var d = new Document(this, text, name);
            docs.Add(d);
            Activate(d);
            if (DocumentOpened != null) DocumentOpened(d);
            return d;
        }

        public void Activate(Document d)
        {
            if (active == d) return;
            active = d;
            if (ActiveChanged != null) ActiveChanged(d);
        }
    }

    public class Documents
    {
        readonly Application app;
        internal Documents(Application app) { this.app = app; }
        public int Count { get { return app.All.Count; } }
        public Document Add() { return app.Open("", "Document" + (app.All.Count + 1)); }
    }

    public class UndoRecord
    {
        public int Depth { get; private set; }
        public string LastName { get; private set; }
        /// <summary>
        /// This stub only counts nesting depth and keeps the last name. In Word, the edits made
        /// between StartCustomRecord and EndCustomRecord become one entry that a single undo
        /// reverts, and this stub has no undo at all.
        /// </summary>
        public void StartCustomRecord(string name) { Depth++; LastName = name; }
        public void EndCustomRecord() { if (Depth > 0) Depth--; }
    }

    public class Window
    {
        public Document Document { get; internal set; }
        public string Caption { get { return Document.Name; } }
    }

    public class Document
    {
        readonly StringBuilder text = new StringBuilder();
        readonly List<Fmt> fmt = new List<Fmt>();
        readonly List<WeakReference> live = new List<WeakReference>();
        int pruneAt = 64;

        public Application Application { get; private set; }
        public string Name { get; private set; }
        public Window Window { get; private set; }
        public Selection Selection { get; private set; }
        public bool Saved { get; set; } = true;
        /// <summary>
        /// TrackRevisions and the two Show flags are only stored. Replace and Format never read
        /// them, so edits are never recorded as revisions and nothing is marked, unlike Word.
        /// </summary>
        public bool TrackRevisions { get; set; }
        public bool ShowSpellingErrors { get; set; } = true;
        public bool ShowGrammaticalErrors { get; set; } = true;
        /// <summary>Text or formatting changed.</summary>
        public event Action Changed;

        /// <summary>One paragraph a line; every paragraph ends in '\r', the last one too.</summary>
        internal Document(Application app, string content, string name)
        {
            Application = app;
            Name = name;
            string t = (content ?? "").Replace("\r\n", "\n").TrimEnd('\n').Replace('\n', '\r') + "\r";
            text.Append(t);
            for (int i = 0; i < t.Length; i++) fmt.Add(Fmt.Plain);
            Window = new Window { Document = this };
            Selection = new Selection(new Range(this, 0, 0));
        }

        public int Length { get { return text.Length; } }
        public string Text { get { return text.ToString(); } }
        public Fmt FormatAt(int i) { return fmt[i]; }
        public Range Content { get { return new Range(this, 0, text.Length); } }
        public Range Range(int Start, int End) { return new Range(this, Start, End); }

        internal void Track(Range r)
        {
            if (live.Count >= pruneAt) { live.RemoveAll(w => !w.IsAlive); pruneAt = Math.Max(64, live.Count * 2); }
            live.Add(new WeakReference(r));
        }

        internal string Sub(int s, int e) { return text.ToString(s, e - s); }

        internal void Touch() { Saved = false; if (Changed != null) Changed(); }

        /// <summary>Replaces [s, e) with new text; the new text takes the formatting of the span's
        /// first character (or of the one before an insertion). Live ranges move as in Word.</summary>
        internal void Replace(int s, int e, string with, IList<Fmt> formats, Range self)
        {
            with = with ?? "";
            Fmt f = s < e ? fmt[s] : s > 0 ? fmt[s - 1] : (fmt.Count > 0 ? fmt[0] : Fmt.Plain);
            text.Remove(s, e - s).Insert(s, with);
            fmt.RemoveRange(s, e - s);
            fmt.InsertRange(s, formats ?? Enumerable.Repeat(f, with.Length).ToList());
            int n = with.Length, delta = n - (e - s);
            foreach (var w in live)
            {
                var r = w.Target as Range;
                if (r == null || r == self) continue;
                r.MoveFor(s, e, n, delta);
            }
            if (self != null) self.SetSpan(s, s + n);
            Touch();
        }

        internal void Format(int s, int e, Func<Fmt, Fmt> change)
        {
            for (int i = s; i < e; i++) fmt[i] = change(fmt[i]);
            if (e > s) Touch();
        }

        internal int ParaStart(int p)
        {
            int i = Math.Min(p, text.Length) - 1;
            while (i >= 0 && text[i] != '\r') i--;
            return i + 1;
        }
        internal int ParaEnd(int p)
        {
            int i = Math.Max(p, 0);
            while (i < text.Length && text[i] != '\r') i++;
            return Math.Min(i + 1, text.Length);
        }
    }

    public class Range
    {
        internal readonly Document Doc;
        int start, end;
        Find find;

        internal Range(Document doc, int s, int e)
        {
            Doc = doc;
            SetSpan(s, e);
            doc.Track(this);
        }

        internal void SetSpan(int s, int e)
        {
            start = Math.Max(0, Math.Min(s, Doc.Length));
            end = Math.Max(start, Math.Min(e, Doc.Length));
        }

        internal void MoveFor(int s, int e, int n, int delta)
        {
            start = Move(start, s, e, n, delta, true);
            end = Math.Max(start, Move(end, s, e, n, delta, false));
        }

        /// <summary>Where a live position goes when [s, e) is replaced by n characters (Word and PowerPoint alike).</summary>
        internal static int Move(int p, int s, int e, int n, int delta, bool isStart)
        {
            if (p <= s) return p;
            if (p >= e) return p + delta;
            return isStart ? s : s + n;
        }

        public Document Document { get { return Doc; } }
        public int Start { get { return start; } set { SetSpan(value, Math.Max(value, end)); } }
        public int End { get { return end; } set { SetSpan(start, value); } }
        public string Text { get { return Doc.Sub(start, end); } set { Doc.Replace(start, end, value, null, this); } }
        public Range Duplicate { get { return new Range(Doc, start, end); } }
        public Paragraphs Paragraphs { get { return new Paragraphs(Doc, start, end); } }
        public Font Font { get { return new Font(this); } }
        public Find Find { get { return find ?? (find = new Find(this)); } }
        public void Select() { Doc.Application.Activate(Doc); Doc.Selection.Set(start, end); }

        /// <summary>Get: a detached copy of the text with its formatting; set: replaces the span with one.</summary>
        public object FormattedText
        {
            get
            {
                var copy = new Document(Doc.Application, "", "copy");
                var fs = Enumerable.Range(start, end - start).Select(Doc.FormatAt).ToList();
                copy.Replace(0, copy.Length, Text, fs, null);
                return copy.Content;
            }
            set
            {
                var src = (Range)value;
                var fs = Enumerable.Range(src.start, src.end - src.start).Select(src.Doc.FormatAt).ToList();
                Doc.Replace(start, end, src.Text, fs, this);
            }
        }
    }

    public class Paragraphs
    {
        readonly Document doc;
        readonly int start, end;
        internal Paragraphs(Document doc, int s, int e) { this.doc = doc; start = s; end = e; }

        public int Count
        {
            get
            {
                int n = 0;
                for (int p = doc.ParaStart(start); p < doc.Length && (p <= start || p < end); p = doc.ParaEnd(p)) n++;
                return Math.Max(1, n);
            }
        }
        public Paragraph First { get { return new Paragraph(doc, Math.Min(start, doc.Length - 1)); } }
    }

    public class Paragraph
    {
        readonly Document doc;
        internal Paragraph(Document doc, int at)
        {
            this.doc = doc;
            Range = new Range(doc, doc.ParaStart(at), doc.ParaEnd(at));
        }
        public Range Range { get; private set; }
        public Paragraph Next() { return Range.End >= doc.Length ? null : new Paragraph(doc, Range.End); }
    }

    public class Selection
    {
        readonly Range range;
        internal Selection(Range range) { this.range = range; }
        internal Document Doc { get { return range.Doc; } }
        /// <summary>The caret or selection moved (the window shows it).</summary>
        public event Action Moved;

        public void Set(int s, int e)
        {
            // The caret never goes past the last paragraph mark: placed there, it stands just before it.
            int last = Math.Max(0, Doc.Length - 1);
            range.SetSpan(Math.Min(s, last), e > s ? e : Math.Min(s, last));
            if (Moved != null) Moved();
        }

        public int Start { get { return range.Start; } set { Set(value, Math.Max(value, range.End)); } }
        public int End { get { return range.End; } set { Set(range.Start, value); } }
        public Range Range { get { return new Range(Doc, range.Start, range.End); } }
        /// <summary>
        /// StoryType is always 1, the main text story, in this stub. Word returns the story the
        /// selection is actually in, such as a header or a footnote.
        /// </summary>
        public int StoryType { get { return 1; } }
        public Paragraphs Paragraphs { get { return range.Paragraphs; } }
        public string Text { get { return range.Text; } }
    }

    public class Font
    {
        public const int Undefined = 9999999;
        readonly Range r;
        internal Font(Range r) { this.r = r; }

        int Read(Func<Fmt, int> pick)
        {
            int s = r.Start, e = r.End;
            if (e <= s) return pick(r.Doc.FormatAt(Math.Min(s, r.Doc.Length - 1)));
            int v = pick(r.Doc.FormatAt(s));
            for (int i = s + 1; i < e; i++) if (pick(r.Doc.FormatAt(i)) != v) return Undefined;
            return v;
        }

        public int Color { get { return Read(f => f.Color); } set { r.Doc.Format(r.Start, r.End, f => { f.Color = value; return f; }); } }
        public int Underline { get { return Read(f => f.Underline); } set { r.Doc.Format(r.Start, r.End, f => { f.Underline = value; return f; }); } }
        public int UnderlineColor { get { return Read(f => f.UnderlineColor); } set { r.Doc.Format(r.Start, r.End, f => { f.UnderlineColor = value; return f; }); } }
    }

    /// <summary>Find's formatting criteria, or a replacement's formatting: only what was set since ClearFormatting counts.</summary>
    public class FindFont
    {
        internal int? color, underline, underlineColor;
        public int Color { get { return color ?? Font.Undefined; } set { color = value; } }
        public int Underline { get { return underline ?? Font.Undefined; } set { underline = value; } }
        public int UnderlineColor { get { return underlineColor ?? Font.Undefined; } set { underlineColor = value; } }
        internal void Clear() { color = underline = underlineColor = null; }
        internal bool Any { get { return color != null || underline != null || underlineColor != null; } }
        internal bool Meets(Fmt f)
        {
            return (color == null || f.Color == color) && (underline == null || f.Underline == underline)
                && (underlineColor == null || f.UnderlineColor == underlineColor);
        }
        internal Fmt Apply(Fmt f)
        {
            if (color != null) f.Color = color.Value;
            if (underline != null) f.Underline = underline.Value;
            if (underlineColor != null) f.UnderlineColor = underlineColor.Value;
            return f;
        }
    }

    public class Replacement
    {
        public FindFont Font { get; } = new FindFont();
        public void ClearFormatting() { Font.Clear(); }
    }

    public class Find
    {
        readonly Range r;
        internal Find(Range r) { this.r = r; }
        public FindFont Font { get; } = new FindFont();
        public Replacement Replacement { get; } = new Replacement();
        public void ClearFormatting() { Font.Clear(); }

        static bool Flag(object o) { return o != null && o != Type.Missing && Convert.ToBoolean(o); }
        static bool WordChar(string text, int i) { return i >= 0 && i < text.Length && char.IsLetterOrDigit(text[i]); }

        /// <summary>Searches forward inside the range only. Replace 0 moves the range onto the first
        /// match; Replace 2 replaces every match (or, with an empty text, changes formatting only).</summary>
        public bool Execute(object FindText = null, object MatchCase = null, object MatchWholeWord = null,
            object MatchWildcards = null, object MatchSoundsLike = null, object MatchAllWordForms = null,
            object Forward = null, object Wrap = null, object Format = null, object ReplaceWith = null,
            object Replace = null)
        {
            // MatchWildcards, MatchSoundsLike, MatchAllWordForms, Forward and Wrap are accepted
            // but never read. The search is always a literal, forward one that ends at the range
            // end, whereas Word honours these options.
            Document d = r.Doc;
            string what = FindText as string ?? "";
            bool format = Flag(Format);
            int replace = Replace == null || Replace == Type.Missing ? 0 : Convert.ToInt32(Replace);
            string text = d.Text;
            int s = r.Start, e = r.End;
            var found = new List<KeyValuePair<int, int>>();
            if (what.Length == 0)
            {
                if (!format || !Font.Any) return false;
                for (int i = s; i < e; i++)
                {
                    if (!Font.Meets(d.FormatAt(i))) continue;
                    int j = i;
                    while (j < e && Font.Meets(d.FormatAt(j))) j++;
                    found.Add(new KeyValuePair<int, int>(i, j));
                    i = j;
                }
            }
            else
            {
                var cmp = Flag(MatchCase) ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
                for (int i = text.IndexOf(what, s, cmp); i >= 0 && i + what.Length <= e; i = text.IndexOf(what, i + 1, cmp))
                {
                    int j = i + what.Length;
                    if (Flag(MatchWholeWord) && (WordChar(text, i - 1) || WordChar(text, j))) continue;
                    if (format && Enumerable.Range(i, what.Length).Any(k => !Font.Meets(d.FormatAt(k)))) continue;
                    found.Add(new KeyValuePair<int, int>(i, j));
                    i = j - 1;
                }
            }
            if (found.Count == 0) return false;
            // Any nonzero Replace value replaces every match here. In Word, 1 (wdReplaceOne)
            // replaces only the first match and 2 (wdReplaceAll) replaces them all.
            if (replace == 0)
            {
                r.Start = found[0].Key; r.End = found[0].Value;
                return true;
            }
            string with = ReplaceWith as string;
            for (int k = found.Count - 1; k >= 0; k--)
            {
                int a = found[k].Key, b = found[k].Value;
                if (what.Length > 0 && with != null)
                {
                    Fmt f = d.FormatAt(a);
                    if (format) f = Replacement.Font.Apply(f);
                    d.Replace(a, b, with, Enumerable.Repeat(f, with.Length).ToList(), null);
                }
                else if (format) d.Format(a, b, Replacement.Font.Apply);
            }
            return true;
        }
    }
}
