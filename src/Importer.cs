/*
 * Runs an import as a PowerShell script in a child process and tracks it as an ImportJob. Start
 * builds the script arguments and registers the job under the shared gate lock as the one current
 * run. It then streams each stdout and stderr line through OnLine, where the job parses section
 * headers, result lines and error text. Finish settles the job only once, whether the process
 * exits, fails to start or is stopped, and it clears the current slot so another import can begin.
 * Checks reports the prerequisites, and Changed lets listeners follow progress; it is raised
 * outside the lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace TerrainGen
{
    // One import run and its progress.
    class ImportJob
    {
        /// <summary>
        /// Number of '== name ==' section headers the counter can reach; StepNumber is capped here
        /// and set to it on success.
        /// </summary>
        public const int StepTotal = 12;
        /// <summary>
        /// Only the newest 200 lines stay in Log; OnLine drops the oldest once this is exceeded.
        /// </summary>
        const int LogLines = 200;

        public readonly string Id = Guid.NewGuid().ToString();
        public string Name;
        public string Zip;
        public bool DeleteZip;
        public string State = "running"; // running | done | failed
        public string Step = "Starting";
        public string Activity = "";     // current sub-step while running
        public int StepNumber;
        /// <summary>
        /// Times are Unix milliseconds from Now; Finished stays 0 while the job runs.
        /// </summary>
        public long Started = Now();
        public long Finished;
        public string Addon = "";
        public string ReportDir = "";
        public string Error = "";
        public readonly List<string> Log = new List<string>();

        public Process Process;
        /// <summary>
        /// inError records whether the previous line came from stderr, so a new stderr block
        /// restarts the captured error; errorDone stops capture once the trailing script context
        /// begins.
        /// </summary>
        bool inError;
        bool errorDone;
        readonly StringBuilder errorText = new StringBuilder();

        public static long Now()
        {
            // Milliseconds elapsed since 1970-01-01 UTC.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
        }

        public TimeSpan Duration
        {
            // While Finished is 0 the span runs up to the present, so a running job's elapsed time
            // keeps growing.
            get { return TimeSpan.FromMilliseconds((Finished != 0 ? Finished : Now()) - Started); }
        }

        public void OnLine(string line, bool isError)
        {
            // Blank or whitespace-only lines are neither logged nor parsed.
            if (line == null || line.Trim() == "") return;

            Log.Add(line);
            if (Log.Count > LogLines) Log.RemoveAt(0);

            // A line such as '== Copy files ==' starts a new step: its text becomes Step, the
            // counter advances but never beyond StepTotal, and the previous sub-step is cleared.
            var section = Regex.Match(line, @"^== (.+) ==$");
            if (section.Success)
            {
                Step = section.Groups[1].Value;
                StepNumber = Math.Min(StepNumber + 1, StepTotal);
                Activity = "";
            }

            // An indented 'workbench: ...' line sets the current sub-step until the next section
            // header.
            var part = Regex.Match(line, @"^\s*workbench: (.+)$");
            if (part.Success) Activity = part.Groups[1].Value.Trim();

            // The script's result lines set the addon name and report folder; a later match
            // overwrites an earlier one.
            var made = Regex.Match(line, @"^New addon: (.+)$");
            if (made.Success) Addon = made.Groups[1].Value.Trim();

            var report = Regex.Match(line, @"^Report folder: (.+)$");
            if (report.Success) ReportDir = report.Groups[1].Value.Trim();

            // A failure is the first lines, then a block of PowerShell context.
            if (isError)
            {
                // The first stderr line after any stdout line starts a fresh error block.
                if (!inError)
                {
                    errorText.Clear();
                    errorDone = false;
                }
                // Once a line points into a .ps1 file with a line number, or begins with '+ ', the
                // rest of the block is context and is not captured. For example, 'Zip not found'
                // followed by 'At ...import_zip.ps1:42 char:5' leaves Error as 'Zip not found'.
                if (Regex.IsMatch(line, @"\.ps1:?\s*\d+") || line.StartsWith("+ ")) errorDone = true;
                if (!errorDone)
                {
                    errorText.AppendLine(line);
                    // Error is the captured block with every whitespace run, line breaks included,
                    // collapsed to one space.
                    Error = Regex.Replace(errorText.ToString(), @"\s+", " ").Trim();
                }
            }
            inError = isError;
        }

        public Dictionary<string, object> ToJson()
        {
            // Only the last 40 log lines are sent, so the payload stays small even with 200 kept.
            return new Dictionary<string, object>
            {
                { "id", Id }, { "name", Name }, { "zip", Zip }, { "state", State },
                { "step", Step }, { "stepNumber", StepNumber }, { "stepTotal", StepTotal },
                { "started", Started }, { "finished", Finished },
                { "addon", Addon }, { "reportDir", ReportDir }, { "error", Error },
                { "log", Log.Skip(Math.Max(0, Log.Count - 40)).ToArray() },
            };
        }
    }

    /// <summary>
    /// One prerequisite result: Problem is what Importer.Problems reports when Ok is false, and
    /// Detail describes the state that was found.
    /// </summary>
    class Check
    {
        public string Name;
        public bool Ok;
        public string Detail;
        public string Problem;
    }

    class Importer
    {
        readonly Settings settings;
        readonly string scriptsRoot;
        /// <summary>
        /// Guards jobs, current, last and the mutable fields of every job; it is exposed through
        /// Gate so other code can read a job consistently.
        /// </summary>
        readonly object gate = new object();
        /// <summary>
        /// Every job started during this run, keyed by Id, for Find.
        /// </summary>
        readonly Dictionary<string, ImportJob> jobs = new Dictionary<string, ImportJob>();
        /// <summary>
        /// current is the running job or null; last is the most recent job and stays set after that
        /// job finishes.
        /// </summary>
        ImportJob current;
        ImportJob last;

        /// <summary>
        /// Cached result of the Pillow probe and the time it last ran.
        /// </summary>
        bool pythonReady;
        DateTime pythonChecked = DateTime.MinValue;

        public Importer(Settings settings, string scriptsRoot)
        {
            this.settings = settings;
            this.scriptsRoot = scriptsRoot;
        }

        public ImportJob Current { get { lock (gate) return current; } }
        public ImportJob Last { get { lock (gate) return last; } }
        public object Gate { get { return gate; } }
        public event Action<ImportJob> Changed;

        public ImportJob Find(string id)
        {
            ImportJob job;
            lock (gate) return jobs.TryGetValue(id, out job) ? job : null;
        }

        static bool WorkbenchOpen()
        {
            // A process that ends while the list is read has no name any more; it is not Workbench.
            return Process.GetProcesses().Any(p =>
            {
                try { return p.ProcessName.StartsWith("ArmaReforgerWorkbench", StringComparison.OrdinalIgnoreCase); }
                catch (InvalidOperationException) { return false; }
            });
        }

        bool PythonReady()
        {
            // Re-check occasionally so installing Pillow is picked up.
            if (pythonReady || DateTime.UtcNow - pythonChecked < TimeSpan.FromSeconds(30)) return pythonReady;
            // Once true, the result is kept. A false result is probed again at most every 30
            // seconds, and the time is stamped before probing so a slow or failing probe is not
            // repeated at once.
            pythonChecked = DateTime.UtcNow;
            try
            {
                var info = new ProcessStartInfo("python", "-c \"import PIL\"")
                {
                    UseShellExecute = false, CreateNoWindow = true
                };
                // Ready only if python starts, exits within 20 seconds and imports PIL with exit
                // code 0; a missing python executable lands in the catch.
                using (var p = Process.Start(info))
                    pythonReady = p.WaitForExit(20000) && p.ExitCode == 0;
            }
            catch (Exception) { pythonReady = false; }
            return pythonReady;
        }

        public List<Check> Checks()
        {
            var tools = settings.ToolsDir;
            var game = settings.GameDir;
            var addons = settings.AddonsDir;
            // While an import runs, the open-process check is skipped and counts as passing,
            // because the script starts that process itself.
            var busy = Current != null;
            var workbench = !busy && WorkbenchOpen();
            var python = PythonReady();
            return new List<Check>
            {
                new Check { Name = "Arma Reforger Tools", Detail = Util.Or(tools, "Not found in any Steam library"),
                    Ok = tools != "" && File.Exists(Path.Combine(tools, @"Workbench\ArmaReforgerWorkbenchSteamDiag.exe")),
                    Problem = "Arma Reforger Tools was not found. Install it from Steam or set its folder in TerrainGen Helper > Settings." },
                new Check { Name = "Arma Reforger", Detail = Util.Or(game, "Not found in any Steam library"),
                    Ok = game != "" && Directory.Exists(Path.Combine(game, @"addons\data")),
                    Problem = "Arma Reforger was not found. Install it from Steam or set its folder in TerrainGen Helper > Settings." },
                new Check { Name = "Workbench addons folder", Detail = addons,
                    Ok = Directory.Exists(addons),
                    Problem = "Workbench addons folder not found: " + addons + ". Start Arma Reforger Tools once, or set the folder in TerrainGen Helper > Settings." },
                new Check { Name = "Python with Pillow", Ok = python,
                    Detail = python ? "Installed" : "Install Python, then run: python -m pip install Pillow",
                    Problem = "Python with Pillow is required: install Python, then run: python -m pip install Pillow" },
                new Check { Name = "Workbench closed", Ok = !workbench,
                    Detail = busy ? "Not checked during the import (it runs Workbench itself)" : (workbench ? "Workbench is open: save and close it before importing" : "Closed"),
                    Problem = "Workbench is open. Save and close it before importing." },
            };
        }

        public List<string> Problems()
        {
            // Problem texts of the failed checks, in check order; the list is empty when every
            // check passes.
            return Checks().Where(c => !c.Ok).Select(c => c.Problem).ToList();
        }

        public ImportJob Start(string zip, string name, bool deleteZip)
        {
            // The job and its arguments are built before the lock; only the busy test and the
            // registration happen under it.
            var job = new ImportJob { Name = name, Zip = zip, DeleteZip = deleteZip };
            var args = new List<string>
            {
                "-NoProfile", "-STA", "-ExecutionPolicy", "Bypass",
                "-File", Path.Combine(scriptsRoot, "scripts", "import_zip.ps1"),
                "-Zip", zip, "-AddonsDir", settings.AddonsDir,
            };
            // Empty folder settings are left off the command line entirely.
            if (settings.ToolsDir != "") { args.Add("-ToolsDir"); args.Add(settings.ToolsDir); }
            if (settings.GameDir != "") { args.Add("-GameDir"); args.Add(settings.GameDir); }
            if (settings.Plan) args.Add("-Plan");

            // Output is decoded with the current culture's OEM code page rather than the default
            // encoding.
            var encoding = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
            // Each argument goes through Quote, and the results are joined with spaces into one
            // command line.
            var start = new ProcessStartInfo("powershell", string.Join(" ", args.Select(Quote)))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = scriptsRoot,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = encoding,
                StandardErrorEncoding = encoding,
            };

            // EnableRaisingEvents is required for Exited to fire.
            var process = new Process { StartInfo = start, EnableRaisingEvents = true };
            // These handlers run on background threads, so OnLine takes the gate for each line.
            process.OutputDataReceived += (s, e) => OnLine(job, e.Data, false);
            process.ErrorDataReceived += (s, e) => OnLine(job, e.Data, true);
            process.Exited += (s, e) =>
            {
                // Flush the last output lines before deciding the result.
                process.WaitForExit();
                // An empty message lets Finish keep any error text already captured from stderr.
                Finish(job, process.ExitCode, "");
                process.Dispose();
            };

            lock (gate)
            {
                // Only one import runs at a time; the test and the registration share one lock, so
                // two callers cannot both start.
                if (current != null) throw new InvalidOperationException("An import is already running: " + current.Name + ".");
                // The job is registered before the process starts, so a job that cannot start can
                // still be found by Find and shows as failed.
                jobs[job.Id] = job;
                current = job;
                last = job;
                job.Process = process;
            }

            Logger.Write("[" + name + "] import " + zip);
            try
            {
                process.Start();
            }
            catch (Exception e)
            {
                // A start failure finishes the job at once with code 1 and frees current; a
                // process that never ran raises no Exited.
                Finish(job, 1, "Could not start PowerShell: " + e.Message);
                return job;
            }
            // DataReceived events begin only after these calls, and they are reached only after a
            // successful Start.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            Notify(job);
            return job;
        }

        internal static string Quote(string arg)
        {
            // Switches (-Zip, -ToolsDir...) stay bare; everything else keeps its spaces.
            if (arg.StartsWith("-") && !arg.Contains(" ")) return arg;
            // Backslashes before a quote are doubled and the quote is escaped, so a\"b becomes
            // a\\\"b. Trailing backslashes are doubled too, so C:\x\ becomes "C:\x\\" and cannot
            // escape the closing quote.
            var escaped = Regex.Replace(arg, "(\\\\*)\"", m => m.Groups[1].Value + m.Groups[1].Value + "\\\"");
            escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");
            return "\"" + escaped + "\"";
        }

        void OnLine(ImportJob job, string line, bool isError)
        {
            // A null line marks the end of a redirected stream.
            if (line == null) return;
            bool moved;
            lock (gate)
            {
                int before = job.StepNumber;
                job.OnLine(line, isError);
                // Changed is raised only when a section header moved the step counter, not for
                // every line.
                moved = job.StepNumber != before;
            }
            Logger.Write("[" + job.Name + "] " + line);
            if (moved) Notify(job);
        }

        void Finish(ImportJob job, int code, string message)
        {
            lock (gate)
            {
                // Only the first call settles a job; later calls, such as the Exited event after
                // Stop, return here.
                if (job.State != "running") return;
                job.State = code == 0 ? "done" : "failed";
                job.Finished = ImportJob.Now();
                if (code == 0)
                {
                    job.Error = "";
                    job.Step = settings.Plan ? "Plan complete, no files changed" : "Imported and checked";
                    job.StepNumber = ImportJob.StepTotal;
                }
                else if (message != "" || job.Error == "")
                {
                    // An explicit message always wins. Otherwise captured stderr text is kept, and
                    // the generic text is used only when nothing was captured; for example, exit 3
                    // with no stderr gives 'Import failed (exit 3). See the log.'
                    job.Error = message != "" ? message : "Import failed (exit " + code + "). See the log.";
                }
                job.Process = null;
                // current is freed so a new import can start, while last still points at this job.
                if (current == job) current = null;
            }

            // When requested, the zip is deleted after success or failure alike; a failed delete
            // is ignored.
            if (job.DeleteZip)
                try { File.Delete(job.Zip); } catch (Exception) { }

            Logger.Write("[" + job.Name + "] " + job.State + (job.Error != "" ? ": " + job.Error : ""));
            Notify(job);
        }

        void Notify(ImportJob job)
        {
            // The handler is copied to a local, so an unsubscribe between the null test and the
            // call cannot cause a null reference.
            var handler = Changed;
            if (handler != null) handler(job);
        }

        public void Stop()
        {
            var job = Current;
            if (job == null) return;
            var process = job.Process;
            if (process != null)
            {
                try
                {
                    // taskkill with /T /F force-ends the PowerShell process and its child tree,
                    // waiting up to 10 seconds. Any failure is ignored, and the job is marked
                    // stopped either way.
                    using (var kill = Process.Start(new ProcessStartInfo("taskkill", "/PID " + process.Id + " /T /F")
                    {
                        UseShellExecute = false, CreateNoWindow = true
                    })) kill.WaitForExit(10000);
                }
                catch (Exception) { }
            }
            Finish(job, 1, "Stopped from TerrainGen Helper.");
        }
    }
}
