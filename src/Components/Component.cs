/*
 * Tracks the build components a launcher installs and downloads them. Each Component asks a REST
 * API for a build's distributions, picks an incremental or full package and a torrent or
 * non-torrent resource, and keeps its persisted fields as JSON in the component cache folder. It
 * then runs a downloader and copies its progress into its own properties. ProjectComponents drives
 * a list of components in two passes: Request on each eligible one, then Download. It stops at the
 * first failure with a message box and reports progress as sums over its components. Download
 * depends on the resource chosen by Request in the same session, because that resource is not
 * saved to JSON.
 */
using _belraDex.Public;
using Downloader;
using Launcher.Properties;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace Launcher.Components
{
    /// <summary>
    /// One downloadable build of a product; only the members without JsonIgnore (GUID, Build,
    /// CurrentBuildId, DistribID, State, Size, CheckSum, Type, DownloaderId) round-trip through
    /// Save and Load.
    /// </summary>
    public class Component
    {
        public string GUID { get; set; }
        public Int32 Build { get; set; }
        public Int32 CurrentBuildId { get; set; }
        public Int32 DistribID { get; set; }
        public ComponentState State { get; set; }

        public Int64 Size { get; set; }
        public string CheckSum { get; set; }
        public string Type { get; set; }

        /// <summary>
        /// Lets Download reattach to a downloader still held by DownloadManager after a restart; it
        /// is set when a download starts and reset to Guid.Empty once the download ends.
        /// </summary>
        public Guid DownloaderId { get; set; }

        [JsonIgnore]
        public ResourceType Source { get; set; }

        [JsonIgnore]
        public Int64 Downloaded { get; set; }

        [JsonIgnore]
        public Int64 DownloadSpeed { get; set; }

        [JsonIgnore]
        public double OverallProgress { get; set; }

        [JsonIgnore]
        public Int64 TimeRemaining { get; set; }

        [JsonIgnore]
        public Int64 TimeElapsed { get; set; }
        /// <summary>
        /// For GUID "abc", Build 5, Type "inc" and DistribID 7 this gives "abc_5_inc_7"; Download
        /// stores the file as that name plus ".zip" in the installers folder.
        /// </summary>
        [JsonIgnore]
        public string FileName { get { return String.Format("{0}_{1}_{2}_{3}", GUID, Build, Type, DistribID); } }

        [JsonIgnore]
        private BuildItem buildItem;

        /// <summary>
        /// Chosen by Request and never persisted, so calling Download after only Load finds it null
        /// and sets State to Error.
        /// </summary>
        [JsonIgnore]
        public DistribResourse resource;

        [JsonIgnore]
        private List<DistribResourse> resources;

        [JsonIgnore]
        public BuildDistrib buildDistrib;

        [JsonIgnore]
        public IDownloader Downloader;

        private DownloaderInfo info;
        [JsonIgnore]
        public DownloaderInfo Info { get => info; }

        /// <summary>
        /// Identity is GUID, Build and CurrentBuildId; progress, state and source are ignored.
        /// </summary>
        public override bool Equals(object obj)
        {
            Component comp = obj as Component;
            if (comp == null)
                return false;
            return GUID == comp.GUID && Build == comp.Build && CurrentBuildId == comp.CurrentBuildId;
        }

        /// <summary>
        /// Hashes only GUID and Build, which equal components always share, so it stays consistent
        /// with Equals; a null GUID throws here.
        /// </summary>
        public override int GetHashCode()
        {
            return (GUID.ToString() + Build.ToString()).GetHashCode();
        }

        /// <summary>
        /// Reads GUID.json from the cache folder and overwrites the properties present in it; a
        /// missing file or unreadable JSON leaves the object as it was, without any error.
        /// </summary>
        public void Load()
        {
            string path = Path.Combine(Settings.ComponentCacheFolder, GUID + ".json");
            if (!File.Exists(path))
                return;

            string data;

            try
            {
                data = File.ReadAllText(path);
                JsonConvert.PopulateObject(data, this);
            }
            catch (Exception)
            {
                return;
            }

        }
        /// <summary>
        /// Writes the same GUID.json that Load reads, as indented JSON of the non-ignored members.
        /// </summary>
        public void Save()
        {
            string path = Path.Combine(Settings.ComponentCacheFolder, GUID + ".json");
            string data = JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
            FileExtension.WriteAllTextWithBackup(path, data);
        }
        /// <summary>
        /// Prefers incremental distributions that list CurrentBuildId as compatible, largest file
        /// first, over full ones in list order. In each group a torrent resource is sought first
        /// only when Source is TORRENT, then any non-torrent resource. Example: two compatible
        /// incrementals of 300 and 200 bytes with only CDN links and Source TORRENT give the
        /// 300-byte one. Null means nothing usable.
        /// </summary>
        private BuildDistrib SelectProperDistrib(List<BuildDistrib> distribs)
        {
            var incremental = distribs.Where(f => f.type == "inc" && f.compatible_builds.Contains(CurrentBuildId)).OrderByDescending(o => o.file_size).ToList();

            BuildDistrib selected = null;

            if (Source == ResourceType.TORRENT)
                selected = incremental.FirstOrDefault(f => f.resources.FirstOrDefault(c => c.type == "TORRENT") != null);
            if (selected == null)
                selected = incremental.FirstOrDefault(f => f.resources.FirstOrDefault(c => c.type != "TORRENT") != null);

            if (selected != null)
                return selected;

            var fulls = distribs.Where(f => f.type == "full").ToList();

            if (Source == ResourceType.TORRENT)
                selected = fulls.FirstOrDefault(f => f.resources.FirstOrDefault(c => c.type == "TORRENT") != null);
            if (selected == null)
                selected = fulls.FirstOrDefault(f => f.resources.FirstOrDefault(c => c.type != "TORRENT") != null);

            if (selected != null)
                return selected;

            return null;
        }

        /// <summary>
        /// Maps the resource type to a downloader class; the CDN and LOCAL downloaders also get the
        /// resource's crc, the torrent one does not.
        /// </summary>
        private static IDownloader CreateDownloader(DistribResourse resource, string destination)
        {
            switch (resource.Type)
            {
                case ResourceType.TORRENT:
                    {
                        return DownloadManager.Instance.CreateDownloader<TorrentDownloader>(resource.link, destination);
                    }
                case ResourceType.CDN:
                    {
                        return DownloadManager.Instance.CreateDownloader<CdnDownloader>(resource.link, destination, resource.crc);
                    }
                case ResourceType.LOCAL:
                    {
                        return DownloadManager.Instance.CreateDownloader<LocalDownloader>(resource.link, destination, resource.crc);
                    }
                default:
                    throw new Exception("Unknown resource type of " + resource.type);
            }
        }

        /// <summary>
        /// Uses the same type mapping as CreateDownloader; Request treats a result of 0 as an
        /// unreachable link.
        /// </summary>
        public static long GetFileSize(DistribResourse resource)
        {
            switch(resource.Type)
            {
                case ResourceType.TORRENT:
                    return DownloadManager.Instance.GetFileSize<TorrentDownloader>(resource.link);
                case ResourceType.CDN:
                    return DownloadManager.Instance.GetFileSize<CdnDownloader>(resource.link);
                case ResourceType.LOCAL:
                    return DownloadManager.Instance.GetFileSize<LocalDownloader>(resource.link);
                default:
                    throw new Exception("Unknown resource type of " + resource.type);
            }
        }

        /// <summary>
        /// Resolves which distribution and resource to fetch and records its size and checksum. It
        /// runs only from Waiting (promoted here) or Requesting. Missing GUID or Build sets Error,
        /// but API failures return false and leave State at Requesting.
        /// </summary>
        public async Task<bool> Request()
        {
            if (State == ComponentState.Waiting)
                State = ComponentState.Requesting;

            if (State != ComponentState.Requesting)
                return false;

            if (String.IsNullOrEmpty(GUID) || Build == 0)
            {
                State = ComponentState.Error;
                return false;
            }

            // The build item is only checked for null; nothing else here reads it.
            buildItem = await RestApi.API.GetComponentBuildItem(Build);

            if (buildItem == null)
                return false;

            var distribResponse = await RestApi.API.GetComponentBuildDistrib(GUID, Build);

            if (distribResponse == null)
                return false;

            if (distribResponse.distrib.Count == 0)
                return false;

            buildDistrib = SelectProperDistrib(distribResponse.distrib);

            if (buildDistrib == null)
                return false;

            // Cleared so a failed pick below cannot leave a resource from an earlier call.
            resources = null;
            resource = null;

            // Torrent resources are used only if Source is TORRENT and some exist; otherwise
            // Source becomes CDN and every non-torrent resource, LOCAL included, is a candidate.
            if (Source == ResourceType.TORRENT)
                resources = buildDistrib.resources.Where(f => f.type == "TORRENT").ToList();
            if (resources == null || resources.Count == 0)
            {
                Source = ResourceType.CDN;
                resources = buildDistrib.resources.Where(f => f.type != "TORRENT").ToList();
            }

            // The region filter runs only when there are several candidates and a region is set;
            // for torrent it just takes the first torrent entry, for others the first link
            // containing the region text.
            if (resources.Count > 1 && Profile.Instance.DownloadRegion != null)
            {
                if (Source == ResourceType.TORRENT)
                    resource = resources.FirstOrDefault(f => f.type == "TORRENT");
                else
                    resource = resources.FirstOrDefault(f => f.link.Contains(Profile.Instance.DownloadRegion));
            }

            if (resource == null)
                resource = resources.FirstOrDefault();

            // Reached only when the candidate list is empty.
            if (resource == null)
            {
                RestApi.API.StatInstallStage(ProductsList.Instance.SelectedItem.Id, "install", "error", "", "no file to download", -1, -1);
                Core.Logger.LogService.Instance.Warning("No file to download detected!");
                return false;
            }

            // Links are logged and reported only by their first 16 characters.
            RestApi.API.StatInstallStage(ProductsList.Instance.SelectedItem.Id, "install", "download", Source.ToString(), resource.link.Substring(0, Math.Min(16, resource.link.Length)), -1, -1);
            Core.Logger.LogService.Instance.Info(String.Format("File type of '{0}' will be dowloaded from '{1}...'", resource.type, resource.link.Substring(0, Math.Min(16, resource.link.Length))));

            var size = GetFileSize(resource);

            // Only one fallback: if the chosen link reports size 0, it takes the first other
            // resource of the whole distribution, whatever its type, without rechecking Source.
            if (size == 0 && buildDistrib.resources.Count > 1)
            {
                Core.Logger.LogService.Instance.Warning(String.Format("File '{0}...' cannot be accessed this time", resource.link.Substring(0, Math.Min(16, resource.link.Length))));

                resource = buildDistrib.resources.FirstOrDefault(f => f != resource);

                Core.Logger.LogService.Instance.Info(String.Format("Changing file to '{0}...'", resource.link.Substring(0, Math.Min(16, resource.link.Length))));

                size = GetFileSize(resource);
            }

            // Success leaves State at Downloading, which is one of the two states Download
            // accepts, and saves the chosen distribution's type, id, size and crc.
            if (resource != null && size > 0)
            {
                State = ComponentState.Downloading;
                Type = buildDistrib.type;
                DistribID = buildDistrib.id;
                Size = size;
                CheckSum = resource.crc;

                Save();

                return true;
            }
            else
            {
                Core.Logger.LogService.Instance.Warning("Cannot update. File links missing/no proper type or broken.");
                RestApi.API.StatInstallStage(ProductsList.Instance.SelectedItem.Id, "install", "error", "", "no file to download or bad link", -1, -1);
                return false;
            }
        }

        /// <summary>
        /// Compares drive names with the path root in upper case, so "c:\games" matches drive
        /// "C:\". It returns -1 when no ready drive has that root, for example for a network share
        /// or a relative path.
        /// </summary>
        private long GetFreeSpace(string path)
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                if (!drive.IsReady)
                    continue;

                if (drive.Name.ToUpper() == Path.GetPathRoot(path).ToUpper())
                    return drive.TotalFreeSpace;
            }
            return -1;
        }

        /// <summary>
        /// Fetches the resource picked by Request, after checking disk space, and polls the
        /// downloader until it finishes, fails or is canceled. A torrent error with code 1 restarts
        /// the whole request over CDN.
        /// </summary>
        public async Task<bool> Download()
        {
            if (State != ComponentState.Waiting && State != ComponentState.Downloading)
                return false;

            if (resource == null)
            {
                State = ComponentState.Error;
                return false;
            }

            RestApi.API.StatInstallStage(ProductsList.Instance.SelectedItem.Id, "install", "pending", "", "download", -1, -1);

            string destination = Path.Combine(Settings.InstallersFolder, FileName + ".zip");

            State = ComponentState.Downloading;
            Save();

            // Reuses a downloader still registered under the saved DownloaderId, so an interrupted
            // transfer can continue instead of starting over.
            Downloader = DownloadManager.Instance.Items.FirstOrDefault(f => f.Info.Id == DownloaderId);

            if (Downloader == null)
                Downloader = CreateDownloader(resource, destination);

            long size = Downloader.GetFileSize();

            var diskfull = Resources.ResourceManager.GetString("Error.FreeSpace");

            Core.Logger.LogService.Instance.Info(String.Format("Cache folder is {0}", Settings.InstallersFolder));
            Core.Logger.LogService.Instance.Info(String.Format("Free space is {0}", FormatUtils.FileSizeToString(GetFreeSpace(Settings.InstallersFolder))));

            bool retry = true;
            // GetFreeSpace returns -1 when no ready drive matches the folder's root; the free space
            // is then unknown and not checked.
            var remaining = GetFreeSpace(Settings.InstallersFolder) - size;

            // Example: 1 GB free and a 3 GB file give remaining = -2 GB, and the prompt shows a 2
            // GB shortfall. Choosing Cancel returns false with State still Downloading.
            while (retry && remaining < 0 && GetFreeSpace(Settings.InstallersFolder) != -1)
            {
                if (remaining < 0)
                {
                    Core.Logger.LogService.Instance.Warning(String.Format(diskfull, FormatUtils.FileSizeToString(Math.Abs(remaining)), Path.GetPathRoot(Settings.InstallersFolder)));
                    retry = QuestionBox.ShowLocalized("querydialog.Attention", "Error.FreeSpace", "querydialog.Retry", "querydialog.Cancel", FormatUtils.FileSizeToString(Math.Abs(remaining)), Path.GetPathRoot(Settings.InstallersFolder));
                }
                if (!retry)
                    return false;

                remaining = GetFreeSpace(Settings.InstallersFolder) - size;
            }

            Downloader.Start();
            // The id is saved right after Start so a later session can find this downloader again.
            info = Downloader.Info;
            DownloaderId = info.Id;
            Save();

            // Copies progress every 500 ms until a terminal status; Paused is not terminal, so the
            // loop keeps waiting through a pause.
            while (info.Status != DownloaderState.Completed && info.Status != DownloaderState.Error && info.Status != DownloaderState.Canceled)
            {
                info = Downloader.Info;

                Downloaded = info.Downloaded;
                DownloadSpeed = info.DownloadSpeed;
                OverallProgress = info.OverallProgress;
                TimeRemaining = info.RemainingTime;
                TimeElapsed = info.TimeElapsed;

                await Task.Delay(500);
            }

            if (Source == ResourceType.TORRENT && info.Status == DownloaderState.Error)
            {
                // Recovery: it clears the torrent cache, reruns Request with Source CDN, then
                // calls Download again and returns that result. If Request fails, State stays
                // Requesting and the nested Download returns false.
                if (info.ErrorCode == 1)
                {
                    // Switching to CDN
                    Source = ResourceType.CDN;
                    State = ComponentState.Requesting;
                    Save();
                    await Downloader.ClearCache();
                    Downloader = null;
                    await Request();
                    return await Download();
                }
                State = ComponentState.Error;
            }

            // The cache is cleared only when both hashes are known and differ; other errors keep
            // the partial data for a later attempt.
            if (info.Status == DownloaderState.Error)
            {
                // File cannot be verified, assume its broken and start anew
                if (info.ExpectedSHA256 != null && info.CalculatedSHA256 != null && info.CalculatedSHA256 != info.ExpectedSHA256)
                    await Downloader.ClearCache();
                // Normal error
                State = ComponentState.Error;
            }

            // Canceled counts as success here. On Completed or Canceled, State stays Downloading.
            var result = info.Status == DownloaderState.Completed || info.Status == DownloaderState.Canceled;

            // Cleared so the next Download builds a fresh downloader instead of reattaching to the
            // finished one.
            DownloaderId = Guid.Empty;
            Save();

            return result;
        }

        /// <summary>
        /// Clears the current downloader's cache if there is one and sets State to Undefined, which
        /// neither Request nor Download accepts until State is changed again.
        /// </summary>
        public async Task Cancel()
        {
            if (Downloader != null)
                await Downloader.ClearCache();

            State = ComponentState.Undefined;
            Source = ResourceType.TORRENT;
            Save();
        }
    }

    /// <summary>
    /// Runs one project's components in order and exposes progress summed over them.
    /// </summary>
    public sealed class ProjectComponents
    {
        public int ProjectId;
        public List<Component> components = new List<Component>();
        public ComponentState State;

        private Component activeComponent;

        private System.Threading.CancellationTokenSource tokensource = new System.Threading.CancellationTokenSource();

        public Int64 Size { get => components.Sum(s => s.Size); }

        public Int64 Remained => Size - components.Sum(s => s.Downloaded);

        public Int64 Downloaded { get => components.Sum(s => s.Downloaded); }

        public Int64 DownloadSpeed { get => components.Sum(s => s.DownloadSpeed); }

        /// <summary>
        /// A plain sum, not an average: two components each at 0.5 report 1.0.
        /// </summary>
        public double OverallProgress { get => components.Sum(s => s.OverallProgress); }
        /// <summary>
        /// Each component's remaining and elapsed seconds are added, so parallel time is not
        /// merged.
        /// </summary>
        public TimeSpan TimeRemaining { get => TimeSpan.FromSeconds(components.Sum(c => c.TimeRemaining)); }
        public TimeSpan TimeElapsed { get => TimeSpan.FromSeconds(components.Sum(c => c.TimeElapsed)); }

        /// <summary>
        /// Valid only after Start has set activeComponent and that component's Download has started
        /// a downloader; before that, activeComponent or its Info is null.
        /// </summary>
        public DownloaderSubState SubStatus { get => activeComponent.Info.SubStatus; }
        public DownloaderState Status { get => activeComponent.Info.Status; }

        private System.Threading.CancellationToken cancellationToken { get => tokensource.Token; }

        /// <summary>
        /// First requests every eligible component, then downloads every component in Waiting or
        /// Downloading. The first failure sets State to Error, shows a message and returns.
        /// Cancellation is checked after each await and throws OperationCanceledException.
        /// </summary>
        public async Task Start()
        {
            State = ComponentState.Requesting;

            foreach (var _component in components)
            {
                activeComponent = _component;

                // These states are forced to Requesting so that Request accepts them; Downloading,
                // Ready, Error and Undefined components are skipped in this pass.
                if (_component.State == ComponentState.Requesting || _component.State == ComponentState.Waiting || _component.State == ComponentState.Suspended || _component.State == ComponentState.AllocatingSpace)
                {
                    _component.State = ComponentState.Requesting;
                    bool requested = await _component.Request();

                    if (cancellationToken.IsCancellationRequested)
                    {
                        State = ComponentState.Error;
                        cancellationToken.ThrowIfCancellationRequested();
                    }

                    if (!requested)
                    {
                        State = ComponentState.Error;
                        MessageBox.Show(Resources.ResourceManager.GetString("Error.Requesting"));
                        return;
                    }
                }
            }

            State = ComponentState.Downloading;

            foreach (var _component in components)
            {
                activeComponent = _component;

                // A successful Request leaves its component in Downloading, so it is picked up
                // here.
                if (_component.State == ComponentState.Waiting || _component.State == ComponentState.Downloading)
                {
                    bool downloaded = await _component.Download();

                    if (cancellationToken.IsCancellationRequested)
                    {
                        State = ComponentState.Error;
                        cancellationToken.ThrowIfCancellationRequested();
                    }

                    if (!downloaded)
                    {
                        State = ComponentState.Error;
                        MessageBox.Show(Resources.ResourceManager.GetString("Error.Downloading"));
                        return;
                    }
                }
            }

            State = ComponentState.Ready;
        }
        /// <summary>
        /// Toggles the project state between Downloading and Suspended. Each component's downloader
        /// is flipped on its own status, so components whose statuses differ end up flipped in
        /// opposite directions.
        /// </summary>
        public void Pause()
        {
            if (State == ComponentState.Downloading)
                State = ComponentState.Suspended;
            else if (State == ComponentState.Suspended)
                State = ComponentState.Downloading;

            foreach (var _component in components)
            {
                if (_component.Downloader != null)
                {
                    if (_component.Downloader.Info.Status == DownloaderState.Paused)
                        _component.Downloader.Resume(true);
                    else
                        _component.Downloader.Pause(true);
                }
            }
        }
        /// <summary>
        /// The token is canceled first, so Start throws after its current await returns.
        /// Component.Cancel returns tasks that are not awaited, so this method can return before
        /// any cache is cleared.
        /// </summary>
        public void Cancel()
        {
            tokensource.Cancel();

            foreach (var _component in components)
            {
                _component.Cancel();
            }
        }
    }
}
