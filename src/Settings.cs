/*
 * Holds the helper's settings: tool, game and addons folders, the notification choice, run flags
 * and the web origins that Allows accepts. Load builds them in order: built-in origins, the saved
 * custom-origin file, the key=value settings file, then command-line options that override it, and
 * finally detection for any folder still blank. Fixed origins come from code or --origin and are
 * never written. Custom origins change at runtime under gate and are rewritten to their file on
 * each change. Plan and Background come only from the command line, since Save writes just the
 * four file-backed values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace TerrainGen
{
    // Everything stored in %LOCALAPPDATA%\TerrainGen\helper.
    class Settings
    {
        public const int Port = 47615;
        public const int Version = 2;

        // Web pages that are always allowed; they cannot be removed from the app.
        const string BuiltInOrigins = "https://terrain-gen.example";

        public static readonly string DataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TerrainGen", "helper");
        static readonly string SettingsFile = Path.Combine(DataDir, "settings.txt");
        static readonly string OriginsFile = Path.Combine(DataDir, "origins.txt");

        readonly object gate = new object();
        readonly List<string> fixedOrigins = new List<string>();
        /// <summary>
        /// customOrigins is the only list edited at runtime, and it alone is persisted.
        /// </summary>
        List<string> customOrigins = new List<string>();

        public string ToolsDir = "";
        public string GameDir = "";
        public string AddonsDir = "";
        public bool Notifications = true;
        public bool Plan;
        public bool Background;
        // Options passed on the command line.
        public readonly List<string> StartupArgs = new List<string>();

        public static Settings Load(string[] args)
        {
            var s = new Settings();
            Directory.CreateDirectory(DataDir);

            // The built-in list is comma-separated. Entries are trimmed and lose a trailing slash,
            // but they skip Normalize, which would blank them.
            foreach (var origin in BuiltInOrigins.Split(','))
                s.fixedOrigins.Add(origin.Trim().TrimEnd('/'));
            if (File.Exists(OriginsFile))
                foreach (var origin in File.ReadAllLines(OriginsFile))
                    AddTo(s.customOrigins, origin);

            if (File.Exists(SettingsFile))
                foreach (var line in File.ReadAllLines(SettingsFile))
                {
                    var eq = line.IndexOf('=');
                    // Lines without '=' or with an empty key are skipped. Unknown keys are
                    // ignored, and any notifications value other than 0 turns notifications on.
                    if (eq <= 0) continue;
                    var key = line.Substring(0, eq).Trim();
                    var value = line.Substring(eq + 1).Trim();
                    if (key == "toolsDir") s.ToolsDir = value;
                    else if (key == "gameDir") s.GameDir = value;
                    else if (key == "addonsDir") s.AddonsDir = value;
                    else if (key == "notifications") s.Notifications = value != "0";
                }

            for (var i = 0; i < args.Length; i++)
            {
                var a = args[i];
                // An option's value is the next argument, or empty at the end; value options step
                // past it with i++.
                var next = i + 1 < args.Length ? args[i + 1] : "";
                switch (a)
                {
                    // Only --origin and --plan are recorded in StartupArgs; the folder options and
                    // --background are not.
                    case "--origin": AddTo(s.fixedOrigins, next); s.StartupArgs.Add(a); s.StartupArgs.Add(next); i++; break;
                    case "--tools-dir": s.ToolsDir = next; i++; break;
                    case "--game-dir": s.GameDir = next; i++; break;
                    case "--addons-dir": s.AddonsDir = next; i++; break;
                    case "--plan": s.Plan = true; s.StartupArgs.Add(a); break;
                    case "--background": s.Background = true; break;
                    // An unknown option throws, and Program shows the message and exits.
                    default: throw new ArgumentException("Unknown option: " + a);
                }
            }

            // Detection runs only for folders still blank after the file and the command line, and
            // it can return an empty string.
            if (s.ToolsDir == "") s.ToolsDir = DetectToolsDir();
            if (s.GameDir == "") s.GameDir = DetectGameDir();
            if (s.AddonsDir == "") s.AddonsDir = DefaultAddonsDir();
            return s;
        }

        public static string DetectToolsDir()
        {
            return Steam.FindApp("Arma Reforger Tools", @"Workbench\ArmaReforgerWorkbenchSteamDiag.exe");
        }

        public static string DetectGameDir()
        {
            return Steam.FindApp("Arma Reforger", @"addons\data");
        }

        public static string DefaultAddonsDir()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                "My Games", "ArmaReforgerWorkbench", "addons");
        }

        static string Normalize(string origin)
        {
            origin = origin.Trim().TrimEnd('/');
            // Blank entries, '#' comment lines and the built-in origin all normalize to empty,
            // which AddTo then skips.
            return origin == "" || origin == BuiltInOrigins || origin.StartsWith("#") ? "" : origin;
        }

        static void AddTo(List<string> list, string origin)
        {
            origin = Normalize(origin);
            // Duplicates are detected case-insensitively, so the first spelling wins.
            if (origin != "" && !list.Contains(origin, StringComparer.OrdinalIgnoreCase))
                list.Add(origin);
        }

        /// <summary>
        /// Needs an exact, case-insensitive match in either list, so the caller's origin must carry
        /// no trailing slash or path.
        /// </summary>
        public bool Allows(string origin)
        {
            lock (gate)
                return fixedOrigins.Contains(origin, StringComparer.OrdinalIgnoreCase)
                    || customOrigins.Contains(origin, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Both properties return copies, so callers can iterate without holding the lock.
        /// </summary>
        public List<string> FixedOrigins { get { lock (gate) return new List<string>(fixedOrigins); } }
        public List<string> CustomOrigins { get { lock (gate) return new List<string>(customOrigins); } }

        public string AddOrigin(string origin)
        {
            // Not Normalize, which blanks the built-in page: that page is already allowed.
            origin = origin.Trim().TrimEnd('/');
            // Only a scheme plus host, with an optional port and no path or spaces, passes. The
            // method returns the error text, or null on success, including when the origin is
            // already allowed.
            if (!Regex.IsMatch(origin, @"^https?://[^/\s]+$", RegexOptions.IgnoreCase))
                return "Enter the site's address without a path, for example https://terrain.example.com";

            lock (gate)
            {
                // Allows takes the same lock again, which the reentrant monitor permits; an origin
                // that is already allowed is accepted without a write.
                if (Allows(origin)) return null;
                customOrigins.Add(origin);
                // The whole custom list is rewritten, one origin per line.
                File.WriteAllLines(OriginsFile, customOrigins);
            }
            Logger.Write("Allowed web page added: " + origin);
            return null;
        }

        public void RemoveOrigin(string origin)
        {
            lock (gate)
            {
                customOrigins.RemoveAll(o => string.Equals(o, origin, StringComparison.OrdinalIgnoreCase));
                File.WriteAllLines(OriginsFile, customOrigins);
            }
            Logger.Write("Allowed web page removed: " + origin);
        }

        public void Save()
        {
            // Same key=value format that Load reads; a notifications value of 0 means off.
            File.WriteAllLines(SettingsFile, new[]
            {
                "toolsDir=" + ToolsDir,
                "gameDir=" + GameDir,
                "addonsDir=" + AddonsDir,
                "notifications=" + (Notifications ? "1" : "0"),
            });
        }
    }
}
