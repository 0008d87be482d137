/*
 * Tests how the single shared Settings instance round-trips through Settings.json in the data
 * folder. They cover falling back to the backup or to defaults when files are damaged, and a
 * read-only load. They also test the string extensions WriteAllTextWithBackup and
 * ForceCreateDirectory. TestEnv gives each test empty folders and a saved GamesFolder.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Launcher.Tests
{
    public class SettingsTests : TestEnv
    {
        /// <summary>
        /// The backup is expected next to this file, with ".backup" appended to the name.
        /// </summary>
        static string File1 => Path.Combine(Settings.DataFolder, "Settings.json");

        [Fact]
        public void SavedSettingsAreLoadedOnNextStart()
        {
            var s = Settings.Instance;
            s.Locale = "ru-RU";
            s.Width = 1234;
            s.MinimizeOnClose = true;
            s.MaxDownloadSpeed = 5000;
            s.DownloadRegion = DownloadSource.West;
            s.useP2P = false;
            s.SeedCompleted = false;
            s.DebugTrace = true;
            s.LastSelectedGame = 101;
            Settings.SaveToFile();

            // Every field gets a different value, so only a real reload can restore the saved
            // ones. Since s still holds the values afterwards, LoadFromFile fills the existing
            // instance rather than replacing it.
            s.Locale = null;
            s.Width = 1;
            s.MinimizeOnClose = null;
            s.MaxDownloadSpeed = 0;
            s.DownloadRegion = DownloadSource.Auto;
            s.useP2P = true;
            s.SeedCompleted = true;
            s.DebugTrace = false;
            s.LastSelectedGame = 0;
            s.GamesFolder = null;
            Settings.LoadFromFile();

            Assert.Equal("ru-RU", s.Locale);
            Assert.Equal(1234, s.Width);
            Assert.True(s.MinimizeOnClose);
            Assert.Equal(5000, s.MaxDownloadSpeed);
            Assert.Equal(DownloadSource.West, s.DownloadRegion);
            // The value is written through useP2P and read through UseP2P, so both must reach the
            // same stored setting.
            Assert.False(s.UseP2P);
            Assert.False(s.SeedCompleted);
            Assert.True(s.DebugTrace);
            Assert.Equal(101, s.LastSelectedGame);
            // GamesFolder was never set in this test; it was saved by TestEnv's constructor and
            // must come back from the file.
            Assert.Equal(GamesFolder, s.GamesFolder);
        }

        [Fact]
        public void ChosenLanguageIsSavedForTheNextStart()
        {
            Settings.Instance.Locale = null;
            // With no locale chosen, exactly one locale, en-US, is expected, and it is not
            // selected.
            var english = Assert.Single(Settings.Instance.AvailableLocales);
            Assert.Equal("en-US", english.ShortName);
            Assert.False(english.IsSelected);

            // Selecting the entry is what sets Locale; nothing assigns Locale directly before the
            // save.
            english.IsSelected = true;
            Settings.SaveToFile();
            Settings.Instance.Locale = null;
            Settings.LoadFromFile();

            Assert.Equal("en-US", Settings.Instance.Locale);
            Assert.True(Settings.Instance.AvailableLocales.Single().IsSelected);
        }

        [Fact]
        public void DamagedFileFallsBackToBackup()
        {
            Settings.Instance.Width = 800;
            Settings.SaveToFile();
            Settings.Instance.Width = 900;
            Settings.SaveToFile();
            // After two saves the backup holds 800 and the main file holds 900. The main file is
            // then cut off mid-object, so the load must skip it and take 800 rather than 900 or
            // the in-memory 1.
            File.WriteAllText(File1, "{ \"Width\": 5, ");
            Settings.Instance.Width = 1;

            Settings.LoadFromFile();

            Assert.Equal(800, Settings.Instance.Width);
        }

        [Fact]
        public void DamagedFileAndBackupFallBackToSavedDefaults()
        {
            Settings.Instance.Width = 800;
            Settings.Instance.Height = 300;
            Settings.SaveToFile();
            File.WriteAllText(File1, "garbage");
            File.WriteAllText(File1 + ".backup", "{");

            Settings.LoadFromFile();

            // With both files unreadable, the defaults of 950 by 695 replace the saved 800 by 300
            // and are written back to Settings.json.
            Assert.Equal(950, Settings.Instance.Width);
            Assert.Equal(695, Settings.Instance.Height);
            Assert.Equal(950, (int)JObject.Parse(File.ReadAllText(File1))["Width"]);
        }

        [Fact]
        public void ReadOnlyLoadOfDamagedFileUsesDefaultsAndWritesNothing()
        {
            Settings.Instance.Width = 800;
            Settings.SaveToFile();
            File.WriteAllText(File1, "garbage");

            Settings.LoadFromFile(true);
            // A read-only load also keeps the later save from writing, so the damaged file stays
            // untouched.
            Settings.SaveToFile();

            Assert.Equal(950, Settings.Instance.Width);
            Assert.Equal("garbage", File.ReadAllText(File1));
        }

        [Fact]
        public void WriteAllTextWithBackupKeepsOnlyThePreviousContent()
        {
            var path = Path.Combine(Root, "file.txt");
            path.WriteAllTextWithBackup("one");
            // No backup exists after the first write, because there was no earlier content to move
            // aside.
            Assert.False(File.Exists(path + ".backup"));
            path.WriteAllTextWithBackup("two");
            path.WriteAllTextWithBackup("three");

            Assert.Equal("three", File.ReadAllText(path));
            // Each write moves the previous content to the backup, overwriting it, so "one" is
            // gone.
            Assert.Equal("two", File.ReadAllText(path + ".backup"));
        }

        [Fact]
        public void ForceCreateDirectoryReplacesAFileInTheWay()
        {
            var path = Path.Combine(Root, "Cache");
            // A plain file already sits where the directory must go. The second call meets an
            // existing directory and must keep its contents.
            File.WriteAllText(path, "x");
            path.ForceCreateDirectory();
            File.WriteAllText(Path.Combine(path, "kept"), "x");
            path.ForceCreateDirectory();

            Assert.True(File.Exists(Path.Combine(path, "kept")));
        }
    }
}
