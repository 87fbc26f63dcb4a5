/*
 * Runs whole imports through the HTTP server, using ZIPs made by Helper.Export. It checks the
 * addon and report a finished job leaves, that plan mode touches no files, the failure an export
 * without a heightmap gives, and that Importer.Stop ends the running processes. Tests that change
 * the shared Settings put the old value back in a finally block.
 */
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace TerrainGen
{
    [Collection("Helper")]
    public class ImportTests
    {
        /// <summary>
        /// Two rows of three heights, all within 0 to 255 so they fit the 8 bit image; the
        /// heightmap.asc check below expects these rows back.
        /// </summary>
        static readonly int[][] Heights = { new[] { 0, 10, 20 }, new[] { 200, 250, 255 } };
        readonly Helper helper;

        public ImportTests(Helper helper)
        {
            this.helper = helper;
        }

        [Fact]
        public void AnUploadBecomesAnAddonAndAReport()
        {
            // The space in the requested name becomes an underscore in the returned name, and 202
            // means the job carries on in the background.
            var posted = Helper.Send("POST", "/import?name=my%20map", body: File.ReadAllBytes(Helper.Export("map", Heights)));
            Assert.Equal(202, posted.Item1);
            Assert.Equal("my_map", posted.Item2["name"]);
            var job = Helper.Wait((string)posted.Item2["id"]);
            Assert.Equal("done", job["state"]);
            // A finished import ends on step 12, the same number AppTests expects after fourteen
            // headers.
            Assert.Equal(12, job["stepNumber"]);
            var addon = (string)job["addon"];
            Assert.Equal(Helper.AddonsDir, Path.GetDirectoryName(addon));
            // The addon folder sits directly in the addons folder and is named from the cleaned
            // name, a dash and a suffix.
            Assert.StartsWith("my_map-", Path.GetFileName(addon));
            Assert.Contains("GameProject", File.ReadAllText(Path.Combine(addon, "addon.gproj")));
            Assert.True(File.Exists(Path.Combine(addon, "heightmap.png")));
            // The header gives ncols 3 as the width and nrows 2 as the height, and the rows follow
            // in the order they were given.
            Assert.Equal(new[] { "ncols 3", "nrows 2", "xllcorner 0", "yllcorner 0", "cellsize 1", "0 10 20", "200 250 255" },
                File.ReadAllLines(Path.Combine(addon, "heightmap.asc")));
            Assert.Contains("Addon: " + addon, File.ReadAllText(Path.Combine((string)job["reportDir"], "report.txt")));
            Assert.Contains(((ArrayList)job["log"]).Cast<string>(), line => line.StartsWith("  workbench: "));
            // The uploaded ZIP no longer exists once the job is done.
            Assert.False(File.Exists((string)job["zip"]));
        }

        [Fact]
        public void PlanModeChecksAndChangesNoFiles()
        {
            var before = Directory.GetFileSystemEntries(Helper.AddonsDir);
            // Plan mode is set on the fixture's shared Settings, so it must be cleared in the
            // finally block or later imports would change nothing.
            helper.Settings.Plan = true;
            try
            {
                var posted = Helper.Send("POST", "/import?name=plan", body: File.ReadAllBytes(Helper.Export("plan", Heights)));
                var job = Helper.Wait((string)posted.Item2["id"]);
                Assert.Equal("done", job["state"]);
                Assert.Equal("Plan complete, no files changed", job["step"]);
                Assert.Equal("", job["addon"]);
            }
            finally
            {
                helper.Settings.Plan = false;
            }
            // The addons folder must list exactly the same entries as before the import.
            Assert.Equal(before, Directory.GetFileSystemEntries(Helper.AddonsDir));
        }

        [Fact]
        public void AnExportWithoutAHeightmapFailsWithTheScriptsMessage()
        {
            var posted = Helper.Send("POST", "/import?name=empty", body: File.ReadAllBytes(Helper.Export("empty", Heights, false)));
            var job = Helper.Wait((string)posted.Item2["id"]);
            Assert.Equal("failed", job["state"]);
            // The job fails at step 2, before any addon is made, and the error ends with the
            // uploaded ZIP's name.
            Assert.Equal(2, job["stepNumber"]);
            Assert.EndsWith(".zip is not a TerrainGen export: it holds no heightmap.png.", (string)job["error"]);
        }

        [Fact]
        public void StopEndsTheScriptAndWorkbenchAndFailsTheJob()
        {
            // A Workbench that keeps running until it is ended.
            var tools = Path.Combine(Helper.Home, "slow tools");
            var workbench = Path.Combine(tools, "Workbench/ArmaReforgerWorkbenchSteamDiag.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(workbench));
            // A shell script stands at the path the importer runs. It prints one line and then
            // loops until it is killed; the folder name contains a space.
            File.WriteAllText(workbench, "#!/bin/sh\necho waiting\nwhile :; do sleep 1; done\n");
            Process.Start("chmod", "+x \"" + workbench + "\"").WaitForExit();
            helper.Settings.ToolsDir = tools;
            try
            {
                var posted = Helper.Send("POST", "/import?name=stopped", body: File.ReadAllBytes(Helper.Export("stopped", Heights)));
                var id = (string)posted.Item2["id"];
                // The loop waits up to 300 × 100 ms for the script's line to reach the job log, so
                // Stop is called while the script is surely running.
                for (var i = 0; i < 300 && !((ArrayList)Helper.Send("GET", "/jobs/" + id).Item2["log"]).Contains("  workbench: waiting"); i++)
                    Thread.Sleep(100);
                // A second upload is refused with 409 while a job is running.
                Assert.Equal(409, Helper.Send("POST", "/import?name=again", body: new byte[] { 80, 75 }).Item1);

                // The job read right after Stop is already failed, so Stop has set the state by
                // the time it returns.
                helper.Importer.Stop();
                var job = Helper.Send("GET", "/jobs/" + id).Item2;
                Assert.Equal("failed", job["state"]);
                Assert.Equal("Stopped from TerrainGen Helper.", job["error"]);
                Thread.Sleep(500);
                // After half a second, no process's command line in /proc may still contain the
                // job's name followed by a dash.
                Assert.DoesNotContain(Directory.GetDirectories("/proc"), dir => Read(Path.Combine(dir, "cmdline")).Contains("stopped-"));
            }
            finally
            {
                helper.Settings.ToolsDir = Helper.ToolsDir;
            }
        }

        static string Read(string file)
        {
            // A process that ends between listing and reading, or a /proc entry without cmdline,
            // raises an IOException subclass, which is read as empty.
            try { return File.ReadAllText(file); }
            catch (IOException) { return ""; }
        }
    }
}
