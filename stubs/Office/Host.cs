// Stand-in for Office's part in loading a COM add-in: the registry (as RegAsm writes it and
// Office reads it), the add-in's lifecycle calls, the ribbon's callbacks and the task panes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Win32;

namespace DraroLio.Stubs.Office
{
    public static class ComRegistry
    {
        /// <summary>What RegAsm does for the add-in: calls its [ComRegisterFunction] (or Unregister) methods.</summary>
        public static void Register(string dll, bool register)
        {
            var asm = Assembly.LoadFrom(Path.GetFullPath(dll));
            var attr = register ? typeof(ComRegisterFunctionAttribute) : typeof(ComUnregisterFunctionAttribute);
            foreach (var t in asm.GetTypes())
                foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.IsDefined(attr, false)) m.Invoke(null, new object[] { t });
        }

        /// <summary>The ProgIds of the add-ins registered for an application with LoadBehavior 3.</summary>
        public static List<string> Addins(string app)
        {
            var list = new List<string>();
            // Only the per-user key is read here, unlike Office, which also loads add-ins
            // registered under HKEY_LOCAL_MACHINE.
            using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\" + app + @"\Addins"))
                if (k != null)
                    foreach (string name in k.GetSubKeyNames())
                        using (var a = k.OpenSubKey(name))
                            if (Convert.ToInt32(a.GetValue("LoadBehavior") ?? 0) == 3) list.Add(name);
            return list;
        }

