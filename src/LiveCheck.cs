using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace DraroLio
{
    /// <summary>The "Microsoft Word" way: while the user writes, a paragraph that has just been
    /// changed is sent to the checker (with a delay when rapid typing continues), and the answer is
    /// turned into tracked revisions at once. When the text already exists in the cache, nothing is
    /// needed from the server, so the mark is shown at once. When the user is in the word, the
    /// failed word is left alone.</summary>
    internal sealed class LiveCheck
    {
        /// <summary>
        /// Tick runs this often, so each wait below is checked to within about half a second of its
        /// limit.
        /// </summary>
        public const int IntervalMs = 500;
        private const int PauseMs = 1000;
        private const int LongPauseMs = 3000;
        /// <summary>
        /// Longer paragraphs are never sent or cached, so they are never marked while typing.
        /// </summary>
        private const int MaxParaChars = 20000;
        /// <summary>
        /// The cache is cleared as a whole when it reaches this size, not trimmed, so after the
        /// clear every paragraph needs the server again.
        /// </summary>
        private const int CacheMax = 4000;
        private const int AppliedMax = 3000;
        private const int wdMainTextStory = 1;

        private readonly object app;
        /// <summary>The current paragraph. dirty is true before it has been sent.</summary>
        private object curDoc;
        private object curRange;
        private long curDocKey;
        private string curText;
        private bool curDirty;
        private DateTime curChangedAt;
        /// <summary>A correction that cannot be shown without hiding what the user is writing.</summary>
        private Deferred deferred;

        /// <summary>Result by paragraph text. With the same text it is shown at once, no questions.</summary>
        private readonly Dictionary<string, List<SpellError>> cache =
            new Dictionary<string, List<SpellError>>(StringComparer.Ordinal);
        /// <summary>
        /// Texts with a request in flight; a second Submit of the same text only joins the waiting
        /// list, so one text is sent once at a time.
        /// </summary>
        private readonly HashSet<string> pending = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Every range that asked for a text while it was pending; all of them are served when the
        /// one answer comes back.
        /// </summary>
        private readonly Dictionary<string, List<Target>> waiting =
            new Dictionary<string, List<Target>>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by document, paragraph start and text; the value is the set of marks last drawn
        /// there, so an identical redraw can be skipped.
        /// </summary>
        private readonly Dictionary<string, string> applied =
            new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Documents whose built-in squiggles were already turned off, so this is done once per
        /// document.
        /// </summary>
        private readonly HashSet<long> squigglesHidden = new HashSet<long>();
        private readonly HashSet<string> sessionIgnore = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly object gate = new object();
        private readonly Queue<Done> done = new Queue<Done>();

        private HashSet<string> dict = new HashSet<string>();
        private int dictVersion = -1;
        private DateTime pausedUntil = DateTime.MinValue;

        /// <summary>
        /// Shared across instances and bumped from the UI thread only, yet read as a counter, hence
        /// the Interlocked increment.
        /// </summary>
        internal static int Requests;

        public event Action<string> Notice;
        public event Action<object> Marked;
        private bool quotaNotified;
        private int errorsLogged;

        public LiveCheck(object app) { this.app = app; }

        /// <summary>Stable identity of a COM object while the window is alive.</summary>
        public static long Key(object com)
        {
            // Non-COM objects fall back to the runtime hash, which is stable for the object's life
            // but not unique.
            if (!Marshal.IsComObject(com)) return RuntimeHelpers.GetHashCode(com);
            // Two runtime wrappers of the same COM object give the same IUnknown pointer, which is
            // what makes the key stable; the reference taken here is released at once and only the
            // address is kept.
            var p = Marshal.GetIUnknownForObject(com);
            Marshal.Release(p);
            return p.ToInt64();
        }

        public void Remember(string text, List<SpellError> errors)
        {
            if (string.IsNullOrEmpty(text) || errors == null) return;
            // Clearing everything at the limit keeps the cache at no more than CacheMax entries
            // without tracking age.
            if (cache.Count >= CacheMax) cache.Clear();
            cache[text] = errors;
        }

        public List<SpellError> Lookup(string text)
        {
            List<SpellError> e;
            return text != null && cache.TryGetValue(text, out e) ? e : null;
        }

        public void IgnoreForSession(string word) { sessionIgnore.Add(word); }

        public bool IsIgnored(SpellError e)
        {
            // The dictionary is re-read only when its version changes, so a word added in settings
            // is ignored from the next check on.
            if (dictVersion != Settings.DictionaryVersion) { dict = Settings.Dictionary; dictVersion = Settings.DictionaryVersion; }
            if (sessionIgnore.Contains(e.Word)) return true;
            // The user dictionary suppresses spelling errors only; session ignores suppress every
            // kind.
            return e.Kind == "spelling" && dict.Contains(e.Word);
        }

        // ===== the COM parts: only the UI thread. tick is called by the windows timer. =========

        public void Tick()
        {
            try { TickCore(); }
            catch (Exception ex)
            {
                // Only the first 20 errors of the session are logged so a repeating failure cannot
                // flood the log.
                if (errorsLogged++ < 20) Log.Error("yozish paytida tekshirish", ex);
                // Any failure pauses checking for 5 seconds so a broken document is not retried on
                // every tick.
                pausedUntil = DateTime.Now.AddSeconds(5);
            }
        }

        private void TickCore()
        {
            DrainDone();
            // Turning auto-check off drops the tracked paragraph, so switching it back on starts
            // clean instead of sending stale text.
            if (!Settings.AutoCheck) { Forget(); return; }
            if (DateTime.Now < pausedUntil) return;

            object doc, sel;
            try { doc = Com.Get(app, "ActiveDocument"); sel = Com.Get(app, "Selection"); }
            catch { return; }
            // Only the main text is checked; headers, footnotes and comments are left alone.
            if (Com.Int(sel, "StoryType") != wdMainTextStory) return;

            HandleDeferred(sel);

            object para = ParagraphAt(sel);
            string text = Com.Str(para, "Text") ?? string.Empty;
            long key = Key(doc);
            int start = Com.Int(para, "Start");

            // The paragraph is matched by document and start position; typing inside it changes
            // the text but not the start.
            bool same = curRange != null && key == curDocKey && SafeStart(curRange) == start;
            if (same)
            {
                // The same paragraph: was it changed?
                if (text != curText)
                {
                    curText = text;
                    curDirty = true;
                    curChangedAt = DateTime.Now;
                }
            }
            else
            {
                // The user has left the paragraph: has what is being left been sent yet?
                if (curRange != null)
                {
                    string before = SafeText(curRange);
                    // The paragraph being left is sent if it is still marked dirty or its text
                    // changed since the last tick, so an edit made right before leaving is not
                    // lost.
                    if (curDirty || (before != null && before != curText)) Submit(curDoc, curRange);
                }
                // A newly entered paragraph starts clean: only edits made while in it cause a
                // send.
                curDoc = doc; curDocKey = key; curRange = para; curText = text; curDirty = false;
            }

            // Sending waits for the typing to rest: at least 3000 ms idle, or 1000 ms when the
            // caret sits after a finished word.
            if (!curDirty) return;
            var idle = (DateTime.Now - curChangedAt).TotalMilliseconds;
            // Stopped typing, or the word has just been finished with a space.
            if (idle >= LongPauseMs || (idle >= PauseMs && AtWordEnd(sel, para, text)))
            {
                // Cleared before Submit, so a failed Submit is not retried until the text changes
                // again.
                curDirty = false;
                Submit(curDoc, curRange);
            }
        }

        private void Forget()
        {
            // Both COM references are dropped so that no range from a closed or old document is
            // used later.
            curDoc = curRange = null; curText = null; curDirty = false; deferred = null;
        }

        private static object ParagraphAt(object rangeOrSel)
        {
            return Com.Get(Com.Get(Com.Get(rangeOrSel, "Paragraphs"), "First"), "Range");
        }

        private static int SafeStart(object range)
        {
            try { return Com.Int(range, "Start"); } catch { return -1; }
        }

        private static string SafeText(object range)
        {
            try { return Com.Str(range, "Text"); } catch { return null; }
        }

        /// <summary>Whether the caret is just after a letter; then the word is not finished and the check is put off.</summary>
        private static bool AtWordEnd(object sel, object para, string text)
        {
            try
            {
                var i = Com.Int(sel, "Start") - Com.Int(para, "Start") - 1;
                // A caret outside the paragraph text counts as a word end, so the check is not
                // blocked forever.
                if (i < 0 || i >= text.Length) return true;
                // Apostrophe-like marks count as part of a word, so a word such as one with ʻ in
                // it is not taken as finished at that mark.
                return !char.IsLetter(text[i]) && "ʻʼ'‘’`".IndexOf(text[i]) < 0;
            }
            catch { return true; }
        }

        /// <summary>Sends the paragraph to the worker, or at once when it is in the cache.</summary>
        private void Submit(object doc, object range)
        {
            // The same position can have moved (a paragraph being merged or split for marks).
            try { range = ParagraphAt(range); } catch { return; }
            string text = SafeText(range);
            // Empty, whitespace-only and over-long paragraphs are dropped here, so they never
            // reach the cache or the server.
            if (string.IsNullOrEmpty(text) || text.Trim().Length == 0 || text.Length > MaxParaChars) return;

            List<SpellError> cached;
            // A cached answer is drawn at once, with no server call and no pending entry.
            if ((cached = Lookup(text)) != null) { Apply(doc, range, text, cached); return; }

            List<Target> w;
            if (!waiting.TryGetValue(text, out w)) waiting[text] = w = new List<Target>();
            w.Add(new Target { Doc = doc, Range = range });
            // When the text is already pending, the range has only been added to the waiting list
            // above and the running request will serve it.
            if (!pending.Add(text)) return;

            // The dictionary must be read here on the UI thread; the copy below is what the worker
            // sends as words to ignore.
            IsIgnored(new SpellError { Word = string.Empty }); // load the dictionary in the UI thread
            var ignore = dict.ToList();
            Interlocked.Increment(ref Requests);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                var d = new Done { Text = text };
                try
                {
                    int count;
                    // One paragraph per request with a 15000 timeout; index 0 is the answer for
                    // that one text.
                    d.Result = new ApiClient().CheckBatch(new List<string> { text }, ignore, out count, 15000)[0];
                }
                catch (Exception ex) { d.Error = ex; }
                // The worker never touches COM or shared state; the answer is queued and read by
                // DrainDone on the UI thread.
                lock (gate) done.Enqueue(d);
            });
        }

        private void DrainDone()
        {
            List<Done> ds;
            lock (gate)
            {
                if (done.Count == 0) return;
                // The queue is copied and emptied under the lock, so the COM work below runs
                // without holding it.
                ds = done.ToList();
                done.Clear();
            }
            foreach (var d in ds)
            {
                // The pending flag is dropped even on error, so the same text can be sent again
                // once the pause ends.
                pending.Remove(d.Text);
                List<Target> targets;
                if (!waiting.TryGetValue(d.Text, out targets)) targets = new List<Target>();
                waiting.Remove(d.Text);

                if (d.Error != null)
                {
                    ApiException apiError = d.Error as ApiException;
                    if (apiError != null && apiError.IsQuota)
                    {
                        // A server that has stopped says so in every answer: stop checking for a while.
                        pausedUntil = DateTime.Now.AddMinutes(30);
                        Log.Write("yozish paytida tekshirish to'xtatildi: " + apiError.Message);
                        if (!quotaNotified && Notice != null)
                        {
                            quotaNotified = true;
                            Notice(apiError.Message);
                        }
                    }
                    else
                    {
                        // Other failures pause for 60 seconds after a network error and 20 seconds
                        // after anything else.
                        pausedUntil = DateTime.Now.AddSeconds(apiError != null && apiError.IsNetwork ? 60 : 20);
                        if (errorsLogged++ < 20) Log.Write("yozish paytida tekshirish: " + d.Error.Message);
                    }
                    continue;
                }

                // The answer is cached before the auto-check test, so it is still used if checking
                // is turned back on.
                Remember(d.Text, d.Result);
                if (!Settings.AutoCheck) continue;
                foreach (var t in targets)
                {
                    try
                    {
                        string now = SafeText(t.Range);
                        // Marks are drawn only where the text is unchanged; a changed current
                        // paragraph is made dirty so that it is sent again.
                        if (now == d.Text) Apply(t.Doc, t.Range, d.Text, d.Result);
                        else if (curRange != null && SafeStart(t.Range) == SafeStart(curRange)) curDirty = true;
                    }
                    catch (Exception ex) { if (errorsLogged++ < 20) Log.Error("belgilash", ex); }
                }
            }
        }

        // ===== showing ===============================================================

        private void Apply(object doc, object range, string text, List<SpellError> errors)
        {
            int start = Com.Int(range, "Start");
            int caret = -1;
            try
            {
                object sel = Com.Get(app, "Selection");
                // The caret counts only when this document is active; otherwise it stays -1 and no
                // error is deferred.
                if (Key(Com.Get(app, "ActiveDocument")) == Key(doc)) caret = Com.Int(sel, "Start") - start;
            }
            catch { }

            var desired = new List<SpellError>();
            var squiggly = new List<KeyValuePair<int, int>>();
            foreach (var e in errors)
            {
                if (IsIgnored(e)) continue;
                // An error touching the caret, including the position just after it, is held back
                // so the word being typed is not rewritten.
                if (caret >= e.Start && caret <= e.End + 1)
                {
                    squiggly.Add(new KeyValuePair<int, int>(e.Start, e.End + 1));
                    continue;
                }
                desired.Add(e);
            }

            // One correction is deferred at a time.
            deferred = squiggly.Count > 0
                ? new Deferred { Doc = doc, Range = range, Text = text, Zones = squiggly }
                : null;

            // Was the same result already left here? Then no rebuild (it would revert the squiggles).
            string place = Key(doc) + ":" + start + ":" + text;
            // A signature of start, end and first letter of the kind per mark; for example
            // 3-7s;12-15g for two marks.
            string signature = string.Join(";", desired.Select(e => e.Start + "-" + e.End + e.Kind[0]));
            string old;
            if (applied.TryGetValue(place, out old) && old == signature) return;
            // Cleared whole at the limit, which at worst causes one redraw of paragraphs already
            // marked.
            if (applied.Count >= AppliedMax) applied.Clear();

            var w = new WordDoc(app, doc);
            // No change fits: do not change anything at all, not even the saved condition.
            if (desired.Count == 0 && !w.HasMarks(range)) { applied[place] = signature; return; }

            // Rewriting the document must not change whether the document counts as saved.
            w.KeepSavedState(() =>
            {
                using (w.UndoGroup(L.T("Xato.uz: belgilash")))
                using (w.NoTracking())
                {
                    w.ClearMarks(range);
                    foreach (var e in desired)
                    {
                        object r = Resolve(w, range, text, e);
                        if (r == null) continue;
                        // A failed mark on one word must not stop the remaining marks of the
                        // paragraph.
                        try { w.Mark(r, e.IsSpelling); } catch { }
                    }
                }
            });
            // Recorded only after drawing, so a redraw that threw is tried again later.
            applied[place] = signature;
            if (desired.Count > 0 && Marked != null) { try { Marked(doc); } catch { } }

            // The red wavy lines of the spelling check are hidden once, so that the two do not show the same mistake.
            long docKey = Key(doc);
            if (desired.Count > 0 && !squigglesHidden.Contains(docKey))
            {
                squigglesHidden.Add(docKey);
                // Only hidden when marks were drawn, so a document with no mistakes keeps the
                // built-in wavy lines.
                w.WordSquigglesVisible = false;
            }
        }

        /// <summary>Shows the squiggly correction as soon as the user leaves that word.</summary>
        private void HandleDeferred(object sel)
        {
            if (deferred == null) return;
            var d = deferred;
            string now = SafeText(d.Range);
            // A changed text makes the held zones invalid; the next check of the new text decides
            // again.
            if (now != d.Text) { deferred = null; return; } // the user has left

            int caret;
            try
            {
                caret = Key(Com.Get(app, "ActiveDocument")) == Key(d.Doc)
                    ? Com.Int(sel, "Start") - Com.Int(d.Range, "Start") : -1;
            }
            catch { return; }
            // The caret is still inside a held word (both ends included), so nothing is drawn yet.
            if (d.Zones.Any(z => caret >= z.Key && caret <= z.Value)) return;

            deferred = null;
            List<SpellError> errors;
            // Apply runs with the current caret, so any word still touched is deferred again.
            if ((errors = Lookup(d.Text)) != null) Apply(d.Doc, d.Range, d.Text, errors);
        }

        /// <summary>Finds the failed word again: first by its present position, then by its place among this word's occurrences.</summary>
        public object Resolve(WordDoc w, object para, string text, SpellError e)
        {
            try
            {
                int start = Com.Int(para, "Start");
                object r = Com.Call(w.Doc, "Range", start + e.Start, start + e.End);
                // The reported offsets are trusted only if they still cover the same word;
                // otherwise the word is searched for by which occurrence it is.
                if (Com.Str(r, "Text") == e.Word) return r;
            }
            catch { }
            try { return w.FindInParagraph(new ParaRef { Range = para, Text = text }, e.Word, WordDoc.OccurrenceIndex(text, e.Word, e.Start)); }
            catch { return null; }
        }

        // ===== what is shown when the window opens ====================================

        /// <summary>The mistake the cursor stops on, from the results already collected: the window then does not check again.</summary>
        public Hit ErrorAtCursor()
        {
            object doc, sel;
            try { doc = Com.Get(app, "ActiveDocument"); sel = Com.Get(app, "Selection"); }
            catch { return null; }
            if (Com.Int(sel, "StoryType") != wdMainTextStory) return null;
            int s = Com.Int(sel, "Start"), e = Com.Int(sel, "End");

            object para = ParagraphAt(sel);
            string text = Com.Str(para, "Text") ?? string.Empty;
            List<SpellError> errors;
            if ((errors = Lookup(text)) == null) return null;
            int ps = Com.Int(para, "Start");
            foreach (var x in errors)
            {
                if (IsIgnored(x)) continue;
                // The whole selection must lie inside the error span; a selection reaching past
                // the word finds nothing.
                if (ps + x.Start <= s && e <= ps + x.End)
                    return new Hit { Doc = doc, Para = para, Text = text, Error = x };
            }
            return null;
        }

        /// <summary>A mistake and the paragraph it is in, as the cursor has it.</summary>
        public class Hit
        {
            public object Doc;
            public object Para;
            public string Text;
            public SpellError Error;
        }

        /// <summary>A paragraph that waits for the answer to its text.</summary>
        private class Target
        {
            public object Doc;
            public object Range;
        }

        private class Done
        {
            public string Text;
            public List<SpellError> Result;
            public Exception Error;
        }

        private class Deferred
        {
            public object Doc;
            public object Range;
            public string Text;
            public List<KeyValuePair<int, int>> Zones;
        }
    }
}
