using Downloader;
using Launcher.Properties;
using Logger.NLog;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Application = System.Windows.Application;

namespace Launcher
{
    /// <summary>
    /// Binding item for one language; IsSelected is true when its ShortName equals the stored
    /// locale.
    /// </summary>
    public sealed class Locale
    {
        public string Name { get; set; }
        public string ShortName { get; set; }

        public bool IsSelected
        {
            get => Settings.Instance.Locale == ShortName;
            set
            {
                // Setting false does nothing, so a locale is only replaced by selecting another
                // one.
                if (value)
                {
                    Settings.Instance.Locale = ShortName;
                }
            }
        }
    }

    /// <summary>
    /// Keeps the user's settings in one lazily created singleton, saved as indented JSON in the
    /// per-user application-data folder. LoadFromFile fills it from Settings.json, falls back to
    /// the .backup file and then to defaults, and finally makes sure GamesFolder names an existing
    /// directory. SaveToFile does nothing in read-only mode. The UseP2P, SeedCompleted and
    /// DebugTrace setters act on downloaders or the logger when their value changes. The folder
    /// properties build paths under the data folder and create the directories on access.
    /// </summary>
    public sealed class Settings : INotifyPropertyChanged
    {
        /// <summary>
        /// The backing fields are serialized through JsonProperty while their wrapping properties
        /// are JsonIgnore, so loading restores the raw values without running the setters' prompts
        /// and downloader side effects.
        /// </summary>
        [JsonProperty("DebugTrace")]
        private bool debugTrace = false;

        /// <summary>
        /// Lazily created singleton behind Instance.
        /// </summary>
        private static Settings instance;

        [JsonProperty("UseP2P")]
        public bool useP2P = true;

        [JsonProperty("SeedCompleted")]
        private bool seedCompleted = true;

        public bool AutomaticUpdates { get; set; }
        public string Locale { get; set; } = null;
        public bool StartMinimized { get; set; }
        /// <summary>
        /// Nullable; ResetToDefaults sets it to null rather than false.
        /// </summary>
        public bool? MinimizeOnClose { get; set; }
        public bool MinimizeOnRun { get; set; }
        public bool ShowOnTaskBar { get; set; }
        public bool DisableHardwareAcceleration { get; set; }

