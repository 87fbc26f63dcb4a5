/*
 * Builds the helper's main window: a coloured header with a live state label, Status, Settings and
 * Log tabs, and a footer of app-level buttons. It reads state from the importer, settings, server
 * and logger, and sends user actions back to them or to the tray app. RefreshView is the one place
 * that repaints derived state. A one-second timer calls it while the window is visible, and
 * handlers call it after changing folders or starting an import. A user close only hides the
 * window to the tray; the form really closes only through CloseForExit.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace TerrainGen
{
    internal class MainWindow : Form
    {
        /// <summary>
        /// Accent fills the header. Good and Bad colour the check marks, import results and
        /// connection line. Warn colours the plan-mode notice.
        /// </summary>
        private static readonly Color Accent = Color.FromArgb(14, 99, 156);
        private static readonly Color Good = Color.FromArgb(46, 125, 50);
        private static readonly Color Bad = Color.FromArgb(198, 40, 40);
        private static readonly Color Warn = Color.FromArgb(200, 120, 0);

        /// <summary>
        /// Collaborators come in through the constructor; the window reads and drives them but
        /// never creates them.
        /// </summary>
        private readonly TrayApp app;
        private readonly Settings settings;
        private readonly Importer importer;
        private readonly Server server;
        /// <summary>
        /// This is the Windows Forms timer, so ticks run on the UI thread and RefreshView can touch
        /// controls directly.
        /// </summary>
        private readonly Timer timer = new Timer { Interval = 1000 };

        private readonly Label stateLabel = new Label { AutoSize = true, ForeColor = Color.White, Font = new Font("Segoe UI", 10, FontStyle.Bold) };
        /// <summary>
        /// Parallel arrays that make up five display rows, sharing one index per row. RefreshView
        /// fills at most five entries from importer.Checks(), so any further checks are never
        /// drawn.
        /// </summary>
        private readonly Label[] marks = new Label[5];
        private readonly Label[] names = new Label[5];
        private readonly Label[] details = new Label[5];
        private readonly Label importTitle = new Label { AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
        private readonly Label importStep = new Label { AutoSize = false, Dock = DockStyle.Top, Height = 48 };
        /// <summary>
        /// Maximum equals the step total, so RefreshView can assign the job's step number straight
        /// to Value.
        /// </summary>
        private readonly ProgressBar progress = new ProgressBar { Dock = DockStyle.Top, Maximum = ImportJob.StepTotal, Height = 18 };
        private readonly Button importButton = new Button { Text = "Import a ZIP...", AutoSize = true };
        private readonly Button stopButton = new Button { Text = "Stop", AutoSize = true };
        private readonly Button reportButton = new Button { Text = "Open report", AutoSize = true };
        private readonly Button addonButton = new Button { Text = "Open addon", AutoSize = true };
        private readonly Label connection = new Label { AutoSize = false, Dock = DockStyle.Top, Height = 36 };

        /// <summary>
        /// The path boxes are read-only; folders change only through the Change and Detect buttons
        /// wired in AddFolderRow.
        /// </summary>
        private readonly TextBox toolsBox = PathBox();
        private readonly TextBox gameBox = PathBox();
        private readonly TextBox addonsBox = PathBox();
        private readonly ListBox originsList = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, Height = 110 };
        private readonly TextBox originBox = new TextBox { Dock = DockStyle.Fill };
        private readonly CheckBox startupBox = new CheckBox { Text = "Start with Windows (in the tray)", AutoSize = true };
        private readonly CheckBox notifyBox = new CheckBox { Text = "Show notifications when an import starts and ends", AutoSize = true };

        private readonly TextBox logBox = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill, Font = new Font("Consolas", 9), BackColor = Color.White };
        /// <summary>
        /// RefreshView passes this position by reference to Logger.Since, which lets the logger
        /// move it past the lines it has already returned.
        /// </summary>
        private long logSeen;
        /// <summary>
        /// Stays false until CloseForExit; OnFormClosing uses it to tell a real exit from a user
        /// pressing the close box.
        /// </summary>
        private bool allowClose;

        public MainWindow(TrayApp app, Settings settings, Importer importer, Server server)
        {
            this.app = app;
            this.settings = settings;
            this.importer = importer;
            this.server = server;

            Text = "TerrainGen Helper";
            // The form icon must be set here, before Header runs, because the header logo is cut
            // from this same Icon.
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            Font = new Font("Segoe UI", 9);
            ClientSize = new Size(620, 600);
            MinimumSize = new Size(520, 480);
            StartPosition = FormStartPosition.CenterScreen;

            var tabs = new TabControl { Dock = DockStyle.Fill, Padding = new Point(12, 4) };
            tabs.TabPages.Add(StatusTab());
            tabs.TabPages.Add(SettingsTab());
            tabs.TabPages.Add(LogTab());

            // The Fill-docked tabs are added first so they are laid out last. Header and footer
            // claim the top and bottom edges, and the tabs take only the space left between them.
            Controls.Add(tabs);
            Controls.Add(Footer());
            Controls.Add(Header());

            // The timer runs only while the window is shown. The refresh on becoming visible
            // avoids showing stale data for up to a second.
            timer.Tick += (s, e) => RefreshView();
            VisibleChanged += (s, e) => { if (Visible) { RefreshView(); timer.Start(); } else timer.Stop(); };
        }

        private static TextBox PathBox()
        {
            return new TextBox { ReadOnly = true, Dock = DockStyle.Fill, BackColor = SystemColors.Window };
        }

        private static GroupBox Group(string text)
        {
            return new GroupBox
            {
                Text = text,
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 6, 10, 8),
                Margin = new Padding(0, 0, 0, 8)
            };
        }

        /// <summary>
        /// Creates one column with an auto-height row per group and a final percent row. The final
        /// row absorbs spare height so the groups stay packed at the top, and AutoScroll adds a
        /// scrollbar when the window is too short.
        /// </summary>
        private static TableLayoutPanel Stack(params Control[] groups)
        {
            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = groups.Length + 1,
                AutoScroll = true
            };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            foreach (var group in groups)
            {
                panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                panel.Controls.Add(group);
            }
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            return panel;
        }

        private static Label RowLabel(string text)
        {
            return new Label { Text = text, AutoSize = true, Margin = new Padding(3, 6, 3, 3) };
        }

        /// <summary>
        /// Logo, title and subtitle use fixed positions. Only stateLabel moves, to hug the right
        /// edge.
        /// </summary>
        private Control Header()
        {
            var header = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = Accent, Padding = new Padding(14, 10, 14, 10) };

            var logo = new PictureBox
            {
                Image = new Icon(Icon, 32, 32).ToBitmap(),
                SizeMode = PictureBoxSizeMode.CenterImage,
                Size = new Size(40, 44),
                Location = new Point(10, 10)
            };

            var title = new Label
            {
                Text = "TerrainGen Helper",
                AutoSize = true,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 13, FontStyle.Bold),
                Location = new Point(56, 8)
            };

            var subtitle = new Label
            {
                Text = "Imports TerrainGen exports into Arma Reforger on this PC.",
                AutoSize = true,
                ForeColor = Color.FromArgb(200, 225, 245),
                Location = new Point(58, 36)
            };

            stateLabel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            header.Controls.AddRange(new Control[] { logo, title, subtitle, stateLabel });
            // stateLabel auto-sizes, so new text changes its width. Re-placing it on both header
            // resize and label resize keeps its right edge 16 px from the header edge.
            header.Resize += (s, e) => PlaceState(header);
            stateLabel.SizeChanged += (s, e) => PlaceState(header);
            return header;
        }

        private void PlaceState(Control header)
        {
            // Example: a header 620 px wide and a label 100 px wide give x = 620 - 100 - 16 = 504.
            stateLabel.Location = new Point(header.ClientSize.Width - stateLabel.Width - 16, 22);
        }

        private Control Footer()
        {
            // Right-to-left flow puts the first-added button, Exit, at the far right, with Hide
            // and then Open to its left.
            var footer = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                Padding = new Padding(8, 6, 8, 8)
            };

            var exit = new Button { Text = "Exit helper", AutoSize = true };
            exit.Click += (s, e) => app.Exit();
            var hide = new Button { Text = "Hide to tray", AutoSize = true };
            hide.Click += (s, e) => Hide();
            var open = new Button { Text = "Open addons folder", AutoSize = true };
            open.Click += (s, e) => Util.OpenFolder(settings.AddonsDir);

            // Hide keeps the app running in the tray; only Exit goes through app.Exit.
            footer.Controls.AddRange(new Control[] { exit, hide, open });
            return footer;
        }

        private TabPage StatusTab()
        {
            var page = new TabPage("Status") { Padding = new Padding(10) };

            var pc = Group("This PC");
            var rows = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 3, AutoSize = true };
            rows.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 24));
            rows.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            rows.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The label arrays are filled here. RefreshView indexes them, so this tab must be
            // built before the first refresh, which the constructor ensures.
            for (var i = 0; i < marks.Length; i++)
            {
                marks[i] = new Label { AutoSize = true, Font = new Font("Segoe UI", 10, FontStyle.Bold), Margin = new Padding(0, 3, 0, 3) };
                names[i] = new Label { AutoSize = true, Margin = new Padding(0, 5, 12, 3) };
                details[i] = new Label { AutoSize = false, AutoEllipsis = true, Dock = DockStyle.Fill, Height = 22, ForeColor = Color.DimGray, Margin = new Padding(0, 5, 0, 3) };
                rows.Controls.Add(marks[i], 0, i);
                rows.Controls.Add(names[i], 1, i);
                rows.Controls.Add(details[i], 2, i);
            }
            pc.Controls.Add(rows);

            var import = Group("Import");
            var stack = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 1, AutoSize = true };
            stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Dock = DockStyle.Top, Margin = new Padding(0, 6, 0, 0) };
            buttons.Controls.AddRange(new Control[] { importButton, stopButton, reportButton, addonButton });
            stack.Controls.Add(importTitle);
            stack.Controls.Add(progress);
            stack.Controls.Add(importStep);
            stack.Controls.Add(buttons);
            import.Controls.Add(stack);
            importButton.Click += (s, e) => ImportZip();
            stopButton.Click += (s, e) => app.ConfirmStop();
            // The Report and Addon buttons act on importer.Last, not Current. RefreshView enables
            // them only when the folder exists.
            reportButton.Click += (s, e) => {
                var job = importer.Last;
                if (job != null) Util.OpenFolder(job.ReportDir);
            };
            addonButton.Click += (s, e) => {
                var job = importer.Last;
                if (job != null) Util.OpenFolder(job.Addon);
            };

            var web = Group("TerrainGen web app");
            web.Controls.Add(connection);

            page.Controls.Add(Stack(pc, import, web));
            return page;
        }

        /// <summary>
        /// Each folder row gets a setter lambda and a detect function. The origins list shows fixed
        /// entries, then custom ones.
        /// </summary>
        private TabPage SettingsTab()
        {
            var page = new TabPage("Settings") { Padding = new Padding(10) };

            var folders = Group("Folders");
            var grid = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 4, AutoSize = true };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // The addons row reuses the same Detect mechanism but with the default addons path
            // instead of a search.
            AddFolderRow(grid, 0, "Arma Reforger Tools", toolsBox, v => settings.ToolsDir = v, Settings.DetectToolsDir);
            AddFolderRow(grid, 1, "Arma Reforger", gameBox, v => settings.GameDir = v, Settings.DetectGameDir);
            AddFolderRow(grid, 2, "Workbench addons", addonsBox, v => settings.AddonsDir = v, Settings.DefaultAddonsDir);
            folders.Controls.Add(grid);

            var origins = Group("Allowed web pages");
            var originsGrid = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 3, AutoSize = true };
            originsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            originsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            originsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            var originsHelp = new Label
            {
                Text = "Only these sites can send worlds to this PC. Add the address of the TerrainGen site you use.",
                AutoSize = true,
                ForeColor = Color.DimGray,
                Margin = new Padding(3, 3, 3, 6)
            };
            originsGrid.Controls.Add(originsHelp, 0, 0);
            originsGrid.SetColumnSpan(originsHelp, 3);
            originsGrid.Controls.Add(originsList, 0, 1);
            originsGrid.SetColumnSpan(originsList, 3);
            var add = new Button { Text = "Add", AutoSize = true };
            var remove = new Button { Text = "Remove", AutoSize = true };
            // Prefilled with the scheme so the user only types the host; AddOrigin restores this
            // text after a successful add.
            originBox.Text = "https://";
            originsGrid.Controls.Add(originBox, 0, 2);
            originsGrid.Controls.Add(add, 1, 2);
            originsGrid.Controls.Add(remove, 2, 2);
            origins.Controls.Add(originsGrid);
            add.Click += (s, e) => AddOrigin();
            // Enter adds the origin like the Add button.
            originBox.KeyDown += (s, e) => {
                if (e.KeyCode == Keys.Return)
                {
                    AddOrigin();
                    // Suppressing the key press stops the single-line text box from handling
                    // Return itself.
                    e.SuppressKeyPress = true;
                }
            };
            remove.Click += (s, e) => {
                var selected = originsList.SelectedItem as string;
                if (selected == null) return;
                // Only entries present in CustomOrigins can be removed. Anything else in the list
                // came from FixedOrigins and is refused with a message.
                if (!settings.CustomOrigins.Contains(selected))
                {
                    MessageBox.Show(this, "This page is built in and cannot be removed.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                settings.RemoveOrigin(selected);
                FillOrigins();
            };

            var system = Group("General");
            var flow = new FlowLayoutPanel { Dock = DockStyle.Top, FlowDirection = FlowDirection.TopDown, AutoSize = true };
            flow.Controls.Add(startupBox);
            flow.Controls.Add(notifyBox);
            // The plan notice is added once, when the tab is built, based on settings.Plan at that
            // moment.
            if (settings.Plan) flow.Controls.Add(new Label { Text = "Plan mode (--plan): imports are checked, no files change.", AutoSize = true, ForeColor = Warn });
            system.Controls.Add(flow);

            // Initial Checked values are set before the CheckedChanged handlers are attached.
            // Otherwise loading them would call SetStartsWithWindows and save settings for no user
            // action.
            startupBox.Checked = TrayApp.StartsWithWindows();
            startupBox.CheckedChanged += (s, e) => app.SetStartsWithWindows(startupBox.Checked);
            notifyBox.Checked = settings.Notifications;
            notifyBox.CheckedChanged += (s, e) => { settings.Notifications = notifyBox.Checked; settings.Save(); };

            page.Controls.Add(Stack(folders, origins, system));
            FillFolders();
            FillOrigins();
            return page;
        }

        /// <summary>
        /// Builds one label/path/Change/Detect row. Both buttons end by saving settings, refilling
        /// the path boxes and refreshing the status view, so checks are recomputed against the new
        /// folder.
        /// </summary>
        private void AddFolderRow(TableLayoutPanel grid, int row, string label, TextBox box, Action<string> set, Func<string> detect)
        {
            var change = new Button { Text = "Change...", AutoSize = true };
            var auto = new Button { Text = "Detect", AutoSize = true };
            grid.Controls.Add(RowLabel(label), 0, row);
            grid.Controls.Add(box, 1, row);
            grid.Controls.Add(change, 2, row);
            grid.Controls.Add(auto, 3, row);
            change.Click += (s, e) => {
                using (var dialog = new FolderBrowserDialog { Description = "Choose the " + label + " folder", SelectedPath = box.Text })
                {
                    // Cancelling returns inside the using block: the dialog is still disposed, and
                    // nothing is set or saved.
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    set(dialog.SelectedPath);
                }
                settings.Save();
                FillFolders();
                RefreshView();
            };
            // Detect stores whatever the detect function returns, even when it finds nothing.
            // FillFolders then shows it with the "(not found)" fallback.
            auto.Click += (s, e) => { set(detect()); settings.Save(); FillFolders(); RefreshView(); };
        }

        private void FillFolders()
        {
            toolsBox.Text = Util.Or(settings.ToolsDir, "(not found)");
            gameBox.Text = Util.Or(settings.GameDir, "(not found)");
            // The addons folder is shown as stored, without the fallback text the other two rows
            // get.
            addonsBox.Text = settings.AddonsDir;
        }

        private void FillOrigins()
        {
            // The list is rebuilt from settings every time, so after any add or remove it mirrors
            // settings exactly, fixed entries first.
            originsList.Items.Clear();
            foreach (var fixedOrigin in settings.FixedOrigins) originsList.Items.Add(fixedOrigin);
            foreach (var custom in settings.CustomOrigins) originsList.Items.Add(custom);
        }

        private void AddOrigin()
        {
            // settings.AddOrigin returns an error message, or null on success. On error the typed
            // text is left in place for the user to correct.
            var error = settings.AddOrigin(originBox.Text);
            if (error != null)
            {
                MessageBox.Show(this, error, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            originBox.Text = "https://";
            FillOrigins();
        }

        private TabPage LogTab()
        {
            var page = new TabPage("Log") { Padding = new Padding(10) };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Margin = new Padding(0, 6, 0, 0) };
            var open = new Button { Text = "Open log file", AutoSize = true };
            // The path is wrapped in quotes so a log file path containing spaces reaches Notepad
            // as one argument.
            open.Click += (s, e) => Util.Open("notepad.exe", "\"" + Logger.File + "\"");
            var clear = new Button { Text = "Clear view", AutoSize = true };
            // Only the view is cleared. logSeen is not reset, so cleared lines do not come back on
            // the next refresh.
            clear.Click += (s, e) => logBox.Clear();
            buttons.Controls.AddRange(new Control[] { open, clear });
            // logBox (Fill) is added before the Bottom-docked button panel for the same
            // docking-order reason as the main window.
            page.Controls.Add(logBox);
            page.Controls.Add(buttons);
            return page;
        }

        private void ImportZip()
        {
            // Returns silently while an import is running; the Import button is also disabled in
            // that state.
            if (importer.Current != null) return;

            // Any reported problem blocks the import, and all of them are shown at once, separated
            // by blank lines.
            var problems = importer.Problems();
            if (problems.Count > 0)
            {
                MessageBox.Show(this, string.Join("\n\n", problems), "Cannot import yet", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            using (var dialog = new OpenFileDialog { Title = "Choose a TerrainGen export ZIP", Filter = "TerrainGen ZIP (*.zip)|*.zip" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // Every character outside letters, digits, underscore and hyphen becomes an
                // underscore. Example: "My Map (v2).zip" gives "My_Map__v2_".
                var name = Regex.Replace(Path.GetFileNameWithoutExtension(dialog.FileName), @"[^A-Za-z0-9_-]", "_");
                try
                {
                    // Start can throw InvalidOperationException, whose message is shown as a
                    // warning instead of ending the app.
                    importer.Start(dialog.FileName, name, false);
                }
                catch (InvalidOperationException error)
                {
                    MessageBox.Show(this, error.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            // Runs after success, cancel or failure alike, so the buttons and import text reflect
            // the new state.
            RefreshView();
        }

        public void RefreshView()
        {
            // Hidden windows skip all work, including polling the logger; lines still accumulate
            // and are fetched on the next visible refresh.
            if (!Visible) return;

            var list = importer.Checks();
            for (var i = 0; i < list.Count && i < marks.Length; i++)
            {
                marks[i].Text = list[i].Ok ? "✔" : "✖";
                marks[i].ForeColor = list[i].Ok ? Good : Bad;
                names[i].Text = list[i].Name;
                details[i].Text = list[i].Detail;
            }
            // Readiness counts every check, including any beyond the five shown rows. With an
            // empty list, All returns true and the state reads Ready.
            var ready = list.All(c => c.Ok);

            // A running job is shown first; otherwise the most recent finished one.
            var job = importer.Current ?? importer.Last;
            var running = job != null && job.State == "running";
            string jobName, jobStep, jobError, jobAddon, jobActivity;
            int stepNumber;
            TimeSpan elapsed;
            // Job fields are copied inside a lock on importer.Gate. The text built below then
            // comes from one snapshot instead of fields read at different moments.
            lock (importer.Gate)
            {
                if (job == null)
                {
                    jobName = ""; jobStep = ""; jobError = ""; jobAddon = ""; jobActivity = ""; stepNumber = 0; elapsed = TimeSpan.Zero;
                }
                else
                {
                    jobName = job.Name; jobStep = job.Step; jobError = job.Error; jobAddon = job.Addon; jobActivity = job.Activity; stepNumber = job.StepNumber; elapsed = job.Duration;
                }
            }
            // The bar's Maximum is StepTotal, so the step is capped at StepTotal to keep Value in
            // range. A higher step number would make the setter throw.
            progress.Value = Math.Min(stepNumber, ImportJob.StepTotal);

            if (job == null)
            {
                importTitle.Text = "No import yet";
                importStep.Text = "Use \"Export and import into Arma Reforger\" in TerrainGen, or import a ZIP here.";
                importStep.ForeColor = Color.DimGray;
                progress.Value = 0;
            }
            else if (running)
            {
                importTitle.Text = "Importing " + jobName + " (" + Util.Elapsed(elapsed) + ")";
                importStep.Text = "Step " + stepNumber + " of " + ImportJob.StepTotal + ": " + jobStep + ". " +
                    (jobActivity != "" ? "Workbench: " + jobActivity : "Workbench windows will open and close; leave them alone.");
                importStep.ForeColor = SystemColors.ControlText;
            }
            else if (job.State == "done")
            {
                importTitle.Text = (settings.Plan ? "Checked " : "Imported ") + jobName + " in " + Util.Elapsed(elapsed);
                // In plan mode no addon is made, so the last step text is shown instead of the
                // addon path.
                importStep.Text = settings.Plan ? jobStep : "New addon: " + jobAddon + ". Open it in Arma Reforger Tools.";
                importStep.ForeColor = Good;
            }
            else
            {
                // Any state other than running or done lands here and is presented as a failure
                // with the job's Error text.
                importTitle.Text = "Import of " + jobName + " failed after " + Util.Elapsed(elapsed);
                importStep.Text = jobError;
                importStep.ForeColor = Bad;
            }

            importButton.Enabled = !running;
            stopButton.Enabled = running;
            var last = importer.Last;
            // Each button needs a non-empty path that still exists on disk. Deleting the folder
            // after an import disables the button on the next tick.
            reportButton.Enabled = last != null && last.ReportDir != "" && Directory.Exists(last.ReportDir);
            addonButton.Enabled = last != null && last.Addon != "" && Directory.Exists(last.Addon);

            string origin, blocked;
            DateTime when;
            server.LastContact(out origin, out when, out blocked);
            // Contact within the last 15 seconds counts as connected. Example: contact 10 s ago
            // shows Connected; 40 s ago falls through to the refused or not-connected text.
            var since = (DateTime.UtcNow - when).TotalSeconds;
            if (since < 15)
            {
                connection.Text = "● Connected to " + origin + ".";
                connection.ForeColor = Good;
            }
            else if (blocked != "")
            {
                // A refusal is shown only when there has been no successful contact in the last 15
                // seconds.
                connection.Text = "● Refused " + blocked + ": add it under Settings > Allowed web pages to connect.";
                connection.ForeColor = Bad;
            }
            else
            {
                // DateTime.MinValue means no contact yet, so the "Last contact" part is left off
                // instead of showing a huge elapsed time.
                connection.Text = "● Not connected. Open TerrainGen in your browser: the Export tab connects to this helper." +
                    (when != DateTime.MinValue ? " Last contact " + Util.Elapsed(TimeSpan.FromSeconds(since)) + " ago." : "");
                connection.ForeColor = Color.DimGray;
            }

            if (running) stateLabel.Text = "● Importing";
            else if (ready) stateLabel.Text = "● Ready";
            else stateLabel.Text = "● Not ready";
            // White while importing, light green when ready, amber otherwise, all chosen to read
            // on the Accent header background.
            stateLabel.ForeColor = running ? Color.White : (ready ? Color.FromArgb(170, 235, 170) : Color.FromArgb(255, 210, 120));

            var fresh = Logger.Since(ref logSeen);
            if (fresh.Length > 0)
            {
                // Once over 300,000 characters, only the last 200,000 are kept. Trimming therefore
                // happens about once per 100,000 new characters, not on every refresh.
                if (logBox.TextLength > 300000) logBox.Text = logBox.Text.Substring(logBox.TextLength - 200000);
                logBox.AppendText(string.Join(Environment.NewLine, fresh) + Environment.NewLine);
            }
        }

        public void ShowWindow()
        {
            Show();
            // Restoring from minimized before Activate makes the window actually come up on screen
            // instead of only being focused in the taskbar.
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            // VisibleChanged already refreshes when a hidden window is shown; this call covers a
            // window that was already visible.
            RefreshView();
        }

        public void CloseForExit()
        {
            // The flag is set before Close so OnFormClosing lets this close through instead of
            // hiding.
            allowClose = true;
            Close();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only user closes are turned into hide-to-tray. Other reasons, such as Windows
            // shutting down, reach the base handler even without the flag.
            if (!allowClose && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                app.HintTray();
                return;
            }
            base.OnFormClosing(e);
        }
    }
}
