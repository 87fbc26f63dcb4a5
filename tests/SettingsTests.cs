/*
 * Checks that Settings combines settings.txt and origins.txt in the data folder with command-line
 * options, and how it saves those values. It also checks how allowed pages are added and removed,
 * and how the tool and game folders are found from a registry value and a library list. Each test
 * deletes the files and registry keys it made so other tests see defaults.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace TerrainGen
{
    [Collection("Helper")]
    public class SettingsTests
    {
        static readonly string SettingsFile = Path.Combine(Settings.DataDir, "settings.txt");
        static readonly string OriginsFile = Path.Combine(Settings.DataDir, "origins.txt");

        [Fact]
        public void LoadReadsTheFilesAndTheOptions()
        {
            // The line without an equals sign must not stop loading, and notifications=0 reads as
            // false.
            File.WriteAllLines(SettingsFile, new[] { "toolsDir=/tools", "gameDir=/game", "addonsDir=/addons", "notifications=0", "no value" });
            File.WriteAllLines(OriginsFile, new[] { "# pages", "https://a.example/", "HTTPS://A.EXAMPLE", "", Helper.Origin });
            try
            {
                // The command-line addons folder overrides the one from settings.txt.
                var s = Settings.Load(new[] { "--addons-dir", "/other", "--plan", "--origin", "https://cli.example", "--background" });
                Assert.Equal(new[] { "/tools", "/game", "/other" }, new[] { s.ToolsDir, s.GameDir, s.AddonsDir });
                Assert.False(s.Notifications);
                Assert.True(s.Plan && s.Background);
                // StartupArgs keeps --plan and the --origin pair but drops --background and the
                // folder options.
                Assert.Equal(new[] { "--plan", "--origin", "https://cli.example" }, s.StartupArgs);
                // The trailing slash is removed and the upper-case duplicate is dropped, and
                // Helper.Origin is allowed without being listed as a custom origin.
                Assert.Equal(new[] { "https://a.example" }, s.CustomOrigins);
                Assert.True(s.Allows("https://cli.example") && s.Allows(Helper.Origin));

                s.Notifications = true;
                s.Save();
                // Save writes Notifications so that a fresh Load reads it back.
                Assert.True(Settings.Load(new string[0]).Notifications);
                var error = Assert.Throws<ArgumentException>(() => Settings.Load(new[] { "--port" }));
                Assert.Equal("Unknown option: --port", error.Message);
            }
            finally
            {
                File.Delete(SettingsFile);
                File.Delete(OriginsFile);
            }
        }

        [Fact]
        public void AllowedPagesAreKeptInOriginsTxt()
        {
            var s = Settings.Load(new string[0]);
            try
            {
                // A page with a path is refused: AddOrigin returns a non-null value and nothing is
                // written.
                Assert.NotNull(s.AddOrigin("https://a.example/maps"));
                // Null means accepted; spaces and the trailing slash are stripped before the
                // origin is stored.
                Assert.Null(s.AddOrigin(" https://a.example/ "));
                Assert.Null(s.AddOrigin("http://localhost:5173"));
                Assert.Equal(new[] { "https://a.example", "http://localhost:5173" }, File.ReadAllLines(OriginsFile));
                // Removal ignores case, is saved to the file, and takes effect on the same
                // instance at once.
                s.RemoveOrigin("HTTPS://A.EXAMPLE");
                Assert.Equal(new[] { "http://localhost:5173" }, Settings.Load(new string[0]).CustomOrigins);
                Assert.False(s.Allows("https://a.example"));
            }
            finally
            {
                File.Delete(OriginsFile);
            }
        }

        [Fact]
        public void SteamLibrariesComeFromTheRegistryAndLibraryFolders()
        {
            var main = Path.Combine(Helper.Home, "steam");
            var second = Path.Combine(Helper.Home, "library");
            Directory.CreateDirectory(Path.Combine(main, "steamapps/common/Arma Reforger/addons/data"));
            Directory.CreateDirectory(Path.Combine(second, "steamapps/common/Arma Reforger Tools/Workbench"));
            File.WriteAllText(Path.Combine(second, "steamapps/common/Arma Reforger Tools/Workbench/ArmaReforgerWorkbenchSteamDiag.exe"), "");
            // The library list names both folders: the first holds the game with addons/data, and
            // the second holds the tools executable.
            File.WriteAllText(Path.Combine(main, "steamapps/libraryfolders.vdf"),
                "\"libraryfolders\"\n{\n\t\"0\"\n\t{\n\t\t\"path\"\t\t\"" + main + "\"\n\t}\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\"" + second + "\"\n\t}\n}\n");
            // Without the registry value, detection finds nothing and returns an empty string.
            Assert.Equal("", Settings.DetectToolsDir());
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Valve\Steam")) key.SetValue("SteamPath", main);
            try
            {
                Assert.Equal(Path.Combine(second, "steamapps", "common", "Arma Reforger Tools"), Settings.DetectToolsDir());
                Assert.True(Directory.Exists(Path.Combine(Settings.DetectGameDir(), "addons", "data")));
            }
            finally
            {
                // The whole parent key is deleted so no install path remains for later tests or
                // runs.
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Valve");
            }
        }
    }
}