        /// <summary>Makes the class a ProgId stands for: ProgId → CLSID → InprocServer32's CodeBase and Class.</summary>
        public static object Create(string progId)
        {
            string clsid, codeBase, cls;
            // Only HKEY_CURRENT_USER\Software\Classes is searched, unlike COM activation, which
            // also looks in the machine-wide class registrations.
            using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + progId + @"\CLSID"))
                clsid = k == null ? null : k.GetValue("") as string;
            if (clsid == null) throw new COMException("Class not registered: " + progId);
            using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Classes\CLSID\" + clsid + @"\InprocServer32"))
            {
                if (k == null) throw new COMException("Class not registered: " + clsid);
                codeBase = k.GetValue("CodeBase") as string;
                cls = k.GetValue("Class") as string;
            }
            var asm = Assembly.LoadFrom(new Uri(codeBase).LocalPath);
            return asm.CreateInstance(cls);
        }

        /// <summary>Calls a member by name as IDispatch would, fitting numbers to enum parameters.</summary>
        public static object Invoke(object target, string name, params object[] args)
        {
            var m = target.GetType().GetMethods().FirstOrDefault(x => x.Name == name && x.GetParameters().Length == args.Length);
            if (m == null) throw new MissingMethodException(target.GetType().Name, name);
            var ps = m.GetParameters();
            for (int i = 0; i < args.Length; i++)
            {
                var pt = ps[i].ParameterType.IsByRef ? ps[i].ParameterType.GetElementType() : ps[i].ParameterType;
                if (pt.IsEnum && args[i] != null && !pt.IsInstanceOfType(args[i])) args[i] = Enum.ToObject(pt, args[i]);
            }
            try { return m.Invoke(target, args); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }
    }

    /// <summary>The control object a ribbon callback gets.</summary>
    public class RibbonControl
    {
        public RibbonControl(string id, string tag = null) { Id = id; Tag = tag; }
        public string Id { get; private set; }
        public string Tag { get; private set; }
        /// <summary>
        /// Context always gives null in this stub, unlike Office, where it gives the window the
        /// ribbon sits in, so a callback that reads the active window from it finds nothing here.
        /// </summary>
        public object Context { get { return null; } }
    }

    /// <summary>The ribbon object OnRibbonLoad gets; Invalidate asks every callback again.</summary>
    public class RibbonUI
    {
        public event Action Invalidated;
        public void Invalidate() { if (Invalidated != null) Invalidated(); }
        /// <summary>
        /// In this stub, InvalidateControl redraws every control, unlike Office, which asks again
        /// only the callbacks of the one control named by id.
        /// </summary>
        public void InvalidateControl(string id) { Invalidate(); }
    }

    public class CustomTaskPane
    {
        bool visible;
        int width = 300;
        public object Window { get; internal set; }
        public string Title { get; internal set; }
        public Control ContentControl { get; internal set; }
        public event Action Changed;
        public bool Visible { get { return visible; } set { visible = value; if (Changed != null) Changed(); } }
        public int Width { get { return width; } set { width = value; if (Changed != null) Changed(); } }
    }

    /// <summary>Office's task pane factory: makes the control registered under a ProgId.</summary>
    public class TaskPaneFactory
    {
        public readonly List<CustomTaskPane> Panes = new List<CustomTaskPane>();
        public event Action<CustomTaskPane> Created;
        public CustomTaskPane CreateCTP(string progId, string title, object window)
        {
            var pane = new CustomTaskPane { Window = window, Title = title, ContentControl = (Control)ComRegistry.Create(progId) };
            Panes.Add(pane);
            if (Created != null) Created(pane);
            return pane;
        }
    }

    /// <summary>One loaded add-in: its object, its ribbon XML and the ribbon object it was handed.</summary>
    public class Addin
    {
        public string ProgId;
        public object Instance;
        public XElement Xml;
        public RibbonUI Ribbon = new RibbonUI();
        public static readonly XNamespace Ns = "http://schemas.microsoft.com/office/2009/07/customui";

        public object Call(string callback, params object[] args)
        {
            try { return ComRegistry.Invoke(Instance, callback, args); }
            catch (Exception ex) { Console.Error.WriteLine(callback + ": " + ex.Message); return null; }
        }
    }

    /// <summary>Loads an application's registered add-ins and calls their lifecycle as Office does.</summary>
    public class AddinHost
    {
        public readonly string AppName;
        public readonly object Application;
        public readonly TaskPaneFactory Factory;
        public readonly List<Addin> Addins = new List<Addin>();

        /// <summary>Without panes the host never calls CTPFactoryAvailable, as one without task panes doesn't.</summary>
        public AddinHost(string appName, object application, bool panes = true)
        {
            AppName = appName;
            Application = application;
            if (panes) Factory = new TaskPaneFactory();
        }

        public AddinHost Start()
        {
            foreach (string progId in ComRegistry.Addins(AppName))
            {
                var a = new Addin { ProgId = progId };
                try { a.Instance = ComRegistry.Create(progId); }
                catch (Exception ex) { Console.Error.WriteLine(progId + ": " + ex.Message); continue; }
                Array custom = new object[0];
                ComRegistry.Invoke(a.Instance, "OnConnection", Application, 1, null, custom);
                if (Factory != null) ComRegistry.Invoke(a.Instance, "CTPFactoryAvailable", Factory);
                string xml = (string)ComRegistry.Invoke(a.Instance, "GetCustomUI", "Microsoft." + AppName + ".Document");
                a.Xml = XElement.Parse(xml);
                string onLoad = (string)a.Xml.Attribute("onLoad");
                if (onLoad != null) ComRegistry.Invoke(a.Instance, onLoad, a.Ribbon);
                ComRegistry.Invoke(a.Instance, "OnStartupComplete", custom);
                Addins.Add(a);
            }
            return this;
        }

        public void Stop()
        {
            foreach (var a in Addins)
            {
                Array custom = new object[0];
                try { ComRegistry.Invoke(a.Instance, "OnBeginShutdown", custom); } catch (Exception ex) { Console.Error.WriteLine(ex.Message); }
                try { ComRegistry.Invoke(a.Instance, "OnDisconnection", 0, custom); } catch (Exception ex) { Console.Error.WriteLine(ex.Message); }
            }
        }
    }
}
