/*
 * Register writes two keys for each entry of Parts. The ProgId key points at the CLSID, and the
 * CLSID key's InprocServer32 names mscoree.dll and this assembly. It then adds an Addins key for
 * each of Word, Excel and PowerPoint. Unregister deletes the same keys, add-in entries first.
 * Everything is written under HKEY_CURRENT_USER, so it applies to the current user only.
 */
using System;
using Microsoft.Win32;

namespace DraroLio
{
    /// <summary>
    /// Per-user registration, as RegAsm /codebase would do it under HKCU: the COM classes under
    /// their ProgIds and CLSIDs, and each add-in under Office's Addins key so Office loads it.
    /// </summary>
    internal static class Registration
    {
        private const string Classes = @"Software\Classes\";
        private const string OfficeKey = @"Software\Microsoft\Office\";

        /// <summary>
        /// Order matters: the first three entries line up by index with Hosts, so Word loads
        /// Connect, Excel ExcelConnect and PowerPoint PowerPointConnect; the SidePane entry gets
        /// COM keys but no Addins key.
        /// </summary>
        private static readonly Tuple<Type, string, string>[] Parts =
        {
            Tuple.Create(typeof(Connect), "DraroLio.Connect", Connect.ClsId),
            Tuple.Create(typeof(ExcelConnect), "DraroLio.ExcelConnect", ExcelConnect.ClsId),
            Tuple.Create(typeof(PowerPointConnect), "DraroLio.PowerPointConnect", PowerPointConnect.ClsId),
            Tuple.Create(typeof(SidePane), SidePane.ProgIdName, SidePane.ClsId),
        };

        private static readonly string[] Hosts = { "Word", "Excel", "PowerPoint" };

        public static void Register()
        {
            var asm = typeof(Registration).Assembly;
            foreach (var p in Parts)
            {
                // The ClsId constants hold no braces; the CLSID key names need them.
                string clsid = "{" + p.Item3 + "}";
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Classes + p.Item2))
                {
                    k.SetValue("", p.Item1.FullName);
                    using (RegistryKey c = k.CreateSubKey("CLSID")) c.SetValue("", clsid);
                }
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Classes + @"CLSID\" + clsid))
                {
                    k.SetValue("", p.Item1.FullName);
                    using (RegistryKey c = k.CreateSubKey("ProgId")) c.SetValue("", p.Item2);
                    using (RegistryKey s = k.CreateSubKey("InprocServer32"))
                    {
                        // With mscoree.dll as the server, the .NET runtime loads Class from
                        // Assembly, found through CodeBase, a file URI of the DLL's location at
                        // Register time, so moving the DLL needs a new Register.
                        s.SetValue("", "mscoree.dll");
                        s.SetValue("ThreadingModel", "Both");
                        s.SetValue("Class", p.Item1.FullName);
                        s.SetValue("Assembly", asm.FullName);
                        s.SetValue("RuntimeVersion", asm.ImageRuntimeVersion);
                        s.SetValue("CodeBase", new Uri(asm.Location).AbsoluteUri);
                    }
                }
            }
            for (int i = 0; i < Hosts.Length; i++)
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(OfficeKey + Hosts[i] + @"\Addins\" + Parts[i].Item2))
                {
                    k.SetValue("FriendlyName", Core.Brand);
                    k.SetValue("Description", "Oʻzbek imlosi, lotin–kirill va tarjima");
                    // LoadBehavior 3 is Office's value for an add-in that loads at startup.
                    k.SetValue("LoadBehavior", 3, RegistryValueKind.DWord);
                }
        }

        public static void Unregister()
        {
            for (int i = 0; i < Hosts.Length; i++)
                Registry.CurrentUser.DeleteSubKeyTree(OfficeKey + Hosts[i] + @"\Addins\" + Parts[i].Item2, false);
            foreach (var p in Parts)
            {
                Registry.CurrentUser.DeleteSubKeyTree(Classes + p.Item2, false);
                Registry.CurrentUser.DeleteSubKeyTree(Classes + @"CLSID\{" + p.Item3 + "}", false);
            }
        }
    }
}
