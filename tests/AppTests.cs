/*
 * Exercises the app without going through HTTP. It checks how an ImportJob turns output lines into
 * its step, activity, addon, report and error fields, and how Logger.Since hands out new log lines
 * through a position the caller keeps. It also checks that the startup registry value is written
 * and removed through the shared TrayApp from the Helper fixture.
 */
using Microsoft.Win32;
using Xunit;

namespace TerrainGen
{
    [Collection("Helper")]
    public class AppTests
    {
        readonly Helper helper;

        public AppTests(Helper helper)
        {
            this.helper = helper;
        }

        [Fact]
        public void OutputLinesMoveTheJob()
        {
            var job = new ImportJob();
            // Fourteen header lines numbered 0 to 13 go in. Step keeps the last header's text
            // without the equals marks, yet StepNumber is expected to read 12, not 14.
            for (var i = 0; i < 14; i++) job.OnLine("== Step " + i + " ==", false);
            Assert.Equal(12, job.StepNumber);
            Assert.Equal("Step 13", job.Step);
            // The text before the colon and the outer spaces are dropped, so Activity holds only
            // the bare words.
            job.OnLine("  workbench: loading the world ", false);
            job.OnLine("New addon: C:\\addons\\map", false);
            job.OnLine("Report folder: C:\\temp\\report", false);
            Assert.Equal(new[] { "loading the world", "C:\\addons\\map", "C:\\temp\\report" }, new[] { job.Activity, job.Addon, job.ReportDir });

            // Lines flagged as errors are joined with single spaces, with runs of spaces
            // collapsed, until a line giving a script position. Nothing after that line is added.
            job.OnLine("Workbench addons folder", true);
            job.OnLine("not found:   C:\\addons", true);
            job.OnLine("At C:\\scripts\\import_zip.ps1:42 char:5", true);
            job.OnLine("after the position", true);
            Assert.Equal("Workbench addons folder not found: C:\\addons", job.Error);
            job.OnLine("more output", false);
            // A new error after ordinary output replaces the first one, and the following line
            // that starts with a plus sign is left out.
            job.OnLine("Second failure", true);
            job.OnLine("+ throw", true);
            Assert.Equal("Second failure", job.Error);
        }

        [Fact]
        public void LoggerSinceGivesEachLineOnce()
        {
            long seen = 0;
            // This first call only moves seen to the end of the log, so lines written by earlier
            // tests are not returned.
            Logger.Since(ref seen);
            Logger.Write("first");
            Logger.Write("second");
            var lines = Logger.Since(ref seen);
            Assert.Equal(2, lines.Length);
            Assert.EndsWith(" second", lines[1]);
            Assert.Empty(Logger.Since(ref seen));
            Assert.Contains(" first", System.IO.File.ReadAllText(Logger.File));
        }

        [Fact]
        public void StartWithWindowsWritesTheRunValue()
        {
            // This writes to the registry kept under HOME, and the finally block turns it off
            // again so the value does not outlive the test.
            helper.App.SetStartsWithWindows(true);
            try
            {
                Assert.True(TrayApp.StartsWithWindows());
                // Only the background flag and the quoted origin option follow the program path;
                // the tool, game and addon folders given to Settings.Load are not written.
                using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                    Assert.EndsWith("\" --background --origin \"https://cli.example\"", (string)run.GetValue("TerrainGen Helper"));
            }
            finally
            {
                helper.App.SetStartsWithWindows(false);
            }
            Assert.False(TrayApp.StartsWithWindows());
        }
    }
}
