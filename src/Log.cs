/*
 * Appends timestamped lines to a single log file, with one lock so threads do not interleave;
 * Error and the Time scope both go through Write, so they share its rotation and its silence on
 * failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace DraroLio
{
    /// <summary>What is always written: when a window opens wrongly or hangs, there is now
    /// something to look at; it cannot be reproduced.</summary>
    internal static class Log
    {
        private static readonly object Gate = new object();
        /// <summary>
        /// 1 &lt;&lt; 20 is 1,048,576 bytes; size is checked before appending, so the file can
        /// exceed this by one entry.
        /// </summary>
        private const long MaxSize = 1 << 20;

        public static string PathName { get { return Path.Combine(Settings.Dir, "xato.log"); } }

        public static void Write(string message)
        {
            try
            {
                lock (Gate)
                {
                    string p = PathName;
                    if (File.Exists(p) && new FileInfo(p).Length > MaxSize)
                    {
                        // Only one older file is kept: the previous .1 is deleted, then the
                        // current log is renamed.
                        string old = p + ".1";
                        if (File.Exists(old)) File.Delete(old);
                        File.Move(p, old);
                    }
                    File.AppendAllText(p, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + message + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch { }
        }

        public static void Error(string where, Exception e)
        {
            Write("XATO " + where + ": " + e.GetType().Name + ": " + e.Message + Environment.NewLine + e.StackTrace);
        }

        public static IDisposable Time(string what)
        {
            return new Timer(what);
        }

        private sealed class Timer : IDisposable
        {
            private readonly string what;
            private readonly Stopwatch sw = Stopwatch.StartNew();
            /// <summary>
            /// An entry line is written at construction and a closing line with elapsed
            /// milliseconds on Dispose, so wrap the work in a using block.
            /// </summary>
            public Timer(string what) { this.what = what; Write("→ " + what); }
            public void Dispose() { Write("← " + what + " (" + sw.ElapsedMilliseconds + " ms)"); }
        }
    }
}
