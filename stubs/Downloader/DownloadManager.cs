// Stand-in for the maker's download library (namespace Downloader): the download manager, its
// configuration, the downloader snapshot and the state enums. Registered downloaders are kept in
// <DefaultFolder>/downloaders.json so an unfinished download survives a restart.
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Downloader
{
    public enum DownloaderState
    {
        Waiting,
        Downloading,
        Paused,
        Completed,
        AlreadyLoaded,
        Error,
        Canceled,
        Cancelled = Canceled,
        Seeding,
        WaitingForSeeding
    }

    public enum DownloaderSubState
    {
        Idle,
        Hashing
    }

    public class DownloaderInfo
    {
        public Guid Id { get; internal set; }
        public string Filename { get; internal set; }
        public string Destination { get; internal set; }
        public DownloaderState Status { get; internal set; }
        public DownloaderSubState SubStatus { get; internal set; }
        public long Downloaded { get; internal set; }
        public long DownloadSpeed { get; internal set; }
        public double OverallProgress { get; internal set; }
        public long RemainingTime { get; internal set; }
        public long TimeElapsed { get; internal set; }
        public int ErrorCode { get; internal set; }
        public string ExpectedSHA256 { get; internal set; }
        public string CalculatedSHA256 { get; internal set; }

        internal DownloaderInfo Clone() => (DownloaderInfo)MemberwiseClone();
    }

    // MaxUploadSpeed and UseDHT concern a torrent client, which does not exist here.
    public class DownloaderConfiguration
    {
        public int ConnectionLimit { get; set; }
        public string DefaultFolder { get; set; }
        public long MaxDownloadSpeed { get; set; }
        public int MaxUploadSpeed { get; set; }
        public bool UseDHT { get; set; }
        public bool SaveCacheOnChange { get; set; }
        public bool LogHttpResponses { get; set; }
        public string UserAgent { get; set; }
    }

    public sealed class DownloadManager
    {
        const string CacheFileName = "downloaders.json";

        readonly List<BaseDownloader> items = new List<BaseDownloader>();

        public static DownloadManager Instance { get; } = new DownloadManager();

        public static bool IsFinalized { get; private set; }

        internal DownloaderConfiguration Configuration { get; private set; } = new DownloaderConfiguration();

        // Each enumeration reads the downloaders as they are then (the downloads window refreshes
        // it every second), as a copy, so callers may clear downloaders while looping over it.
        public IEnumerable<BaseDownloader> Items
        {
            get
            {
                BaseDownloader[] copy;
                lock (items)
                    copy = items.ToArray();
                foreach (var downloader in copy)
                    yield return downloader;
            }
        }

        public void Initialize(DownloaderConfiguration configuration)
        {
            Configuration = configuration;
            if (configuration.ConnectionLimit > 0)
                ServicePointManager.DefaultConnectionLimit = configuration.ConnectionLimit;
        }

        public T CreateDownloader<T>(string link, string destination, string crc = null) where T : BaseDownloader
        {
            var downloader = (T)Activator.CreateInstance(typeof(T), link, destination, crc);
            // One downloader per file: an older one is stopped and dropped, its partial data is reused.
            lock (items)
            {
                foreach (var old in items.Where(d => d.Info.Destination == destination).ToList())
                {
                    _ = old.Stop();
                    items.Remove(old);
                }
                items.Add(downloader);
            }
            Changed();
            return downloader;
        }

        public long GetFileSize<T>(string link) where T : BaseDownloader
        {
            return ((T)Activator.CreateInstance(typeof(T), link, null, null)).GetFileSize();
        }

        public void PauseAll()
        {
            foreach (var downloader in Items)
                downloader.Pause(false);
        }

        public void ResumeAll()
        {
            foreach (var downloader in Items)
                downloader.Resume(false);
        }

        public Task ClearCache()
        {
            return Task.WhenAll(Items.Select(d => d.ClearCache()));
        }

        // Deletes unfinished data (<destination>.part) that no registered downloader owns. Finished
        // archives are never touched: only a verified download is moved to its destination.
        public void ClearRedundantFiles()
        {
            var folder = Configuration.DefaultFolder;
            if (folder == null || !Directory.Exists(folder))
                return;
            var owned = new HashSet<string>(Items.Select(d => Path.GetFullPath(d.PartPath)), StringComparer.OrdinalIgnoreCase);
            foreach (var file in Directory.GetFiles(folder, "*.part"))
                if (!owned.Contains(Path.GetFullPath(file)))
                    File.Delete(file);
        }

        public void SaveDownloadersCache()
        {
            var folder = Configuration.DefaultFolder;
            if (folder == null)
                return;
            lock (items)
            {
                var entries = items.Select(d => new CacheEntry { Type = d.Type, Id = d.Info.Id, Link = d.Link, Destination = d.Info.Destination, Crc = d.Crc }).ToList();
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, CacheFileName), JsonConvert.SerializeObject(entries, Formatting.Indented));
            }
        }

        // Entries already registered (same Id) are skipped, so a second login adds nothing.
        public void RestoreDownloadersFromCache()
        {
            var folder = Configuration.DefaultFolder;
            if (folder == null || !File.Exists(Path.Combine(folder, CacheFileName)))
                return;
            var entries = JsonConvert.DeserializeObject<List<CacheEntry>>(File.ReadAllText(Path.Combine(folder, CacheFileName)));
            lock (items)
            {
                foreach (var entry in entries)
                {
                    var type = typeof(BaseDownloader).Assembly.GetType("Downloader." + entry.Type);
                    if (type == null || type.IsAbstract || !typeof(BaseDownloader).IsAssignableFrom(type) || items.Any(d => d.Info.Id == entry.Id))
                        continue;
                    var downloader = (BaseDownloader)Activator.CreateInstance(type, entry.Link, entry.Destination, entry.Crc);
                    downloader.Restore(entry.Id);
                    items.Add(downloader);
                }
            }
        }

        public static void Release()
        {
            try
            {
                Task.WaitAll(Instance.Items.Select(d => d.Stop()).ToArray());
            }
            finally
            {
                IsFinalized = true;
            }
        }

        internal void Unregister(BaseDownloader downloader)
        {
            lock (items)
                items.Remove(downloader);
            Changed();
        }

        void Changed()
        {
            if (Configuration.SaveCacheOnChange)
                SaveDownloadersCache();
        }

        class CacheEntry
        {
            public string Type { get; set; }
            public Guid Id { get; set; }
            public string Link { get; set; }
            public string Destination { get; set; }
            public string Crc { get; set; }
        }
    }
}
