/*
 * Loads cached component records from JSON files into Items, then sets up the download manager
 * from settings, restores its cached downloaders, deletes installer archives older than 30 days
 * and restarts seeding downloads when peer-to-peer seeding is enabled. GetInstallerSize asks each
 * requested build for its size and adds them up. AddComponents builds a ProjectComponents record,
 * reuses a matching entry from Items or creates and saves a new one for each build, and then
 * starts the project. Matching uses whatever Initialize has already loaded into Items.
 */
using _belraDex.Public;
using Core.Logger;
using Downloader;
using Launcher.Extensions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Launcher.Components {
    public sealed class ComponentManager {
        #region Static
        private static ComponentManager instance;

        /// <summary>
        /// Created lazily on first read; the constructor is private, so this property is the only
        /// way to get an instance.
        /// </summary>
        public static ComponentManager Instance {
            get {
                if(instance == null) {
                    instance = new ComponentManager();
                }
                return instance;
            }
        }
        #endregion

        public List<Component> Items = new List<Component>();
        public List<ProjectComponents> Projects = new List<ProjectComponents>();

        private ComponentManager() { }

        public async Task Initialize() {
            // The file list is taken with ToList before any reads. A file that fails to read or
            // parse is logged and skipped, so the remaining files still load.
            foreach(var file in Directory.EnumerateFiles(Settings.ComponentCacheFolder, "*.json").ToList()) {
                try {
                    var component = JsonConvert.DeserializeObject<Component>(File.ReadAllText(file));
                    this.Items.Add(component);
                }
                catch(Exception e) {
                    LogService.Instance.Warning($"Error reading file {file}: {e.Message}");
                }
            }

            // Any failure from here on is only logged, so a broken download service leaves Items
            // loaded but nothing restored or seeding.
            try {

                // Configured before the restore and cleanup calls below, which act on this same
                // instance; DebugTrace decides whether HTTP responses are logged.
                DownloadManager.Instance.Initialize(new DownloaderConfiguration() {
                    ConnectionLimit = Settings.Instance.ConnectionLimit,
                    DefaultFolder = Settings.InstallersFolder,
                    MaxDownloadSpeed = Settings.Instance.MaxDownloadSpeed,
                    MaxUploadSpeed = Settings.Instance.MaxUploadSpeed,
                    UseDHT = Settings.Instance.UseDHT,
                    SaveCacheOnChange = true,
                    LogHttpResponses = Settings.Instance.DebugTrace,
                    UserAgent = $"belraDex {Settings.Instance.ApplicationVersion}"
                });

                DownloadManager.Instance.RestoreDownloadersFromCache();

                DownloadManager.Instance.ClearRedundantFiles();

                //Удаление старых файлов
                try {
                    // Matches zip names with at least two underscores. Age comes from
                    // CreationTime: a file created 31 days ago gives TotalDays 31 and is removed,
                    // while one exactly 30.0 days old is kept. One exception ends this whole pass,
                    // so later files wait for the next start.
                    var files = Directory.EnumerateFiles(Settings.InstallersFolder, "*_*_*.zip").ToList();
                    foreach(var file in files) {
                        FileInfo info = new FileInfo(file);
                        if((DateTime.Now - info.CreationTime).TotalDays > 30) {
                            LogService.Instance.Info($"File '{file}' is obsolete. Deleting...");

                            // A file is tied to a downloader when its path contains that
                            // downloader's Destination; such a file is cleared through ClearCache,
                            // awaited one at a time.
                            var downloader = DownloadManager.Instance.Items.FirstOrDefault(f => file.Contains(f.Info.Destination));
                            if(downloader != null) {
                                await downloader.ClearCache();
                            }
                            else {
                                File.Delete(file); //Файл может быть удален из кэша но не из папки. Удаляем его здесь
                            }
                        }
                    }
                }
                catch(Exception e) {
                    LogService.Instance.Warning($"Error clearing old files: {e.Message}");
                }

                //Перезапускаем все загрузки
                if(Settings.Instance.UseP2P && Settings.Instance.SeedCompleted) {
                    // Runs only when both UseP2P and SeedCompleted are set, and restarts only
                    // downloaders already in the Seeding state.
                    foreach(var dl in DownloadManager.Instance.Items) {
                        if(dl.Info.Status == DownloaderState.Seeding) dl.Start();
                    }
                }
            }
            catch(Exception e) {
                LogService.Instance.Warning($"Error initializing downloads: {e.Message}");
            }
        }

        /// <summary>
        /// A cached entry is used only if GUID, build and CurrentBuildId all match; otherwise a
        /// temporary Component is built that never joins Items. State and Source are changed on
        /// cached entries as a side effect. Only sizes from successful requests count: for builds
        /// of 100 and 250 where the second request fails, the result is 100.
        /// </summary>
        public async Task<long> GetInstallerSize(List<BuildInfo> buildInfoList, int CurrentBuild) {
            long size = 0;

            foreach(var item in buildInfoList) {
                Component component = Items.FirstOrDefault(w => w.GUID == item.guid && w.Build == item.build_id && w.CurrentBuildId == CurrentBuild);
                if (component == null) {
                    component = new Component();
                    component.Build = item.build_id;
                    component.GUID = item.guid;
                }
                component.Source = Settings.Instance.UseP2P ? ResourceType.Dynamic : ResourceType.Default;
                component.State = ComponentState.Requesting;
                if (await component.Request()) {
                    size += component.Size;
                }
            }

            return size;
        }

        /// <summary>
        /// The project joins Projects before the version lookup is awaited, so it is visible while
        /// still empty.
        /// </summary>
        public async Task<ProjectComponents> AddComponents(List<BuildInfo> buildInfoList, int ProjectId, int CurrentBuild) {
            var project = new ProjectComponents();
            this.Projects.Add(project);

            project.ProjectId = ProjectId;

            var versions = await RestApi.API.GetComponentsVersion(ProjectId, CurrentBuild-1);
            foreach(var item in buildInfoList) {
                var component = AddComponent(item, CurrentBuild);

                // Takes build_id for the same GUID from the version entry whose id equals
                // CurrentBuild, or 0 if there is none; when versions is null, the value set by
                // AddComponent stays.
                if (versions != null) {
                    component.CurrentBuildId = versions.FirstOrDefault(w => w.id == CurrentBuild)?.builds.Where(w => w.guid == item.guid).FirstOrDefault()?.build_id ?? 0;
                }

                project.components.Add(component);
            }

            // Started only after every component has been added.
            project.Start();
            return project;
        }

        /// <summary>
        /// A probe is compared with each Items entry through Component.Equals. The first match gets
        /// its state reset to Requesting and is returned instead of the probe.
        /// </summary>
        private Component AddComponent(BuildInfo buildInfo, int CurrentBuild) {
            var component = new Component();
            try {
                component.Build = buildInfo.build_id;
                component.GUID = buildInfo.guid;
                component.State = ComponentState.Requesting;
                component.CurrentBuildId = CurrentBuild;

                foreach (var item in Items) {
                    if (item.Equals(component)) {
                        item.State = ComponentState.Requesting;
                        item.Source = Settings.Instance.UseP2P ? ResourceType.Dynamic : ResourceType.Default;
                        return item;
                    }
                }

                // Only a record with no match is saved and added, so Items holds no second entry
                // that Equals a cached one.
                component.Save();
                this.Items.Add(component);

                return component;
            }
            finally {
                // Runs on every return path, but sets Source only on the new record; a cached
                // match gets it above.
                component.Source = Settings.Instance.UseP2P ? ResourceType.Dynamic : ResourceType.Default;
            }
        }
    }
}
