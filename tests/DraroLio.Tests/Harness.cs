using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DraroLio.Stubs.Office;
using DraroLio.Stubs.Server;
using Xunit;
using W = DraroLio.Stubs.Office.Word;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DraroLio.Tests
{
    /// <summary>
    /// The host's UI thread: a message loop with a main form, as Office has. Modal dialogs that
    /// show up are handed, in order, to the handlers a test queued; one nobody expected is
    /// recorded and closed with its first button.
    /// </summary>
    internal static class Ui
    {
        /// <summary>
        /// Created on the UI thread and null until Start has run; every Invoke goes through it.
        /// </summary>
        static Form main;
        /// <summary>
        /// Shared by the test thread (Expect) and the UI thread (Scan), so all access takes a lock
        /// on it.
        /// </summary>
        static readonly Queue<Action<Form>> handlers = new Queue<Action<Form>>();
        /// <summary>
        /// Forms already handed out, so a form still open at the next tick is not handled twice; it
        /// is never cleared.
        /// </summary>
        static readonly HashSet<Form> seen = new HashSet<Form>();
        /// <summary>
        /// Type name and text of each form that had no queued handler; Env.Reset clears it.
        /// </summary>
        public static readonly List<string> Unexpected = new List<string>();

        // Started on first use, not in a static constructor: the UI thread reads these fields,
        // and would wait for a running static constructor forever.
        static void Start()
        {
            if (main != null) return;
            // Set from Load, once the loop runs and main has a handle, so Invoke from the caller
            // cannot come too early.
            var ready = new ManualResetEvent(false);
            var t = new Thread(() =>
            {
                main = new Form { Text = "host", Width = 300, Height = 200, ShowInTaskbar = false };
                // A WinForms timer ticks on the UI thread, also inside the modal loop of a dialog
                // that a blocked callback opened, and that is how such dialogs get found.
                var scan = new System.Windows.Forms.Timer { Interval = 100 };
                scan.Tick += (a, b) => Scan();
                main.Load += (a, b) => { scan.Start(); ready.Set(); };
                Application.Run(main);
            });
            // WinForms needs an STA thread; as a background thread it does not keep the test
            // process alive.
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
            ready.WaitOne();
        }

        static void Scan()
        {
            // A copy, because handlers close forms and so change OpenForms.
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
            {
                // The host form, hidden forms, progress forms and forms already handled are never
                // given to a handler.
                if (f == main || !f.Visible || f is ProgressForm || seen.Contains(f)) continue;
                seen.Add(f);
                Action<Form> h;
                lock (handlers) h = handlers.Count > 0 ? handlers.Dequeue() : null;
                if (h == null)
                {
                    Unexpected.Add(f.GetType().Name + ": " + Message(f));
                    h = x => x.Close();
                }
                // The handler is posted to run after this tick on the same thread rather than
                // inside Scan.
                main.BeginInvoke(h, f);
            }
        }

        public static void Expect(params Action<Form>[] hs) { lock (handlers) foreach (var h in hs) handlers.Enqueue(h); }
        /// <summary>
        /// Session.Dispose polls this value to let queued handlers be used up.
        /// </summary>
        public static int Pending { get { lock (handlers) return handlers.Count; } }

        public static T Run<T>(Func<T> f)
        {
            // The lock makes sure concurrent first calls start only one UI thread.
            lock (handlers) Start();
            Exception error = null;
            T result = default(T);
            // Invoke blocks until f has run on the UI thread; an exception is caught there and
            // rethrown here with the original as its inner exception.
            main.Invoke((Action)(() => { try { result = f(); } catch (Exception ex) { error = ex; } }));
            if (error != null) throw new Exception("on the UI thread: " + error.Message, error);
            return result;
        }

        public static void Run(Action a) { Run(() => { a(); return true; }); }

        /// <summary>Lets the UI thread work (timers, background answers) until the condition holds.</summary>
        public static bool WaitFor(Func<bool> condition, int ms = 15000)
        {
            // The condition is evaluated on the UI thread every 100 ms; on timeout the method
            // returns false rather than throwing.
            var until = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < until)
            {
                if (Run(condition)) return true;
                Thread.Sleep(100);
            }
            return false;
        }

        public static string Message(Form f)
        {
            // A form type with a private msgbox_text field yields that text; any other form yields
            // its caption.
            var field = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            return field != null ? (string)field.GetValue(f) : f.Text;
        }

        /// <summary>A message box: its text goes to the list, and the named button (or the first) is clicked.</summary>
        public static Action<Form> Answer(List<string> into, string button = null)
        {
            // With button null, Click presses the first button.
            return f => { into.Add(Message(f)); Click(f, button); };
        }

        public static IEnumerable<Control> All(Control root)
        {
            // Depth-first, with each control yielded before its children.
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (var d in All(c)) yield return d;
            }
        }

        public static T Find<T>(Control root, string text) where T : Control
        {
            return All(root).OfType<T>().FirstOrDefault(c => c.Text == text);
        }

        public static void Click(Control root, string text = null)
        {
            // If the form keeps its buttons in a private "buttons" array, that array is used
            // (skipping nulls) instead of the control tree; a null text matches the first button.
            var mb = root.GetType().GetField("buttons", BindingFlags.NonPublic | BindingFlags.Instance);
            var buttons = mb != null ? ((Button[])mb.GetValue(root)).Where(b => b != null) : All(root).OfType<Button>();
            var target = buttons.FirstOrDefault(b => text == null || b.Text == text);
            if (target != null) { target.PerformClick(); return; }
            // Without a matching button, a LinkLabel with that exact text is clicked by calling
            // its protected OnLinkClicked for its first link; if there is none either, the method
            // throws.
            var link = All(root).OfType<LinkLabel>().FirstOrDefault(l => l.Text == text);
            if (link == null) throw new InvalidOperationException("no button " + text + " in " + root.GetType().Name);
            typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
        }
    }

    /// <summary>The server stand-in in-process, the add-in registered for Office, and clean settings.</summary>
    internal static class Env
    {
        /// <summary>
        /// Started once for the whole run, with limits high enough that ordinary tests never reach
        /// the quota.
        /// </summary>
        public static readonly SpellServer Server;

        static Env()
        {
            Server = new SpellServer { GuestLimit = 10000000, UserLimit = 10000000 }.Start();
            // Registers the add-in assembly once, so the hosts can load it as Office would.
            ComRegistry.Register(typeof(Connect).Assembly.Location, true);
        }

        public static void Reset()
        {
            Settings.OverrideServerUrl = Server.Url;
            Settings.Token = null;
            Settings.UiLang = "uz";
            L.Lang = "uz";
            Settings.AutoCheck = false;
            // The dictionary.txt file in Settings.Dir is deleted so that no test inherits it from
            // another.
            string dict = Path.Combine(Settings.Dir, "dictionary.txt");
            if (File.Exists(dict)) File.Delete(dict);
            Settings.DictionaryVersion++;
            Ui.Unexpected.Clear();
        }

        /// <summary>
        /// Signs in through ApiClient and stores the token, so later clients send it without any
        /// dialog.
        /// </summary>
        public static void SignIn(string email = "trial@example.com", string password = "trial123")
        {
            var api = new ApiClient();
            api.Login(email, password);
            Settings.Token = api.Token;
        }
    }

    /// <summary>An Office application opened on a document with the registered add-in loaded, as Office does.</summary>
    internal sealed class Session : IDisposable
    {
        public readonly AddinHost Host;
        public Session(string app, object application, bool panes = true)
        {
            Env.Reset();
            // The host creates controls, so it is built and started on the UI thread; with panes
            // false it has no task-pane factory and Pane stays null.
            Host = Ui.Run(() => new AddinHost(app, application, panes).Start());
        }
        /// <summary>
        /// Single throws unless exactly one add-in was loaded.
        /// </summary>
        public object Addin { get { return Host.Addins.Single().Instance; } }
        /// <summary>
        /// The content of the most recently created pane, or null when there is no factory or no
        /// pane yet.
        /// </summary>
        public SidePane Pane { get { return Host.Factory == null || Host.Factory.Panes.Count == 0 ? null : (SidePane)Host.Factory.Panes.Last().ContentControl; } }
        /// <summary>Calls a ribbon callback with the control object Office would pass.</summary>
        public object Call(string callback, string id, params object[] more)
        {
            var args = new object[] { new RibbonControl(id, Tag(id)) }.Concat(more).ToArray();
            // Returns only after every modal form the callback opened has been closed, so handlers
            // must be queued before this call.
            return Ui.Run(() => ComRegistry.Invoke(Addin, callback, args));
        }
        static string Tag(string id)
        {
            // The translate buttons carry the target language as their tag; every other id gets
            // null.
            switch (id) { case "DraroLioTrUzLatn": return "uz-latn"; case "DraroLioTrUzCyrl": return "uz-cyrl"; case "DraroLioTrRu": return "ru"; case "DraroLioTrEn": return "en"; default: return null; }
        }
        /// <summary>
        /// The pane shows flagged words as LinkLabels in a strikeout font, listed here in control
        /// order.
        /// </summary>
        public List<string> Cards { get { return Ui.Run(() => Ui.All(Pane).OfType<LinkLabel>().Where(l => l.Font.Strikeout).Select(l => l.Text).ToList()); } }
        /// <summary>
        /// Queued handlers get up to 3 seconds to be used before the settings are reset for the
        /// next test.
        /// </summary>
        public void Dispose() { Ui.Run(() => Host.Stop()); Ui.WaitFor(() => Ui.Pending == 0, 3000); Env.Reset(); }
    }

    internal static class Word
    {
        public static W.Application App(string text)
        {
            var app = new W.Application();
            app.Open(text, "test.txt");
            return app;
        }

        /// <summary>The marked spans of the document, as text.</summary>
        public static List<string> Marked(W.Document d)
        {
            var list = new List<string>();
            for (int i = 0; i < d.Length; i++)
            {
                // Collects maximal runs of characters whose Underline equals 11; after a run, i
                // moves to its end and the loop's i++ then skips position j, which is known not to
                // be marked.
                if (d.FormatAt(i).Underline != 11) continue;
                int j = i;
                while (j < d.Length && d.FormatAt(j).Underline == 11) j++;
                list.Add(d.Text.Substring(i, j - i));
                i = j;
            }
            return list;
        }
    }
}
