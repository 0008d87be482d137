/*
 * Drives the launcher's download and install path against a local store server. Most tests sign
 * in, download a build archive with Fetch, install it with Install, which blocks while polling the
 * singleton InstallManager, and compare the game folder or manager state with what is expected.
 * Other tests cover a tampered archive, patch deletions aimed outside the game folder, pausing and
 * cancelling a download, and restoring saved component records and downloads after a restart.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using _belraDex.Public;
using Downloader;
using Ionic.Zip;
using Launcher.Components;
using Newtonsoft.Json;
using Xunit;

namespace Launcher.Tests
{
    public class InstallTests : TestEnv
    {
        const string Guid101 = "6f1c2a0e-5b7d-4c1e-9a51-7d3e2b1f0a01";
        static string Game => Path.Combine(GamesFolder, "TinyQuest");
        /// <summary>
        /// CodeBase is a file URI and LocalPath turns it into a path, so build 1002 gives the
        /// StoreServer assembly's folder plus Data/builds/101/1002.
        /// </summary>
        static string BuildFolder(int build) => Path.Combine(Path.GetDirectoryName(new Uri(typeof(StoreServer.Server).Assembly.CodeBase).LocalPath), "Data", "builds", "101", build.ToString());
        /// <summary>
        /// Fetch downloads to this path, and the corruption test edits the archive here before
        /// installing.
        /// </summary>
        static string Archive(Component c) => Path.Combine(Settings.InstallersFolder, c.FileName + ".zip");

        // Component.Request and Download cannot be compiled here (they name the product list, whose
        // Product holds WPF images, and QuestionBox), so this does their part: the component's own
        // choice of package, then the download of its first link from the stand-in's CDN.
        static async Task<Component> Fetch(int build, int currentBuild)
        {
            // Build and CurrentBuildId decide the package SelectProperDistrib picks: the tests
            // expect full for 1001 from 0 and inc for 1002 from 1001.
            var c = new Component { GUID = Guid101, Build = build, CurrentBuildId = currentBuild, Source = ResourceType.Default };
            var distribs = (await RestApi.API.GetComponentBuildDistrib(c.GUID, build)).distrib;
            // The private method is reached by reflection, so renaming it or changing its
            // parameters breaks this line only at run time.
            c.buildDistrib = (BuildDistrib)typeof(Component).GetMethod("SelectProperDistrib", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { distribs });
            c.resource = c.buildDistrib.resources[0];
            c.Type = c.buildDistrib.type;
            c.DistribID = c.buildDistrib.id;
            Assert.True(Component.GetFileSize(c.resource) > 0);
            var downloader = DownloadManager.Instance.CreateDownloader<CdnDownloader>(c.resource.link, Archive(c), c.resource.crc);
            await downloader.Start();
            Assert.Equal(DownloaderState.Completed, downloader.Info.Status);
            return c;
        }

        // Waits as Product.GetLatestVersion does and returns the components' state.
        static ComponentState Install(Component c)
        {
            var project = new ProjectComponents { ProjectId = 101 };
            project.components.Add(c);
            InstallManager.Instance.InstallVersion(101, project, Game);
            var clock = Stopwatch.StartNew();
            // Polls every 50 ms until an end state; after 30 seconds it stops waiting and returns
            // whatever state the project holds.
            while (!new[] { InstallerState.Complete, InstallerState.Error, InstallerState.Cancelled }.Contains(InstallManager.Instance.State) && clock.ElapsedMilliseconds < 30000)
                Thread.Sleep(50);
            // Complete and Error are left for the caller to judge through the project state;
            // Cancelled fails here.
            Assert.NotEqual(InstallerState.Cancelled, InstallManager.Instance.State);
            return project.State;
        }

        /// <summary>
        /// Keys are paths below folder with forward slashes and values the file text, so
        /// C:\g\data\a.txt under C:\g becomes /data/a.txt; equal dictionaries mean the same files
        /// with the same content.
        /// </summary>
        static Dictionary<string, string> Files(string folder) =>
            Directory.GetFiles(folder, "*", SearchOption.AllDirectories).ToDictionary(f => f.Substring(folder.Length).Replace('\\', '/'), File.ReadAllText);

        [Fact]
        public async Task InstallsAGameThenUpdatesIt()
        {
            using (StartServer())
            {
                await SignIn();
                var full = await Fetch(1001, 0);
                Assert.Equal("full", full.Type);
                Assert.NotEqual(ComponentState.Error, Install(full));
                Assert.Equal(Files(BuildFolder(1001)), Files(Game));

                // The incremental package goes on top of the build 1001 just installed, and the
                // folder must then match build 1002 exactly, with no leftover files.
                var inc = await Fetch(1002, 1001);
                Assert.Equal("inc", inc.Type);
                Assert.NotEqual(ComponentState.Error, Install(inc));
                Assert.Equal(Files(BuildFolder(1002)), Files(Game));
            }
        }

        [Theory]
        [InlineData(1001, 0)]
        [InlineData(1002, 1001)]
        public async Task ACorruptedFileFailsValidation(int build, int currentBuild)
        {
            using (StartServer())
            {
                await SignIn();
                var c = await Fetch(build, currentBuild);
                using (var zip = ZipFile.Read(Archive(c)))
                {
                    // Overwrites the first file with '#' bytes of its original length, so only its
                    // content, not its size, shows the change.
                    var entry = zip.Entries.First(e => !e.IsDirectory);
                    zip.UpdateEntry(entry.FileName, Enumerable.Repeat((byte)'#', (int)entry.UncompressedSize).ToArray());
                    zip.Save();
                }

                // The project must report Error, and after a short wait the manager itself must be
                // in Error too.
                Assert.Equal(ComponentState.Error, Install(c));
                Thread.Sleep(100);
                Assert.Equal(InstallerState.Error, InstallManager.Instance.State);
            }
        }

        [Fact]
        public async Task UpdateDeletesObsoleteFilesOnlyInsideTheGameFolder()
        {
            using (StartServer())
            {
                await SignIn();
                var inc = await Fetch(1002, 1001);
                // A file one level above the game folder, which no patch entry may delete.
                var outside = Path.Combine(GamesFolder, "keep.txt");
                File.WriteAllText(outside, "x");
                Directory.CreateDirectory(Path.Combine(Game, "data"));
                File.WriteAllText(Path.Combine(Game, "data", "old.txt"), "x");
                var list = JsonConvert.DeserializeObject<List<FileForPatch>>(inc.buildDistrib.json);
                // The server's patch list already deletes data/old.txt, which is why that file is
                // created above.
                Assert.Contains(list, f => f.Filename == "data/old.txt" && f.Status == "Deleted");
                // Both added entries name the outside file, one by a relative path that climbs out
                // of the game folder and one by its absolute path.
                list.Add(new FileForPatch { Filename = "../keep.txt", Status = "Deleted" });
                list.Add(new FileForPatch { Filename = outside, Status = "Deleted" });
                inc.buildDistrib.json = JsonConvert.SerializeObject(list);

                Assert.NotEqual(ComponentState.Error, Install(inc));
                Assert.False(File.Exists(Path.Combine(Game, "data", "old.txt")));
                Assert.True(File.Exists(outside));
            }
        }

        [Fact]
        public async Task DownloadCanBePausedResumedAndCancelled()
        {
            using (StartServer())
            {
                await SignIn();
                // A low speed cap keeps the download running while it is paused and cancelled.
                DownloadManager.Instance.Initialize(new DownloaderConfiguration { MaxDownloadSpeed = 100 });
                var c = new Component { GUID = Guid101, Build = 1001, Type = "full", State = ComponentState.Downloading };
                c.resource = (await RestApi.API.GetComponentBuildDistrib(Guid101, 1001)).distrib.First(d => d.type == "full").resources[0];
                c.Downloader = DownloadManager.Instance.CreateDownloader<CdnDownloader>(c.resource.link, Archive(c), c.resource.crc);
                var project = new ProjectComponents { State = ComponentState.Downloading };
                project.components.Add(c);
                // Not awaited, so the test can act while the download is in progress.
                _ = c.Downloader.Start();

                project.Pause();
                Assert.Equal(ComponentState.Suspended, project.State);
                Assert.Equal(DownloaderState.Paused, c.Downloader.Info.Status);
                // A second Pause resumes, putting project and downloader back to downloading.
                project.Pause();
                Assert.Equal(ComponentState.Downloading, project.State);
                Assert.Equal(DownloaderState.Downloading, c.Downloader.Info.Status);

                project.Cancel();
                // Waits up to ten seconds for the cancelled component to fall back to Undefined.
                for (var clock = Stopwatch.StartNew(); c.State != ComponentState.Undefined && clock.ElapsedMilliseconds < 10000;)
                    await Task.Delay(50);
                Assert.Equal(DownloaderState.Canceled, c.Downloader.Info.Status);
                // The cancelled download is dropped from the manager and its partial file removed.
                Assert.Empty(DownloadManager.Instance.Items);
                Assert.False(File.Exists(Archive(c) + ".part"));
            }
        }

        [Fact]
        public async Task NextStartRestoresComponentRecordsAndDownloads()
        {
            await ComponentManager.Instance.Initialize();
            string finishedFile = Path.Combine(Settings.InstallersFolder, "g_1002_inc_10022.zip"), partFile = Path.Combine(Settings.InstallersFolder, "g_1001_full_10011.zip");
            var finished = DownloadManager.Instance.CreateDownloader<CdnDownloader>("http://127.0.0.1:1/cdn/inc.zip", finishedFile);
            var partial = DownloadManager.Instance.CreateDownloader<CdnDownloader>("http://127.0.0.1:1/cdn/full.zip", partFile);
            // One archive is complete, one has two bytes in its .part file, and one .part file
            // belongs to no downloader.
            File.WriteAllText(finishedFile, "zip");
            File.WriteAllText(partFile + ".part", "zi");
            File.WriteAllText(Path.Combine(Settings.InstallersFolder, "stray.zip.part"), "x");
            // Saved as a component still downloading, linked to the finished download by its id.
            var record = new Component { GUID = "g", Build = 1002, CurrentBuildId = 1001, Type = "inc", DistribID = 10022, Size = 3, State = ComponentState.Downloading, DownloaderId = finished.Info.Id };
            record.Save();
            // An unreadable record must neither stop startup nor yield an item.
            File.WriteAllText(Path.Combine(Settings.ComponentCacheFolder, "broken.json"), "{");

            Restart();
            await ComponentManager.Instance.Initialize();

            // Only the valid record comes back, equal to the saved one and still downloading.
            var c = Assert.Single(ComponentManager.Instance.Items);
            Assert.Equal(record, c);
            Assert.Equal(ComponentState.Downloading, c.State);
            Assert.Equal(record.DownloaderId, c.DownloaderId);
            Assert.Equal(record.FileName, c.FileName);
            var loaded = new Component { GUID = "g" };
            loaded.Load();
            Assert.Equal(record.DownloaderId, loaded.DownloaderId);
            Assert.Equal(record.FileName, loaded.FileName);
            var downloads = DownloadManager.Instance.Items.ToDictionary(d => d.Info.Id);
            // After the restart the finished file counts as loaded, the partial one counts its two
            // bytes and keeps its .part file, and the stray .part file is gone.
            Assert.Equal(DownloaderState.AlreadyLoaded, downloads[finished.Info.Id].Info.Status);
            Assert.Equal(2, downloads[partial.Info.Id].Info.Downloaded);
            Assert.True(File.Exists(partFile + ".part"));
            Assert.False(File.Exists(Path.Combine(Settings.InstallersFolder, "stray.zip.part")));
        }
    }
}
