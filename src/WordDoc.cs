/*
 * Drives a Word document through late-bound Com calls. It picks a check scope, splits it into
 * paragraphs, finds a given occurrence of a word and marks it with text color and wavy underlines,
 * and later removes or detects those marks. It also writes translated segments back, copies the
 * document, and transliterates every distinct word by Find/Replace. Bulk edits run inside
 * disposable guards (KeepSavedState, NoTracking, UndoGroup), which record a document or
 * application setting on entry and restore it afterwards. OccurrenceIndex counts occurrences in
 * plain text, and FindInParagraph turns that index back into a Range.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraroLio
{
    /// <summary>
    /// A thin late-bound wrapper over the Word document.
    /// </summary>
    internal class WordDoc
    {
        /// <summary>
        /// Colors are BGR, as Word's Font.Color takes them. Unmark, ClearMarks and HasMarks
        /// recognise this code's own marks only by exact equality with these values, so the user's
        /// own colors are left alone.
        /// </summary>
        public const int MarkColor = 0x3B2FC6;         // BGR
        public const int TextMarkColor = 0x321EDC;     // BGR
        public const int GrammarMarkColor = 0xD04A2A;  // BGR
        const int wdColorBlack = 0;
        const int wdUndefined = 9999999;
        const int wdUnderlineNone = 0;
        const int wdUnderlineWavy = 11;
        /// <summary>
        /// Automatic color is 0xFF000000, which exceeds int.MaxValue, so unchecked reinterprets it
        /// as a negative int.
        /// </summary>
        const int wdColorAutomatic = unchecked((int)0xFF000000);
        /// <summary>
        /// Wrap and Replace codes passed positionally to Find.Execute.
        /// </summary>
        const int wdFindStop = 0;
        const int wdReplaceNone = 0;
        const int wdReplaceAll = 2;
        public readonly object App;
        public readonly object Doc;

        public WordDoc(object app)
        {
            App = app;
            // When no document is open, reading ActiveDocument throws; Doc is then left null
            // instead of the constructor failing.
            try { Doc = Com.Get(app, "ActiveDocument"); }
            catch { Doc = null; }
        }

        public WordDoc(object app, object doc) { App = app; Doc = doc; }

        /// <summary>The check scope: the selection if one is made, otherwise the whole document.</summary>
        public object Scope(out bool isSelection)
        {
            object sel = Com.Get(App, "Selection");
            int start = Com.Int(sel, "Start");
            int end = Com.Int(sel, "End");
            // A collapsed selection (caret only) has End equal to Start and falls back to the
            // whole document content.
            isSelection = end > start;
            return isSelection ? Com.Get(sel, "Range") : Com.Get(Doc, "Content");
        }

        public List<ParaRef> Paragraphs(object scope)
        {
            var list = new List<ParaRef>();
            object paras = Com.Get(scope, "Paragraphs");
            int n = Com.Int(paras, "Count");
            object p = Com.Get(paras, "First");
            // Next walks the document's paragraphs and is not bound to the scope, so Count caps
            // the walk at the scope's own paragraphs.
            for (int i = 0; i < n && p != null; p = Com.Call(p, "Next"), i++)
            {
                object r = Com.Get(p, "Range");
                list.Add(new ParaRef { Range = r, Text = Com.Str(r, "Text") ?? "" });
            }
            return list;
        }

        /// <summary>The index of <paramref name="word"/> occurrence that starts at <paramref name="before"/>.</summary>
        public static int OccurrenceIndex(string text, string word, int before)
        {
            // Counts bounded occurrences that start before the given position, which gives the
            // zero-based index of the occurrence starting there. Example: text "ab ab cab ab",
            // word "ab", before 10. The hits are at 0, 3 and 7; 7 is rejected because 'c' precedes
            // it, so the result is 2.
            int n = 0;
            // The search restarts at i + 1, not i + word.Length, so overlapping occurrences are
            // counted too.
            for (int i = text.IndexOf(word, StringComparison.Ordinal); i >= 0 && i < before;
                 i = text.IndexOf(word, i + 1, StringComparison.Ordinal))
            {
                if (Bounded(text, word, i)) n++;
            }
            return n;
        }

        internal static bool Bounded(string text, string word, int i)
        {
            // A side is checked only when the word itself starts or ends with a word character.
            // Positions outside the text count as non-word characters, so a word at the text's
            // edges is bounded.
            bool startBounded = !IsWordChar(word, 0) || !IsWordChar(text, i - 1);
            bool endBounded = !IsWordChar(word, word.Length - 1) || !IsWordChar(text, i + word.Length);
            return startBounded && endBounded;
        }

        static bool AllLetters(string w)
        {
            foreach (char c in w) if (!char.IsLetter(c)) return false;
            // An empty string is not all letters, so it never gets Word's whole-word matching.
            return w.Length > 0;
        }

        static bool IsWordChar(string t, int i)
        {
            if (i < 0 || i >= t.Length) return false;
            char c = t[i];
            // The listed apostrophe-like characters count as word characters, so a match touching
            // one is not bounded.
            return char.IsLetter(c) || "ʻʼ'".IndexOf(c) >= 0;
        }

        bool FindExecute(object range, string text, bool wholeWord, object replaceWith, int replace)
        {
            object find = Com.Get(range, "Find");
            // Clearing formatting first keeps criteria left by ClearMarks or HasMarks from
            // narrowing a text search.
            Com.Call(find, "ClearFormatting");
            if (replace != wdReplaceNone)
            {
                object repl = Com.Get(find, "Replacement");
                Com.Call(repl, "ClearFormatting");
            }
            // Arguments in Find.Execute order: text, MatchCase on, MatchWholeWord, no wildcards,
            // sounds-like or word forms, forward, stop at the range end, Format off, ReplaceWith,
            // Replace. On success, Word moves the range onto the match.
            return Convert.ToBoolean(Com.Call(find, "Execute",
                text, true, wholeWord, false, false, false, true, wdFindStop,
                false, replaceWith, replace));
        }

        /// <summary>The n-th occurrence of <paramref name="word"/> inside the paragraph, as a Range.</summary>
        public object FindInParagraph(ParaRef para, string word, int n)
        {
            int start = Com.Int(para.Range, "Start");
            int end = Com.Int(para.Range, "End");
            int pos = start;
            int seen = 0;
            // Word's whole-word option is used only for all-letter words; other words are checked
            // against the paragraph text with Bounded instead.
            bool wholeWord = AllLetters(word);
            while (pos < end)
            {
                // Each pass searches a fresh range from pos to the paragraph end.
                object r = Com.Call(Doc, "Range", pos, end);
                if (!FindExecute(r, word, wholeWord, Com.Missing, wdReplaceNone)) return null;
                int hs = Com.Int(r, "Start"), he = Com.Int(r, "End");
                // Find may run past the paragraph end or hand back a match that starts
                // before the scan position.
                if (he > end || hs < pos) return null;
                if (!wholeWord)
                {
                    string pt = Com.Str(para.Range, "Text");
                    // An unbounded hit is skipped without being counted, matching how
                    // OccurrenceIndex counts.
                    if (!Bounded(pt, word, hs - start)) { pos = he; continue; }
                }
                // n is zero-based: with n = 1, the first bounded hit increments seen and the
                // second is returned.
                if (seen == n) return r;
                seen++;
                pos = he;
            }
            return null;
        }

        /// <summary>
        /// Runs an operation that legitimately changes the Document.Saved flag and
        /// restores the flag afterwards, so it neither dirties a saved document nor
        /// makes Word prompt to save it on close.
        /// </summary>
        public void KeepSavedState(Action action)
        {
            // If Saved cannot be read, the document is treated as saved and the flag is forced
            // back to true. A document that was already dirty stays dirty.
            bool wasSaved = true;
            try { wasSaved = Convert.ToBoolean(Com.Get(Doc, "Saved")); } catch { }
            // The restore sits in finally, so it runs even when the action throws.
            try { action(); }
            finally { if (wasSaved) try { Com.Set(Doc, "Saved", true); } catch { } }
        }

        public void Mark(object range, bool spelling = true)
        {
            object font = Com.Get(range, "Font");
            // A grammar mark only adds an underline; a spelling mark also recolors the text.
            if (!spelling)
            {
                // An existing underline is kept, so the user's own underline is never overwritten.
                if (Com.Int(font, "Underline") == wdUnderlineNone)
                {
                    Com.Set(font, "Underline", wdUnderlineWavy);
                    Com.Set(font, "UnderlineColor", GrammarMarkColor);
                }
                return;
            }
            // If reading the color throws, the wdUndefined sentinel matches neither test and the
            // text color is left unchanged.
            int color = wdUndefined;
            try { color = Com.Int(font, "Color"); } catch { }
            if (color == wdColorAutomatic || color == wdColorBlack)
                Com.Set(font, "Color", TextMarkColor);
            if (Com.Int(font, "Underline") == wdUnderlineNone)
            {
                Com.Set(font, "Underline", wdUnderlineWavy);
                Com.Set(font, "UnderlineColor", MarkColor);
            }
        }

        public void Unmark(object range)
        {
            object font = Com.Get(range, "Font");
            // Each property is reset in its own try, so a failure on color still lets the
            // underline be cleared. A marked color goes back to automatic, not to whatever color
            // preceded it.
            try { if (Com.Int(font, "Color") == TextMarkColor) Com.Set(font, "Color", wdColorAutomatic); }
            catch { }
            try
            {
                int uc = Com.Int(font, "UnderlineColor");
                if (uc == MarkColor || uc == GrammarMarkColor)
                {
                    Com.Set(font, "Underline", wdUnderlineNone);
                    Com.Set(font, "UnderlineColor", wdColorAutomatic);
                }
            }
            catch { }
        }

        /// <summary>
        /// Removes every check mark from the document in one pass under a single tracking-off
        /// and saved-state guard: a new check starts from a clear slate.
        /// </summary>
        public void ClearAllMarks()
        {
            KeepSavedState(delegate
            {
                using (NoTracking())
                    ClearMarks(null);
            });
        }

        /// <summary>
        /// Removes the check marks over a scope: the text color and both the
        /// spelling and the grammar underlines. Must itself run under a tracking-off and
        /// saved-state guard.
        /// </summary>
        public void ClearMarks(object scope)
        {
            // Each pass gets a fresh range: Duplicate keeps the caller's scope from being moved by
            // Find, and a null scope means the whole content.
            Func<object> dup = () => scope != null
                ? Com.Get(scope, "Duplicate")
                : Com.Get(Doc, "Content");

            // pass 1: the color-marked text
            {
                object r = dup();
                object find = Com.Get(r, "Find");
                Com.Call(find, "ClearFormatting");
                Com.Set(Com.Get(find, "Font"), "Color", TextMarkColor);
                object repl = Com.Get(find, "Replacement");
                Com.Call(repl, "ClearFormatting");
                Com.Set(Com.Get(repl, "Font"), "Color", wdColorAutomatic);
                // An empty find and replace text with Format on matches by formatting alone and
                // changes only the formatting, leaving the text intact.
                Com.Call(find, "Execute", "", false, false, false, false, false, true, wdFindStop,
                    true, "", wdReplaceAll);
                // Clearing afterwards leaves no color criteria on the Find objects for later
                // searches.
                Com.Call(find, "ClearFormatting");
                Com.Call(repl, "ClearFormatting");
            }
            // pass 2 & 3: both underline colors
            foreach (int uc in new[] { MarkColor, GrammarMarkColor })
            {
                object r = dup();
                object find = Com.Get(r, "Find");
                Com.Call(find, "ClearFormatting");
                object font = Com.Get(find, "Font");
                // Only wavy underlines of exactly this color match, so other underlines survive.
                Com.Set(font, "Underline", wdUnderlineWavy);
                Com.Set(font, "UnderlineColor", uc);
                object repl = Com.Get(find, "Replacement");
                Com.Call(repl, "ClearFormatting");
                object rf = Com.Get(repl, "Font");
                Com.Set(rf, "Underline", wdUnderlineNone);
                Com.Set(rf, "UnderlineColor", wdColorAutomatic);
                Com.Call(find, "Execute", "", false, false, false, false, false, true, wdFindStop,
                    true, "", wdReplaceAll);
                Com.Call(find, "ClearFormatting");
                Com.Call(repl, "ClearFormatting");
            }
        }

        public bool HasMarks(object scope)
        {
            // The value 0 selects the text-color pass. The scope must not be null here, unlike in
            // ClearMarks. The first kind of mark found ends the search.
            foreach (int uc in new[] { 0, MarkColor, GrammarMarkColor })
            {
                object r = Com.Get(scope, "Duplicate");
                object find = Com.Get(r, "Find");
                Com.Call(find, "ClearFormatting");
                object font = Com.Get(find, "Font");
                if (uc == 0) Com.Set(font, "Color", TextMarkColor);
                else
                {
                    Com.Set(font, "Underline", wdUnderlineWavy);
                    Com.Set(font, "UnderlineColor", uc);
                }
                bool found = Convert.ToBoolean(Com.Call(find, "Execute",
                    "", false, false, false, false, false, true, wdFindStop,
                    true, "", wdReplaceNone));
                Com.Call(find, "ClearFormatting");
                if (found) return true;
            }
            return false;
        }

        sealed class TrackScope : IDisposable
        {
            readonly object doc;
            /// <summary>
            /// Tracking is switched off, and later back on, only if it was on. A failed read counts
            /// as off, so Dispose then does nothing.
            /// </summary>
            readonly bool was;
            public TrackScope(object doc)
            {
                this.doc = doc;
                try
                {
                    was = Convert.ToBoolean(Com.Get(doc, "TrackRevisions"));
                    if (was) Com.Set(doc, "TrackRevisions", false);
                }
                catch { was = false; }
            }
            public void Dispose()
            {
                if (!was) return;
                try { Com.Set(doc, "TrackRevisions", true); }
                catch { }
            }
        }

        /// <summary>
        /// Turns tracked changes off while the returned scope lives and back on when it
        /// is disposed, so text and mark changes are not recorded as revisions.
        /// </summary>
        public IDisposable NoTracking() { return new TrackScope(Doc); }

        /// <summary>
        /// Shows or hides Word's own spelling and grammar squiggles without changing
        /// the document's saved state.
        /// </summary>
        public bool WordSquigglesVisible
        {
            // If the setting cannot be read, the squiggles are reported as visible.
            get { try { return Convert.ToBoolean(Com.Get(Doc, "ShowSpellingErrors")); } catch { return true; } }
            set
            {
                KeepSavedState(delegate
                {
                    // Each setting is applied separately, so a failure on one still applies the
                    // other.
                    try { Com.Set(Doc, "ShowSpellingErrors", value); } catch { }
                    try { Com.Set(Doc, "ShowGrammaticalErrors", value); } catch { }
                });
            }
        }

        public void Select(object range) { Com.Call(range, "Select"); }

        public void ReplaceRange(object range, string text)
        {
            Com.Set(range, "Text", text);
        }

        /// <summary>
        /// The translation passages: non-empty text per paragraph, without the
        /// paragraph mark and clipped to the selection.
        /// </summary>
        public List<ParaRef> TranslationSegments(object scope, bool isSelection)
        {
            var list = new List<ParaRef>();
            int scopeStart = Com.Int(scope, "Start"), scopeEnd = Com.Int(scope, "End");
            foreach (var para in Paragraphs(scope))
            {
                int start = Com.Int(para.Range, "Start");
                // Trailing paragraph marks, cell-end marks and line feeds are trimmed, so
                // replacing the segment's text leaves the paragraph mark in place. Example:
                // "Salom\r" starting at 100 gives 100..105; a selection of 102..120 clips it to
                // 102..105.
                string text = (para.Text ?? "").TrimEnd('\r', '\u0007', '\n');
                int end = start + text.Length;
                if (isSelection) { start = Math.Max(start, scopeStart); end = Math.Min(end, scopeEnd); }
                if (end <= start) continue;
                object r = Com.Call(Doc, "Range", start, end);
                // The text is re-read from the clipped range, so Text matches exactly what
                // ReplaceSegments will compare.
                string clipped = Com.Str(r, "Text") ?? "";
                if (clipped.Trim().Length == 0) continue;   // images, page breaks, empty paragraphs
                list.Add(new ParaRef { Range = r, Text = clipped });
            }
            return list;
        }

        /// <summary>Writes the translated passages back, one bulk assignment per passage.</summary>
        public int ReplaceSegments(List<ParaRef> segs, List<string> translated, string undoName)
        {
            int n = 0;
            using (UndoGroup(undoName))
            {
                // Segments and translations are paired by index; extra items in the longer list
                // are ignored.
                for (int i = 0; i < segs.Count && i < translated.Count; i++)
                {
                    if (translated[i] == segs[i].Text) continue;
                    // A segment whose document text no longer matches the text captured earlier is
                    // logged and skipped rather than overwritten.
                    if ((Com.Str(segs[i].Range, "Text") ?? "") != segs[i].Text)
                    { Log.Write("tarjima: bo'lak o'zgargan, o'tkazildi #" + i); continue; }
                    // line breaks become manual line breaks inside the paragraph
                    Com.Set(segs[i].Range, "Text",
                        translated[i].Replace("\r\n", "\u000b").Replace('\n', '\u000b'));
                    n++;
                }
            }
            return n;
        }

        /// <summary>A new document holding a formatted copy of the whole current one, for translation.</summary>
        public WordDoc CopyToNewDocument()
        {
            object docs = Com.Get(App, "Documents");
            object nd = Com.Call(docs, "Add");
            object src = Com.Get(Doc, "Content");
            object dst = Com.Get(nd, "Content");
            // Assigning FormattedText copies the text with its formatting; the source document is
            // not changed.
            Com.Set(dst, "FormattedText", Com.Get(src, "FormattedText"));
            return new WordDoc(App, nd);
        }

        public IDisposable UndoGroup(string name) { return new UndoScope(App, name); }

        sealed class UndoScope : IDisposable
        {
            readonly object rec, app;
            readonly bool screen;
            /// <summary>
            /// Groups all edits until Dispose into one named undo entry and turns screen updating
            /// off. If UndoRecord is unavailable, rec stays null and no grouping happens. If
            /// ScreenUpdating cannot be read, Dispose sets it back to true.
            /// </summary>
            public UndoScope(object app, string name)
            {
                this.app = app;
                try
                {
                    rec = Com.Get(app, "UndoRecord");
                    Com.Call(rec, "StartCustomRecord", name);
                }
                catch { rec = null; }
                try
                {
                    screen = Convert.ToBoolean(Com.Get(app, "ScreenUpdating"));
                    Com.Set(app, "ScreenUpdating", false);
                }
                catch { screen = true; }
            }
            public void Dispose()
            {
                try { Com.Set(app, "ScreenUpdating", screen); } catch { }
                try { if (rec != null) Com.Call(rec, "EndCustomRecord"); } catch { }
            }
        }

        /// <summary>
        /// Converts every distinct word in the scope to the target alphabet and
        /// replaces the occurrences through Find/Replace, longest word first.
        /// </summary>
        public int Transliterate(Func<IList<string>, List<string>> convert, string target)
        {
            bool isSel;
            object scope = Scope(out isSel);
            // The word list and convert's result must align by index: converted[i] is the form of
            // words[i].
            var words = Tokenizer.UniqueWords(Com.Str(scope, "Text"));
            if (words.Count == 0) return 0;
            var converted = convert(words);
            var pairs = new List<KeyValuePair<string, string>>();
            for (int i = 0; i < words.Count; i++)
            {
                if (converted[i] == words[i]) continue;
                // Word's Find text and replacement text are limited to 255 characters, so longer
                // pairs are dropped.
                if (converted[i].Length > 255 || words[i].Length > 255) continue;
                pairs.Add(new KeyValuePair<string, string>(words[i], converted[i]));
            }
            if (pairs.Count == 0) return 0;
            // Longer words are replaced first. Otherwise a shorter word matched inside a longer
            // one, which is possible for apostrophe words searched without whole-word matching,
            // would alter the longer word before its own pass.
            pairs = pairs.OrderByDescending(p => p.Key.Length).ToList();
            int n = 0;
            using (UndoGroup(target == "latin"
                     ? L.T("Xato.uz: lotinga") : L.T("Xato.uz: kirillga")))
            {
                foreach (var p in pairs)
                {
                    object r = Com.Get(scope, "Duplicate");
                    // a word with an apostrophe is not matched as a whole word
                    bool wholeWord = !Tokenizer.HasApostrophe(p.Key);
                    // n counts pairs with at least one replacement, not individual occurrences.
                    if (FindExecute(r, p.Key, wholeWord, p.Value, wdReplaceAll)) n++;
                }
            }
            return n;
        }
    }
}
