using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace TerrainGen
{
    // Talks to the web page. Only origins listed in Settings are
    // allowed, which stops a random page from reading or writing files.
    internal class Server
    {
        /// <summary>
        /// Size limit in bytes for one upload. Receive checks it after each chunk it reads, and it
        /// does so before writing that chunk.
        /// </summary>
        private const long MaxZipBytes = 4L * 1024 * 1024 * 1024; // 4 GB

        private readonly Settings settings;
        private readonly Importer importer;
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Accepted Host header values in host:port form, compared case-insensitively, so
        /// "LOCALHOST:" plus the port also matches.
        /// </summary>
        private readonly HashSet<string> hosts;
        /// <summary>
        /// The length limit is raised to int.MaxValue so that large status or job bodies serialize
        /// without hitting the serializer's default limit.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly object gate = new object();                 // guards lastOrigin/lastSeen/lastRefused
        /// <summary>
        /// An empty origin and DateTime.MinValue mean that no allowed request has arrived yet.
        /// lastRefused stays empty until a request is refused.
        /// </summary>
        private string lastOrigin = "";
        private DateTime lastSeen = DateTime.MinValue;
        private string lastRefused = "";

        public Server(Settings settings, Importer importer)
        {
            this.settings = settings;
            this.importer = importer;
            // Both loopback names are accepted because a page may address the helper by either;
            // the listener prefixes below bind the same two names.
            hosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "127.0.0.1:" + Settings.Port,
                "localhost:" + Settings.Port
            };
            listener.Prefixes.Add("http://127.0.0.1:" + Settings.Port + "/");
            listener.Prefixes.Add("http://localhost:" + Settings.Port + "/");
        }

        // For the user's benefit: <origin, time of last status request, last origin we refused>.
        public void LastContact(out string origin, out DateTime seen, out string refused)
        {
            // All three values are copied under one lock, so origin and seen always describe the
            // same request.
            lock (gate) { origin = lastOrigin; seen = lastSeen; refused = lastRefused; }
        }

        public void Start()
        {
            // The listener is started before the thread, because Loop runs only while IsListening
            // is true. In the other order, Loop could exit at once.
            listener.Start();
            // As a background thread, it does not keep the process alive on exit.
            var thread = new System.Threading.Thread(Loop) { IsBackground = true, Name = "http" };
            thread.Start();
        }

        private void Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // GetContext blocks until a request arrives. It throws once the listener stops,
                // and that ends the loop.
                try { context = listener.GetContext(); }
                catch { break; }

                // Each request runs on the thread pool, so a long upload does not hold up
                // accepting the next request.
                System.Threading.ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Send(HttpListenerResponse res, int status, object body)
        {
            // ContentLength64 is set from the UTF-8 byte count, not the string length. The
            // response is closed even if the write fails, so it is unusable after Send.
            byte[] data = Encoding.UTF8.GetBytes(json.Serialize(body));
            res.StatusCode = status;
            res.ContentType = "application/json";
            res.ContentLength64 = data.Length;
            try { res.OutputStream.Write(data, 0, data.Length); }
            finally { res.Close(); }
        }

        private static Dictionary<string, object> Error(string message)
        {
            return new Dictionary<string, object> { { "error", message } };
        }

        private void Handle(HttpListenerContext context)
        {
            var req = context.Request;
            var res = context.Response;

            try
            {
                // A missing Origin header becomes "", and that empty value is what Allows is asked
                // about.
                string origin = req.Headers["Origin"] ?? "";

                // Block DNS rebinding: the Host header must name us.
                if (!hosts.Contains(req.Headers["Host"] ?? ""))
                {
                    Send(res, 403, Error("Wrong host."));
                    return;
                }
                if (!settings.Allows(origin))
                {
                    lock (gate) { lastRefused = origin; }
                    Logger.Write("Refused request from origin \"" + origin + "\".");
                    if (origin != "") res.AddHeader("Access-Control-Allow-Origin", origin); // lets the page read the error
                    Send(res, 403, Error("TerrainGen Helper does not allow this page yet. Open TerrainGen Helper > Settings and add " + (origin != "" ? origin : "this site") + " to the allowed web pages."));
                    return;
                }
                // This records every request that passes both checks, including preflights, job
                // polls and imports, not only status requests.
                lock (gate) { lastOrigin = origin; lastSeen = DateTime.UtcNow; }

                // The allowed origin is echoed back instead of a wildcard. Vary: Origin stops
                // caches from serving this response to a different origin.
                res.AddHeader("Access-Control-Allow-Origin", origin);
                res.AddHeader("Vary", "Origin");

                // Preflights are answered only after the origin check, so only allowed pages learn
                // the methods and headers. Max-Age lets the browser reuse the answer for 600
                // seconds.
                if (req.HttpMethod == "OPTIONS")
                {
                    res.AddHeader("Access-Control-Allow-Methods", "GET, POST");
                    res.AddHeader("Access-Control-Allow-Headers", "Content-Type");
                    res.AddHeader("Access-Control-Allow-Private-Network", "true");
                    res.AddHeader("Access-Control-Max-Age", "600");
                    res.StatusCode = 204;
                    res.Close();
                    return;
                }

                string path = req.Url.AbsolutePath;

                if (req.HttpMethod == "GET" && path == "/status")
                {
                    // Current is read once into a local, so the null check and the serialization
                    // see the same job. ToJson runs under importer.Gate, as in every route here.
                    ImportJob job = importer.Current;
                    Dictionary<string, object> jobJson = null;
                    if (job != null)
                        lock (importer.Gate) jobJson = job.ToJson();
                    Send(res, 200, new Dictionary<string, object>
                    {
                        { "helper", "terraingen-reforger" },
                        { "version", Settings.Version },
                        { "toolsDir", settings.ToolsDir },
                        { "gameDir", settings.GameDir },
                        { "addonsDir", settings.AddonsDir },
                        { "problems", importer.Problems() },
                        { "job", jobJson }
                    });
                    return;
                }

                // A job id must be exactly 36 characters of lowercase hex digits and hyphens, the
                // hyphenated GUID length. An uppercase id fails to match and ends in the 404
                // below.
                Match jobMatch = Regex.Match(path, @"^/jobs/([0-9a-f-]{36})$");
                if (req.HttpMethod == "GET" && jobMatch.Success)
                {
                    ImportJob j = importer.Find(jobMatch.Groups[1].Value);
                    if (j == null) { Send(res, 404, Error("Unknown job.")); return; }
                    Dictionary<string, object> jobJson;
                    lock (importer.Gate) jobJson = j.ToJson();
                    Send(res, 200, jobJson);
                    return;
                }

                if (req.HttpMethod == "POST" && path == "/import")
                {
                    Import(req, res);
                    return;
                }

                Send(res, 404, Error("Not found."));
            }
            catch (Exception ex)
            {
                Logger.Write("Request failed: " + ex);
                // Send is wrapped because the response may already have been closed by an earlier
                // Send; a second failure is ignored.
                try { Send(res, 500, Error(ex.Message)); } catch { }
            }
        }

        private void Import(HttpListenerRequest req, HttpListenerResponse res)
        {
            // The busy check and Start are separate steps. Start can still throw
            // InvalidOperationException, and that is answered as 409 below.
            ImportJob active = importer.Current;
            if (active != null)
            {
                Send(res, 409, Error("An import is already running: " + active.Name + "."));
                return;
            }

            List<string> problems = importer.Problems();
            if (problems.Count > 0)
            {
                // All problems are joined with spaces into a single error message.
                Send(res, 412, Error(string.Join(" ", problems)));
                return;
            }

            // Every character other than letters, digits, underscore and hyphen becomes an
            // underscore; for example, "my map!" becomes "my_map_". A missing parameter gives
            // "world".
            string name = Regex.Replace(req.QueryString["name"] ?? "world", @"[^A-Za-z0-9_-]", "_");
            if (name.Length > 64) name = name.Substring(0, 64);
            // An empty "name=" survives the replacement as "", so it falls back to "world" here.
            if (name == "") name = "world";

            string dir = Path.Combine(Settings.DataDir, "uploads");
            Directory.CreateDirectory(dir);
            // The file name is the cleaned name, a hyphen, the local time as yyyyMMdd-HHmmss, and
            // ".zip".
            string zip = Path.Combine(dir, name + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip");

            // Receive returns null on success and an error message otherwise. On failure, the
            // partly written file is removed before answering 400.
            string error = Receive(req.InputStream, zip);
            if (error != null)
            {
                if (File.Exists(zip)) File.Delete(zip);
                Send(res, 400, Error(error));
                return;
            }

            try
            {
                // On success, the job's JSON goes back with 202, so the page can then poll the job
                // route.
                ImportJob job = importer.Start(zip, name, true);
                Dictionary<string, object> jobJson;
                lock (importer.Gate) jobJson = job.ToJson();
                Send(res, 202, jobJson);
            }
            catch (InvalidOperationException ex)
            {
                Send(res, 409, Error(ex.Message));
            }
        }

        // Streams the request body to a file, checking it starts like a ZIP.
        private static string Receive(Stream input, string file)
        {
            // The body is copied in chunks of up to 1 MB.
            var buffer = new byte[1024 * 1024];
            long total = 0;
            bool zipStarted = false;

            using (FileStream output = File.Create(file))
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Only the first chunk is inspected. It must start with the bytes 'P' and 'K',
                    // as ZIP signatures do.
                    if (total == 0) zipStarted = read >= 2 && buffer[0] == 'P' && buffer[1] == 'K';
                    total += read;
                    // Returning inside the using block still closes the file, so the caller can
                    // delete it. Because the check comes before the write, the file never exceeds
                    // MaxZipBytes.
                    if (total > MaxZipBytes) return "ZIP is larger than 4 GB.";
                    output.Write(buffer, 0, read);
                }
            }

            // An empty body leaves total at 0 and is reported as not a ZIP.
            if (total <= 0 || !zipStarted) return "The upload is not a ZIP file.";
            return null;
        }
    }

    internal static class Scripts
    {
        // Unpacks the import scripts next to our other data, once per version
        // of the scripts, and returns the folder they are in. Tied to the
        // scripts' own bytes so a changed set always gets a fresh copy.
        public static string Extract()
        {
            // The scripts must be embedded under the exact resource name "scripts.zip".
            using (Stream stream = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("scripts.zip"))
            {
                if (stream == null) throw new InvalidOperationException("This build has no embedded import scripts.");

                // The whole resource is held in memory, because it is both hashed and unpacked
                // from these bytes.
                byte[] bytes = new byte[stream.Length];
                stream.Read(bytes, 0, bytes.Length);

                string stamp;
                // The stamp is the first 12 hex characters of the SHA-256, lowercased; hash bytes
                // starting 0xAB 0x01 give "ab01…". Different script bytes almost surely give a
                // different folder.
                using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                    stamp = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").Substring(0, 12).ToLowerInvariant();

                string folder = Path.Combine(Settings.DataDir, "scripts-" + stamp);
                string marker = Path.Combine(folder, ".complete");
                // The marker is written only after a full extraction. A folder without it is
                // treated as incomplete, deleted and extracted again.
                if (File.Exists(marker)) return folder;

                if (Directory.Exists(folder)) Directory.Delete(folder, true);
                using (var zip = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read))
                    zip.ExtractToDirectory(folder);

                File.WriteAllText(marker, stamp);
                return folder;
            }
        }
    }

    internal static class Logger
    {
        /// <summary>
        /// Every line is appended to this file, while only the newest lines stay in memory for
        /// Since.
        /// </summary>
        public static readonly string File = Path.Combine(Settings.DataDir, "helper.log");
        private const int Recent = 1000;
        private static readonly object gate = new object();
        private static readonly List<string> recent = new List<string>();
        /// <summary>
        /// Together with recent.Count, this gives the absolute index of the oldest buffered line,
        /// total - recent.Count.
        /// </summary>
        private static long total;        // lines ever written

        public static void Write(string line)
        {
            line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + line;
            lock (gate)
            {
                recent.Add(line);
                // Dropping index 0 removes the oldest line, which keeps the buffer at the newest
                // 1000 lines.
                if (recent.Count > Recent) recent.RemoveAt(0);
                total++;
                // The append happens inside the lock, so the file order matches the buffer order.
                // Only IOException is swallowed; other exceptions reach the caller.
                try { System.IO.File.AppendAllText(File, line + Environment.NewLine); }
                catch (IOException) { }
            }
        }

        // Lines written since `seen`, which is moved on to the latest line.
        public static string[] Since(ref long seen)
        {
            lock (gate)
            {
                // Example: with total 1500 and 1000 buffered, first is 500. If seen is 200, it is
                // raised to 500 and all 1000 lines return. If seen is 1450, 950 lines are skipped
                // and 50 return.
                long first = total - recent.Count;
                if (seen < first) seen = first; // fell off the buffer
                string[] lines = recent.Skip((int)(seen - first)).ToArray();
                // A caller starting from 0 gets the whole buffer. Later calls return only newer
                // lines, or none.
                seen = total;
                return lines;
            }
        }
    }
}
