/*
 * Shows the results of a spelling check in a task pane that the host creates through COM, one card
 * per error, and turns each click into an event instead of acting on the document itself. The
 * owner subscribes to those events and answers by calling ShowErrors, Remove, SetStatus, SetBusy,
 * MarkStale or Clear. The full error list is kept beside a map from each error to its card, and
 * the status counts are always recomputed from the items' Done flags and the last word count.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Drawing = System.Drawing;

namespace DraroLio;

// The add-in's side pane: a list of errors from the last check.
// Each card shows the error kind, a word-in-context snippet, and the
// suggestions as separate buttons; clicking one replaces the error.
[ComVisible(true), Guid(ClsId),
 ProgId(ProgIdName), ClassInterface(ClassInterfaceType.AutoDispatch)]
public class SidePane : UserControl
{
    public const string ClsId = "617B140D-8F93-4349-B8B0-A65A274F060D";
    public const string ProgIdName = "DraroLio.TaskPane";
    /// <summary>
    /// Caps the cards built per check; with 100 errors, 80 cards appear, followed by a note that 20
    /// more remain.
    /// </summary>
    public const int MaxCards = 80;
    /// <summary>
    /// Each new pane overwrites this, so it points at the most recently constructed one.
    /// </summary>
    internal static SidePane LastCreated;

    private readonly Label status = new Label();
    private readonly Label account = new Label();
    private readonly LinkLabel clear;
    private readonly FlowLayoutPanel list = new FlowLayoutPanel();
    private readonly Button recheck = new Button();
    /// <summary>
    /// Only errors that got a card are keys here, so items beyond MaxCards have no entry.
    /// </summary>
    private readonly Dictionary<ErrorItem, Control> cards = new Dictionary<ErrorItem, Control>();
    /// <summary>
    /// Holds every item handed to ShowErrors, done or not; the counts filter on Done.
    /// </summary>
    private List<ErrorItem> errors = new List<ErrorItem>();
    /// <summary>
    /// Lets MarkStale write its notice only once; ShowErrors resets it.
    /// </summary>
    private bool stale;
    private int lastWords;

    public SidePane()
    {
        LastCreated = this;
        Font = Theme.Base;
        BackColor = Color.White;
        AutoScaleMode = AutoScaleMode.Font;

        Panel top = new Panel { Dock = DockStyle.Top, Height = 92, BackColor = Color.White,
            Padding = new Padding(12, 10, 12, 6) };
        Label title = new Label
        {
            Text = "xato.uz", Font = new Drawing.Font("Segoe UI", 12f, FontStyle.Bold),
            ForeColor = Theme.Ink, AutoSize = true, Left = 12, Top = 8
        };
        status.SetBounds(12, 36, 300, 20);
        status.ForeColor = Theme.Soft;
        status.Text = L.T("Hujjat hali tekshirilmagan.");
        recheck.Text = L.T("Imloni tekshirish");
        recheck.SetBounds(12, 58, 150, 28);
        recheck.AutoSize = true;
        recheck.MinimumSize = new Size(150, 28);
        recheck.FlatStyle = FlatStyle.Flat;
        recheck.BackColor = Theme.Ink;
        recheck.ForeColor = Color.White;
        recheck.FlatAppearance.BorderSize = 0;
        recheck.Click += (a, b) => Raise(CheckRequested);
        clear = new LinkLabel
        {
            Text = L.T("Tozalash"), AutoSize = true, Left = 172, Top = 64,
            LinkColor = Theme.Soft
        };
        // Keeps the clear link 10 pixels right of the button when its autosized width changes, for
        // example after a longer translated caption.
        recheck.SizeChanged += (a, b) => clear.Left = recheck.Right + 10;
        clear.LinkClicked += (a, b) => Raise(ClearRequested);
        top.Controls.AddRange(new Control[] { title, status, recheck, clear });

        Panel line = new Panel { Dock = DockStyle.Top, Height = 1,
            BackColor = Color.FromArgb(228, 230, 238) };

        list.Dock = DockStyle.Fill;
        list.FlowDirection = FlowDirection.TopDown;
        list.WrapContents = false;
        list.AutoScroll = true;
        list.BackColor = Color.White;
        list.Padding = new Padding(8, 6, 8, 6);
        list.Resize += (a, b) => FitWidths();

        Panel bottom = new Panel { Dock = DockStyle.Bottom, Height = 30,
            BackColor = Color.FromArgb(245, 246, 250) };
        account.SetBounds(12, 7, 300, 18);
        account.ForeColor = Theme.Soft;
        account.Cursor = Cursors.Hand;
        account.Click += (a, b) => Raise(AccountRequested);
        bottom.Controls.Add(account);

        // Docked controls are laid out from the last added to the first, so bottom and top take
        // their strips, the thin line settles under top, and the list, added first, fills what
        // remains.
        Controls.Add(list);
        Controls.Add(line);
        Controls.Add(top);
        Controls.Add(bottom);
    }

    internal event Action CheckRequested, ClearRequested, AccountRequested;
    internal event Action<ErrorItem> SelectRequested;
    internal event Action<ErrorItem, string> ReplaceRequested;
    internal event Action<ErrorItem, bool> SkipRequested;

    private static void Raise(Action a) { if (a != null) a(); }
    /// <summary>
    /// An empty list with zero words means no check has run yet; otherwise the cards are rebuilt
    /// from the not-done items so their texts pick up the new language, which also drops done items
    /// from errors.
    /// </summary>
    internal void ApplyLanguage()
    {
        recheck.Text = L.T("Imloni tekshirish");
        clear.Text = L.T("Tozalash");
        if (errors.Count == 0 && lastWords == 0)
            SetStatus(L.T("Hujjat hali tekshirilmagan."));
        else ShowErrors(errors.Where(x => !x.Done).ToList(), lastWords);
    }
    /// <summary>
    /// Example: a 300 pixel wide list with 16 pixels of horizontal padding and a 17 pixel scrollbar
    /// gives 300 - 16 - 17 - 4 = 263; narrower lists bottom out at 160.
    /// </summary>
    private int CardWidth { get { return Math.Max(160, list.ClientSize.Width - list.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 4); } }

    internal void SetStatus(string text, bool error = false)
    {
        status.Text = text;
        status.ForeColor = error ? Theme.Red : Theme.Soft;
    }

    internal void SetAccount(string text) { account.Text = text; }

    internal string StatusText { get { return status.Text; } }

    internal void SetBusy(bool busy)
    {
        recheck.Enabled = !busy;
        Cursor = busy ? Cursors.WaitCursor : Cursors.Default;
        // Repaints at once, so the disabled button and the wait cursor show without waiting for
        // the message loop.
        Update();
    }

    internal void MarkStale()
    {
        if (stale) return;
        stale = true;
        SetStatus(L.T("Matn oʻzgardi: yangi xatolar matnda belgilangan. Roʻyxatni yangilash uchun «Imloni tekshirish»ni bosing."));
    }

    internal void ShowErrors(List<ErrorItem> items, int words)
    {
        stale = false;
        errors = items;
        list.SuspendLayout();
        foreach (Control c in list.Controls.Cast<Control>().ToList()) c.Dispose();
        list.Controls.Clear();
        cards.Clear();
        foreach (ErrorItem e in items.Take(MaxCards))
        {
            Control card = BuildCard(e);
            cards[e] = card;
            list.Controls.Add(card);
        }
        if (items.Count > MaxCards)
        {
            list.Controls.Add(new Label
            {
                Text = L.F("Yana {0} ta xato bor. Tuzatgach, qayta tekshiring.",
                    items.Count - MaxCards),
                AutoSize = true, ForeColor = Theme.Soft, Margin = new Padding(4, 8, 4, 4)
            });
        }
        // Layout is suspended while cards are added so the list lays out once; FitWidths then
        // sizes the new cards.
        list.ResumeLayout();
        FitWidths();
        UpdateCount(words);
    }

    /// <summary>
    /// A negative words keeps lastWords. Example: 12 open items, 3 of them not spelling, give 9
    /// spelling and 3 punctuation or grammar errors; with no open items the status reports either
    /// no errors found (empty list, words counted) or that all were reviewed.
    /// </summary>
    private void UpdateCount(int words = -1)
    {
        if (words >= 0) lastWords = words;
        int shown = errors.Count(x => !x.Done);
        if (shown == 0)
            SetStatus(errors.Count == 0 && lastWords > 0
                ? L.F("Xato topilmadi. {0} ta soʻz tekshirildi.", lastWords)
                : L.T("Hamma xatolar koʻrib chiqildi."));
        else
        {
            int minor = errors.Count(x => !x.Done && !x.IsSpelling);
            SetStatus(minor > 0
                ? L.F("{0} ta soʻz: {1} ta imlo, {2} ta tinish/grammatika xatosi.",
                    lastWords, shown - minor, minor)
                : L.F("{0} ta soʻz: {1} ta imlo xatosi.", lastWords, shown));
        }
    }

    private Control BuildCard(ErrorItem e)
    {
        FlowLayoutPanel card = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(0, 0, 0, 8), Padding = new Padding(10, 8, 8, 8),
            BackColor = Color.FromArgb(255, 250, 235)
        };

        Color blue = Color.FromArgb(42, 74, 208);
        // Spelling errors show in red; other kinds show in blue with their spaces made visible,
        // since such an error may be a space itself.
        LinkLabel word = new LinkLabel
        {
            Text = e.IsSpelling ? e.Word : ShowSpaces(e.Word), AutoSize = true,
            Font = new Drawing.Font("Segoe UI", 11f, FontStyle.Bold | FontStyle.Strikeout),
            LinkColor = e.IsSpelling ? Theme.Red : blue,
            ActiveLinkColor = e.IsSpelling ? Theme.Red : blue,
            LinkBehavior = LinkBehavior.NeverUnderline, Margin = new Padding(0, 0, 0, 2)
        };
        word.LinkClicked += (a, b) => { if (SelectRequested != null) SelectRequested(e); };
        card.Controls.Add(word);

        // The kind label and the AI marker share one line, joined by a bullet only when both are
        // present.
        if (!string.IsNullOrEmpty(e.Label) || e.IsDeep)
            card.Controls.Add(new Label
            {
                Text = (e.Label ?? string.Empty)
                    + (e.IsDeep ? (string.IsNullOrEmpty(e.Label) ? string.Empty : "  •  ")
                        + L.T("Sunʼiy intellekt") : string.Empty),
                AutoSize = true, ForeColor = Theme.Soft,
                Font = new Drawing.Font("Segoe UI", 8f), Margin = new Padding(0, 0, 0, 2)
            });
        // Controls tagged wrap get a width cap in FitWidths, so their text wraps inside the card.
        if (!string.IsNullOrEmpty(e.Message))
            card.Controls.Add(new Label
            {
                Text = e.Message, AutoSize = true, ForeColor = blue,
                Margin = new Padding(0, 0, 0, 4), Tag = "wrap"
            });

        Label ctx = new Label
        {
            Text = Snippet(e), AutoSize = true, ForeColor = Theme.Soft,
            Margin = new Padding(0, 0, 0, 6), Tag = "wrap"
        };
        ctx.Click += (a, b) => { if (SelectRequested != null) SelectRequested(e); };
        card.Controls.Add(ctx);

        FlowLayoutPanel sugg = new FlowLayoutPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true,
            Margin = new Padding(0), Tag = "wrap"
        };
        if (e.Suggestions.Count == 0)
            sugg.Controls.Add(new Label { Text = L.T("Taklif topilmadi"), AutoSize = true,
                ForeColor = Theme.Soft });
        // Only the first suggestion is drawn bold on a filled background, marking it as the lead
        // choice.
        bool first = true;
        foreach (string s in e.Suggestions)
        {
            Button b = new Button
            {
                Text = e.IsSpelling ? s : ShowSpaces(s), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlatStyle = FlatStyle.Flat,
                Font = new Drawing.Font("Segoe UI", 10f, first ? FontStyle.Bold : FontStyle.Regular),
                BackColor = first ? Theme.Ink : Color.White,
                ForeColor = first ? Color.White : Theme.Ink,
                Margin = new Padding(0, 0, 6, 6), Padding = new Padding(4, 0, 4, 0),
                Cursor = Cursors.Hand
            };
            b.FlatAppearance.BorderColor = Theme.Ink;
            string choice = s;
            b.Click += (a, args) => { if (ReplaceRequested != null) ReplaceRequested(e, choice); };
            sugg.Controls.Add(b);
            first = false;
        }
        card.Controls.Add(sugg);

        FlowLayoutPanel secondary = new FlowLayoutPanel
        {
            AutoSize = true, WrapContents = false, Margin = new Padding(0, 2, 0, 0)
        };
        LinkLabel skip = new LinkLabel
        {
            Text = L.T("Oʻtkazib yuborish"),
            AutoSize = true, LinkColor = Theme.Soft, Margin = new Padding(0, 0, 14, 0)
        };
        // The flag tells the owner whether to only skip (false) or also add the word to the
        // dictionary (true).
        skip.LinkClicked += (a, b) => { if (SkipRequested != null) SkipRequested(e, false); };
        secondary.Controls.Add(skip);
        LinkLabel add = new LinkLabel { Text = L.T("Lugʻatga qoʻshish"), AutoSize = true,
            LinkColor = Theme.Soft };
        add.LinkClicked += (a, b) => { if (SkipRequested != null) SkipRequested(e, true); };
        // The dictionary link is built for every card but shown only for spelling errors that
        // allow learning.
        if (e.IsSpelling && e.CanLearn) secondary.Controls.Add(add);
        card.Controls.Add(secondary);

        return card;
    }

    /// <summary>
    /// Whitespace-only text becomes one ␣ per character, or a single ␣ with the localized word for
    /// space when it is one character; otherwise only ordinary spaces are replaced, so a b becomes
    /// a␣b and tabs stay as they are.
    /// </summary>
    internal static string ShowSpaces(string s)
    {
        if (s.Trim().Length == 0)
            return s.Length == 1 ? "␣ (" + L.T("boʻsh joy") + ")"
                : string.Concat(Enumerable.Repeat("␣", s.Length));
        return s.Replace(' ', '␣');
    }

    private static string Snippet(ErrorItem e)
    {
        // Trailing paragraph-end characters are stripped so they neither widen the window nor show
        // in the label.
        string text = (e.Para.Text ?? string.Empty).TrimEnd('\r', '\u0007', '\n');
        // The error's own occurrence is located first, then the first ordinal match; with no match
        // at all the card shows no context.
        int i = SpellDialog.FindWord(text, e.Word, e.Occurrence);
        if (i < 0) i = text.IndexOf(e.Word, StringComparison.Ordinal);
        if (i < 0) return string.Empty;
        // Example: a 5-letter word at index 100 of a 300-character text gives from 60 and to 145,
        // so both ends get an ellipsis.
        int from = Math.Max(0, i - 40), to = Math.Min(text.Length, i + e.Word.Length + 40);
        return (from > 0 ? "…" : string.Empty)
            + text.Substring(from, to - from).Replace('\r', ' ').Replace('\u000B', ' ')
            + (to < text.Length ? "…" : string.Empty);
    }

    // Let wrapped labels grow to the card width, and cards to the list width.
    private void FitWidths()
    {
        int w = CardWidth;
        foreach (Control card in list.Controls)
        {
            // Equal minimum and maximum widths pin each card to the list width, and a height of 0
            // leaves height unbounded; wrapped controls get 20 pixels less to clear the card's 18
            // pixels of horizontal padding.
            card.MinimumSize = new Size(w, 0);
            card.MaximumSize = new Size(w, 0);
            foreach (Control c in card.Controls)
                if (c.Tag as string == "wrap")
                    c.MaximumSize = new Size(w - 20, 0);
        }
    }

    internal void Remove(ErrorItem e)
    {
        Control c;
        // Items without a card, such as those past MaxCards, only trigger the recount; it reads
        // Done flags, so an item must already be marked done to leave the totals.
        if (cards.TryGetValue(e, out c))
        {
            list.Controls.Remove(c);
            c.Dispose();
            cards.Remove(e);
        }
        UpdateCount();
    }

    internal void Clear()
    {
        // ShowErrors also resets lastWords to 0; the status it sets is then replaced.
        ShowErrors(new List<ErrorItem>(), 0);
        SetStatus(L.T("Belgilar olib tashlandi."));
    }
}
