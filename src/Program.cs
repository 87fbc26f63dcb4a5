/*
 * Starts the tray application as a single instance. A named mutex decides whether this process is
 * the first; a later launch only signals the named show event and exits. The first instance loads
 * settings from disk and the command line, shows any load error in a message box, and then runs
 * the tray app, holding the mutex until it ends.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace TerrainGen
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            bool first;
            using (var mutex = new Mutex(true, "TerrainGenHelper.SingleInstance", out first))
            {
                if (!first)
                {
                    // Already running: ask the running instance to show itself.
                    using (var show = new EventWaitHandle(false, EventResetMode.AutoReset, "TerrainGenHelper.Show"))
                        show.Set();
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                Settings settings;
                try
                {
                    settings = Settings.Load(args);
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message, "TerrainGen Helper", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                Application.Run(new TrayApp(settings));
            }
        }
    }

    static class Util
    {
        public static string Or(string value, string fallback)
        {
            return string.IsNullOrEmpty(value) ? fallback : value;
        }

        /// <summary>
        /// Under a minute gives whole seconds, under an hour minutes and seconds, and otherwise
        /// hours and minutes: 90 s gives '1 min 30 s', and 3725 s gives '1 h 2 min'.
        /// </summary>
        public static string Elapsed(TimeSpan span)
        {
            if (span.TotalMinutes < 1) return (int)span.TotalSeconds + " s";
            if (span.TotalHours < 1) return (int)span.TotalMinutes + " min " + span.Seconds + " s";
            return (int)span.TotalHours + " h " + span.Minutes + " min";
        }

        public static void OpenFolder(string path)
        {
            // A missing folder is skipped without a message, and the path is quoted so spaces
            // survive.
            if (System.IO.Directory.Exists(path)) Open("explorer.exe", "\"" + path + "\"");
        }

        public static void Open(string program, string args)
        {
            // Launch failures are logged, not thrown.
            try { System.Diagnostics.Process.Start(program, args); }
            catch (Exception e) { Logger.Write("Could not open " + args + ": " + e.Message); }
        }
    }
}
