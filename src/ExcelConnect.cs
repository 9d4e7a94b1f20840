using System;
using System.Runtime.InteropServices;
using DraroLio.Interop;

namespace DraroLio
{
    /// <summary>
    /// The CLSID and ProgId are what get registered with Office. Changing either one unregisters
    /// the add-in from Excel's point of view.
    /// </summary>
    [ComVisible(true)]
    [Guid(ClsId)]
    [ProgId("DraroLio.ExcelConnect")]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    public class ExcelConnect : IDTExtensibility2, IRibbonExtensibility, ICustomTaskPaneConsumer
    {
        /// <summary>The add-in class's registered CLSID.</summary>
        public const string ClsId = "D9D7DA89-899E-42DB-9D73-AA1020AD95FF";

        OfficeAddin addin;
        object factory;
        public ExcelConnect() { }   // must be public for RegAsm.exe /codebase

        public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
        {
            // Everything else hangs off this instance. Until it exists, the ribbon getters return
            // empty values and the setup callbacks only keep the factory for it.
            addin = new OfficeAddin(application, new ExcelHost(application));
            addin.SetFactory(factory);
            // Loaded after the host started, the add-in gets no OnStartupComplete.
            if (connectMode == ext_ConnectMode.AfterStartup) OnStartupComplete(ref custom);
        }

        public void OnDisconnection(ext_DisconnectMode removeMode, ref Array custom)
        {
            // Unloaded by the user, the add-in gets no OnBeginShutdown.
            if (removeMode == ext_DisconnectMode.UserClosed) OnBeginShutdown(ref custom);
        }
        public void OnAddInsUpdate(ref Array custom) { }

        public void OnStartupComplete(ref Array custom)
        {
            if (addin != null) addin.Startup();
        }

        public void OnBeginShutdown(ref Array custom)
        {
            if (addin != null) addin.Shutdown();
        }

        /// <summary>
        /// Office may call this before or after OnConnection. A factory that arrives before
        /// connection is kept and handed on there.
        /// </summary>
        public void CTPFactoryAvailable(object factory)
        {
            this.factory = factory;
            if (addin != null) addin.SetFactory(factory);
        }

        public string GetCustomUI(string ribbonID)
        {
            return OfficeAddin.RibbonXml;
        }

        public void OnRibbonLoad(object ribbonUI)
        {
            if (addin != null) addin.SetRibbon(ribbonUI);
        }

        /// <summary>
        /// Office can query the ribbon before OnConnection has run, so these return empty instead
        /// of throwing.
        /// </summary>
        public string GetLabel(object control) { return addin == null ? string.Empty : addin.GetLabel(control); }
        public string GetScreentip(object control) { return addin == null ? string.Empty : addin.GetScreentip(control); }
        public string GetSupertip(object control) { return addin == null ? string.Empty : addin.GetSupertip(control); }
        public object GetImage(object control) { return addin == null ? null : addin.GetImage(control); }

        /// <summary>
        /// Commands assume OnConnection has already run. Unlike the getters, they have no null
        /// guard.
        /// </summary>
        public void OnCheck(object control) { addin.Check(); }
        public void OnLatin(object control) { addin.Translit("latin"); }
        public void OnCyrillic(object control) { addin.Translit("cyrillic"); }
        public void OnTranslate(object control) { addin.Translate(Tag(control)); }
        public void OnAccount(object control) { addin.Account(); }
        public void OnSettings(object control) { addin.OpenSettings(); }

        /// <summary>Reads a button's Tag (the translation target). Falls back to English.</summary>
        internal static string Tag(object control)
        {
            // A control whose Tag can't be read translates to English.
            try { return Com.Str(control, "Tag"); }
            catch { return "en"; }
        }
    }
}