        public string GamesFolder { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int Top { get; set; } = -1;
        public int Left { get; set; } = -1;
        public int LastSelectedGame { get; set; }
        public string LastVersionStarted { get; set; }

        /// <summary>
        /// Holds the user's application settings.
        /// </summary>
        public long MaxDownloadSpeed { get; set; }
        public bool CollapseGameList { get; set; }

        /// <summary>
        /// Stored in JSON as the enum name instead of its number.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public DownloadSource DownloadRegion { get; set; }
        public bool ShowChanges { get; set; } = true;

        [JsonIgnore]
        public bool UseP2P
        {
            get => useP2P;
            set
            {
                if (useP2P == value)
                {
                    return;
                }

                // A declined confirmation returns early, so useP2P keeps its old value.
                if (QuestionBox.ShowLocalized("options.UseP2P", "options.UseP2PConfirm"))
                {
                    // Enabling clears the cache of completed CDN downloads, then, if seeding
                    // completed downloads is on, starts every downloader waiting to seed.
                    if (value)
                    {
                        foreach (var downloader in DownloadManager.Instance.Items)
                        {
                            if (downloader.Type == "CdnDownloader")
                            {
                                if (downloader.Info.Status == DownloaderState.AlreadyLoaded)
                                {
                                    downloader.ClearCache();
                                }
                            }
                        }

                        if (seedCompleted)
                        {
                            foreach (var downloader in DownloadManager.Instance.Items)
                            {
                                if (downloader.Info.Status == DownloaderState.WaitingForSeeding)
                                {
                                    downloader.Start();
                                }
                            }
                        }
                    }
                    else
                    {
                        // Disabling clears the cache of completed torrent downloads and stops
                        // every seeding downloader.
                        foreach (var downloader in DownloadManager.Instance.Items)
                        {
                            if (downloader.Type == "TorrentDownloader")
                            {
                                if (downloader.Info.Status == DownloaderState.AlreadyLoaded)
                                {
                                    downloader.ClearCache();
                                }
                            }
                        }
                        foreach (var downloader in DownloadManager.Instance.Items)
                        {
                            if (downloader.Info.Status == DownloaderState.Seeding)
                            {
                                downloader.Stop();
                            }
                        }
                    }
                }
                else
                {
                    return;
                }
                
                // Stored only after confirmation and after the downloaders were handled.
                useP2P = value;
            }
        }

        [JsonIgnore]
        public bool SeedCompleted
        {
            get => seedCompleted;
            set
            {
                if (value == seedCompleted)
                {
                    return;
                }

                // Assigned before iterating, so the new value is in place while downloaders start
                // or stop.
                seedCompleted = value;

                // Acts without looking at UseP2P: true starts downloaders waiting to seed, false
                // stops seeding ones.
                if (seedCompleted)
                {
                    foreach (var downloader in DownloadManager.Instance.Items)
                    {
                        if (downloader.Info.Status == DownloaderState.WaitingForSeeding)
                        {
                            downloader.Start();
                        }
                    }
                }
                else
                {
                    foreach (var downloader in DownloadManager.Instance.Items)
                    {
                        if (downloader.Info.Status == DownloaderState.Seeding)
                        {
                            downloader.Stop();
                        }
                    }
                }
            }
        }

        public int MaxUploadSpeed { get; set; }
        public int ConnectionLimit { get; set; } = 200;
        public bool LoadWhilePlay { get; set; }
        public bool UseDHT { get; set; } = true;
        public int Port { get; set; }

        [JsonIgnore]
        public bool DebugTrace
        {
            get => debugTrace;
            set
            {
                if (debugTrace == value)
                {
                    return;
                }

                debugTrace = value;

                // Debug logging needs both the flag and a developer-region user; otherwise the
                // level goes back to Importatnt, the level Main configures.
                if (debugTrace && Profile.Instance.IsUserDevRegion)
                {
                    NLogLogger.Instance.SetLogLevel(Core.Logger.LogLevel.Debug);
                }
                else
                {
                    NLogLogger.Instance.SetLogLevel(Core.Logger.LogLevel.Importatnt);
                }
            }
        }

        [JsonIgnore]
        public static string DataFolder
        {
            get
            {
                // Each access recomputes the path and creates the directory, so callers can write
                // to it at once; the folders below build on it and are created the same way.
                string dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TORVATIA Launcher");
                dataFolder.ForceCreateDirectory();
                return dataFolder;
            }
        }

        [JsonIgnore]
        public static string CacheFolder
        {
            get
            {
                string temporaryDataFolder = Path.Combine(Settings.DataFolder, "Cache");
                temporaryDataFolder.ForceCreateDirectory();
                return temporaryDataFolder;
            }
        }

        [JsonIgnore]
        public static string ComponentCacheFolder
        {
            get
            {
                string temporaryComponentCahceFolder = Path.Combine(Settings.DataFolder, "ComponentCache");
                temporaryComponentCahceFolder.ForceCreateDirectory();
                return temporaryComponentCahceFolder;
            }
        }

        [JsonIgnore]
        public static string ProductsFolder
        {
            get
            {
                string productsFolder = Path.Combine(Settings.DataFolder, "Products");
                productsFolder.ForceCreateDirectory();
                return productsFolder;
            }
        }

        [JsonIgnore]
        public static string InstallersFolder
        {
            get
            {
                // Based on the instance's GamesFolder, which LoadFromFile guarantees is set; the
                // trailing backslash is kept in the result.
                string installCacheFolder = Path.Combine(Instance.GamesFolder, "InstallCache\\");
                installCacheFolder.ForceCreateDirectory();
                return installCacheFolder;
            }
        }

        [JsonIgnore]
        public bool IsNeedToShowChanges
        {
            get
            {
                // Reading this has side effects: when it returns true it records the current
                // version and saves the settings.
                if (!ShowChanges)
                {
                    return false;
                }

                var currentVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                _ = System.Version.TryParse(LastVersionStarted, out Version lastVersion);
                if (lastVersion is null || System.Version.Parse(LastVersionStarted) < System.Version.Parse($"{currentVersion.FilePrivatePart}.{currentVersion.FileMajorPart}.{currentVersion.FileMinorPart}.{currentVersion.FileBuildPart}"))
                {
                    LastVersionStarted = new Version($"{currentVersion.FilePrivatePart}.{currentVersion.FileMajorPart}.{currentVersion.FileMinorPart}.{currentVersion.FileBuildPart}").ToString();
                    SaveToFile();
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        [JsonIgnore]
        public string ApplicationVersion => $"Beta v{Assembly.GetExecutingAssembly().GetName().Version.ToString()}";

        [JsonIgnore]
        public static Settings Instance
        {
            get
            {
                // Created on first access; later calls return the same object.
                if (instance == null)
                {
                    instance = new Settings();
                }

                return instance;
            }
        }

        [JsonIgnore]
        public IEnumerable<Locale> AvailableLocales { get; set; } = Languages.GetSupportedLanguages();

        [JsonIgnore]
        public static bool ReadOnly { get; private set; }
        [JsonIgnore]
        public static bool DevMode { get; set; }


        public static void LoadFromFile(bool readOnly = false)
        {
            // Kept for later SaveToFile calls, which do nothing while it is true.
            ReadOnly = readOnly;

            string fileName = Path.Combine(DataFolder, "Settings.json");

            // A missing file gets defaults written out; ResetToDefaults has already set
            // GamesFolder, so returning before the final check is fine.
            if (!File.Exists(fileName))
            {
                ResetToDefaults();
                SaveToFile();
                return;
            }

            try
            {
                // PopulateObject overwrites only the properties present in the JSON; the rest keep
                // their current values.
                JsonConvert.PopulateObject(File.ReadAllText(fileName), Instance);

                if (Instance == null)
                {
                    throw new Exception("File is empty");
                }
            }
            catch (Exception)
            {
                Core.Logger.LogService.Instance.Warning($"'Settings.json' is corrupted or empty. Searching fo backup file.");
                // In read-only mode the defaults stay in memory only and no file or backup is
                // touched.
                if (ReadOnly)
                {
                    ResetToDefaults();
                    return;
                }

                if (File.Exists(fileName + ".backup"))
                {
                    try
                    {
                        Core.Logger.LogService.Instance.Info($"'Settings.json.backup' found.");
                        JsonConvert.PopulateObject(File.ReadAllText(fileName + ".backup"), Instance);

                        if (Instance == null)
                        {
                            throw new Exception("File is empty");
                        }

                        Core.Logger.LogService.Instance.Info($"Settings successfully restored from 'Settings.json.backup'");
                    }
                    catch (Exception)
                    {
                        Core.Logger.LogService.Instance.Warning($"'Settings.json.backup' is corrupted or empty. Settings reset to defaults.");
                        // After writing defaults, LoadFromFile runs again to read the new file
                        // back; ReadOnly is already false on this path.
                        ResetToDefaults();
                        SaveToFile();
                        LoadFromFile();
                    }
                }
                else
                {
                    Core.Logger.LogService.Instance.Warning($"Backup is not found. Settings reset to defaults.");
                    ResetToDefaults();
                    SaveToFile();
                    LoadFromFile();
                }
            }

            // Falls back to the executable's directory when the value is empty or the directory no
            // longer exists.
            if (string.IsNullOrEmpty(Instance.GamesFolder) || !Directory.Exists(Instance.GamesFolder))
            {
                Instance.GamesFolder = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            }
        }

        public static void SaveToFile()
        {
            if (ReadOnly)
            {
                return;
            }

            // Same path that LoadFromFile reads.
            string fileName = Settings.DataFolder + "\\Settings.json";
            string serializedSettings = JsonConvert.SerializeObject(Instance, Formatting.Indented);

            fileName.WriteAllTextWithBackup(serializedSettings);
        }

        /// <summary>
        /// Resets only the values listed; Locale, Top, Left, LastSelectedGame, LastVersionStarted
        /// and CollapseGameList keep their values.
        /// </summary>
        public static void ResetToDefaults()
        {
            // Update settings
            Instance.AutomaticUpdates = false;
            Instance.GamesFolder = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            Instance.Height = 695;
            Instance.MaxDownloadSpeed = 0;
            Instance.MinimizeOnClose = null;
            Instance.ShowChanges = false;
            Instance.StartMinimized = false;
            Instance.Width = 950;
            Instance.MinimizeOnRun = false;
            Instance.ShowOnTaskBar = true;
            Instance.DisableHardwareAcceleration = false;

            Instance.DownloadRegion = DownloadSource.Auto;
            // Writes the field directly to skip the UseP2P confirmation and downloader changes;
            // SeedCompleted and DebugTrace go through their setters and may start or stop
            // downloaders or change the log level.
            Instance.useP2P = true;
            Instance.SeedCompleted = true;
            Instance.MaxUploadSpeed = 0;
            Instance.ConnectionLimit = 200;
            Instance.LoadWhilePlay = false;
            Instance.UseDHT = true;
            Instance.Port = 0;
            Instance.DebugTrace = false;

            try
            {
                // Removes the current user's auto-start value; false means a missing value is not
                // an error, and any failure, including a missing key, is only logged.
                using (var rk = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true))
                    rk.DeleteValue(@"TORVATIA Launcher", false);
            }
            catch
            {
                Core.Logger.LogService.Instance.Warning($"Cannot read/write registry key 'SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run\\TORVATIA Launcher'");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the name of the calling property.
        /// </summary>
        internal void OnPropertyChanged([CallerMemberName] string propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
