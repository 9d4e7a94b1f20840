/*
 * Plugs the add-in into PowerPoint through the COM add-in, ribbon and custom task pane interfaces,
 * and forwards each host callback to one OfficeAddin built around the application object and a
 * PowerPointHost. The task pane factory can arrive before or after OnConnection, so it is kept in
 * a field and handed over by whichever of the two runs second. Startup runs once the host reports
 * startup complete, or straight from OnConnection when the add-in is loaded later. The ribbon
 * markup names its callbacks as strings, and the host resolves them on this class through its
 * dispatch interface, so renaming one of those methods breaks its control.
 */
using System;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace DraroLio;

// PowerPoint COM add-in.
[ComVisible(true)]
[Guid(ClsId)]
[ProgId("DraroLio.PowerPointConnect")]
[ClassInterface(ClassInterfaceType.AutoDispatch)]
public class PowerPointConnect : Interop.IDTExtensibility2, Interop.IRibbonExtensibility,
    Interop.ICustomTaskPaneConsumer
{
    /// <summary>
    /// The Guid attribute above and the registration code both read the CLSID from this
    /// constant.
    /// </summary>
    public const string ClsId = "6DF06302-0DD1-484C-982F-2FECDAAEF5EE";
    private OfficeAddin addin;
    /// <summary>
    /// Task pane factory as received from CTPFactoryAvailable; null until that call arrives.
    /// </summary>
    private object factory;

    public void OnConnection(object application, Interop.ext_ConnectMode connectMode,
        object addInInst, ref Array custom)
    {
        addin = new OfficeAddin(application, new PowerPointHost(application));
        // factory is still null here if the host has not delivered it yet; CTPFactoryAvailable
        // passes it on when it does.
        addin.SetFactory(factory);
        // Loaded after the host started, the add-in gets no OnStartupComplete.
        if (connectMode == Interop.ext_ConnectMode.AfterStartup) OnStartupComplete(ref custom);
    }

    public void OnDisconnection(Interop.ext_DisconnectMode removeMode, ref Array custom)
    {
        // Unloaded by the user, the add-in gets no OnBeginShutdown.
        if (removeMode == Interop.ext_DisconnectMode.UserClosed) OnBeginShutdown(ref custom);
    }
    public void OnAddInsUpdate(ref Array custom) { }
    /// <summary>
    /// The null checks make these callbacks do nothing if OnConnection has not created the add-in
    /// object.
    /// </summary>
    public void OnStartupComplete(ref Array custom) { if (addin != null) addin.Startup(); }
    public void OnBeginShutdown(ref Array custom) { if (addin != null) addin.Shutdown(); }
    /// <summary>
    /// The factory is stored first, so an OnConnection that runs later also receives it.
    /// </summary>
    public void CTPFactoryAvailable(object factory) { this.factory = factory; if (addin != null) addin.SetFactory(factory); }

    /// <summary>
    /// The same markup is returned whatever ribbonID the host asks for.
    /// </summary>
    public string GetCustomUI(string ribbonID)
    {
        const string ns = "http://schemas.microsoft.com/office/2009/07/customui";
        // No label, tip or image is fixed in the markup; the host asks GetLabel, GetScreentip,
        // GetSupertip and GetImage for each control id, and each translate button's tag carries
        // the target language code that OnTranslate reads.
        return "<customUI xmlns=\"" + ns + "\" onLoad=\"OnRibbonLoad\">\n" +
 "  <ribbon>\n" +
 "    <tabs>\n" +
 "      <tab id=\"DraroLioTab\" label=\"Xato.uz\">\n" +
 "        <group id=\"DraroLioSpell\" getLabel=\"GetLabel\">\n" +
 "          <button id=\"DraroLioCheck\" size=\"large\" getImage=\"GetImage\" " +
        "onAction=\"OnCheck\" getLabel=\"GetLabel\" getScreentip=\"GetScreentip\" getSupertip=\"GetSupertip\"/>\n" +
 "        </group>\n" +
 "        <group id=\"DraroLioScript\" getLabel=\"GetLabel\">\n" +
 "          <button id=\"DraroLioLatin\" size=\"large\" getImage=\"GetImage\" " +
        "onAction=\"OnLatin\" getLabel=\"GetLabel\" getScreentip=\"GetScreentip\" getSupertip=\"GetSupertip\"/>\n" +
 "          <button id=\"DraroLioCyrillic\" size=\"large\" getImage=\"GetImage\" " +
        "onAction=\"OnCyrillic\" getLabel=\"GetLabel\" getScreentip=\"GetScreentip\" getSupertip=\"GetSupertip\"/>\n" +
 "        </group>\n" +
 "        <group id=\"DraroLioTranslate\" getLabel=\"GetLabel\">\n" +
 "          <menu id=\"DraroLioTranslateMenu\" size=\"large\" getImage=\"GetImage\" itemSize=\"normal\" " +
        "getLabel=\"GetLabel\" getScreentip=\"GetScreentip\" getSupertip=\"GetSupertip\">\n" +
 "            <button id=\"DraroLioTrUzLatn\" tag=\"uz-latn\" " +
        "getLabel=\"GetLabel\" getImage=\"GetImage\" onAction=\"OnTranslate\"/>\n" +
 "            <button id=\"DraroLioTrUzCyrl\" tag=\"uz-cyrl\" " +
        "getLabel=\"GetLabel\" getImage=\"GetImage\" onAction=\"OnTranslate\"/>\n" +
 "            <button id=\"DraroLioTrRu\" tag=\"ru\" " +
        "getLabel=\"GetLabel\" getImage=\"GetImage\" onAction=\"OnTranslate\"/>\n" +
 "            <button id=\"DraroLioTrEn\" tag=\"en\" " +
        "getLabel=\"GetLabel\" getImage=\"GetImage\" onAction=\"OnTranslate\"/>\n" +
 "          </menu>\n" +
 "        </group>\n" +
 "        <group id=\"DraroLioAccount\" getLabel=\"GetLabel\">\n" +
 "          <button id=\"DraroLioUser\" size=\"large\" getImage=\"GetImage\" " +
        "onAction=\"OnAccount\" getLabel=\"GetLabel\" getScreentip=\"GetScreentip\" getSupertip=\"GetSupertip\"/>\n" +
 "          <button id=\"DraroLioSettings\" size=\"large\" getImage=\"GetImage\" " +
        "onAction=\"OnSettings\" getLabel=\"GetLabel\" getScreentip=\"GetScreentip\" getSupertip=\"GetSupertip\"/>\n" +
 "        </group>\n" +
 "      </tab>\n" +
 "    </tabs>\n" +
 "  </ribbon>\n" +
 "</customUI>";
    }

    public void OnRibbonLoad(object ribbonUI)
    {
        if (addin != null) addin.SetRibbon(ribbonUI);
    }

    /// <summary>
    /// Before OnConnection these answer with empty text or no image instead of failing.
    /// </summary>
    public string GetLabel(object control) { return addin == null ? string.Empty : addin.GetLabel(control); }
    public string GetScreentip(object control) { return addin == null ? string.Empty : addin.GetScreentip(control); }
    public string GetSupertip(object control) { return addin == null ? string.Empty : addin.GetSupertip(control); }
    public object GetImage(object control) { return addin == null ? null : addin.GetImage(control); }

    public void OnCheck(object control) { addin.Check(); }
    public void OnLatin(object control) { addin.Translit("latin"); }
    public void OnCyrillic(object control) { addin.Translit("cyrillic"); }
    /// <summary>
    /// The pressed button's tag, such as ru or en, is read with the helper on ExcelConnect and
    /// passed on as the target language.
    /// </summary>
    public void OnTranslate(object control) { addin.Translate(ExcelConnect.Tag(control)); }
    public void OnAccount(object control) { addin.Account(); }
    public void OnSettings(object control) { addin.OpenSettings(); }
}
