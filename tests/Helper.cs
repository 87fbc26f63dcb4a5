/*
 * Builds the single fixture that every test class shares. It wipes and remakes the home tree, puts
 * the stubs folder first on PATH, loads background settings and starts a TrayApp, then reaches its
 * private importer and server by reflection. Send, Export and Wait are the calls tests use to
 * reach the running server: Send talks to it over loopback, Export makes upload ZIPs, and Wait
 * polls a job. Tests run one at a time because they share one server and change the same Settings
 * object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TerrainGen
{
    // One helper for the whole run, joined as Program joins it: a TrayApp from --background settings
    // with the stand-ins of stubs/. Its server holds port 47615 until the run ends, so every test
    // class shares it. tests.runsettings points HOME at Home, where the data folder, Mono's registry
    // and the addons folder are made.
    public class Helper
    {
        public const string Home = "/tmp/terraingen-helper-tests";
        public const string Origin = "https://terrain-gen.example";
        /// <summary>
        /// The repository root is taken as four folders above the folder of the test assembly.
        /// </summary>
        public static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        public static readonly string ToolsDir = Path.Combine(Repo, "stubs/steam/steamapps/common/Arma Reforger Tools");
        public static readonly string GameDir = Path.Combine(Repo, "stubs/steam/steamapps/common/Arma Reforger");
        public static readonly string AddonsDir = Path.Combine(Home, "addons");

        internal readonly Settings Settings;
        internal readonly TrayApp App;
        internal readonly Importer Importer;
        internal readonly Server Server;

        public Helper()
        {
            // Deleting Home below is only allowed once the data folder is known to lie inside it.
            if (!Settings.DataDir.StartsWith(Home)) throw new InvalidOperationException("Run the tests with tests/tests.runsettings.");
            // Leftovers of an earlier run, such as data, registry values, addons and exports, are
            // removed so every run starts empty.
            if (Directory.Exists(Home)) Directory.Delete(Home, true);
            Directory.CreateDirectory(AddonsDir);
            // PowerShell and taskkill from stubs/bin, and Debian's python, which has Pillow.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo, "stubs/bin") + ":/usr/bin:" + Environment.GetEnvironmentVariable("PATH"));
            // These options match those of a background start, and TrayApp later writes part of
            // them to the startup value.
            Settings = Settings.Load(new[] { "--background", "--origin", "https://cli.example", "--tools-dir", ToolsDir, "--game-dir", GameDir, "--addons-dir", AddonsDir });
            App = new TrayApp(Settings);
            // The field names must match the private fields exactly; if one is renamed, GetField
            // returns null and the fixture fails.
            Importer = Field<Importer>(App, "importer");
            Server = Field<Server>(Field<MainWindow>(App, "window"), "server");
        }

        static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        /// <summary>
        /// Returns the status code, the JSON body as a dictionary, and the response headers.
        /// Passing null as origin leaves the Origin header out, and host replaces the Host header.
        /// </summary>
        public static Tuple<int, Dictionary<string, object>, WebHeaderCollection> Send(string method, string path, string origin = Origin, byte[] body = null, string host = null)
        {
            var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Settings.Port + path);
            request.Method = method;
            if (origin != null) request.Headers["Origin"] = origin;
            if (host != null) request.Host = host;
            if (body != null)
                using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
            HttpWebResponse response;
            // Error statuses raise WebException, and its response is used instead, so 4xx answers
            // come back as results.
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException e) { response = (HttpWebResponse)e.Response; }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                var text = reader.ReadToEnd();
                // An empty body, such as a 204 reply, gives null rather than a dictionary.
                var json = text == "" ? null : new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
                return Tuple.Create((int)response.StatusCode, json, response.Headers);
            }
        }

        // An export as the web page makes it: heightmap.png, an 8 bit grayscale image drawn by
        // Pillow from the given rows of heights.
        public static string Export(string name, int[][] rows, bool withHeightmap = true)
        {
            var dir = Path.Combine(Home, "exports", name);
            Directory.CreateDirectory(dir);
            // The rows are flattened in order. For Heights this gives "0,10,20,200,250,255", and
            // the image size is (3, 2): width from the first row, height from the row count.
            var values = string.Join(",", Array.ConvertAll(rows, row => string.Join(",", row)));
            var png = Path.Combine(dir, withHeightmap ? "heightmap.png" : "preview.png");
            var script = string.Format("from PIL import Image; i = Image.new('L', ({0}, {1})); i.putdata([{2}]); i.save('{3}')",
                rows[0].Length, rows.Length, values, png);
            // The call blocks until Python exits, so the image exists before zipping; the exit
            // code is not checked.
            using (var python = Process.Start(new ProcessStartInfo("python", "-c \"" + script + "\"") { UseShellExecute = false }))
                python.WaitForExit();
            var zip = dir + ".zip";
            // Any ZIP left by an earlier call is removed first, because CreateFromDirectory throws
            // when the target file already exists.
            File.Delete(zip);
            ZipFile.CreateFromDirectory(dir, zip);
            return zip;
        }

        public static Dictionary<string, object> Wait(string id)
        {
            // The loop polls 600 times at 100 ms, about a minute, and returns the first state
            // other than running.
            for (var i = 0; i < 600; i++)
            {
                var job = Send("GET", "/jobs/" + id).Item2;
                if ((string)job["state"] != "running") return job;
                Thread.Sleep(100);
            }
            throw new TimeoutException("The import did not end.");
        }
    }

    /// <summary>
    /// Binds the Helper to every class marked Collection("Helper"), so xUnit builds one instance
    /// for all of them.
    /// </summary>
    [CollectionDefinition("Helper")]
    public class HelperCollection : ICollectionFixture<Helper> { }
}
