using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;

namespace DraroLio
{
    /// <summary>
    /// Looks for a newer build once per start, in the background, downloads it into Settings.Dir,
    /// and starts its installer when the host shuts down.
    /// </summary>
    internal static class Updater
    {
        private static int started;
        /// <summary>Set only once a download has finished whole.</summary>
        private static volatile string downloaded;

        public static string InstalledVersion
        {
            get { return typeof(Updater).Assembly.GetName().Version.ToString(3); }
        }

        public static void StartBackgroundCheck()
        {
            // Once per process, whichever host class asks first.
            if (Interlocked.Exchange(ref started, 1) == 1) return;
            Thread worker = new Thread(Check);
            worker.IsBackground = true;
            worker.Priority = ThreadPriority.BelowNormal;
            worker.Start();
        }

        /// <summary>One look for a newer build; any failure is only logged.</summary>
        internal static void Check()
        {
            try { Download(); }
            catch (Exception ex) { Log.Write("yangilanish: " + ex.Message); }
        }

        private static void Download()
        {
            Dictionary<string, object> data = new ApiClient().LatestUpdate();
            object v, u;
            if (data == null || !data.TryGetValue("version", out v) || !data.TryGetValue("url", out u)) return;
            Version offered;
            if (!Version.TryParse(Convert.ToString(v), out offered)
                || offered <= Version.Parse(InstalledVersion)) return;
            string url = Convert.ToString(u);
            string name = Path.GetFileName(new Uri(url).LocalPath);
            if (string.IsNullOrEmpty(name)) name = "DraroLio-setup-" + offered + ".exe";
            string path = Path.Combine(Settings.Dir, name);
            // Downloaded under a temporary name first, so a half-written file is never started.
            using (WebClient web = new WebClient())
                web.DownloadFile(url, path + ".part");
            if (File.Exists(path)) File.Delete(path);
            File.Move(path + ".part", path);
            downloaded = path;
            Log.Write("yangilanish yuklab olindi: " + offered + " -> " + path);
        }

        public static void ApplyOnShutdown()
        {
            string path = downloaded;
            if (path == null) return;
            try
            {
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                Log.Write("yangilanish ishga tushirildi: " + path);
            }
            catch (Exception ex) { Log.Write("yangilanish: " + ex.Message); }
            downloaded = null;
        }
    }
}
