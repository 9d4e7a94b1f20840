/*
 * Runs the ribbon commands of the Office add-in: it serves the ribbon XML, answers Office's
 * per-control label, tip and image callbacks, and carries out spell check, script conversion,
 * translation, account and settings. Each command goes through Safe, which passes it to Core.Safe
 * with RefreshRibbon as the follow-up. Texts come from the host, go to ApiClient inside
 * Background.Run, and come back either through WriteAll (conversions) or as error cards in a task
 * pane kept per document window. A pane can only be made after SetFactory has supplied the task
 * pane factory; without one, Check shows its results in a message instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using DraroLio.Interop;

namespace DraroLio
{
    // COM bridge for the Office add-ins: the ribbon tab, its commands and a task pane per window.

    class OfficeAddin
    {
        /// <summary>
        /// Spliced into the buttons and the menu so their label, screentip and supertip all come
        /// from the callbacks; the four translate items use only getLabel.
        /// </summary>
        const string Tips = "getLabel=\"GetLabel\" getScreentip=\"GetScreentip\" getSupertip=\"GetSupertip\"";

        /// <summary>
        /// Each onLoad, onAction and get… name must match a public method on ExcelConnect, which
        /// Office calls by name; each tag value reaches Translate as the target through
        /// ExcelConnect.Tag.
        /// </summary>
        public const string RibbonXml =
"<customUI xmlns=\"http://schemas.microsoft.com/office/2009/07/customui\" onLoad=\"OnRibbonLoad\">\n"
+ "  <ribbon>\n"
+ "    <tabs>\n"
+ "      <tab id=\"DraroLioTab\" label=\"Xato.uz\">\n"
+ "        <group id=\"DraroLioSpell\" getLabel=\"GetLabel\">\n"
+ "          <button id=\"DraroLioCheck\" size=\"large\" getImage=\"GetImage\" onAction=\"OnCheck\" " + Tips + "/>\n"
+ "        </group>\n"
+ "        <group id=\"DraroLioScript\" getLabel=\"GetLabel\">\n"
+ "          <button id=\"DraroLioLatin\" size=\"large\" getImage=\"GetImage\" onAction=\"OnLatin\" " + Tips + "/>\n"
+ "          <button id=\"DraroLioCyrillic\" size=\"large\" getImage=\"GetImage\" onAction=\"OnCyrillic\" " + Tips + "/>\n"
+ "        </group>\n"
+ "        <group id=\"DraroLioTranslate\" getLabel=\"GetLabel\">\n"
+ "          <menu id=\"DraroLioTranslateMenu\" size=\"large\" getImage=\"GetImage\" itemSize=\"normal\" " + Tips + ">\n"
+ "            <button id=\"DraroLioTrUzLatn\" tag=\"uz-latn\" getLabel=\"GetLabel\" getImage=\"GetImage\" onAction=\"OnTranslate\"/>\n"
+ "            <button id=\"DraroLioTrUzCyrl\" tag=\"uz-cyrl\" getLabel=\"GetLabel\" getImage=\"GetImage\" onAction=\"OnTranslate\"/>\n"
+ "            <button id=\"DraroLioTrRu\" tag=\"ru\" getLabel=\"GetLabel\" getImage=\"GetImage\" onAction=\"OnTranslate\"/>\n"
+ "            <button id=\"DraroLioTrEn\" tag=\"en\" getLabel=\"GetLabel\" getImage=\"GetImage\" onAction=\"OnTranslate\"/>\n"
+ "          </menu>\n"
+ "        </group>\n"
+ "        <group id=\"DraroLioAccount\" getLabel=\"GetLabel\">\n"
+ "          <button id=\"DraroLioUser\" size=\"large\" getImage=\"GetImage\" onAction=\"OnAccount\" " + Tips + "/>\n"
+ "          <button id=\"DraroLioSettings\" size=\"large\" getImage=\"GetImage\" onAction=\"OnSettings\" " + Tips + "/>\n"
+ "        </group>\n"
+ "      </tab>\n"
+ "    </tabs>\n"
+ "  </ribbon>\n"
+ "</customUI>";

        /// <summary>
        /// Keys are control ids from RibbonXml. Ids not listed, such as the group ids, get no image
        /// from GetImage; both Uzbek items share one file.
        /// </summary>
        static readonly Dictionary<string, string> ImageFor = new Dictionary<string, string>
        {
            { "DraroLioCheck", "check.png" }, { "DraroLioLatin", "latin.png" }, { "DraroLioCyrillic", "cyrillic.png" },
            { "DraroLioSettings", "settings.png" }, { "DraroLioTranslateMenu", "translate.png" }, { "DraroLioTrUzLatn", "uz.png" },
            { "DraroLioTrUzCyrl", "uz.png" }, { "DraroLioTrRu", "ru.png" }, { "DraroLioTrEn", "en.png" }, { "DraroLioUser", "user.png" },
        };

        /// <summary>
        /// Ctp is the task pane COM object, View the control hosted in it, and Errors the results
        /// of the latest check in that window, replaced as a whole on each check.
        /// </summary>
        class Pane { public object Ctp; public SidePane View; public List<ErrorItem> Errors = new List<ErrorItem>(); }

        readonly OfficeHost host;
        /// <summary>
        /// Keyed by LiveCheck.Key of the window, so each window gets its own pane; an entry whose
        /// pane no longer accepts Visible is dropped and rebuilt in EnsurePane.
        /// </summary>
        readonly Dictionary<long, Pane> panes = new Dictionary<long, Pane>();
        object ribbon;
        /// <summary>
        /// Stays null until SetFactory gets a factory; while it is null, EnsurePane returns null.
        /// </summary>
        object ctpFactory;
        readonly object app;

        public OfficeAddin(object app, OfficeHost host)
        {
            this.app = app;
            this.host = host;
            // ClientName is static, so this applies to every ApiClient made afterwards in the
            // process.
            ApiClient.ClientName = "office";
            string ver = "?";
            try { ver = Com.Str(app, "Version"); } catch { }
            // The Version read is best effort; if it fails, "?" is logged instead.
            Log.Write(host.Name + " " + ver + ", " + (IntPtr.Size * 8) + "-bit, .NET " + Environment.Version + ", server " + Settings.ServerUrl);
            try { Application.EnableVisualStyles(); } catch { }
        }

        public void Startup() { Updater.StartBackgroundCheck(); }
        public void Shutdown() { Updater.ApplyOnShutdown(); }
        public void SetFactory(object f) { ctpFactory = f; }
        public void SetRibbon(object r) { ribbon = r; }

        public void RefreshRibbon()
        {
            // Invalidate makes Office call the get callbacks again, which is how a new account
            // label or interface language reaches the ribbon. Before OnRibbonLoad there is no
            // ribbon and nothing happens.
            try { if (ribbon != null) Com.Call(ribbon, "Invalidate"); } catch { }
        }

        Dictionary<string, RibbonText> texts;
        Dictionary<string, RibbonText> Texts
        {
            get
            {
                // Built once and cached; the host does not change for this instance, so the Excel
                // or PowerPoint choice made here stays right.
                if (texts != null) return texts;
                bool excel = host is ExcelHost;          // Excel's texts speak of cells, PowerPoint's of slides
                return texts = new Dictionary<string, RibbonText>
                {
                    { "DraroLioSpell", new RibbonText("Imlo", null, null) },
                    { "DraroLioCheck", new RibbonText("Tekshirish", "Imloni tekshirish",
                        excel ? "Belgilangan kataklardagi (bitta katak tanlangan boʻlsa — butun varaqdagi) imlo xatolarini topadi. Formulalarga tegilmaydi."
                              : "Barcha slaydlardagi (shakllar belgilangan boʻlsa — faqat ulardagi) imlo xatolarini topadi.") },
                    { "DraroLioScript", new RibbonText("Yozuv", null, null) },
                    { "DraroLioLatin", new RibbonText("Lotinga", "Lotin yozuviga oʻgirish",
                        excel ? "Belgilangan kataklarni (bitta katak tanlangan boʻlsa — butun varaqni) lotin yozuviga oʻgiradi. Formulalarga tegilmaydi."
                              : "Belgilangan matnni yoki shakllarni (hech narsa belgilanmagan boʻlsa — barcha slaydlarni) lotin yozuviga oʻgiradi. Formatlash saqlanadi.") },
                    { "DraroLioCyrillic", new RibbonText("Kirillga", "Kirill yozuviga oʻgirish",
                        excel ? "Belgilangan kataklarni (bitta katak tanlangan boʻlsa — butun varaqni) kirill yozuviga oʻgiradi. Formulalarga tegilmaydi."
                              : "Belgilangan matnni yoki shakllarni (hech narsa belgilanmagan boʻlsa — barcha slaydlarni) kirill yozuviga oʻgiradi. Formatlash saqlanadi.") },
                    { "DraroLioTranslate", new RibbonText("Tarjima", null, null) },
                    { "DraroLioTranslateMenu", new RibbonText("Tarjima", "Tarjima: oʻzbek, rus, ingliz",
                        excel ? "Belgilangan kataklarni (bitta katak tanlangan boʻlsa — butun varaqni) joyida tarjima qiladi."
                              : "Belgilangan matnni yoki shakllarni (hech narsa belgilanmagan boʻlsa — barcha slaydlarni) joyida tarjima qiladi.") },
                    { "DraroLioTrUzLatn", new RibbonText("Oʻzbekchaga (lotin)", null, null) },
                    { "DraroLioTrUzCyrl", new RibbonText("Oʻzbekchaga (kirill)", null, null) },
                    { "DraroLioTrRu", new RibbonText("Ruschaga", null, null) },
                    { "DraroLioTrEn", new RibbonText("Inglizchaga", null, null) },
                    { "DraroLioAccount", new RibbonText("Hisob", null, null) },
                    { "DraroLioUser", new RibbonText(null, "Xato.uz hisobi", "Hisobga kirish, kunlik limit va Premium obuna.") },
                    { "DraroLioSettings", new RibbonText("Sozlamalar", "Sozlamalar", "Interfeys tili: oʻzbekcha, ruscha yoki inglizcha.") },
                };
            }
        }

        // ---------------------------------------------------------------- ribbon callbacks (entry points)

        public string GetLabel(object control)
        {
            // The user button's label comes from Core.AccountLabel on every call, so it follows
            // sign-in after a refresh. If reading Id fails, the table lookup below is used.
            try { if (Com.Str(control, "Id") == "DraroLioUser") return Core.AccountLabel; } catch { }
            return RibbonText.Get(Texts, control, t => t.Label);
        }

        public string GetScreentip(object control) { return RibbonText.Get(Texts, control, t => t.Screentip); }
        public string GetSupertip(object control) { return RibbonText.Get(Texts, control, t => t.Supertip); }

        public object GetImage(object control)
        {
            try
            {
                string name;
                // An unknown id yields null, which Office shows as no image; any failure reading
                // Id or loading the image also yields null, so nothing is thrown back into Office.
                return ImageFor.TryGetValue(Com.Str(control, "Id"), out name) ? Core.Image(name) : null;
            }
            catch { return null; }
        }

        /// <summary>Runs a command: swallows errors (or tells the user), and recalibrates the ribbon.</summary>
        public void Safe(Action action)
        {
            // Exceptions other than the busy or locked cases are rethrown for Core.Safe to deal
            // with; RefreshRibbon is handed over as its second argument.
            Core.Safe(() =>
            {
                try { action(); }
                catch (Exception ex)
                {
                    // Office refuses changes while it is busy or a cell is being edited.
                    if (IsBusyOrLocked(ex))
                        Core.Info(L.T("Hozir oʻzgartirib boʻlmadi. Katakni tahrirlashni tugating (Enter) yoki varaq himoyasini olib tashlang va qayta urinib koʻring."));
                    else
                        throw;
                }
            }, RefreshRibbon);
        }

        static bool IsBusyOrLocked(Exception e)
        {
            var com = e as COMException;
            // The unchecked casts are needed because HRESULTs with the top bit set are negative as
            // int. Exceptions that are not COMException never count as busy.
            return com != null && (com.ErrorCode == unchecked((int)0x800AC472)   // Excel is busy, e.g. a cell is being edited
                || com.ErrorCode == unchecked((int)0x800A03EC));                 // Excel refused the change
        }

        // ---------------------------------------------------------------- actions

        public void Account() { Safe(() => Core.Account(RefreshRibbon)); }

        public void OpenSettings()
        {
            Safe(() =>
            {
                using (var f = Core.ShowSettings(false))
                {
                    // Nothing is refreshed unless the language changed; the form is disposed by
                    // using either way.
                    if (!f.LanguageChanged) return;
                    // A pane whose view fails to relabel is skipped, so the remaining panes still
                    // update.
                    foreach (var pane in panes.Values)            // the pane's own strings too
                        try { pane.View.ApplyLanguage(); } catch { }
                    RefreshRibbon();                              // the ribbon strings
                }
            });
        }

        /// <summary>Tells the user when there is nothing to work on. Returns the texts, or null.</summary>
        List<TextItem> Require(List<TextItem> items)
        {
            // Null from the host means no open document and an empty list means no text; both tell
            // the user and return null, so callers test only for null.
            if (items == null) { Core.Info(L.T("Avval hujjat oching.")); return null; }
            if (items.Count == 0) { Core.Info(L.T("Tekshiriladigan matn topilmadi.")); return null; }
            return items;
        }

        // ---------------------------------------------------------------- spell check

        public void Check()
        {
            Safe(() =>
            {
                var items = Require(host.CollectForCheck());
                if (items == null) return;
                var pane = EnsurePane();
                // Busy is switched on before the request and off in the finally below, so the pane
                // is unlocked even when the request fails or is cancelled.
                if (pane != null) { pane.View.SetBusy(true); pane.View.SetStatus(L.T("Tekshirilmoqda\u2026"), false); }
                try
                {
                    var api = new ApiClient();
                    var texts = items.Select(x => x.Text).ToList();
                    var dict = Settings.Dictionary;
                    int words = 0;
                    List<List<SpellError>> all;
                    try
                    {
                        // The loop below reads all[p] as the errors of items[p], so the result
                        // must hold one list per text, in the same order.
                        all = Background.Run(L.T("Tekshirilmoqda\u2026"), () => api.CheckBatch(texts, dict, out words, 20000));
                    }
                    catch (ApiException ex)
                    {
                        // The message is shown in the pane and then rethrown, so it also reaches
                        // Safe.
                        if (pane != null) pane.View.SetStatus(ex.Message, true);
                        throw;
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancelling is not treated as an error: the method returns without
                        // touching pane.Errors, so the earlier cards stay.
                        if (pane != null) pane.View.SetStatus(L.T("Bekor qilindi."), false);
                        return;
                    }
                    var errors = new List<ErrorItem>();
                    // ParaIndex is the position in items. OccurrenceIndex gets the text, the word
                    // and its start offset, so repeated copies of one word in a text are told
                    // apart.
                    for (int p = 0; p < items.Count; p++)
                        foreach (var e in all[p])
                            errors.Add(new ErrorItem
                            {
                                Para = new ParaRef { Text = items[p].Text }, ParaIndex = p, Word = e.Word, Suggestions = e.Suggestions,
                                Occurrence = WordDoc.OccurrenceIndex(items[p].Text, e.Word, e.Start), Kind = e.Kind, Message = e.Message, Label = items[p].Label,
                                Loc = items[p], Start = e.Start, End = e.End,
                            });
                    // No pane means no factory, no active window, or a pane that could not be
                    // built; the results then go to a message.
                    if (pane == null) { Summary(errors, words); return; }
                    pane.Errors = errors;
                    pane.View.ShowErrors(errors, words);
                    pane.View.SetAccount(Core.AccountText(api));
                }
                finally { if (pane != null) pane.View.SetBusy(false); }
            });
        }

        static void Summary(List<ErrorItem> errors, int words)
        {
            if (errors.Count == 0) { Core.Info(L.F("Xato topilmadi. {0} ta soʻz tekshirildi.", words)); return; }
            // At most 25 lines, each as "label: word → first suggestion"; with 30 errors, 25 lines
            // are shown followed by an ellipsis line.
            var lines = errors.Take(25).Select(e => (string.IsNullOrEmpty(e.Label) ? "" : e.Label + ": ") + e.Word +
                (e.Suggestions.Count > 0 ? " \u2192 " + e.Suggestions[0] : ""));
            Core.Info(L.F("{0} ta xato topildi:", errors.Count) + "\n\n" + string.Join("\n", lines) + (errors.Count > 25 ? "\n\u2026" : ""));
        }

        // ---------------------------------------------------------------- conversions

        public void Translit(string target)
        {
            Safe(() =>
            {
                var items = host.CollectForEdit(false);
                if (items == null) { Core.Info(L.T("Avval hujjat oching.")); return; }
                if (items.Count == 0) { Core.Info(L.T("Oʻgiriladigan matn topilmadi.")); return; }
                var api = new ApiClient();
                var texts = items.Select(x => x.Text).ToList();
                // Cancellation is not caught here, so it goes on to Safe.
                var outputs = Background.Run(L.T("Oʻgirilmoqda\u2026"), () => api.TransliterateBatch(texts, target));
                // Only texts whose output differs are written. If every output equals its input,
                // for example text already in the target script, the user is told nothing was
                // found.
                int changed = WriteAll(items, outputs);
                if (changed == 0) Core.Info(L.T("Oʻgiriladigan matn topilmadi."));
            });
        }

        public void Translate(string target)
        {
            Safe(() =>
            {
                // Translation requires a signed-in account; if the user does not sign in, the
                // command ends silently.
                if (!Core.EnsureLoggedIn(L.T("Tarjima uchun hisobingizga kiring (roʻyxatdan oʻtish bepul)."), RefreshRibbon)) return;
                var items = host.CollectForEdit(true);
                if (items == null) { Core.Info(L.T("Avval hujjat oching.")); return; }
                if (items.Count == 0) { Core.Info(L.T("Tarjima qilinadigan matn topilmadi.")); return; }
                var api = new ApiClient();
                var texts = items.Select(x => x.Text).ToList();
                var outputs = Background.Run(L.T("Tarjima qilinmoqda\u2026"), () => api.Translate(texts, target));
                // Unlike Translit, the changed count is ignored, so nothing is reported when no
                // text changes.
                WriteAll(items, outputs);
            });
        }

        /// <summary>Writes the outputs back with screen updating off; returns how many texts changed.</summary>
        int WriteAll(List<TextItem> items, List<string> outputs)
        {
            int changed = 0;
            object previous = null;
            try
            {
                // The old value is saved so the finally block restores the user's setting rather
                // than forcing true. If reading fails, previous stays null and nothing is
                // restored.
                previous = Com.Get(app, "ScreenUpdating");
                Com.Set(app, "ScreenUpdating", false);
            }
            catch { }
            try
            {
                // Bounded by both counts: a shorter output list leaves the remaining items
                // untouched, and extra outputs are ignored.
                for (int i = 0; i < items.Count && i < outputs.Count; i++)
                {
                    // Unchanged texts get no COM write and are not counted.
                    if (outputs[i] == items[i].Text) continue;
                    host.Write(items[i], outputs[i]);
                    changed++;
                }
            }
            finally
            {
                if (previous != null) try { Com.Set(app, "ScreenUpdating", previous); } catch { }
            }
            return changed;
        }

        // ---------------------------------------------------------------- pane

        Pane EnsurePane()
        {
            if (ctpFactory == null) return null;
            object window;
            try { window = Com.Get(app, "ActiveWindow"); } catch { return null; }
            if (window == null) return null;
            // Re-showing an existing pane brings it back if the user closed it; if setting Visible
            // throws, the pane is taken as gone and a new one is built.
            var key = LiveCheck.Key(window);
            Pane pane;
            if (panes.TryGetValue(key, out pane))
            {
                try { Com.Set(pane.Ctp, "Visible", true); return pane; }
                catch { panes.Remove(key); }
            }
            try
            {
                // Cleared first so a view left over from an earlier pane is not taken for this
                // one.
                SidePane.LastCreated = null;
                // CreateCTP gets the view's ProgId, Core.Brand as the title and the window the
                // pane belongs to.
                object ctp = Com.Call(ctpFactory, "CreateCTP", SidePane.ProgIdName, Core.Brand, window);
                // The view just made names itself in LastCreated; failing that, ask the pane for its ContentControl.
                SidePane view = SidePane.LastCreated;
                if (view == null)
                    try { view = Com.Get(ctp, "ContentControl") as SidePane; } catch { }
                // Without a view the pane cannot be driven, so null is returned and Check falls
                // back to Summary.
                if (view == null) return null;
                try { Com.Set(ctp, "Width", 340); } catch { }      // before it is seen - no jump afterwards
                Com.Set(ctp, "Visible", true);
                pane = new Pane { Ctp = ctp, View = view };
                view.CheckRequested += () => Check();
                // Marking the errors Done before clearing keeps the learn path below from acting
                // on cleared cards.
                view.ClearRequested += () => { pane.Errors.ForEach(e => e.Done = true); pane.View.Clear(); };
                view.AccountRequested += () => Account();
                // The handlers capture this pane, so each event acts on this window's errors. Each
                // runs through Safe, and Act turns a StaleException into removing the card.
                view.SelectRequested += e => Safe(() => Act(pane, e, () => host.Reveal(e)));
                view.ReplaceRequested += (e, w) => Safe(() => Act(pane, e, () =>
                {
                    host.Replace(e, w);
                    // The card is removed only after Replace returns; a StaleException from
                    // Replace removes it through Act instead.
                    Gone(pane, e);
                }));
                view.SkipRequested += (e, learn) => Safe(() =>
                {
                    // Learning stores the word locally and sends it to the server, then closes
                    // every other open card whose Word is exactly equal; without learning, only
                    // this card goes.
                    if (learn)
                    {
                        Settings.AddToDictionary(e.Word);
                        ApiClient.SuggestWordInBackground(e.Word);
                        // The word is known now: its other open cards go too
                        foreach (var other in pane.Errors.Where(x => !x.Done && x.Word == e.Word && x != e).ToList())
                            Gone(pane, other);
                    }
                    Gone(pane, e);
                });
                // Stored only once the handlers are attached; if any step above throws, the error
                // is logged, null is returned and no entry is kept.
                panes[key] = pane;
                return pane;
            }
            catch (Exception ex) { Log.Error("panel", ex); return null; }
        }

        /// <summary>Runs a select/replace. A missing target is a handled event - the pane is tidied, not faulted.</summary>
        void Act(Pane pane, ErrorItem e, Action a)
        {
            // Only StaleException is handled here; any other exception passes on to Safe.
            try { a(); }
            catch (StaleException) { Gone(pane, e); }
        }

        static void Gone(Pane pane, ErrorItem e)
        {
            // Done lets Clear and the learn path pass over the item later.
            e.Done = true;
            pane.View.Remove(e);
        }
    }
}
