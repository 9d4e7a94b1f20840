/*
 * Runs a Word COM add-in that finds spelling and style mistakes through a server, converts Uzbek
 * between Latin and Cyrillic script, and translates text, all driven from a ribbon tab, a side
 * pane and the right-click menu. Word calls the IDTExtensibility2 lifecycle methods, which create
 * the LiveCheck and start a 500 ms timer that refreshes the ribbon and ticks the live checker.
 * Ribbon and pane actions go through Safe to Check, the Clear methods, Translit and Translate.
 * Check marks the mistakes in the document and lists them in a SidePane kept per Word window in
 * panes. Later pane and context-menu actions find each mistake again by paragraph, word and
 * occurrence.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using DraroLio.Interop;

namespace DraroLio
{
    /// <summary>
    /// Microsoft Word uchun XATO.uz qoʻshimchasi: xatolarni topish, oʻzbekchani lotin va kirill
    /// yozuvi oʻrtasida oʻgirish.
    /// </summary>
    [ComVisible(true)]
    [Guid(ClsId)]
    [ProgId("DraroLio.Connect")]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    public class Connect : IDTExtensibility2, IRibbonExtensibility, ICustomTaskPaneConsumer
    {
        /// <summary>
        /// A const so it can serve as the argument of the Guid attribute above.
        /// </summary>
        public const string ClsId = "19831AB8-51DF-4053-ACF2-481D9F434DBF";

        // Word has a separate right-click menu for plain text, for text in a table and for a list.
        private static readonly string[] ContextMenus =
        {
            "ContextMenuText",
            "ContextMenuTextTable",
            "ContextMenuList",
        };

        /// <summary>
        /// The shortcut menu: five suggestions, "Skip", and "Add to dictionary". The
        /// buttons stay hidden until the right-click lands on a mistake, and their
        /// texts are filled in when the menu opens.
        /// </summary>
        private static string ContextXml()
        {
            // For each right-click menu index m, emits five suggestion buttons
            // "DraroLioCtx{m}S{i}", then "…Skip", "…Learn" and a separator, all placed before
            // Word's Cut item. For example, m = 1 and i = 3 gives "DraroLioCtx1S3". Every button
            // shares the same three callbacks, which tell the buttons apart by this ID.
            var s = new System.Text.StringBuilder();
            for (int m = 0; m < ContextMenus.Length; m++)
            {
                s.Append("    <contextMenu idMso=\"" + ContextMenus[m] + "\">\n");
                for (int i = 0; i < CtxSuggestions; i++)
                    s.Append("      <button id=\"DraroLioCtx" + m + "S" + i + "\" getLabel=\"GetCtxLabel\" getVisible=\"GetCtxVisible\" onAction=\"OnCtx\" insertBeforeMso=\"Cut\"/>\n");
                s.Append("      <button id=\"DraroLioCtx" + m + "Skip\" getLabel=\"GetCtxLabel\" getVisible=\"GetCtxVisible\" onAction=\"OnCtx\" insertBeforeMso=\"Cut\"/>\n");
                s.Append("      <button id=\"DraroLioCtx" + m + "Learn\" getLabel=\"GetCtxLabel\" getVisible=\"GetCtxVisible\" onAction=\"OnCtx\" insertBeforeMso=\"Cut\"/>\n");
                s.Append("      <menuSeparator id=\"DraroLioCtx" + m + "Sep\" insertBeforeMso=\"Cut\"/>\n");
                s.Append("    </contextMenu>\n");
            }
            return s.ToString();
        }

        /// <summary>
        /// Shared by the large buttons so that each one takes its label, tooltip and tooltip body
        /// from the Texts table by control ID.
        /// </summary>
        private const string Tips = "getLabel=\"GetLabel\" getScreentip=\"GetScreentip\" getSupertip=\"GetSupertip\"";

        /// <summary>
        /// Built once at type initialisation and handed to Office by GetCustomUI. Static
        /// initialisers run in text order, so ContextMenus must stay declared above this field:
        /// ContextXml reads it while this string is being built. The dynamic attributes
        /// (getVisible, getPressed, getLabel) are asked again only after RefreshRibbon invalidates
        /// the ribbon.
        /// </summary>
        public static readonly string RibbonXml =
@"<customUI xmlns=""http://schemas.microsoft.com/office/2009/07/customui"" onLoad=""OnRibbonLoad"">
  <ribbon>
    <tabs>
      <tab id=""DraroLioTab"" label=""Xato.uz"">
        <group id=""DraroLioSpell"" getLabel=""GetLabel"">
          <button id=""DraroLioCheck"" size=""large"" getImage=""GetImage"" onAction=""OnCheck"" " + Tips + @"/>
          <button id=""DraroLioDeep"" size=""large"" getImage=""GetImage"" onAction=""OnDeep"" getVisible=""GetDeepVisible"" " + Tips + @"/>
          <toggleButton id=""DraroLioAuto"" size=""large"" getImage=""GetImage"" onAction=""OnAutoToggle"" getPressed=""GetAutoPressed"" " + Tips + @"/>
          <button id=""DraroLioClear"" size=""large"" getImage=""GetImage"" onAction=""OnClear"" " + Tips + @"/>
          <button id=""DraroLioFullClear"" size=""large"" getImage=""GetImage"" onAction=""OnFullClear"" " + Tips + @"/>
        </group>
        <group id=""DraroLioScript"" getLabel=""GetLabel"">
          <button id=""DraroLioLatin"" size=""large"" getImage=""GetImage"" onAction=""OnLatin"" " + Tips + @"/>
          <button id=""DraroLioCyrillic"" size=""large"" getImage=""GetImage"" onAction=""OnCyrillic"" " + Tips + @"/>
        </group>
        <group id=""DraroLioTranslate"" getLabel=""GetLabel"">
          <menu id=""DraroLioTranslateMenu"" size=""large"" getImage=""GetImage"" itemSize=""normal"" " + Tips + @">
            <button id=""DraroLioTrUzLatn"" tag=""uz-latn"" getLabel=""GetLabel"" getImage=""GetImage"" onAction=""OnTranslate""/>
            <button id=""DraroLioTrUzCyrl"" tag=""uz-cyrl"" getLabel=""GetLabel"" getImage=""GetImage"" onAction=""OnTranslate""/>
            <button id=""DraroLioTrRu"" tag=""ru"" getLabel=""GetLabel"" getImage=""GetImage"" onAction=""OnTranslate""/>
            <button id=""DraroLioTrEn"" tag=""en"" getLabel=""GetLabel"" getImage=""GetImage"" onAction=""OnTranslate""/>
          </menu>
        </group>
        <group id=""DraroLioAccount"" getLabel=""GetLabel"">
          <button id=""DraroLioUser"" size=""large"" getImage=""GetImage"" onAction=""OnAccount"" " + Tips + @"/>
          <button id=""DraroLioSettings"" size=""large"" getImage=""GetImage"" onAction=""OnSettings"" " + Tips + @"/>
        </group>
      </tab>
    </tabs>
  </ribbon>
  <contextMenus>
" + ContextXml() + @"  </contextMenus>
</customUI>";

        /// <summary>
        /// The Word Application object, reached late-bound through the Com helpers. It is null
        /// before OnConnection and after OnDisconnection, and OnTimer returns early while it is
        /// null.
        /// </summary>
        private object app;
        /// <summary>
        /// The IRibbonUI handed over in OnRibbonLoad. RefreshRibbon does nothing until it is set.
        /// </summary>
        private object ribbon;
        /// <summary>
        /// Static, so visual styles are enabled at most once per process even if the add-in
        /// connects again.
        /// </summary>
        private static bool stylesEnabled;

        // ------------------------------------------------------------ lifecycle

        public Connect() { }

        /// <summary>
        /// Called during COM registration of the assembly. The work is delegated to Registration.
        /// </summary>
        [ComRegisterFunction]
        public static void ComRegister(Type type) { Registration.Register(); }

        /// <summary>
        /// The counterpart of ComRegister, called when the assembly is unregistered.
        /// </summary>
        [ComUnregisterFunction]
        public static void ComUnregister(Type type) { Registration.Unregister(); }

        /// <summary>
        /// Stores the application, logs the environment and creates the live checker. Its Notice
        /// and Marked events are wired here, so they are wired before any timer tick can reach
        /// live.
        /// </summary>
        public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
        {
            app = application;
            ApiClient.ClientName = "word";
            string version = "?";
            // If the Version property cannot be read, the log line keeps "?" rather than failing
            // the connection.
            try { version = Com.Str(application, "Version"); } catch { }
            // IntPtr.Size × 8 yields the bitness of the Word process: 4 bytes gives 32, 8 bytes
            // gives 64.
            Log.Write("Word " + version + ", " + (IntPtr.Size * 8) + "-bit, .NET "
                + Environment.Version + ", " + Environment.OSVersion
                + ", server " + Settings.ServerUrl + ", til " + Settings.UiLang);
            if (!stylesEnabled)
            {
                try { System.Windows.Forms.Application.EnableVisualStyles(); } catch { }
                // Set even when EnableVisualStyles threw, so there is no second attempt.
                stylesEnabled = true;
            }
            // live must exist before OnStartupComplete starts the timer, because OnTimer calls
            // live.Tick with no null check.
            live = new LiveCheck(app);
            live.Notice += ShowNotice;
            live.Marked += OnLiveMarked;
            // Loaded after Word started, the add-in gets no OnStartupComplete.
            if (connectMode == ext_ConnectMode.AfterStartup) OnStartupComplete(ref custom);
        }

        // A live check marked the document the pane shows: the pane's list is now out of date.
        private void OnLiveMarked(object doc)
        {
            // Only the pane of the active window is considered. Any other window's pane stays as
            // it is.
            PaneState st = CurrentPane();
            if (st == null || st.Doc == null) return;
            // Compares the two documents by LiveCheck.Key, not by reference. If the pane has no
            // document, or shows a different one, the mark is ignored.
            if (st.Doc.Doc == null || LiveCheck.Key(st.Doc.Doc) != LiveCheck.Key(doc)) return;
            st.Pane.MarkStale();
        }

        private void ShowNotice(string message)
        {
            // Shown as an error status in the active window's pane when it has one, otherwise as a
            // message box through Core.Info.
            PaneState st = CurrentPane();
            if (st != null) st.Pane.SetStatus(message, true);
            else Core.Info(message);
        }

        public void OnDisconnection(ext_DisconnectMode removeMode, ref Array custom)
        {
            // Unloaded by the user, the add-in gets no OnBeginShutdown.
            if (removeMode == ext_DisconnectMode.UserClosed) OnBeginShutdown(ref custom);
            // After the timer is disposed and app is nulled, any tick still queued returns
            // immediately in OnTimer.
            try { if (timer != null) { timer.Stop(); timer.Dispose(); } } catch { }
            timer = null; app = null; ribbon = null;
        }

        /// <summary>
        /// Required by IDTExtensibility2; nothing happens here.
        /// </summary>
        public void OnAddInsUpdate(ref Array custom) { }

        /// <summary>
        /// Starts the update and feature loading, then a WinForms Timer. Its Tick runs on the
        /// thread that created it, so OnTimer's COM calls stay on Word's UI thread.
        /// </summary>
        public void OnStartupComplete(ref Array custom)
        {
            Updater.StartBackgroundCheck();
            Core.LoadFeaturesInBackground();
            timer = new Timer { Interval = 500 };
            timer.Tick += (a, b) => OnTimer();
            timer.Start();
        }

        public void OnBeginShutdown(ref Array custom)
        {
            // The timer stops first so no live tick runs while marks are being cleared.
            try { if (timer != null) timer.Stop(); } catch { }
            Updater.ApplyOnShutdown();
            // Marks of a check whose list is still open are not left behind in the document.
            foreach (var st in panes.Values)
            {
                try
                {
                    // Only panes that still list an unfinished mistake are cleared. Each pane has
                    // its own try, so one failure does not stop the rest.
                    if (st.Doc != null && st.Errors.Any(e => !e.Done)) st.Doc.ClearAllMarks();
                }
                catch { }
            }
        }

        // ------------------------------------------------------------ task pane

        private object ctpFactory;
        /// <summary>
        /// One pane state per Word window, keyed by LiveCheck.Key of that window.
        /// </summary>
        private readonly Dictionary<long, PaneState> panes = new Dictionary<long, PaneState>();

        private class PaneState
        {
            /// <summary>
            /// The CustomTaskPane object returned by the factory's CreateCTP. Its Visible and Width
            /// are set late-bound.
            /// </summary>
            public object Ctp;
            public SidePane Pane;
            public WordDoc Doc;          // The document our marks live in (it stays open while focus wanders).
            public List<ErrorItem> Errors = new List<ErrorItem>();
            /// <summary>
            /// Null means it has not been captured yet. The first Check stores Word's setting and
            /// ClearDoc resets it to null. This keeps a second Check from recording the "off" state
            /// that the first one left behind.
            /// </summary>
            public bool? SquigglesBefore; // Word's own red lines, as the user had them.
        }

        /// <summary>
        /// Until Office calls this, EnsurePane returns null and checking falls back to the dialog.
        /// </summary>
        public void CTPFactoryAvailable(object factory) { ctpFactory = factory; }

        // ------------------------------------------------------------ live features

        private Timer timer;
        private LiveCheck live;
        /// <summary>
        /// The last Core.FeaturesVersion acted on. A change causes one ribbon refresh.
        /// </summary>
        private int featuresSeen;

        /// <summary>
        /// Skips work while Core.Busy is set. When the features version has moved, it invalidates
        /// the ribbon so callbacks such as GetDeepVisible and GetLabel are asked again. It then
        /// lets the live checker run one step.
        /// </summary>
        private void OnTimer()
        {
            if (Core.Busy || app == null) return;
            if (featuresSeen != Core.FeaturesVersion)
            {
                featuresSeen = Core.FeaturesVersion;
                RefreshRibbon();
            }
            live.Tick();
        }

        // ------------------------------------------------------------ ribbon

        public string GetCustomUI(string ribbonID) { return RibbonXml; }

        /// <summary>
        /// Named in the onLoad attribute of RibbonXml. Office calls it once with the IRibbonUI.
        /// </summary>
        public void OnRibbonLoad(object ribbonUI) { ribbon = ribbonUI; }

        private void RefreshRibbon()
        {
            // Invalidate makes Office ask every get* callback again. A failure is swallowed,
            // because a stale ribbon is not fatal.
            try { if (ribbon != null) Com.Call(ribbon, "Invalidate"); } catch { }
        }

        // --- Ribbon texts come from a table ---------------------------------------------
        // A label, a tooltip (screentip) and its body (supertip) per control.

        private static readonly Dictionary<string, RibbonText> Texts = new Dictionary<string, RibbonText>
        {
            { "DraroLioSpell",    new RibbonText("Imlo") },
            { "DraroLioCheck",    new RibbonText("Tekshirish", "Imloni tekshirish", "Hujjatdagi (yoki belgilangan qismdagi) imlo xatolarini topadi: xato soʻzlar qizil rangga boʻyaladi, toʻgʻri variantlar oʻng tomonda chiqadi.") },
            { "DraroLioDeep",     new RibbonText("Chuqur tekshirish", "Chuqur tekshirish (sunʼiy intellekt)", "Imlodan tashqari: tushib qolgan soʻz, kelishik va qoʻshimchalar mosligi, notoʻgʻri tanlangan soʻz, murakkab gaplarda vergul. Hisob bilan ishlaydi, kunlik limiti bor.") },
            { "DraroLioAuto",     new RibbonText("Yozish paytida", "Yozish paytida tekshirish", "Yoqilganda siz yozgan xatboshi bir soniyalik toʻxtashdan keyin tekshiriladi. Xato soʻz ustida sichqonchaning oʻng tugmasini bosing — takliflar chiqadi.") },
            { "DraroLioClear",    new RibbonText("Tozalash", "Tozalash", "Xato.uz qoʻygan qizil belgilarni olib tashlaydi. Word’ning oʻz chiziqlari avvalgi holiga qaytadi.") },
            { "DraroLioFullClear", new RibbonText("Toʻliq tozalash", "Toʻliq tozalash", "Xato.uz belgilarini ham, Word’ning oʻzbekcha matn ostidagi keraksiz qizil va koʻk chiziqlarini ham olib tashlaydi — hujjat butunlay toza koʻrinadi.") },
            { "DraroLioScript",   new RibbonText("Yozuv") },
            { "DraroLioLatin",    new RibbonText("Lotinga", "Lotin yozuviga oʻgirish", "Belgilangan matnni (hech narsa belgilanmagan boʻlsa — butun hujjatni) lotin yozuviga oʻgiradi. Formatlash saqlanadi.") },
            { "DraroLioCyrillic", new RibbonText("Kirillga", "Kirill yozuviga oʻgirish", "Belgilangan matnni (hech narsa belgilanmagan boʻlsa — butun hujjatni) kirill yozuviga oʻgiradi. Formatlash saqlanadi.") },
            { "DraroLioTranslate", new RibbonText("Tarjima") },
            { "DraroLioTranslateMenu", new RibbonText("Tarjima", "Tarjima: oʻzbek, rus, ingliz", "Belgilangan matnni joyida tarjima qiladi. Hech narsa belgilanmagan boʻlsa — butun hujjatning tarjimasi yangi hujjatda ochiladi, asl hujjat oʻzgarmaydi.") },
            { "DraroLioTrUzLatn", new RibbonText("Oʻzbekchaga (lotin)") },
            { "DraroLioTrUzCyrl", new RibbonText("Oʻzbekchaga (kirill)") },
            { "DraroLioTrRu",     new RibbonText("Ruschaga") },
            { "DraroLioTrEn",     new RibbonText("Inglizchaga") },
            { "DraroLioAccount",  new RibbonText("Hisob") },
            { "DraroLioUser",     new RibbonText(null, "Xato.uz hisobi", "Hisobga kirish, kunlik limit va Premium obuna.") },
            { "DraroLioSettings", new RibbonText("Sozlamalar", "Sozlamalar", "Interfeys tili (oʻzbekcha, ruscha, inglizcha) va yozish paytida tekshirish.") },
        };

        /// <summary>
        /// Controls with no entry here, such as the groups, get a null image from GetImage. The two
        /// Uzbek menu items share one picture.
        /// </summary>
        private static readonly Dictionary<string, string> ImageFor = new Dictionary<string, string>
        {
            { "DraroLioCheck", "check.png" }, { "DraroLioLatin", "latin.png" }, { "DraroLioDeep", "deep.png" },
            { "DraroLioAuto", "auto.png" }, { "DraroLioClear", "clear.png" }, { "DraroLioFullClear", "fullclear.png" },
            { "DraroLioSettings", "settings.png" }, { "DraroLioTranslateMenu", "translate.png" },
            { "DraroLioTrUzLatn", "uz.png" }, { "DraroLioTrUzCyrl", "uz.png" }, { "DraroLioTrRu", "ru.png" }, { "DraroLioTrEn", "en.png" },
            { "DraroLioCyrillic", "cyrillic.png" },
            { "DraroLioUser", "user.png" },
        };

        /// <summary>
        /// The account button's label comes from Core.AccountLabel, so it can change after a
        /// RefreshRibbon; every other label comes from Texts. If Id cannot be read, id stays "" and
        /// the table lookup decides.
        /// </summary>
        public string GetLabel(object control)
        {
            string id = "";
            try { id = Com.Str(control, "Id"); } catch { }
            if (id == "DraroLioUser") return Core.AccountLabel;
            return RibbonText.Get(Texts, control, t => t.Label);
        }

        /// <summary>
        /// Same table lookup as GetLabel, taking the Screentip field.
        /// </summary>
        public string GetScreentip(object control) { return RibbonText.Get(Texts, control, t => t.Screentip); }

        /// <summary>
        /// Same table lookup, taking the Supertip field.
        /// </summary>
        public string GetSupertip(object control) { return RibbonText.Get(Texts, control, t => t.Supertip); }

        /// <summary>
        /// Re-read only when the ribbon is invalidated, for example by OnTimer after
        /// Core.FeaturesVersion changes.
        /// </summary>
        public bool GetDeepVisible(object control)
        {
            return Core.DeepAvailable;
        }

        /// <summary>
        /// Keeps the toggle's pressed look in line with the stored setting whenever the ribbon is
        /// refreshed.
        /// </summary>
        public bool GetAutoPressed(object control)
        {
            return Settings.AutoCheck;
        }

        public object GetImage(object control)
        {
            try
            {
                string file;
                // Returns null both for an ID missing from ImageFor and when reading the ID
                // throws.
                return ImageFor.TryGetValue(Com.Str(control, "Id"), out file) ? Core.Image(file) : null;
            }
            catch { return null; }
        }

        // ------------------------------------------- callbacks

        private void Safe(Action action)
        {
            // Every ribbon and pane action runs through here, handing RefreshRibbon to Core.Safe
            // along with the action.
            Core.Safe(action, RefreshRibbon);
        }

        /// <summary>
        /// Plain check. OnDeep passes true and adds the server's deep check.
        /// </summary>
        public void OnCheck(object control) { Safe(() => Check(false)); }

        public void OnDeep(object control) { Safe(() => Check(true)); }

        public void OnClear(object control) { Safe(() => ClearActive(false)); }

        public void OnFullClear(object control) { Safe(() => ClearActive(true)); }

        public void OnLatin(object control) { Safe(() => Translit("latin")); }

        public void OnCyrillic(object control) { Safe(() => Translit("cyrillic")); }

        public void OnAccount(object control) { Safe(() => Core.Account(RefreshRibbon)); }

        public void OnSettings(object control)
        {
            Safe(() =>
            {
                // Passing true to ShowSettings is the only argument shown here. The dialog is
                // disposed when the block ends.
                using (var f = Core.ShowSettings(true))
                {
                    // A new interface language is pushed into every open pane. A pane that fails
                    // to update does not stop the others.
                    if (f.LanguageChanged)
                        foreach (var st in panes.Values)
                            try { st.Pane.ApplyLanguage(); } catch { }
                    // The ribbon is refreshed only when something it shows changed.
                    if (f.LanguageChanged || f.AutoChanged) RefreshRibbon();
                }
            });
        }

        /// <summary>
        /// Office passes the new pressed state. It is stored in Settings, and the ribbon is
        /// refreshed so GetAutoPressed agrees.
        /// </summary>
        public void OnAutoToggle(object control, bool pressed)
        {
            Settings.AutoCheck = pressed;
            Log.Write("yozish paytida tekshirish: " + (pressed ? "yoqildi" : "oʻchirildi"));
            RefreshRibbon();
        }

        public void OnTranslate(object control)
        {
            string target = "en";
            // The target language comes from the menu item's tag attribute. If the tag cannot be
            // read, "en" stays.
            try { target = Com.Str(control, "Tag"); } catch { }
            Safe(() => Translate(target));
        }

        /// <summary>
        /// Any target other than the three Uzbek and Russian tags falls to the English name,
        /// matching the "en" default in OnTranslate.
        /// </summary>
        private static string TargetName(string target)
        {
            switch (target)
            {
                case "uz-latn": return L.T("oʻzbekcha (lotin)");
                case "uz-cyrl": return L.T("oʻzbekcha (kirill)");
                case "ru": return L.T("ruscha");
                default: return L.T("inglizcha");
            }
        }

        private void Translate(string target)
        {
            WordDoc doc = OpenDoc();
            if (doc == null) return;

            // Translation requires an account, unlike the plain check. Returning false ends the
            // action.
            if (!Core.EnsureLoggedIn(L.T("Tarjima uchun hisobingizga kiring (roʻyxatdan oʻtish bepul)."), RefreshRibbon)) return;

            // From a selection, translate it on the spot. From nothing, translate the WHOLE
            // document into a NEW one — a translation is a new text, never one to write over
            // the original.
            bool partial;
            // Scope reports through partial whether a selection was found. Without one, the
            // document is copied and the scope is read again from the copy, which also overwrites
            // partial.
            object scope = doc.Scope(out partial);
            WordDoc source = partial ? doc : doc.CopyToNewDocument();
            if (!partial) scope = source.Scope(out partial);

            List<ParaRef> segments;
            using (Log.Time("tarjima uchun o'qish"))
                segments = source.TranslationSegments(scope, partial);
            if (segments.Count == 0) { Core.Info(L.T("Tarjima qilinadigan matn topilmadi.")); return; }

            // The texts keep the order of segments, so translated[i] is paired with segments[i] in
            // ReplaceSegments.
            var texts = segments.Select(x => x.Text).ToList();
            Log.Write("tarjima: " + target + ", bo'laklar: " + segments.Count + ", belgilar: " + texts.Sum(t => t.Length));
            ApiClient api = new ApiClient();
            List<string> translated;
            using (Log.Time("serverda tarjima"))
                translated = Background.Run(L.F("Tarjima qilinmoqda ({0})…", TargetName(target)),
                    () => api.Translate(texts, target));

            int changed;
            using (Log.Time("tarjimani joylash"))
                changed = source.ReplaceSegments(segments, translated, L.T("Xato.uz: tarjima"));
            // Zero replacements means every segment came back unchanged, so the text is reported
            // as already being in that language.
            if (changed == 0) Core.Info(L.F("Matn allaqachon {0} ekan.", TargetName(target)));
        }

        // ------------------------------------------------------------ checking

        private const int MaxMarks = 300;

        /// <summary>
        /// A WordDoc whose Doc is null means no document is open. The user is told, and null makes
        /// the caller stop.
        /// </summary>
        private WordDoc OpenDoc()
        {
            WordDoc doc = new WordDoc(app);
            if (doc.Doc == null) { Core.Info(L.T("Avval hujjat oching.")); return null; }
            return doc;
        }

        private PaneState CurrentPane()
        {
            try
            {
                PaneState st;
                // Looks up the pane by the active window's key. Any COM failure, for example with
                // no window, yields null.
                return panes.TryGetValue(LiveCheck.Key(Com.Get(app, "ActiveWindow")), out st) ? st : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the pane of the active window, showing it again or creating it. A null result
        /// makes Check use the dialog instead.
        /// </summary>
        private PaneState EnsurePane()
        {
            if (ctpFactory == null) return null;
            object window;
            try { window = Com.Get(app, "ActiveWindow"); }
            catch { return null; }
            long key = LiveCheck.Key(window);

            PaneState st;
            if (panes.TryGetValue(key, out st))
            {
                // If the stored pane can no longer be made visible, its entry is dropped and a
                // fresh pane is built below.
                try { Com.Set(st.Ctp, "Visible", true); return st; }
                catch { panes.Remove(key); }
            }

            try
            {
                // Reset first, so any value read after CreateCTP comes from this call. The pane's
                // ContentControl is the fallback way to reach it.
                SidePane.LastCreated = null;
                object ctp = Com.Call(ctpFactory, "CreateCTP", SidePane.ProgIdName, Core.Brand, window);
                SidePane pane = SidePane.LastCreated;
                if (pane == null)
                {
                    try { pane = Com.Get(ctp, "ContentControl") as SidePane; } catch { }
                }
                // Without the SidePane object nothing can be shown, so the caller falls back to
                // the dialog.
                if (pane == null) return null;

                // A failed width change is ignored; the pane still opens.
                try { Com.Set(ctp, "Width", 340); } catch { }
                Com.Set(ctp, "Visible", true);

                st = new PaneState { Ctp = ctp, Pane = pane };
                // The handlers capture this local rather than st, so each one stays bound to this
                // window's state.
                PaneState state = st;

                // Every pane request goes through Safe, the same as the ribbon buttons.
                pane.CheckRequested += () => Safe(() => Check(false));
                pane.ClearRequested += () => Safe(() => ClearMarks(state));
                pane.AccountRequested += () => Safe(() => Core.Account(RefreshRibbon));
                pane.SelectRequested += e => Safe(() => SelectError(state, e));
                pane.ReplaceRequested += (e, w) => Safe(() => ReplaceError(state, e, w));
                pane.SkipRequested += (e, learn) => Safe(() => SkipError(state, e, learn));

                // Stored only after the pane was created and wired, so a failed creation leaves no
                // entry behind.
                panes[key] = st;
                return st;
            }
            catch { return null; }
        }

        /// <summary>
        /// Sends every non-blank paragraph in scope to the server and turns the answers into
        /// ErrorItems ordered by paragraph, then by position. words receives the count from
        /// CheckBatch and stays 0 when there is no text.
        /// </summary>
        private List<ErrorItem> FindErrors(WordDoc doc, ApiClient api, bool deep, out int words)
        {
            words = 0;
            bool partial;
            List<ParaRef> paras;
            using (Log.Time("xatboshilarni o'qish"))
                paras = doc.Paragraphs(doc.Scope(out partial)).Where(p => p.Text.Trim().Length > 0).ToList();
            var result = new List<ErrorItem>();
            // Returning here leaves words at 0, which CheckWithDialog reports as "no text to
            // check".
            if (paras.Count == 0) return result;

            var texts = paras.Select(p => p.Text).ToList();
            // The user's own dictionary goes with the request.
            HashSet<string> dict = Settings.Dictionary;
            Log.Write("xatboshilar: " + paras.Count + ", belgilar: " + texts.Sum(t => t.Length) + (deep ? ", chuqur" : ""));

            int used = 0;
            List<List<SpellError>> perPara;
            List<List<SpellError>> deepPerPara = null;
            using (Log.Time(deep ? "serverda chuqur tekshirish" : "serverda tekshirish"))
            {
                // In deep mode both server calls run inside one Background.Run, the plain check
                // first, and come back together as a tuple.
                if (deep)
                {
                    // The two checks run one after the other.
                    var both = Background.Run(L.T("Sunʼiy intellekt tekshirmoqda… (bir daqiqagacha)"),
                        () =>
                        {
                            int count;
                            var plain = api.CheckBatch(texts, dict, out count, 20000);
                            return Tuple.Create(plain, api.DeepCheck(texts), count);
                        });
                    perPara = both.Item1;
                    deepPerPara = both.Item2;
                    used = both.Item3;
                }
                else
                {
                    perPara = Background.Run(L.T("Tekshirilmoqda…"),
                        () => api.CheckBatch(texts, dict, out used, 20000));
                }
            }
            words = used;

            // The code assumes CheckBatch returns one list per text, in order, so perPara[i]
            // belongs to paras[i].
            for (int i = 0; i < paras.Count; i++)
            {
                // The plain results are handed to the live checker keyed by paragraph text.
                live.Remember(paras[i].Text, perPara[i]);
                foreach (var e in perPara[i]) result.Add(Item(paras[i], i, e));
                // A deep result list shorter than the paragraph list simply contributes nothing
                // for the remaining paragraphs.
                if (deepPerPara == null || i >= deepPerPara.Count) continue;
                foreach (var e in deepPerPara[i])
                {
                    // A deep finding already covered by a plain one merely repeats it.
                    if (perPara[i].Any(s => e.Start < s.End && e.End > s.Start)) continue;
                    ErrorItem item = Item(paras[i], i, e);
                    // Deep findings cannot be added to the dictionary.
                    item.CanLearn = false;
                    result.Add(item);
                }
            }

            // Items with the same paragraph and start keep the order they were added in, so plain
            // findings come before deep ones.
            return result
                .OrderBy(e => e.ParaIndex)
                .ThenBy(e => e.Start)
                .ToList();
        }

        /// <summary>
        /// Besides the offsets, records which occurrence of the word in the paragraph text this is.
        /// Later lookups use paragraph, word and occurrence, which still work after earlier edits
        /// move the offsets.
        /// </summary>
        private static ErrorItem Item(ParaRef p, int i, SpellError e)
        {
            return new ErrorItem
            {
                Para = p,
                ParaIndex = i,
                Word = e.Word,
                Suggestions = e.Suggestions,
                Start = e.Start,
                End = e.End,
                Occurrence = WordDoc.OccurrenceIndex(p.Text, e.Word, e.Start),
                Kind = e.Kind,
                Message = e.Message
            };
        }

        /// <summary>
        /// Flow: open document, log in for deep mode, get or create the pane, hide Word's
        /// squiggles, clear old marks, query the server, mark the mistakes, and fill the list and
        /// account line.
        /// </summary>
        private void Check(bool deep)
        {
            WordDoc doc = OpenDoc();
            if (doc == null) return;

            if (deep && !Core.EnsureLoggedIn(L.T("Chuqur tekshirish uchun hisobingizga kiring (roʻyxatdan oʻtish bepul)."), RefreshRibbon)) return;

            PaneState st = EnsurePane();
            if (st == null)
            {
                // No task pane (an environment without the support): fall back to the dialog.
                CheckWithDialog(doc, deep);
                return;
            }

            st.Doc = doc;
            // Captured only on the first check after a clear, so the user's setting survives
            // repeated checks.
            if (st.SquigglesBefore == null) st.SquigglesBefore = doc.WordSquigglesVisible;

            // Word's own squiggles would sit on top of ours. They go out for the duration,
            // and come back when the marks are cleared.
            doc.WordSquigglesVisible = false;

            // Paired with the finally block below, so the pane leaves its busy state on every
            // exit, including returns from the catch blocks.
            st.Pane.SetBusy(true);
            st.Pane.SetStatus(deep ? L.T("Sunʼiy intellekt tekshirmoqda… (bir daqiqagacha)") : L.T("Tekshirilmoqda…"));
            try
            {
                // Old marks go before the new check, so a mistake fixed since the last check loses
                // its line.
                doc.ClearAllMarks();
                ApiClient api = new ApiClient();
                List<ErrorItem> errors;
                int words;
                // Server errors and cancellation are reported in the pane. Any other exception
                // leaves through finally to Safe.
                try { errors = FindErrors(doc, api, deep, out words); }
                catch (ApiException ex)
                {
                    Log.Write("server: " + ex.Status + " " + ex.Message);
                    st.Pane.SetStatus(ex.Message, true);
                    if (ex.IsQuota) Core.ShowApiError(ex, RefreshRibbon);
                    return;
                }
                catch (OperationCanceledException)
                {
                    st.Pane.SetStatus(L.T("Bekor qilindi."), false);
                    return;
                }

                using (Log.Time("belgilash: " + errors.Count + " ta xato"))
                    doc.KeepSavedState(() =>
                    {
                        // One marking is one step of undo; the document is what the user had saved.
                        using (doc.UndoGroup(L.T("Xato.uz: belgilash")))
                        using (doc.NoTracking())
                        {
                            // Only the first MaxMarks (300) mistakes are marked. With 450 found,
                            // 300 are marked, and the pane lists only those.
                            foreach (ErrorItem e in errors.Take(MaxMarks))
                            {
                                object range = null;
                                try { range = doc.FindInParagraph(e.Para, e.Word, e.Occurrence); }
                                catch { }
                                // A mistake that cannot be found again in the text is flagged Done
                                // and left out of the pane.
                                if (range == null) { e.Done = true; continue; }
                                doc.Mark(range, e.IsSpelling);
                            }
                        }
                    });
                // The same Take(MaxMarks) keeps the list aligned with what was marked.
                st.Errors = errors.Take(MaxMarks).Where(e => !e.Done).ToList();
                st.Pane.ShowErrors(st.Errors, words);

                string accountText = Core.AccountText(api);
                // Prefixes the deep-check quota. Math.Min caps the shown use, so 5200 used against
                // a 5000 limit shows "5000 / 5000".
                if (deep && api.DeepLimit != null)
                    accountText = L.F("Chuqur: {0} / {1} soʻz", Math.Min(api.DeepUsed.Value, api.DeepLimit.Value), api.DeepLimit.Value) + "  •  " + accountText;
                st.Pane.SetAccount(accountText);
            }
            finally
            {
                st.Pane.SetBusy(false);
            }
        }

        /// <summary>
        /// The fallback when no task pane exists. It checks synchronously under a wait cursor, then
        /// shows a modal SpellDialog.
        /// </summary>
        private void CheckWithDialog(WordDoc doc, bool deep)
        {
            Cursor.Current = Cursors.WaitCursor;
            int words;
            List<ErrorItem> errors = FindErrors(doc, new ApiClient(), deep, out words);
            Cursor.Current = Cursors.Default;

            if (errors.Count == 0)
            {
                // words separates "no mistakes in N words" from "no text at all", since FindErrors
                // leaves words at 0 for empty input.
                Core.Info(words > 0 ? L.F("Xato topilmadi. {0} ta soʻz tekshirildi.", words) : L.T("Tekshiriladigan matn topilmadi."));
                return;
            }
            using (var dialog = new SpellDialog(doc, errors))
                dialog.ShowDialog(new WordWindow());
        }

        /// <summary>
        /// Finds a listed mistake again in the pane's document. A missing document or any failure
        /// yields null.
        /// </summary>
        private object Locate(PaneState st, ErrorItem e)
        {
            if (st.Doc == null) return null;
            try { return st.Doc.FindInParagraph(e.Para, e.Word, e.Occurrence); }
            catch { return null; }
        }

        /// <summary>
        /// Done items are skipped by every later scan of st.Errors. Removing the item from the pane
        /// keeps the list in step.
        /// </summary>
        private void Gone(PaneState st, ErrorItem e)
        {
            e.Done = true;
            st.Pane.Remove(e);
        }

        private void SelectError(PaneState st, ErrorItem e)
        {
            object range = Locate(st, e);
            // A mistake whose text has gone is dropped from the list instead of being selected.
            if (range == null) { Gone(st, e); return; }
            st.Doc.Select(range);
        }

        /// <summary>
        /// The wavy line is removed with tracking off, then the word is replaced. Both happen
        /// inside one undo group, so one undo brings back the mistake and its line.
        /// </summary>
        private void ReplaceError(PaneState st, ErrorItem e, string with)
        {
            object range = Locate(st, e);
            if (range == null) { Gone(st, e); return; }

            using (st.Doc.UndoGroup(L.T("Xato.uz: tuzatish")))
            {
                using (st.Doc.NoTracking())
                    st.Doc.Unmark(range);   // the mistake is gone — no wavy line left in it
                st.Doc.ReplaceRange(range, with);
            }

            // Replacing a word that also occurs later in the SAME paragraph would otherwise
            // hand the next entry in our list the wrong text — shift its occurrence along.
            // Paragraphs are told apart by object IDENTITY; Equals compares every field,
            // so two paragraphs that happen to carry the same text would match each other.
            foreach (var other in st.Errors)
                if (!other.Done && !ReferenceEquals(other, e) && ReferenceEquals(other.Para, e.Para) && other.Word == e.Word && other.Occurrence > e.Occurrence)
                    other.Occurrence--;

            Gone(st, e);
        }

        /// <summary>
        /// Skip removes only this mistake. Learn also adds the word to the dictionary and removes
        /// every open mistake with the same word.
        /// </summary>
        private void SkipError(PaneState st, ErrorItem e, bool learn)
        {
            if (learn)
            {
                Settings.AddToDictionary(e.Word);
                // The server is told the same word.
                ApiClient.SuggestWordInBackground(e.Word);
                // Every other occurrence of the same word is now moot.
            }
            var targets = learn
                ? st.Errors.Where(x => !x.Done && x.Word == e.Word).ToList()
                : new List<ErrorItem> { e };

            // Taking the wavy line off is a formatting change, not an edit of the text —
            // the document keeps its saved state.
            st.Doc.KeepSavedState(() =>
            {
                using (st.Doc.NoTracking())
                    foreach (ErrorItem x in targets)
                    {
                        object range = Locate(st, x);
                        // A range that cannot be unmarked is passed over so the other targets are
                        // still processed.
                        if (range != null) { try { st.Doc.Unmark(range); } catch { } }
                    }
            });
            // Every target leaves the list, even one whose line could not be removed.
            foreach (ErrorItem x in targets) Gone(st, x);
        }

        /// <summary>
        /// Clears the pane's document, or the active one if the pane has none. All listed items are
        /// flagged Done, so later pane events ignore them.
        /// </summary>
        private void ClearMarks(PaneState st, bool full = false)
        {
            WordDoc doc = st.Doc ?? OpenDoc();
            if (doc == null) return;
            ClearDoc(doc, st, full);
            foreach (ErrorItem e in st.Errors) e.Done = true;
            st.Pane.Clear();
        }

        /// <summary>
        /// Removes all of the add-in's marks, then sets Word's squiggles: off for a full clear,
        /// back to the recorded setting if there is one, and otherwise on.
        /// </summary>
        private void ClearDoc(WordDoc doc, PaneState st, bool full)
        {
            using (Log.Time(full ? "to'liq tozalash" : "tozalash"))
            {
                doc.ClearAllMarks();
                // "Tozalash" puts Word's own marks back as they were. "Toʻliq tozalash" moves
                // on: every underline stays out, whether it was ours or Word's doing.
                if (full) doc.WordSquigglesVisible = false;
                else if (st != null && st.SquigglesBefore != null) doc.WordSquigglesVisible = st.SquigglesBefore.Value;
                else doc.WordSquigglesVisible = true;
                // Reset, so the next Check records the user's setting afresh.
                if (st != null) st.SquigglesBefore = null;
            }
        }

        /// <summary>
        /// The pane is pointed at the active document first, so its clear acts on what the user
        /// sees. Without a pane only the document is cleared.
        /// </summary>
        private void ClearActive(bool full)
        {
            WordDoc doc = OpenDoc();
            if (doc == null) return;
            PaneState st = CurrentPane();
            if (st != null) { st.Doc = doc; ClearMarks(st, full); }
            else ClearDoc(doc, null, full);
        }

        /// <summary>
        /// Transliterate is given a callback that sends word batches to the server inside
        /// Background.Run. Zero changes is reported as nothing to convert.
        /// </summary>
        private void Translit(string target)
        {
            WordDoc doc = OpenDoc();
            if (doc == null) return;

            ApiClient api = new ApiClient();
            int changed;
            using (Log.Time("o'girish: " + target))
                changed = doc.Transliterate(words =>
                    Background.Run(L.T("Oʻgirilmoqda…"), () => api.TransliterateBatch(words, target)), target);
            if (changed == 0) Core.Info(L.T("Oʻgiriladigan matn topilmadi."));
            // No success message: the change itself (and its single undo step) is the answer.
        }

        // ------------------------------------------------------------ context menu

        public const int CtxSuggestions = 5;

        // Every button of the menu asks for its label and visibility; one lookup of the
        // mistake at the cursor serves all of them for 700 ms.
        private LiveCheck.Hit ctxHit;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first call always looks up the cursor.
        /// </summary>
        private DateTime ctxAt;

        /// <summary>
        /// Each of the seven buttons in the menu asks for its visibility and its label. Within 700
        /// ms of the last lookup, the stored hit is reused, so one right-click does one lookup.
        /// </summary>
        private LiveCheck.Hit CtxHit()
        {
            if ((DateTime.Now - ctxAt).TotalMilliseconds < 700) return ctxHit;
            ctxAt = DateTime.Now;
            // While Core.Busy is set, or if the lookup fails, the hit is null and GetCtxVisible
            // hides every button.
            try { ctxHit = Core.Busy ? null : live.ErrorAtCursor(); }
            catch { ctxHit = null; }
            return ctxHit;
        }

        // One callback serves every slot and decides which one it belongs to from
        // the control's own ID ("DraroLioCtx0S3").
        private static string CtxSlot(object control)
        {
            try
            {
                string id = Com.Str(control, "Id");
                // The control id has the form "DraroLioCtx" plus one menu digit plus the slot, so
                // skipping one more character drops the menu index. For example,
                // "DraroLioCtx2Learn" gives "Learn". This relies on ContextMenus holding fewer than
                // ten entries. If Id cannot be read, the result is "" and no slot matches.
                return id.Substring("DraroLioCtx".Length + 1);   // S0..S4, Skip, Learn
            }
            catch { return ""; }
        }

        /// <summary>
        /// With no hit everything is hidden. Skip is always shown when there is a hit, and Learn
        /// only for spelling mistakes. S0–S4 show only while n is below the suggestion count; with
        /// two suggestions, S0 and S1 appear and S2–S4 stay hidden.
        /// </summary>
        public bool GetCtxVisible(object control)
        {
            LiveCheck.Hit hit = CtxHit();
            if (hit == null) return false;
            string slot = CtxSlot(control);
            if (slot == "Skip") return true;
            if (slot == "Learn") return hit.Error.Kind == "spelling";
            int n;
            return slot.StartsWith("S") && int.TryParse(slot.Substring(1), out n)
                && n < hit.Error.Suggestions.Count;
        }

        /// <summary>
        /// The Skip and Learn labels do not depend on the hit. A suggestion slot gets "" when there
        /// is no hit, the slot is not a suggestion, or n is out of range.
        /// </summary>
        public string GetCtxLabel(object control)
        {
            LiveCheck.Hit hit = CtxHit();
            string slot = CtxSlot(control);
            if (slot == "Skip") return L.T("Xato.uz: oʻtkazib yuborish");
            if (slot == "Learn") return L.T("Xato.uz: lugʻatga qoʻshish");
            int n;
            if (hit == null || !slot.StartsWith("S") || !int.TryParse(slot.Substring(1), out n)
                || n >= hit.Error.Suggestions.Count) return "";
            string s = hit.Error.Suggestions[n];
            // Non-spelling suggestions pass through SidePane.ShowSpaces. The & is doubled because
            // Office menus read a single & as an accelerator marker.
            return (hit.Error.Kind == "spelling" ? s : SidePane.ShowSpaces(s)).Replace("&", "&&");
        }

        public void OnCtx(object control)
        {
            string slot = CtxSlot(control);
            // The hit is read before the cache time is reset, so the action uses what the menu was
            // built from.
            LiveCheck.Hit hit = CtxHit();
            ctxAt = DateTime.MinValue;      // the menu is gone; the next right-click re-reads
            if (hit == null) return;
            Safe(() => ContextAction(hit, slot));
        }

        /// <summary>
        /// Applies a right-click choice to the live-check hit. The range is resolved again from
        /// paragraph and text, so a stale hit does nothing.
        /// </summary>
        private void ContextAction(LiveCheck.Hit hit, string slot)
        {
            WordDoc wd = new WordDoc(app, hit.Doc);
            SpellError e = hit.Error;
            object range = live.Resolve(wd, hit.Para, hit.Text, e);
            if (range == null) return;      // the text changed since the check — the next one will tell

            // Learn stores the word in the dictionary. Skip ignores it only until Word closes.
            // Both take the line off without touching the text or the saved state.
            if (slot == "Skip" || slot == "Learn")
            {
                if (slot == "Learn")
                {
                    Settings.AddToDictionary(e.Word);
                    // The server is told the word too.
                    ApiClient.SuggestWordInBackground(e.Word);
                }
                else
                    live.IgnoreForSession(e.Word);   // until Word is closed
                wd.KeepSavedState(() =>
                {
                    using (wd.NoTracking()) wd.Unmark(range);
                });
                // Drops the same mistake from any open pane list.
                ForgetInPanes(hit, e);
                return;
            }

            // Skip and Learn have already returned, so the slot here is "S" plus a digit, for
            // example "S3" giving 3.
            int n = int.Parse(slot.Substring(1));
            if (n >= e.Suggestions.Count) return;
            string with = e.Suggestions[n];
            // Unmark and replace form one undo step, as in ReplaceError.
            using (wd.UndoGroup(L.T("Xato.uz: tuzatish")))
            {
                using (wd.NoTracking()) wd.Unmark(range);
                wd.ReplaceRange(range, with);
            }
            ForgetInPanes(hit, e);
            // The rest of the paragraph's mistakes moved with it — shift them rather than
            // make the box check the whole paragraph over again.
            var old = live.Lookup(hit.Text);
            // Runs only if the live checker still holds results for the old text and the mistake
            // lies inside it.
            if (old != null && e.End <= hit.Text.Length)
            {
                // Example: text "abc xyz def" with the mistake at 4–7 replaced by "xy" becomes
                // "abc xy def", and d = 2 − 3 = −1. A mistake at 8–11 moves to 7–10, one at 0–3
                // stays put, and ones overlapping 4–7 are dropped.
                string now = hit.Text.Substring(0, e.Start) + with + hit.Text.Substring(e.End);
                int d = with.Length - (e.End - e.Start);
                var shifted = new List<SpellError>();
                foreach (SpellError o in old)
                {
                    if (ReferenceEquals(o, e) || (o.Start < e.End && o.End > e.Start)) continue;
                    shifted.Add(o.Start >= e.End ? Shift(o, d) : o);
                }
                // The shifted list is stored under the new paragraph text, so the corrected
                // paragraph needs no new server check.
                live.Remember(now, shifted);
            }
        }

        /// <summary>
        /// Builds a new SpellError rather than changing o, so the list stored under the old text is
        /// left as it was.
        /// </summary>
        private static SpellError Shift(SpellError o, int delta)
        {
            return new SpellError
            {
                Start = o.Start + delta, End = o.End + delta, Word = o.Word,
                Suggestions = o.Suggestions, Kind = o.Kind, Message = o.Message, Lang = o.Lang
            };
        }

        /// <summary>
        /// Finds pane items for the same mistake: same word, same occurrence within the paragraph,
        /// and a paragraph starting at the same character position. If the hit paragraph's Start
        /// cannot be read, nothing is removed.
        /// </summary>
        private void ForgetInPanes(LiveCheck.Hit hit, SpellError e)
        {
            int pos;
            try { pos = Com.Int(hit.Para, "Start"); }
            catch { return; }
            int occ = WordDoc.OccurrenceIndex(hit.Text, e.Word, e.Start);
            foreach (var st in panes.Values)
                foreach (ErrorItem item in st.Errors.Where(x => !x.Done && x.Word == e.Word && x.Occurrence == occ).ToList())
                {
                    // Paragraphs are matched by start position. A paragraph whose Start cannot be
                    // read is skipped.
                    try { if (Com.Int(item.Para.Range, "Start") != pos) continue; }
                    catch { continue; }
                    Gone(st, item);
                }
        }
    }
}
