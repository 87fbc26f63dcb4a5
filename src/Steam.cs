/*
 * Finds an installed Steam app folder. It reads the Steam path from the current user's registry,
 * adds every library listed in libraryfolders.vdf, and returns the first library whose common
 * folder holds the app's marker file or folder, or empty if none does.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace TerrainGen
{
    static class Steam
    {
        static List<string> Libraries()
        {
            var libraries = new List<string>();
            string root = null;
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
                if (key != null) root = key.GetValue("SteamPath") as string;
            // Without the registry value there are no libraries, and FindApp returns an empty
            // string.
            if (String.IsNullOrEmpty(root)) return libraries;

            libraries.Add(root.Replace('/', '\\'));
            // A missing or unreadable vdf leaves only the root library.
            try
            {
                string vdf = File.ReadAllText(Path.Combine(root, "steamapps", "libraryfolders.vdf"));
                // The vdf stores paths with doubled backslashes, which are halved here.
                foreach (Match m in Regex.Matches(vdf, "\"path\"\\s+\"([^\"]+)\""))
                    libraries.Add(m.Groups[1].Value.Replace("\\\\", "\\"));
            }
            catch (IOException) { }
            return libraries;
        }

        public static string FindApp(string name, string marker)
        {
            foreach (var library in Libraries())
            {
                string dir = Path.Combine(library, "steamapps", "common", name);
                // The marker may be either a file or a folder.
                if (File.Exists(Path.Combine(dir, marker)) || Directory.Exists(Path.Combine(dir, marker)))
                    return dir;
            }
            return "";
        }
    }
}
