/*
 * Checks the HTTP surface of the shared server. It covers the status answer and its origin and
 * Host checks, the CORS preflight, refusals of uploads, and an unknown job id. The status checks
 * expect no job to be running.
 */
using System;
using System.Collections;
using System.Text;
using Xunit;

namespace TerrainGen
{
    [Collection("Helper")]
    public class ServerTests
    {
        readonly Helper helper;

        public ServerTests(Helper helper)
        {
            this.helper = helper;
        }

        [Fact]
        public void StatusAnswersAllowedPagesOnly()
        {
            var status = Helper.Send("GET", "/status");
            Assert.Equal(200, status.Item1);
            // An allowed page gets its own origin echoed back in the CORS header.
            Assert.Equal(Helper.Origin, status.Item3["Access-Control-Allow-Origin"]);
            Assert.Equal("terraingen-reforger", status.Item2["helper"]);
            Assert.Equal(Helper.ToolsDir, status.Item2["toolsDir"]);
            Assert.Equal(Helper.AddonsDir, status.Item2["addonsDir"]);
            // With the fixture's folders in place there are no problems and no running job.
            Assert.Empty((ArrayList)status.Item2["problems"]);
            Assert.Null(status.Item2["job"]);

            // A page not on the list gets 403 with a hint that names that page.
            var refused = Helper.Send("GET", "/status", "https://other.example");
            Assert.Equal(403, refused.Item1);
            Assert.Contains("add https://other.example to the allowed web pages", (string)refused.Item2["error"]);
            string origin, blocked;
            DateTime seen;
            // LastContact reports the last allowed origin and, separately, the last blocked one.
            helper.Server.LastContact(out origin, out seen, out blocked);
            Assert.Equal(Helper.Origin, origin);
            Assert.Equal("https://other.example", blocked);

            // The origin given with --origin at startup is allowed as well as the built-in one.
            Assert.Equal(200, Helper.Send("GET", "/status", "https://cli.example").Item1);
            // Overriding the Host header is refused with 403 even from an allowed page.
            Assert.Equal(403, Helper.Send("GET", "/status", host: "127.0.0.1").Item1);
            Assert.Equal(404, Helper.Send("GET", "/nothing").Item1);
        }

        [Fact]
        public void PreflightAllowsThePrivateNetwork()
        {
            // The preflight has no body, so Item2 is null and only status and headers are checked.
            var preflight = Helper.Send("OPTIONS", "/import");
            Assert.Equal(204, preflight.Item1);
            Assert.Equal("true", preflight.Item3["Access-Control-Allow-Private-Network"]);
            Assert.Equal("GET, POST", preflight.Item3["Access-Control-Allow-Methods"]);
        }

        [Fact]
        public void UploadsAreRefusedWhileACheckFailsOrForANonZip()
        {
            // An empty tools folder makes the startup check fail, so an upload gets 412 with that
            // check's message.
            helper.Settings.ToolsDir = "";
            try
            {
                var refused = Helper.Send("POST", "/import?name=map", body: new byte[] { 80, 75, 3, 4 });
                Assert.Equal(412, refused.Item1);
                Assert.StartsWith("Arma Reforger Tools was not found.", (string)refused.Item2["error"]);
            }
            finally
            {
                helper.Settings.ToolsDir = Helper.ToolsDir;
            }
            var notZip = Helper.Send("POST", "/import?name=map", body: Encoding.ASCII.GetBytes("not a zip"));
            Assert.Equal(400, notZip.Item1);
            Assert.Equal("The upload is not a ZIP file.", notZip.Item2["error"]);
            // A refused upload leaves no file in the uploads folder.
            Assert.Empty(System.IO.Directory.GetFiles(System.IO.Path.Combine(Settings.DataDir, "uploads")));
            // A random id that no job has gets 404.
            Assert.Equal(404, Helper.Send("GET", "/jobs/" + Guid.NewGuid()).Item1);
        }
    }
}
