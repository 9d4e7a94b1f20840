/*
 * Walks the shared error list, selecting each mistake in Word in turn. Advance takes the first
 * item not yet Done, finds it again in its paragraph by word and occurrence, and shows it.
 * Replace, Skip and Learn mark items Done and then call Advance. The list is changed in place:
 * Done flags are set, and Occurrence numbers shift after a replacement. When Advance runs out,
 * finished is set and closing reports how many words were replaced.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace DraroLio;

// The spelling dialog, for a check where no task pane can be made: it steps through the
// mistakes one by one, selecting each in the document.
internal class SpellDialog : Form
{
    private readonly WordDoc doc;
    private readonly List<ErrorItem> errors;
    private readonly RichTextBox context = new RichTextBox();
    private readonly ListBox suggestions = new ListBox();
    private readonly Label left = new Label();
    private readonly Button replace, replaceAll, skip, skipAll, learn, close;
    private ErrorItem current;
    private object currentRange;
    private int fixedCount;
    private bool finished;

    public SpellDialog(WordDoc doc, List<ErrorItem> errors)
    {
        this.doc = doc;
        this.errors = errors;
        Core.Dialog(this, L.T("Imlo tekshiruvi"), 560, 300);

        Label wordTitle = new Label { Text = L.T("Xato soʻz:"), Left = 16, Top = 12, Width = 340, ForeColor = Theme.Ink, Font = Theme.Bold };
        context.SetBounds(16, 34, 340, 90);
        context.ReadOnly = true;
        context.BackColor = Color.White;
        Label suggTitle = new Label { Text = L.T("Takliflar:"), Left = 16, Top = 134, Width = 340, ForeColor = Theme.Ink, Font = Theme.Bold };
        suggestions.SetBounds(16, 156, 340, 100);
        suggestions.DoubleClick += (a, b) => Replace(false);
        left.SetBounds(16, 266, 340, 20);
        left.ForeColor = Theme.Soft;

        replace = Theme.Btn(L.T("Almashtirish"), 366, 34, 180);
        replaceAll = Theme.Btn(L.T("Hammasini almashtirish"), 366, 68, 180);
        skip = Theme.Btn(L.T("Oʻtkazib yuborish"), 366, 112, 180);
        skipAll = Theme.Btn(L.T("Hammasini oʻtkazib yuborish"), 366, 146, 180);
        learn = Theme.Btn(L.T("Lugʻatga qoʻshish"), 366, 190, 180);
        close = Theme.Btn(L.T("Yopish"), 366, 258, 180);
        replace.Click += (a, b) => Replace(false);
        replaceAll.Click += (a, b) => Replace(true);
        skip.Click += (a, b) => Skip(false);
        skipAll.Click += (a, b) => Skip(true);
        learn.Click += (a, b) => Learn();
        close.Click += (a, b) => Close();
        CancelButton = close;
        Controls.AddRange(new Control[] { wordTitle, context, suggTitle, suggestions, left,
            replace, replaceAll, skip, skipAll, learn, close });
        // The first mistake is looked up on Load, so if none is left the dialog closes at once
        // with the finish message.
        Load += (a, b) => Advance();
    }

    /// <summary>Where the occurrence-th bounded match of the word starts, or -1: the inverse of WordDoc.OccurrenceIndex.</summary>
    public static int FindWord(string text, string word, int occurrence)
    {
        // Matches come from ordinal IndexOf, stepping one character at a time, and only those
        // WordDoc.Bounded accepts are counted. For text "ab xab ab" and word "ab", hits fall at 0,
        // 4 and 7; if Bounded rejects 4, occurrence 1 returns 7.
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(word) || occurrence < 0) return -1;
        int n = 0;
        for (int i = text.IndexOf(word, StringComparison.Ordinal); i >= 0;
             i = text.IndexOf(word, i + 1, StringComparison.Ordinal))
        {
            if (WordDoc.Bounded(text, word, i) && n++ == occurrence) return i;
        }
        return -1;
    }

    /// <summary>
    /// Evaluated afresh at each use; callers that set Done while looping copy it with ToList first.
    /// </summary>
    private IEnumerable<ErrorItem> Pending { get { return errors.Where(e => !e.Done); } }

    /// <summary>Moves to the next mistake still found in the document; closes when none is left.</summary>
    private void Advance()
    {
        foreach (ErrorItem e in Pending.ToList())
        {
            object range = null;
            // Any failure to locate the word counts as not found.
            try { range = doc.FindInParagraph(e.Para, e.Word, e.Occurrence); }
            catch { }
            // A mistake the text no longer holds is passed over.
            if (range == null) { e.Done = true; continue; }
            current = e;
            currentRange = range;
            doc.Select(range);
            ShowMistake(e);
            return;
        }
        finished = true;
        Close();
    }

    private void ShowMistake(ErrorItem e)
    {
        // Only trailing marks are cut and each vertical tab becomes one space, so positions
        // FindWord gives in this text match those in the paragraph.
        string text = (e.Para.Text ?? string.Empty).TrimEnd('\r', '\u0007', '\n').Replace('\u000B', ' ');
        context.Text = text;
        int i = FindWord(text, e.Word, e.Occurrence);
        if (i >= 0)
        {
            // The word is coloured, then the selection collapses to its start so the word isn't
            // shown highlighted.
            context.Select(i, e.Word.Length);
            context.SelectionColor = Theme.Red;
            context.SelectionFont = Theme.Bold;
            context.Select(i, 0);
        }
        suggestions.Items.Clear();
        // For non-spelling kinds the shown text goes through SidePane.ShowSpaces, but Replace
        // reads Suggestions at the same index, so the two lists must keep one entry each in the
        // same order.
        foreach (string s in e.Suggestions) suggestions.Items.Add(e.IsSpelling ? s : SidePane.ShowSpaces(s));
        if (suggestions.Items.Count > 0) suggestions.SelectedIndex = 0;
        replace.Enabled = replaceAll.Enabled = e.Suggestions.Count > 0;
        learn.Enabled = e.IsSpelling && e.CanLearn;
        // The count includes the mistake being shown.
        left.Text = L.F("Qolgan xatolar: {0}", Pending.Count());
    }

    private void Replace(bool all)
    {
        // Nothing happens without a selected suggestion.
        if (current == null || suggestions.SelectedIndex < 0) return;
        string with = current.Suggestions[suggestions.SelectedIndex];
        string word = current.Word;
        // All replacements from one click form a single undo step.
        using (doc.UndoGroup(L.T(Core.Brand + ": imlo")))
        {
            ReplaceOne(current, currentRange, with);
            if (all)
                foreach (ErrorItem e in Pending.Where(x => x.Word == word).ToList())
                {
                    object range = null;
                    try { range = doc.FindInParagraph(e.Para, e.Word, e.Occurrence); }
                    catch { }
                    if (range == null) { e.Done = true; continue; }
                    ReplaceOne(e, range, with);
                }
        }
        Advance();
    }

    private void ReplaceOne(ErrorItem e, object range, string with)
    {
        // Another pending item for the same word in the same paragraph with a higher occurrence is
        // then renumbered. If occurrences 0, 1 and 2 are all mistakes and 0 is replaced, the old 1
        // becomes 0 and the old 2 becomes 1, keeping FindInParagraph pointed at them.
        doc.ReplaceRange(range, with);
        // A later occurrence of the same word in the same paragraph is now one place earlier.
        foreach (ErrorItem other in errors)
            if (!other.Done && !ReferenceEquals(other, e) && ReferenceEquals(other.Para, e.Para)
                && other.Word == e.Word && other.Occurrence > e.Occurrence)
                other.Occurrence--;
        e.Done = true;
        fixedCount++;
    }

    private void Skip(bool all)
    {
        if (current == null) return;
        string word = current.Word;
        current.Done = true;
        // Skip all marks every pending item with the same word as Done.
        if (all) foreach (ErrorItem e in Pending.Where(x => x.Word == word).ToList()) e.Done = true;
        Advance();
    }

    private void Learn()
    {
        if (current == null) return;
        // The word goes into the local dictionary and is sent to the server in the background,
        // then every pending copy of it is skipped.
        Settings.AddToDictionary(current.Word);
        ApiClient.SuggestWordInBackground(current.Word);
        Skip(true);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        base.OnFormClosed(e);
        // finished is set only when Advance runs out, so closing with Yopish shows no message.
        if (finished)
            Core.Info(fixedCount > 0 ? L.F("Tekshiruv tugadi. {0} ta soʻz tuzatildi.", fixedCount) : L.T("Tekshiruv tugadi."));
    }
}
