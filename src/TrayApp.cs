/*
 * Runs the helper as a tray-resident application context: it builds the tray icon and its menu,
 * creates the importer, starts the server and only then creates the main window. Importer change
 * events arrive off the UI thread and are posted to the captured UI context, where the tray
 * status, the window and the balloon tips are updated. The status is also refreshed every five
 * seconds and whenever the menu opens. Anything that sets the named event makes the window appear.
 * Startup with Windows is a per-user Run registry value that the menu toggles and re-reads.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TerrainGen
{
    //The helper lives in the system tray and keeps running after the window is closed,
    //so a click on Import on the TerrainGen site can always hand a world over.
    class TrayApp : ApplicationContext
    {
        /// <summary>
        /// Values under this key in HKEY_CURRENT_USER are launched by Windows when the user logs
        /// on.
        /// </summary>
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Serves as the registry value name, the tray tooltip and every message box caption.
        /// </summary>
        const string RunValue = "TerrainGen Helper";

        readonly Settings settings;
        readonly SynchronizationContext ui;
        readonly NotifyIcon tray = new NotifyIcon();
        readonly ToolStripMenuItem statusItem = new ToolStripMenuItem { Enabled = false };
        readonly ToolStripMenuItem stopItem = new ToolStripMenuItem("Stop the running import");
        readonly ToolStripMenuItem startupItem = new ToolStripMenuItem("Start with Windows");
        /// <summary>
        /// A Windows Forms timer ticks on the UI thread, so UpdateTray can touch the menu and icon
        /// directly.
        /// </summary>
        readonly System.Windows.Forms.Timer refresh = new System.Windows.Forms.Timer { Interval = 5000 };
        /// <summary>
        /// The event is system-wide and auto-reset, so each Set wakes the registered wait once and
        /// then clears itself.
        /// </summary>
        readonly EventWaitHandle showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, "TerrainGenHelper.Show");
        Importer importer;
        MainWindow window;
        bool trayHinted;

        public TrayApp(Settings settings)
        {
            this.settings = settings;
            // Captured so that worker and thread-pool callbacks can be posted back. If the
            // constructor runs without a current context, a new Windows Forms context is used
            // instead.
            ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();

            tray.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            tray.Text = RunValue;
            var menu = new ContextMenuStrip();
            var openItem = new ToolStripMenuItem("Open TerrainGen Helper")
            {
                Font = new Font(menu.Font, FontStyle.Bold)
            };
            openItem.Click += delegate
            {
                ShowWindow();
            };
            menu.Items.Add(openItem);
            menu.Items.Add(statusItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Open addons folder", null, delegate
            {
                Util.OpenFolder(settings.AddonsDir);
            });
            stopItem.Click += delegate
            {
                ConfirmStop();
            };
            menu.Items.Add(stopItem);
            startupItem.Click += delegate
            {
                SetStartsWithWindows(!startupItem.Checked);
            };
            menu.Items.Add(startupItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Exit", null, delegate
            {
                Exit();
            });
            menu.Opening += delegate
            {
                UpdateTray();
            };
            tray.ContextMenuStrip = menu;
            tray.DoubleClick += delegate
            {
                ShowWindow();
            };
            tray.BalloonTipClicked += delegate
            {
                ShowWindow();
            };
            tray.Visible = true;

            Server server;
            try
            {
                importer = new Importer(settings, Scripts.Extract());
                // Changed fires on the importing worker. Post is asynchronous, so the worker never
                // waits for the UI thread.
                importer.Changed += delegate(ImportJob job)
                {
                    ui.Post(delegate
                    {
                        OnJobChanged(job);
                    }, null);
                };
                server = new Server(settings, importer);
                server.Start();
            }
            catch (Exception ex)
            {
                Logger.Write("Start failed: " + ex);
                // HttpListenerException is reported as a port clash. Any other exception shows its
                // own message.
                var detail = ex is HttpListenerException
                    ? "Port " + Settings.Port + " is in use. Is another copy of the helper running?"
                    : ex.Message;
                MessageBox.Show("TerrainGen Helper could not start: " + detail, RunValue, MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Hidden first so the icon does not linger in the tray after the forced exit.
                tray.Visible = false;
                Environment.Exit(1);
                // Environment.Exit does not return, but the compiler cannot know that. This return
                // keeps server definitely assigned for the window below.
                return;
            }

            // Created last because the window takes the importer and the running server.
            window = new MainWindow(this, settings, importer, server);
            Logger.Write("Started. Tools: " + Util.Or(settings.ToolsDir, "NOT FOUND") + ". Game: "
                     + Util.Or(settings.GameDir, "NOT FOUND") + ". Addons: " + settings.AddonsDir
                     + ". Allowed pages: " + string.Join(", ", settings.FixedOrigins.Concat(settings.CustomOrigins).ToArray())
                     + (settings.Plan ? ". Plan mode." : "."));

            refresh.Tick += delegate
            {
                UpdateTray();
            };
            refresh.Start();
            // Fills in the status now rather than five seconds later at the first tick.
            UpdateTray();
            // With an infinite timeout (-1) and executeOnlyOnce false, the callback runs every
            // time the event is set, for the life of the process.
            ThreadPool.RegisterWaitForSingleObject(showSignal, delegate
            {
                ui.Post(delegate
                {
                    ShowWindow();
                }, null);
            }, null, -1, false);

            // In background mode the window stays hidden and only an optional balloon appears.
            // Otherwise the window opens at once.
            if (settings.Background)
            {
                if (settings.Notifications)
                {
                    tray.ShowBalloonTip(4000, "TerrainGen Helper is running",
                        "Double-click the tray icon to open it.", ToolTipIcon.Info);
                }
            }
            else
            {
                ShowWindow();
            }
        }

        public void ShowWindow()
        {
            window.ShowWindow();
        }

        //Told once when the helper turns out to still be running in the background.
        public void HintTray()
        {
            if (trayHinted)
            {
                return;
            }
            trayHinted = true;
            tray.ShowBalloonTip(4000, "TerrainGen Helper keeps running",
                "It waits in the tray for worlds from TerrainGen. Use Exit helper to quit.", ToolTipIcon.Info);
        }

        void UpdateTray()
        {
            // Read once, so the null test and the name and step shown all come from the same job.
            var current = importer.Current;
            string status;
            if (current != null)
            {
                status = "Importing " + current.Name + ": step " + current.StepNumber + " of " + ImportJob.StepTotal;
            }
            else
            {
                var problems = importer.Problems();
                // Only the first problem fits in the status. An empty list means nothing blocks an
                // import.
                status = problems.Count == 0 ? "Ready to import" : problems[0];
            }
            if (settings.Plan)
            {
                status = "[plan mode] " + status;
            }
            // Menu text is capped at 120 characters. For example, a 130-character status becomes
            // its first 117 characters plus "...".
            statusItem.Text = status.Length > 120 ? status.Substring(0, 117) + "..." : status;
            var tip = "TerrainGen Helper: " + status;
            // NotifyIcon text is limited to 63 characters. A 70-character tip is cut to 60
            // characters plus "...", exactly 63.
            tray.Text = tip.Length > 63 ? tip.Substring(0, 60) + "..." : tip;
            stopItem.Enabled = current != null;
            // Re-read from the registry each time, so a change made outside the helper still shows
            // up.
            startupItem.Checked = StartsWithWindows();
        }

        //Runs on the UI thread, posted from the worker that imports.
        void OnJobChanged(ImportJob job)
        {
            UpdateTray();
            window.RefreshView();
            if (!settings.Notifications)
            {
                return;
            }
            // A running job at step 0 has just begun. That is the one moment this warning about
            // Workbench windows is shown.
            if (job.State == "running" && job.StepNumber == 0)
            {
                tray.ShowBalloonTip(5000, "Importing " + job.Name,
                    "Workbench windows will open and close. Leave them alone until the import finishes.", ToolTipIcon.Info);
                return;
            }
            if (job.State == "done")
            {
                tray.ShowBalloonTip(10000, "Imported " + job.Name, "Open the new addon in Arma Reforger Tools: " + job.Addon, ToolTipIcon.Info);
                return;
            }
            if (job.State == "failed")
            {
                tray.ShowBalloonTip(10000, "Import of " + job.Name + " failed", job.Error, ToolTipIcon.Error);
            }
        }

        public void ConfirmStop()
        {
            // With no job running there is nothing to confirm or stop.
            if (importer.Current == null)
            {
                return;
            }
            if (MessageBox.Show("Stop the running import? Workbench is closed without saving and the new addon stays half imported.",
                    RunValue, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                importer.Stop();
            }
        }

        public void Exit()
        {
            // Exit can be reached while an import runs. Declining the prompt leaves everything
            // untouched.
            if (importer != null && importer.Current != null)
            {
                if (MessageBox.Show("An import is running. Exiting stops it and closes Workbench without saving. Exit anyway?",
                        RunValue, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                {
                    return;
                }
                importer.Stop();
            }
            tray.Visible = false;
            Logger.Write("Exited.");
            // The window is absent if construction stopped before it was created.
            if (window != null)
            {
                window.CloseForExit();
            }
            // Ends the message loop of this application context, which lets Application.Run
            // return.
            ExitThread();
        }

        //Per user, so nothing needs to be running as administrator.
        public static bool StartsWithWindows()
        {
            // Opened read-only. A missing key yields null, which counts as not starting with
            // Windows.
            using (var run = Registry.CurrentUser.OpenSubKey(RunKey))
            {
                return run != null && run.GetValue(RunValue) != null;
            }
        }

        public void SetStartsWithWindows(bool on)
        {
            // Asking for the state already in place writes nothing.
            if (on == StartsWithWindows())
            {
                return;
            }
            // CreateSubKey opens the key writable and creates it if it does not exist yet.
            using (var run = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (on)
                {
                    // The executable path and each argument are quoted as Importer.Quote does, so
                    // paths with spaces survive; --background keeps the window hidden at logon.
                    var line = "\"" + Application.ExecutablePath + "\" --background";
                    // Each configured startup argument is appended after --background, in order.
                    foreach (var arg in settings.StartupArgs)
                    {
                        line += " " + Importer.Quote(arg);
                    }
                    run.SetValue(RunValue, line);
                }
                else
                {
                    // Passing false means a value that is already gone raises no exception.
                    run.DeleteValue(RunValue, false);
                }
            }
            // The checkmark follows what the registry now holds, not what was requested.
            startupItem.Checked = StartsWithWindows();
        }
    }
}
