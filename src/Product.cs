/*
 * Represents one game in the launcher and carries it from "not installed" through download,
 * install, update, launch, file validation and deletion. Per-game state lives in a persisted
 * ProductData record, and the ProductState value in it gates which commands and actions are
 * allowed. CheckForNewVersion stores the newest server version in NewVersion. GetLatestVersion
 * (reached through Install, Update or Download) then downloads it through ComponentManager,
 * installs it through InstallManager, and polls both every 500 ms to mirror progress into bindable
 * properties. Run launches the game process, and the process's Exited event records play time and
 * can schedule an automatic update. A 20-minute timer repeats the version check in the background.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Media.Imaging;
using _belraDex.Public;
using Core.Logger;
using Core.MVVM.Commands;
using Downloader;
using Launcher.Components;
using Newtonsoft.Json;
using Timer = System.Timers.Timer;
using static System.IO.Path;
namespace Launcher
{
    /// <summary>
    /// Raises PropertyChanged from UI code and also from timer and thread-pool threads, because
    /// polling loops and the Exited and Elapsed handlers all set bindable properties.
    /// </summary>
    public sealed class Product : INotifyPropertyChanged
    {
	    /// <summary>
	    /// Interval for UpdateTimer, in milliseconds as System.Timers.Timer expects.
	    /// </summary>
	    private const double UPDATE_CHECK_INTERVAL = 1200000; // 20 min
        /// <summary>
        /// Backing field for IsInstalling; only its setter writes it.
        /// </summary>
        private bool isInstalling;

        private double _percentDone;
        private string _updateState;
        private Timer UpdateTimer;
        /// <summary>
        /// UTC time of the last game exit, set in Proc_Exited. UpdateCheckTimer auto-updates only
        /// when more than 60 seconds have passed since then. Before any exit it holds
        /// DateTime.MinValue, so the gap is always large enough.
        /// </summary>
        private DateTime lastTimeClosed;
        /// <summary>
        /// Session token from the server for the running game. Run fills it, Proc_Exited reports it
        /// with the exit code and then clears it.
        /// </summary>
        GameTokenResponse TokenResponse;
        /// <summary>
        /// Handle of the running game process; created in Run and disposed in Proc_Exited.
        /// </summary>
        Process GameProcess;

        /// <summary>
        /// Count of files listed for the validation pass; paired with FilesToValidateCurrent for an
        /// "n of total" display.
        /// </summary>
        private int _filesToValidateTotal;
        private int _filesToValidateCurrent;
        /// <summary>
        /// Recreated at the start of each GetLatestVersion call, so an earlier cancellation never
        /// carries over. CancelInstallation cancels it, and GetLatestVersion checks it after the
        /// install wait.
        /// </summary>
        private CancellationTokenSource cancelInstallTokenSource;
        /// <summary>
        /// Byte-based progress of a validation run; non-null only while ValidateInstalledProduct is
        /// running.
        /// </summary>
        private HashingProgress _validationProgress;

        public int FilesToValidateTotal
        {
            get { return _filesToValidateTotal; }
            set
            {
                // Skips the notification when the count is unchanged, so bindings are not
                // refreshed for nothing.
                if (_filesToValidateTotal == value)
                    return;
                _filesToValidateTotal = value;
                NotifyPropertyChanged("FilesToValidateTotal");
            }
        }

        public int FilesToValidateCurrent
        {
            get { return _filesToValidateCurrent; }
            set
            {
                if (_filesToValidateCurrent == value)
                    return;
                _filesToValidateCurrent = value;
                NotifyPropertyChanged("FilesToValidateCurrent");
            }
        }

		#region Fields/Props Drill down
		/// <summary>
		/// Id, Name and WebSite read straight from project, so project must be assigned before any
		/// of them is used; the constructor does this first.
		/// </summary>
		public int Id
        {
            get { return project.id; }
        }
        public string Name
        {
            get { return project.name; }
        }
        public string WebSite
        {
            get { return project.site; }
        }
        public Project project { get; set; }
        public ComponentsVersion NewVersion { get; private set; }
        #endregion

        /// <summary>
        /// Requires both the folder on disk and a recorded build above zero. A folder left behind
        /// with Build 0 counts as not installed, and a recorded build whose folder was removed does
        /// too.
        /// </summary>
        public bool IsInstalled
        {
            get
            {
                return Directory.Exists(InstallFolder) && ProductData.Build > 0;
            }
        }

        /// <summary>
        /// Written by CheckForUpdates. The timer handler, RunDefault and Proc_Exited read it to
        /// decide whether to block a launch or start an automatic update.
        /// </summary>
        public bool IsNeedToBeUpdated { get; set; }
        /// <summary>
        /// True from a successful Process.Start in Run until Proc_Exited. While true, Update,
        /// Install, Download, Run and DeleteProduct refuse to act.
        /// </summary>
        public bool IsRunning { get; set; }
        public bool IsInstalling
        {
            get { return isInstalling; }
            set
            {
                if (value == isInstalling)
                    return;

                isInstalling = value;
                NotifyPropertyChanged("IsInstalling");
            }
        }

        public List<StartSettings> StartSettingsList { get; set; }

        public List<StartSettings> StartSettingsListWithoutDefault
        {
            // Returns null when StartSettingsList is null, and a new filtered list on each read
            // otherwise.
            get { return StartSettingsList?.Where(w => w.is_default == false).ToList(); }
        }
        public SystemSettings SystemSettings { get; set; }
        public MaintenanceResponse Maintenance { get; set; }
        public bool CanBeInstalled
        {
            get
            {
                // True once CheckForNewVersion has stored a version; nothing in this class sets
                // NewVersion back to null.
                return NewVersion != null;
            }
        }

        public bool ShowOnlyLink
        {
            get
            {
                // A product with no install state and a non-empty site address is shown only as a
                // link.
                return State == ProductState.None && !String.IsNullOrEmpty(project?.site);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The handler is copied by the null check and then invoked; listeners run on whichever
        /// thread called the setter.
        /// </summary>
        private void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public ProductsList Owner { get; set; }

        public string InstallFolder
        {
            get
            {
					// A folder saved in ProductData wins; otherwise the games folder and the
					// server's install_dir are joined. For example, "D:\Games" and "Foo" give
					// "D:\Games\Foo". With both missing, the result is the games folder plus a
					// trailing backslash, which Delete checks for before deleting anything.
					return ProductData.InstallFolder ?? Settings.Instance.GamesFolder + "\\" + SystemSettings?.install_dir;
            }
        }

        /// <summary>
        /// Remote image addresses combine the site host, the project id and the file name the
        /// project record gives.
        /// </summary>
        private string LogoURI => $"https://{RestApi.BaseSiteURL}/upload/projects/{Id}/{project?.logo}";
        private string BgURI => $"https://{RestApi.BaseSiteURL}/upload/projects/{Id}/{project?.bg}";
        private string IconURI => $"https://{RestApi.BaseSiteURL}/upload/projects/{Id}/{project?.icon}";

        /// <summary>
        /// The local copy keeps the same file name inside the cache folder; LoadAndCacheImage
        /// rejects the path if that name resolves outside the folder.
        /// </summary>
        public string LocalLogoURI => Settings.CacheFolder + "\\" + project?.logo;

        public string LocalBgURI => Settings.CacheFolder + "\\" + project?.bg;

        public string LocalIconURI => Settings.CacheFolder + "\\" + project?.icon;

        public BitmapImage Icon { get; set; }
        public BitmapImage Logo { get; set; }
        public BitmapImage BG { get; set; }

        public ProductData ProductData { get; set; }

        /// <summary>
        /// State is stored on ProductData, so it persists only when callers follow with
        /// ProductData.Save(). The setter has no equality check, so every assignment re-notifies
        /// the dependent properties. It also re-queries the CanExecute of each command whose
        /// predicate reads State. Because the commands are dereferenced here, they must exist
        /// before State is first set.
        /// </summary>
        public ProductState State
        {
            get { return ProductData.State; }
            set
            {
                ProductData.State = value;
                NotifyPropertyChanged("State");
                NotifyPropertyChanged("ProductData");
                NotifyPropertyChanged("CanExecuteRun");
                CreateDesktopShortcutCommand.RaiseCanExecuteChanged();
                DeleteProductCommand.RaiseCanExecuteChanged();
                ShowProductFolderCommand.RaiseCanExecuteChanged();
                ValidateInstalledProductCommand.RaiseCanExecuteChanged();
                ShowProductSettingsCommand.RaiseCanExecuteChanged();
            }
        }

        public AdsPanel AdsPanel { get; set; }

        /// <summary>
        /// Non-null only during a download and install in GetLatestVersion. CancelInstallation and
        /// Pause do nothing when it is null.
        /// </summary>
        public ProjectComponents UpdateProcess { get; private set; }
        public ComponentState UpdateProcessState
        {
            // Falls back to Undefined and Idle when no update is running, so bindings always get a
            // value.
            get { return UpdateProcess?.State ?? ComponentState.Undefined; }
        }
        public DownloaderSubState UpdateProcessSubState
        {
            get { return UpdateProcess?.SubStatus ?? DownloaderSubState.Idle; }
        }
        public string ShortcutName
        {
            get
            {
                // Reads SystemSettings directly, so GetSettings or CheckSystemRequirements must
                // have filled it first. A null label yields null, which CreateDesktopShortcut
                // treats as "cannot create".
                if (SystemSettings.label != null)
                    return $@"{SystemSettings.label}.url";
                else
                    return null;
            }
        }
		
		public double PercentDone
        {
            get { return _percentDone; }
            set
            {
                // Changes smaller than 0.01 are ignored, so polling loops that write the same
                // value every 500 ms raise no event. For example, 42.004 after 42.0 is dropped.
                if (Math.Abs(_percentDone - value) < 0.01)
                    return;

                _percentDone = value;
                NotifyPropertyChanged("PercentDone");
            }
        }

        public string UpdateState
		{
			get { return _updateState; }
			set
			{
				if (_updateState == value)
					return;
				_updateState = value;
				NotifyPropertyChanged("UpdateState");
			}
		}
		#region Init
		/// <summary>
		/// Builds every command before any other initialisation. The public constructor chains
		/// here, so the State setter's RaiseCanExecuteChanged calls always find their commands.
		/// </summary>
		private Product()
        {
            ValidateInstalledProductCommand = new AsyncDelegateCommand(ValidateInstalledProduct, CanExecuteProductIsInstalled);
            CreateDesktopShortcutCommand = new DelegateCommand(CreateDesktopShortcut, CanExecuteProductIsInstalled);
            DeleteProductCommand = new AsyncDelegateCommand(DeleteProduct, CanExecuteDelete);
            ShowProductSettingsCommand = new DelegateCommand(ShowProductSettings, CanExecuteProductIsInstalled);
            ShowProductFolderCommand = new DelegateCommand(ShowProductFolder, CanExecuteProductIsInstalled);
            CheckSystemRequirementsCommand = new AsyncDelegateCommand(CheckSystemRequirements);
            CancelInstallationCommand = new DelegateCommand(CancelInstallation);
            CancelValidationCommand = new DelegateCommand(CancelValidation);
        }
	#endregion
		/// <summary>
		/// Sets project first because Id, the image URIs and the log line below all read it.
		/// </summary>
		public Product(Project project, ProductsList owner) : this()
        {
            this.project = project;
            Owner = owner;

            // The returned task is not awaited, so the constructor finishes before any image
            // loads; CacheImages raises the image notifications itself when done.
            CacheImages();

            // Reuses the persisted record for this id, or creates and registers a fresh one with
            // Build 0 and the default state, so ProductData is never null afterwards.
            ProductData = ProductsData.GetData(Id);
            if (ProductData == null)
            {
                ProductData = new ProductData { Id = Id };
                ProductsData.AddData(ProductData);
            }
            LogService.Instance.Info($"Game '{ProductData.Id}' - build '{ProductData.Build}' - state '{(int)ProductData.State}'");
            AdsPanel = new AdsPanel();

            // AutoReset makes the timer fire repeatedly every 20 minutes; Elapsed runs on a
            // thread-pool thread, not the UI thread.
            UpdateTimer = new Timer(UPDATE_CHECK_INTERVAL);
            UpdateTimer.AutoReset = true;
            UpdateTimer.Elapsed += UpdateCheckTimer;
            UpdateTimer.Start();
        }
        #region Image Caching
        /// <summary>
        /// Returns a loaded image for a cached file, downloading it first if needed. It returns
        /// null when the local path escapes the cache folder or the download fails. A cached file
        /// that cannot be decoded is deleted, so the download branch below fetches it again.
        /// </summary>
        public async Task<BitmapImage> LoadAndCacheImage(string URI, string LocalURI)
        {
            if (!IsInsideFolder(Settings.CacheFolder, LocalURI))
            {
                LogService.Instance.Warning($"Image path '{LocalURI}' is outside of the cache folder");
                return null;
            }

            if (System.IO.File.Exists(LocalURI))
            {
                try
                {
                    // This decode only tests the cached file; the image object is discarded and
                    // the returned image is built again below.
                    var tmp = new BitmapImage();
                    using (var myStream = new FileStream(LocalURI, FileMode.Open))
                    {
                        tmp.BeginInit();
                        // OnLoad decodes the whole image during EndInit, so the stream can be
                        // closed when the using block ends.
                        tmp.CacheOption = BitmapCacheOption.OnLoad;
                        tmp.StreamSource = myStream;
                        tmp.EndInit();
                    }

                    tmp.Freeze();
                }
                catch (Exception ex)
                {
                    LogService.Instance.Warning($"Error loading {LocalURI}: {ex.Message}");
                    System.IO.File.Delete(LocalURI);
                }
            }

            if (!System.IO.File.Exists(LocalURI))
            {
                LogService.Instance.Info($"Caching image '{URI}'");
                // The using declaration keeps the client alive until the method returns, which
                // covers the awaited download.
                using var client = new WebClient();
                // The cache folder may not exist yet, and the download writes straight into it.
                FileExtension.ForceCreateDirectory(Settings.CacheFolder);
                try
                {
                    await client.DownloadFileTaskAsync(URI, LocalURI);
                }
                catch (Exception e)
                {
                    LogService.Instance.Warning($"Error caching image from '{URI}':" + e.Message);
                    return null;
                }
            }

            var temp = new BitmapImage();
            temp.BeginInit();
            // OnLoad reads the file completely at load time, so the image does not depend on the
            // file staying in place afterwards.
            temp.CacheOption = BitmapCacheOption.OnLoad;
            temp.UriSource = new Uri(LocalURI, UriKind.Absolute);
            temp.EndInit();
            return temp;
        }

        /// <summary>
        /// Loads the three images one after another, each becoming null on failure. Notifications
        /// are raised only after all three attempts finish, so the UI updates once.
        /// </summary>
        public async Task CacheImages()
        {
            Logo = await LoadAndCacheImage(LogoURI, LocalLogoURI);
            BG = await LoadAndCacheImage(BgURI, LocalBgURI);
            Icon = await LoadAndCacheImage(IconURI, LocalIconURI);
            NotifyPropertyChanged("Icon");
            NotifyPropertyChanged("Logo");
            NotifyPropertyChanged("BG");
        }
        #endregion

        /// <summary>
        /// Async void because it is a timer event handler; exceptions after the await are not
        /// observed by any caller. It skips busy states, and UpdateFound because an update is
        /// already known. For an installed game it re-checks the server, then either updates
        /// automatically or shows a balloon.
        /// </summary>
        public async void UpdateCheckTimer(object sender, ElapsedEventArgs e)
        {
            if (new[] { ProductState.Deleting, ProductState.Installing, ProductState.Loading, ProductState.Suspended, ProductState.Validating, ProductState.UpdateFound }.Contains(ProductData.State))
                return;

            if (!IsInstalled)
            {
                return;
            }

            LogService.Instance.Info($"Automatic search for updates for '{project.name}'");

            await CheckForUpdates();

	        if (IsNeedToBeUpdated)
	        {
		        if (ProductData.AutomaticUpdates && !IsRunning)
		        {
			        // For example, a game closed 30 seconds ago gives 30, which is not over 60, so
			        // only the balloon is shown. Proc_Exited schedules its own delayed update for
			        // that case.
			        var delta = DateTime.UtcNow - lastTimeClosed;
			        if (delta.TotalSeconds > 60)
			        {
				        RestApi.API.StatInstallStage(Id, "update_auto", "pending", "", "", NewVersion.id, ProductData.Build);
				        await Update();
				        LogService.Instance.Info($"Start of automatic update for '{project.name}'");
				        return;
			        }
		        }

		        Owner.ShowBaloon(this, new ShowBaloonArgs {
			        Logo = Icon, Header = project.name, Text = Properties.Resources.balloon_UpdateFound
		        });
			}
		}

        /// <summary>
        /// The single download-and-install path behind Install, Update and Download. It does
        /// nothing and returns false while the game runs or when CheckForNewVersion has not stored
        /// a NewVersion. Failures restore UpdateFound, and user cancellation or refusing to free
        /// space leaves Suspended. Only a full success records the new build and ends in Ready.
        /// </summary>
        public async Task<bool> GetLatestVersion()
        {
            if (IsRunning)
                return false;

            cancelInstallTokenSource = new CancellationTokenSource();

            if (NewVersion != null)
            {
                State = ProductState.Loading;
                ProductData.Save();

                LogService.Instance.Info($"New version '{NewVersion.version_no}' has been found for {project.name}.");
                Owner.ShowBaloon(this, new ShowBaloonArgs {
                    Logo = Icon, Header = project.name, Text = Properties.Resources.balloon_StartDownloading
                });

                foreach (var cb in NewVersion.builds)
                {
                    // Passing the target build_id keeps files belonging to that build and removes
                    // leftovers of other builds of the same component before the new download
                    // starts.
                    await ClearComponentCache(cb.guid, cb.build_id);
                }


                // The current build is handed over alongside the version's builds; the returned
                // object is then polled for state and OverallProgress.
                UpdateProcess = await ComponentManager.Instance.AddComponents(NewVersion.builds, Id, ProductData.Build);
                await Task.Run(() =>
                {
                    // Polls every 500 ms on a pool thread with no timeout; the loop ends only when
                    // the components reach Ready or Error.
                    while (UpdateProcess.State != ComponentState.Ready && UpdateProcess.State != ComponentState.Error)
                    {
                        PercentDone = UpdateProcess.OverallProgress;
	                    NotifyPropertyChanged("UpdateProcess");
	                    switch (UpdateProcess.State)
	                    {
		                    case ComponentState.Downloading:
			                    // If the resource string is missing, "{0}" shows the bare number.
			                    // The percentage is truncated, so 37.8 shows as 37.
			                    UpdateState = string.Format(Properties.Resources.Download_Downloading ?? "{0}",
				                    (int)PercentDone);
			                    break;
		                    case ComponentState.Requesting:
			                    UpdateState = Properties.Resources.Download_Prepairing;
			                    break;
		                    case ComponentState.Suspended:
			                    UpdateState = Properties.Resources.Download_Suspended;
								break;
                        }
	                    NotifyPropertyChanged("UpdateProcessState");
	                    NotifyPropertyChanged("UpdateProcessSubState");
						Thread.Sleep(500);
                    }

					return;
                });

                if (UpdateProcess.State == ComponentState.Error)
                {
                    // Dropping UpdateProcess and returning to UpdateFound keeps NewVersion, so the
                    // user can start the install again.
                    UpdateProcess = null;
                    State = ProductState.UpdateFound;
                    NotifyPropertyChanged("UpdateProcessState");
                    ProductData.Save();
                    return false;
                }

                string freeSpaceErrorFormat = Properties.Resources.Error_FreeSpace;
                LogService.Instance.Info($"Game folder is {InstallFolder}");
                LogService.Instance.Info(
                    $"Free space is {FormatUtils.FileSizeToString(GetFreeSpace(InstallFolder))}");

                bool success = true;

                // Space is measured on the drive holding InstallFolder against the extracted size.
                // For example, 10 GB free and 12 GB needed leaves -2 GB, and the dialog reports 2
                // GB missing. Retry measures again; Cancel suspends the install.
                long extractedSize = InstallManager.Instance.GetExtractedSize(UpdateProcess);

                long freeSpaceRemaining = GetFreeSpace(InstallFolder) - extractedSize;
                while (success && freeSpaceRemaining < 0)
                {
                    if (freeSpaceRemaining < 0)
                    {
                        LogService.Instance.Warning(string.Format(freeSpaceErrorFormat,
                            FormatUtils.FileSizeToString(Math.Abs(freeSpaceRemaining)),
                            Path.GetPathRoot(Settings.InstallersFolder)));
                        success = QuestionBox.ShowLocalized("querydialog.Attention", "Error.FreeSpace",
                            "querydialog.Retry", "querydialog.Cancel",
                            FormatUtils.FileSizeToString(Math.Abs(freeSpaceRemaining)),
                            Path.GetPathRoot(Settings.InstallersFolder));
                    }

                    if (!success)
                    {
                        State = ProductState.Suspended;
                        ProductData.Save();
                        return false;
                    }

                    freeSpaceRemaining = GetFreeSpace(InstallFolder) - extractedSize;
                }

                // Installing is saved before the install starts, so a restart of the launcher
                // finds the product marked as installing.
                State = ProductState.Installing;
                ProductData.Save();

                // Starts the install without awaiting it; progress and completion are read from
                // the shared InstallManager.Instance state in the loop below.
                InstallManager.Instance.InstallVersion(this.Id, UpdateProcess, InstallFolder);
                await Task.Run(() =>
                {
                    while (InstallManager.Instance.State != InstallerState.Complete && InstallManager.Instance.State != InstallerState.Error && InstallManager.Instance.State != InstallerState.Cancelled)
                    {
                        PercentDone = InstallManager.Instance.PercentDone;
                        UpdateState = string.Format(Properties.Resources.Download_Installing ?? "{0}", (int)PercentDone);
                        NotifyPropertyChanged("UpdateProcessState");
                        Thread.Sleep(500);
                    }

					return;
                });
                // Either the user's cancel via CancelInstallation or the installer's own Cancelled
                // state leaves the product Suspended, with NewVersion kept for a later retry.
                if (cancelInstallToken.IsCancellationRequested || InstallManager.Instance.State == InstallerState.Cancelled)
                {
                    State = ProductState.Suspended;
                    ProductData.Save();
                    return false;
                }

                if (UpdateProcess.State == ComponentState.Error)
                {
					UpdateProcess = null;
                    State = ProductState.UpdateFound;
                    ProductData.Save();
                    Launcher.MessageBox.ShowLocalized("Error.Validating");
                    return false;
                }

                RestApi.API.StatInstallStage(Id, "install", "success", "", "", -1, -1);

                UpdateProcess = null;
                // The build number is recorded only after a successful install; since IsInstalled
                // needs Build > 0, the product counts as installed from this point.
                ProductData.Build = NewVersion.id;
                ProductData.Version = NewVersion.version_no;
                ProductData.Save();
                Owner.ShowBaloon(this, new ShowBaloonArgs {Logo = Icon, Header = project.name, Text = Properties.Resources.balloon_InstallationCompleted});
                // The flag is cleared before the shortcut is made, so the shortcut is offered once
                // per install request.
                if (ProductData.CreateShortcutAfterInstall)
                {
                    ProductData.CreateShortcutAfterInstall = false;
                    CreateDesktopShortcut();
                }
                // Ready enables Run and the installed-only commands through the State setter's
                // notifications.
                State = ProductState.Ready;
                ProductData.Save();
                // When both settings are on, every downloader whose status is Completed is started
                // again.
                if (Settings.Instance.UseP2P && Settings.Instance.SeedCompleted)
                {
                    foreach (var downloader in DownloadManager.Instance.Items)
                    {
                        if (downloader.Info.Status == DownloaderState.Completed)
                        {
							downloader.Start();
                        }
                    }
                }
                return true;
            }
            return false;
        }
        #region Update 

        /// <summary>
        /// Asks the server for versions relative to the installed build; IncludeCurrent sends one
        /// less so the installed build itself can be returned. For example, Build 57 sends 56. The
        /// highest id wins. A null or empty answer returns false and leaves NewVersion untouched.
        /// Suspended is never overwritten, so an interrupted install stays marked that way.
        /// </summary>
        public async Task<bool> CheckForNewVersion(bool IncludeCurrent = false)
        {
            List<ComponentsVersion> versions = await RestApi.API.GetComponentsVersion(Id, IncludeCurrent ? ProductData.Build - 1 : ProductData.Build);
            if (versions != null && versions.Count > 0)
            {
                NewVersion = versions.OrderByDescending(f => f.id).FirstOrDefault();
                LogService.Instance.Info($"New version '{NewVersion.version_no}' has been found for {project.name}.");
                NotifyPropertyChanged("NewVersion");
                if (State != ProductState.Suspended)
                {
                    State = ProductState.UpdateFound;
                    ProductData.Save();
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Stores the result in IsNeedToBeUpdated and notifies bindings that depend on the version
        /// check.
        /// </summary>
        public async Task<bool> CheckForUpdates()
        {
            IsNeedToBeUpdated = await CheckForNewVersion();
	        NotifyPropertyChanged("ProductData");
	        NotifyPropertyChanged("IsUpdating");
            NotifyPropertyChanged("IsNeedToBeUpdated");
            NotifyPropertyChanged("IsInstalled");
            return IsNeedToBeUpdated;
        }

        #endregion

        #region Kill Process

        /// <summary>
        /// GetProcessesByName expects a name without extension, so "game.exe" is looked up as
        /// "game".
        /// </summary>
        private bool IsProcessRunning(string name)
        {
            return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(name)).Length != 0;
        }

        /// <summary>
        /// Kills every process whose name matches exactly, without extension, and waits up to 10 s
        /// for each to exit. Failures are only logged. It returns true only when a fresh process
        /// scan finds none left.
        /// </summary>
        private bool IsProcessedKilled(string name)
        {
            Process[] processes = Process.GetProcesses();
            var procesesToKill = processes.Where(p => p.ProcessName == name);
            foreach (var p in procesesToKill)
            {
                try
                {
                    p.Kill();
                    p.WaitForExit(10000);
                }
                catch
                {
                    LogService.Instance.Warning($"Cannot kill process '{p.ProcessName}'");
                }
            }

            var remainingProcesses = Process.GetProcesses().Where(p => p.ProcessName == name);
            LogService.Instance.Info($"Automatic kill process for '{project.name}'");
            int count = remainingProcesses.Count();
            return count == 0;
        }

        #endregion

        #region Get disk free space
        /// <summary>
        /// Matches the path's root against drive names without regard to case; "D:\Games\Foo" has
        /// root "D:\", which matches drive "D:\". Returns -1 when no ready drive matches, so the
        /// callers' free-space subtraction then comes out negative for any size.
        /// </summary>
        private long GetFreeSpace(string path)
        {
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                if (drive.IsReady && drive.Name.ToUpper() == Path.GetPathRoot(path).ToUpper())
                {
                    return drive.TotalFreeSpace;
                }
            }

	        return -1;
        }
        #endregion

        #region Get settings
        /// <summary>
        /// Keeps only the first settings entry, which is null for an empty list. A failed request
        /// returns false without loading start parameters; otherwise the result is that of
        /// GetStartParams.
        /// </summary>
        public async Task<bool> GetSettings()
        {
            try
            {
                List<SystemSettings> s = await RestApi.API.GetSystemSettings(Id);
                SystemSettings = s.FirstOrDefault();
            }
            catch (Exception e)
            {
                LogService.Instance.Warning(e.Message);
                return false;
            }
            return await GetStartParams();
        }

        /// <summary>
        /// Returns 0 when no new version is known; otherwise the size is computed from the
        /// version's builds relative to the installed build.
        /// </summary>
        public async Task<long> GetInstallerSize()
        {
            long size = 0;
            if (NewVersion != null)
            {
				size = await ComponentManager.Instance.GetInstallerSize(NewVersion.builds, ProductData.Build);
            }

            return size;
        }
        #endregion

        #region Install/Update versions

        /// <summary>
        /// Only refreshes NewVersion and State for a product that is not installed. The return
        /// value is false on every path, so callers read NewVersion or CanBeInstalled instead.
        /// </summary>
        public async Task<bool> GetInstallVersion()
        {
            if (!IsInstalled)
            {
                await CheckForNewVersion();
            }

            return false;
        }

        /// <summary>
        /// For an installed product, returns true when a newer version exists. Otherwise it sets
        /// the state to Ready, whatever it was before.
        /// </summary>
        public async Task<bool> GetUpdateVersion()
        {
            if (IsInstalled)
            {
                var result = await CheckForNewVersion();
                if (result)
                {
                    return true;
                }

                State = ProductState.Ready;
                ProductData.Save();
            }
            return false;
        }

        #endregion

        #region Get start params
        /// <summary>
        /// On failure it shows an error and returns false, leaving the previous StartSettingsList
        /// in place.
        /// </summary>
        public async Task<bool> GetStartParams()
        {
            try
            {
                StartSettingsList = await RestApi.API.GetStartSettings(Id);
                return true;
            }
            catch (Exception e)
            {
                Launcher.MessageBox.ShowLocalized("Error.GameSettings", e.Message);
                LogService.Instance.Warning(e.Message);
                return false;
            }
        }
        #endregion

        #region Run Redistributables
        /// <summary>
        /// Runs once per install: FirstLaunch is set afterwards whether the dialog succeeded,
        /// failed or had nothing to install. ValidateInstalledProduct clears FirstLaunch, so
        /// redistributables are offered again after a validation.
        /// </summary>
        public async Task CheckAndRunRedistr()
        {
            if (!ProductData.FirstLaunch.HasValue)
            {
                var redistResponse = await RestApi.API.GetRedistributable(Id);
                if (redistResponse != null && redistResponse.redist.Count > 0)
                {
                    RedistrInstallDialog redistrInstallDialog = new RedistrInstallDialog(redistResponse, InstallFolder);
                    redistrInstallDialog.Owner = Application.Current.MainWindow;
                    MainWindow.Instance.ShowDialog(redistrInstallDialog);

                    if (redistrInstallDialog.Success == false)
                        MessageBox.ShowLocalized("Redist.ErrorText");
                    else
                        Owner.ShowBaloon(this, new ShowBaloonArgs { Logo = Icon, Header = project.name, Text=Properties.Resources.Redist_CompleteBaloon });
                }
                ProductData.FirstLaunch = DateTime.UtcNow;
                ProductData.Save();
            }
        }
        #endregion

        #region Run Game

        /// <summary>
        /// Refuses to launch while an update is pending, then runs redistributables, refreshes
        /// start settings and runs the entry marked as default. With no default entry, Run gets
        /// null and shows the start-parameters error. The return value is false on every path.
        /// </summary>
        public async Task<bool> RunDefault()
        {
            if (!CanExecuteRun)
                return false;

            await CheckForUpdates();

            if (IsNeedToBeUpdated)
                return false;
            await CheckAndRunRedistr();

            if (await GetStartParams())
            {
                var startSettings = StartSettingsList?.Where(w => w.is_default).FirstOrDefault();
                await Run(startSettings);
            }
            return false;
        }

        public bool CanExecuteRun
        {
            get
            {
                // A running game blocks launching. Maintenance blocks it only when there is a
                // message, launching is not allowed, and the user is outside the dev region.
                // Otherwise only the Ready state allows a run.
                if (IsRunning)
                    return false;

                if (Maintenance != null && Maintenance.message != null && !Maintenance.can_launch && !Profile.Instance.IsUserDevRegion)
                    return false;
                
                return State == ProductState.Ready;
            }
        }
        /// <summary>
        /// Runs on a thread-pool thread when the game exits, because Run sets EnableRaisingEvents.
        /// </summary>
        void Proc_Exited(object sender, EventArgs e)
        {
            // TokenResponse is null when the game started without an access token; the empty catch
            // absorbs that failure along with any from the report call.
            try
            {
                RestApi.API.StatGameEnd(Id, TokenResponse.token, GameProcess.ExitCode);
            }
            catch
            {
                
            }

            GameProcess?.Dispose();
            GameProcess = null;
            TokenResponse = null;

            lastTimeClosed = DateTime.UtcNow;
            // LastTimePlayed was stored in local time by Run, so local Now is used here as well. A
            // one-hour session adds 3600 seconds.
            ProductData.TimePlayed += (long)(DateTime.Now - ProductData.LastTimePlayed).TotalSeconds;
			ProductData.Save();

            IsRunning = false;
            NotifyPropertyChanged("IsRunning");
            NotifyPropertyChanged("CanExecuteRun");
            LogService.Instance.Info($"{project.name} closed");
            if (Settings.Instance.MinimizeOnRun)
                MainWindow.BringToFront();

            // Resumes the downloads that Run paused when the game started.
            DownloadManager.Instance.ResumeAll();

            // IsRunning was just cleared, so only the pending update and the auto-update setting
            // decide. A one-shot 60-second timer re-checks all three conditions when it fires,
            // because the game may have been started again in the meantime.
            if (IsNeedToBeUpdated && ProductData.AutomaticUpdates && !IsRunning)
            {
                UpdateTimer.Stop();
                Timer autoUpdateT = new Timer();
                autoUpdateT.Interval = 60000;
                autoUpdateT.AutoReset = false;
                autoUpdateT.Elapsed += async (object s2, ElapsedEventArgs e2) =>
                {
                    if (IsNeedToBeUpdated && ProductData.AutomaticUpdates && !IsRunning)
                    {
                        LogService.Instance.Info($"Start of automatic update for '{project.name}'");
                        RestApi.API.StatInstallStage(Id, "update_auto", "pending", "", "", NewVersion.id, ProductData.Build);
                        await Update();
                        LogService.Instance.Info($"End of automatic update for '{project.name}'");
                    }
                };
                autoUpdateT.Start();
                UpdateTimer.Start();
            }
        }

        /// <summary>
        /// Launches the configured executable, which is absolute or relative to InstallFolder, with
        /// the preset parameters, the user's extra arguments and per-session environment variables.
        /// With an access token, the server must supply a session token and no ban, or the launch
        /// stops with a message and a failure report. Every early exit and the normal end return
        /// false; success shows up as IsRunning.
        /// </summary>
        public async Task<bool> Run(StartSettings startParams = null)
        {
            if (!CanExecuteRun)
                return false;

            if (startParams == null)
            {
                Launcher.MessageBox.ShowLocalized("Error.StartParams");
                LogService.Instance.Warning("No start params found.");
                return false;
            }
            // Saved before launch; Proc_Exited measures play time from this value.
            ProductData.LastTimePlayed = DateTime.Now;
            ProductData.Save();

            string FileName;
            if (System.IO.Path.IsPathRooted(startParams.executable))
                FileName = startParams.executable;
            else
                FileName = System.IO.Path.Combine(InstallFolder, startParams.executable);

            ProcessStartInfo startInfo = new ProcessStartInfo(FileName);
            // Path.Combine returns working_folder unchanged when it is rooted, so both absolute
            // and relative working folders work.
            startInfo.WorkingDirectory = System.IO.Path.Combine(InstallFolder, startParams.working_folder);
            TokenResponse = null;
            startInfo.Arguments = $"{string.Join(" ", startParams.parameters)} {ProductData.CommandLineArgs}";

            if (Profile.Instance.AccessToken != null)
            {
                try
                {
                    TokenResponse = await RestApi.API.GetGameToken(Id);
                    if (TokenResponse == null)
                    {
                        RestApi.API.StatGameStart(Id, "", "error_prepare", 1);
                        return false;
                    }

                    if (TokenResponse.IsBanned)
                    {
                        if(TokenResponse.ban_expired == null)
                            Launcher.MessageBox.ShowLocalized("Ban.GamePermanent", project.name, TokenResponse.reason);
                        else 
                            Launcher.MessageBox.ShowLocalized("Ban.Game", project.name, TokenResponse.reason, TokenResponse.ban_expired);

                        RestApi.API.StatGameStart(Id, "", "error_prepare", 2);
                        return false;
                    }
				}
				catch(Exception e)
                {
                    LogService.Instance.Warning(e.Message);
                    Launcher.MessageBox.ShowLocalized("Error.GameUnavailable", project.name);
                    RestApi.API.StatGameStart(Id, "", "error_prepare", 3);
                    return false;
                }
                if (TokenResponse != null && !String.IsNullOrEmpty(TokenResponse.token))
                {
                    LogService.Instance.Info($"Token for game '{project.name}' recieved");
                    // The token goes between the preset parameters and the user's arguments. For
                    // example, parameters ["-a","-b"], user args "-c" and token T give "-a -b
                    // -token T -c".
                    startInfo.Arguments =
                        $"{string.Join(" ", startParams.parameters)} -token {TokenResponse.token} {ProductData.CommandLineArgs}";
                }
                else
                {
                    Launcher.MessageBox.ShowLocalized("Error.GameUnavailable", project.name);
                    LogService.Instance.Warning($"Token for game '{project.name}' does not recieved!");
                    RestApi.API.StatGameStart(Id, "", "error_prepare", 1);
                    return false;
                }
            }

            // EnvironmentVariables only reach the child process when UseShellExecute is false.
            startInfo.UseShellExecute = false;
            // The locale, game id, user identity, run mode and token are passed to the game as
            // environment variables.
            startInfo.EnvironmentVariables.Add("OBLAVIO_REGION", Settings.Instance.Locale);
            startInfo.EnvironmentVariables.Add("OBLAVIO_GAMEID", Id.ToString());
            if (Profile.Instance.UserInfo != null)
            {
                startInfo.EnvironmentVariables.Add("OBLAVIO_ID", Profile.Instance.UserInfo.id.ToString());
                startInfo.EnvironmentVariables.Add("OBLAVIO_USERNAME", Profile.Instance.UserInfo.login);
                startInfo.EnvironmentVariables.Add("OBLAVIO_USERTAG", Profile.Instance.UserInfo.tag.ToString());
            }
            else
            {
                LogService.Instance.Warning("Cannot set user-bound environment variables");
            }
            startInfo.EnvironmentVariables.Add("OBLAVIO_LANGUAGE", Settings.Instance.Locale);
            startInfo.EnvironmentVariables.Add("OBLAVIO_RUNMODE", startParams.name);
            if (TokenResponse != null)
            {
                startInfo.EnvironmentVariables.Add("OBLAVIO_GAMETOKEN", TokenResponse.token);
            }

            try
            {
                LogService.Instance.Info($"Starting {project.name}");
                GameProcess = new Process();
                GameProcess.StartInfo = startInfo;
                // Without EnableRaisingEvents, Exited would never fire and Proc_Exited would not
                // run.
                GameProcess.EnableRaisingEvents = true;
                GameProcess.Exited += Proc_Exited;
                GameProcess.Start();

                IsRunning = true;
                NotifyPropertyChanged("IsRunning");
                NotifyPropertyChanged("CanExecuteRun");
				// Downloads are paused while the game plays; Proc_Exited resumes them.
				DownloadManager.Instance.PauseAll();
				if (Settings.Instance.MinimizeOnRun)
					MainWindow.Minimize();

				RestApi.API.StatGameStart(Id, TokenResponse?.token ?? "", "success", 0);
                Owner.ShowBaloon(this, new ShowBaloonArgs {Logo = Icon, Header = project.name, Text = Properties.Resources.balloon_GameLaunched});
            }
            catch (Exception e)
            {
                // Reads the Win32 error left by the failed start and turns it into its system
                // message for the log and the dialog.
                var errorCode = Marshal.GetLastWin32Error();
                var message = new Win32Exception(errorCode).Message;
                LogService.Instance.Warning($"Error starting {startInfo.FileName}. Error Code:{errorCode}. Error Message: {message}");

                Launcher.MessageBox.ShowLocalized("Error.StartProcess", startInfo.FileName, startInfo.WorkingDirectory, errorCode, message);
                RestApi.API.StatGameStart(Id, TokenResponse?.token ?? "", "error_launch", errorCode);
                // A failed start can mean the game folder is gone. CheckState resets such a
                // product, and the version check refreshes what can be installed.
                CheckState();
                await CheckForNewVersion();
            }

            return false;
        }


        #endregion
        #region Actions
        /// <summary>
        /// Update, Install and Download all go through GetLatestVersion and differ only in logging;
        /// all three refuse while the game is running.
        /// </summary>
        public async Task<bool> Update()
        {
            if (IsRunning)
                return false;

            LogService.Instance.Info($"Initializing update of {project.name}");
            return await GetLatestVersion();
        }

        public async Task<bool> Install()
        {
            if (IsRunning)
                return false;

            return await GetLatestVersion();
        }

        public async Task<bool> Download()
        {
            if (IsRunning)
                return false;

            return await GetLatestVersion();
        }

        public bool Patch()
        {
            // Returns false without doing anything.
            return false;
        }

        /// <summary>
        /// Clears cached installer data for one component: downloaders and installer files whose
        /// name contains the GUID but not "GUID_build" are cleared. For example, GUID "abc" with
        /// excludeBuild 12 keeps names containing "abc_12" and clears "abc_11". With null the
        /// marker is "abc_NULL", so everything for the component is cleared unless a name contains
        /// that text. A failure on one file is logged and skipped.
        /// </summary>
        public async Task ClearComponentCache(string componentGUID, int? excludeBuild = null)
        {
            LogService.Instance.Info($"Clear install cache data for game '{Name}'");

            string excludeName = componentGUID + "_";
			if(excludeBuild != null)
                excludeName += $"{excludeBuild}";
            else
                excludeName += "NULL";

            try
            {
                List<BaseDownloader> downloaders = DownloadManager.Instance.Items.Where(w => w.Info.Filename.Contains(componentGUID) && !w.Info.Filename.Contains(excludeName)).ToList();
                
                // clear downloader caches
                if (downloaders != null && downloaders.Count > 0)
                {
                    foreach (var d in downloaders)
                    {
                        LogService.Instance.Info($"Stopping downloader and deleting cache for '{d.Info.Destination}'...");
                        await d.ClearCache();
                    }
                }

                var files = System.IO.Directory.EnumerateFiles(Settings.InstallersFolder, $"*{componentGUID}*");
                foreach (var f in files)
                {
                    try
                    {
                        if (!f.Contains(excludeName))
                        {
                            LogService.Instance.Info($"Deleting file '{f}'...");
                            System.IO.File.Delete(f);
                        }
                    } catch(Exception e)
                    {
                        LogService.Instance.Warning($"Error deleting file '{f}': {e.Message}");
                        continue;
                    }
                }
            } catch(Exception e)
            {
                LogService.Instance.Warning($"Error during clearing cache: {e.Message}");
            }
        }
        public async Task Delete(bool ClearCache = false)
        {
            // Deleting is saved first so the update timer skips this product while files are
            // removed.
            State = ProductState.Deleting;
            ProductData.Save();

            // With neither a saved folder nor the server's install_dir, InstallFolder is the whole
            // games folder, which is not deleted.
            if (System.IO.Directory.Exists(InstallFolder) && !String.IsNullOrEmpty(ProductData.InstallFolder ?? SystemSettings?.install_dir))
            {
                LogService.Instance.Info($"Delete game '{Name}'");
                try
                {
                    System.IO.Directory.Delete(InstallFolder, true);
                    if (!String.IsNullOrEmpty(ProductData.ShortcutPath) && System.IO.File.Exists(ProductData.ShortcutPath))
                        System.IO.File.Delete(ProductData.ShortcutPath);
                }
                catch (Exception ex)
                {
                    // A failed folder delete shows the error and returns before the build and
                    // folder are reset.
                    LogService.Instance.Warning(ex.Message);
                    MessageBox.Show(ex.Message);
                    return;
                }
            }

            if (ClearCache) {
                try
                {
	                    // The cache query uses the current Build, so it has to run before Build is
	                    // reset below. It prefers the entry for the installed build and falls back
	                    // to the newest one.
	                    var vers = await RestApi.API.GetComponentsVersion(ProductData.Id, ProductData.Build - 1);
						var ver = vers?.FirstOrDefault(f => f.id == ProductData.Build) ??
					          vers?.OrderByDescending(o => o.id).FirstOrDefault();
                    foreach (var comp in ver.builds)
                    {
                        // Passing null clears every cached installer file of the component; the
                        // component cache folder is then emptied for the same GUID, ignoring
                        // individual delete failures.
                        await ClearComponentCache(comp.guid, null);
                        var files = System.IO.Directory.EnumerateFiles(Settings.ComponentCacheFolder, $"*{comp.guid}*");
						foreach (var f in files)
						{
							try {
								System.IO.File.Delete(f);
							}
							catch {}
						}
                    }
                }
                catch (Exception e)
                {
                    LogService.Instance.Warning($"Error during clearing cache: {e.Message}");
                }
            }
            
            // Clearing the saved folder makes the next install use the default games path; Build 0
            // makes IsInstalled false.
            ProductData.InstallFolder = null;
            ProductData.Build = 0;
            State = ProductState.None;
            ProductData.Save();
            NotifyPropertyChanged("IsInstalled");
        }

        public void Pause()
        {
            // Pauses only an active download; with no update in progress nothing happens.
            if (UpdateProcess == null)
                return;
            UpdateProcess.Pause();
        }
        #endregion

        /// <summary>
        /// Request failures are swallowed, leaving the previous Maintenance value. CanExecuteRun is
        /// re-notified because it reads Maintenance.
        /// </summary>
        public async Task CheckForMaintenance()
        {
            try
            {
                Maintenance = await RestApi.API.GetMaintenance(Id);
                NotifyPropertyChanged("Maintenance");
                NotifyPropertyChanged("CanExecuteRun");
                ProductsList.Instance.AjustMaintenanceTimerInterval();
            }
            catch
            {
            }
        }

        public async Task Activate()
        {
            // Loads the ad banners first and then the maintenance status, one after the other.
            await AdsPanel.FillWithBanners(Id);
            await CheckForMaintenance();
        }

        public void CheckState()
        {
            // A product marked Ready whose folder vanished, or whose build is 0, drops back to
            // None with Build 0, so it is offered for install again.
            if (State == ProductState.Ready && !IsInstalled)
            {
                LogService.Instance.Warning($"Game '{project.name}' folder is missing. State will be changed to initial.");
                State = ProductState.None;
                ProductData.Build = 0;
                ProductData.Save();
            }
        }

        /// <summary>
        /// Writes a .url shortcut on the desktop named after the server label. It skips when the
        /// recorded shortcut still exists or a file of that name is already on the desktop. The
        /// shortcut opens a custom-scheme run address carrying the product id and takes its icon
        /// from the first start setting's executable.
        /// </summary>
        public void CreateDesktopShortcut()
        {
            LogService.Instance.Info($"Requesting create shortcut for '{Name}'");
            if (String.IsNullOrEmpty(ShortcutName))
            {
                LogService.Instance.Info($"Cannot create shortcut for '{Name}'. Reason: No shortcut name set.");
                Launcher.MessageBox.ShowLocalized("Error.Common");
                return;
            }

            if (!String.IsNullOrEmpty(ProductData.ShortcutPath) && System.IO.File.Exists(ProductData.ShortcutPath))
            {
                LogService.Instance.Info($"Shortcut for '{Name}' already exists at {ProductData.ShortcutPath}");
                return;
            }

            string desktopFolder = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (System.IO.File.Exists(desktopFolder + "\\" + ShortcutName))
                return;

            try
            {
                if (StartSettingsList != null && StartSettingsList.Count > 0)
                {
                    using (var writer = new StreamWriter(Combine(desktopFolder, ShortcutName)))
                    {
                        writer.WriteLine("[InternetShortcut]");
                        writer.WriteLine($"URL = games1c://run/{Id}");
                        writer.WriteLine("IconIndex = 0");
                        // Backslashes are turned into forward slashes in the icon path written to
                        // the shortcut.
                        writer.WriteLine("IconFile = " + Combine(InstallFolder, StartSettingsList[0].executable).Replace("\\", "/"));
                        writer.WriteLine("HotKey = 0");
                        writer.WriteLine("IDList =");
                    }
                }

                // The desktop path is recorded so later calls and Delete can find the shortcut.
                ProductData.ShortcutPath = Combine(desktopFolder, ShortcutName);
                ProductData.Save();
                LogService.Instance.Info($"Shortcut for '{Name}' created successfully");
            }
            catch (Exception e)
            {
                LogService.Instance.Warning($"Cannot create shortcut for '{Name}'. Reason: {e.Message}");
                Launcher.MessageBox.ShowLocalized("Error.EULA", e.Message);
            }
        }


        public DelegateCommand CancelInstallationCommand { get; }

        /// <summary>
        /// Acts only while a download is tracked and the user confirms. It cancels the component
        /// process and the install token, which GetLatestVersion checks after the install wait.
        /// </summary>
        private void CancelInstallation()
        {
            if (UpdateProcess != null)
            {
                if (!QuestionBox.ShowLocalized("querydialog.Attention", "Message.CancelInstallQuery", "Message.CancelInstall", "querydialog.Continue"))
                {
                    return;
                }
                UpdateProcess.Cancel();
                cancelInstallTokenSource.Cancel();
            }
        }


        public DelegateCommand CancelValidationCommand { get; }

        private void CancelValidation()
        {
            // Acts only while Validating; the command's cancel signals the token that
            // ValidateInstalledProduct checks before each file.
            if (State == ProductState.Validating)
            {
                if (!QuestionBox.ShowLocalized("querydialog.Attention", "Message.CancelValidateQuery", "Message.CancelValidate", "querydialog.Continue"))
                {
                    return;
                }
                ValidateInstalledProductCommand.CancelCommand.Execute();
            }
        }

        public DelegateCommand ShowProductSettingsCommand { get; }

        /// <summary>
        /// The dialog edits this product through its DataContext; the record is saved after the
        /// modal dialog closes.
        /// </summary>
        private void ShowProductSettings()
		{
			GameSettingsDialog d = new GameSettingsDialog();
			d.DataContext = this;
			MainWindow.Instance.ShowDialog(d);
            ProductData.Save();
		}

        public DelegateCommand ShowProductFolderCommand { get; }

        private void ShowProductFolder()
		{
            // Starts the folder path only when the directory exists.
            if (System.IO.Directory.Exists(InstallFolder))
                Process.Start(InstallFolder);
		}


		public DelegateCommand CreateDesktopShortcutCommand { get; }

        private bool CanExecuteProductIsInstalled()
        {
            // Every installed-only command is enabled just in the Ready state.
            return State == ProductState.Ready;
        }
        private bool CanExecuteDelete()
        {
            // && binds tighter than ||, so this reads (UpdateFound and installed) or Suspended or
            // Ready. A game that has an update listed but was never installed cannot be deleted.
            return State == ProductState.UpdateFound && IsInstalled || State == ProductState.Suspended || State == ProductState.Ready;
        }

        
		public AsyncDelegateCommand CheckSystemRequirementsCommand { get; }

		/// <summary>
		/// Refreshes SystemSettings and compares the server's requirements with this machine. An
		/// empty list means no limit. CPU entries are OS bitness values (32 or 64), and OS entries
		/// are "major.minor" strings such as "10.0" for an OS version 10.0. Missing requirements
		/// give false; a failed request is logged and gives true.
		/// </summary>
		public async Task<bool> CheckSystemRequirements()
		{
            try
            {
                List<SystemSettings> s = await RestApi.API.GetSystemSettings(Id);
                SystemSettings = s.FirstOrDefault();

                int osBitness = (Environment.Is64BitOperatingSystem) ? 64 : 32;
                System.Version osVersion = Environment.OSVersion.Version;

                if (SystemSettings?.sys_req == null)
                    return false;

                return ((SystemSettings.sys_req.compatible_cpu.Count == 0 || SystemSettings.sys_req.compatible_cpu.Contains(osBitness)) && (SystemSettings.sys_req.compatible_os.Count==0 || SystemSettings.sys_req.compatible_os.Contains($"{osVersion.Major}.{osVersion.Minor}")));
            }
            catch (Exception e)
            {
                LogService.Instance.Warning(e.Message);
            }
            return true;
		}

        public AsyncDelegateCommand ValidateInstalledProductCommand { get; }

        /// <summary>
        /// Checks each file of the installed build against the server's size and hash list and
        /// downloads replacements from the CDN resource of the patch-delivery distribution. It
        /// stops at the first file that cannot be restored. The finally block returns the product
        /// to Ready, resumes downloads and clears progress on every exit, including cancellation
        /// and the early returns.
        /// </summary>
        private async Task ValidateInstalledProduct(CancellationToken token)
        {
			if (!ValidationQueryDialog.Show(this)) return;

            try
            {
                // Clearing FirstLaunch makes the next launch offer redistributables again.
                ProductData.FirstLaunch = null;
                ProductData.Save();

                DownloadManager.Instance.PauseAll();
				if (token.IsCancellationRequested) return;

				State = ProductState.Validating;
                PercentDone = 0;

                // The version list is requested from one build below the current one so the
                // installed build is included. Only the first component build of that version is
                // validated.
                var installedBuild = (await RestApi.API.GetComponentsVersion(ProductData.Id, ProductData.Build - 1))?
                    .FirstOrDefault(f => f.id == ProductData.Build)?
                    .builds?
                    .FirstOrDefault();

                if (installedBuild == null)
                {
                    LogService.Instance.Warning("Failed to get current build");
                    MessageBox.ShowLocalized("Error.ValidationNoConnection");
                    return;
                }

                var currentBuild = await RestApi.API.GetComponentBuildItem( installedBuild.build_id);

                if (currentBuild == null)
                {
                    LogService.Instance.Warning($"Failed to get build item by id:[{installedBuild.build_id}]");
                    MessageBox.ShowLocalized("Error.ValidationNoConnection");
                    return;
                }

                var fileDeposit = (await RestApi.API.GetComponentBuildDistrib(installedBuild.guid, installedBuild.build_id))?
                                  .distrib.Where(d => d.Type == DistributionType.PatchDelivery)
                                  .SelectMany(d => d.resources)
                                  .FirstOrDefault(r => r.Type == ResourceType.cdn);

                if (fileDeposit == null)
                {
                    LogService.Instance.Warning($"No file deposit found for guid:[{installedBuild.guid}], id:[{installedBuild.build_id}]");
                    MessageBox.ShowLocalized("Error.ValidationCannotRestore");
                    return;
                }
                // The build item's JSON lists each file with its relative name, byte size and
                // expected hash.
                var files = JsonConvert.DeserializeObject<List<FileForPatch>>(currentBuild.json);

                // Progress is counted in bytes over all listed files and advanced per file by
                // SetValidationProgress.
                ValidationProgress = new HashingProgress()
                {
                    Size = files.Sum(r => r.Size),
                    Position = 0,
                };

                FilesToValidateTotal = files.Count;
                FilesToValidateCurrent = 0;
                foreach (var newFile in files)
                {
                    if (token.IsCancellationRequested) return;

                    FilesToValidateCurrent++;
                    if (!await ValidateAndRestoreFile(newFile, fileDeposit))
                    {
                        MessageBox.ShowLocalized("Error.ValidationCannotRestore");
                        return;
                    }
                }

                ProductsList.Instance.ShowBaloon(this, new ShowBaloonArgs { Logo = Icon, Header = project.name, Text = Properties.Resources.validation_SuccessBallon });
            }
            catch (Exception e)
            {
                LogService.Instance.Warning($"Validation error: {e.Message}");
                MessageBox.ShowLocalized("Error.ValidationGeneral", e.Message);
            }
            finally
            {
                State = ProductState.Ready;
                DownloadManager.Instance.ResumeAll();
                ValidationProgress = null;
            }
        }

        /// <summary>
        /// Returns true for a file that already matches or that was downloaded again and then
        /// matched. A path outside the game folder, a refused space prompt, a failed download or a
        /// mismatch after download returns false, as does any exception. The finally block counts
        /// the file's size toward progress on every outcome.
        /// </summary>
        private async Task<bool> ValidateAndRestoreFile(FileForPatch file, DistribResourse fileDeposit)
        {
            try
            {
                if (await ValidateFile(this, file))
                    return true;

                LogService.Instance.Debug($"Invalid file found: [{file.Filename}]");
                // The single-argument inner Combine returns its argument; the joined link and file
                // name are then normalised into an absolute URI string by Uri.
                var sourceFile = new Uri(Combine(Combine(fileDeposit.link, file.Filename))).AbsoluteUri;
                var destPath = Combine(InstallFolder, file.Filename);
                // File names from the server that resolve outside the game folder, such as ones
                // starting with "..\", are refused.
                if (!IsInsideFolder(InstallFolder, destPath))
                {
                    LogService.Instance.Warning($"File [{file.Filename}] is outside of the game folder");
                    return false;
                }
                // Any stale copy is removed and missing directories are created before the
                // download writes the file.
                PrepareFilePath(destPath);

                var downloadSuccess = false;

                string freeSpaceErrorFormat = Properties.Resources.Error_FreeSpace;
                bool success = true;

                // Space is checked against this one file's size; Retry measures again, and Cancel
                // fails the file and so ends the validation.
                long freeSpaceRemaining = GetFreeSpace(InstallFolder) - file.Size;
                while (success && freeSpaceRemaining < 0)
                {
                    if (freeSpaceRemaining < 0)
                    {
                        LogService.Instance.Warning(string.Format(freeSpaceErrorFormat, FormatUtils.FileSizeToString(Math.Abs(freeSpaceRemaining)),
                                                                 Path.GetPathRoot(Settings.InstallersFolder)));
                        success = QuestionBox.ShowLocalized("querydialog.Attention", "Error.FreeSpace", "querydialog.Retry", "querydialog.Cancel",
                            FormatUtils.FileSizeToString(Math.Abs(freeSpaceRemaining)), Path.GetPathRoot(Settings.InstallersFolder));
                    }

                    if (!success)
                    {
                        return false;
                    }
                    freeSpaceRemaining = GetFreeSpace(InstallFolder) - file.Size;
                }

                using (var Downloader = new CdnDownloader(sourceFile, destPath, null))
                {
                    Downloader.Start();
                    // Waits on a pool thread, polling every 100 ms, until the download completes,
                    // fails or is cancelled.
                    downloadSuccess = await Task.Factory.StartNew(() =>
                    {
                        // Waits until the download completes, fails or is cancelled; only
                        // Completed counts as success.
                        while (Downloader.Info.Status != DownloaderState.Completed && Downloader.Info.Status != DownloaderState.Error && Downloader.Info.Status != DownloaderState.Cancelled)
                        {

                            Thread.Sleep(100);
                        }

                        return Downloader.Info.Status == DownloaderState.Completed;
                    });
                }
                if (!downloadSuccess)
                {
                    LogService.Instance.Warning($"Failed to download file [{file.Filename}] from [{sourceFile}]");
                    return false;
                }

                // The downloaded file is checked again, so a corrupt or truncated download fails
                // the file.
                if (!await ValidateFile(this, file))
                {
                    LogService.Instance.Warning($"Validation failed: file [{file.Filename}]");
                    return false;
                }
            }
            catch (Exception e)
            {
                LogService.Instance.Warning($"Validation error: {e.Message}");
                return false;
            }
            finally
            {
                SetValidationProgress(file.Size);
            }
            return true;
        }

        /// <summary>
        /// Runs the cheap checks first (path inside the folder, existence, exact length) and hashes
        /// the file with SHA-256 only when they pass. The hash text must equal file.CRC exactly,
        /// since string equality is ordinal.
        /// </summary>
        private static async Task<bool> ValidateFile(Product product, FileForPatch file)
        {
            string resultFilePath = Combine(product.InstallFolder, file.Filename);
            if (!IsInsideFolder(product.InstallFolder, resultFilePath))
            {
                return false;
            }
            FileInfo info = new FileInfo(resultFilePath);

            if (!info.Exists)
            {
                return false;
            }
            if (info.Length != file.Size)
            {
                return false;
            }

            using (var sha = SHA256.Create())
            {
                string filecrc = await HashManager.CalcFileHashAsync(sha, resultFilePath);
                if (filecrc != file.CRC)
                {
                    return false;
                }
            }

            return true;
        }

        private static bool IsInsideFolder(string folder, string path)
        {
            // Both paths are made absolute, and the folder gets one trailing separator.
            // "C:\Games\Foo" therefore does not match "C:\Games\FooBar\x", and the folder itself
            // does not count as inside. Comparison ignores case.
            string root = GetFullPath(folder).TrimEnd(DirectorySeparatorChar, AltDirectorySeparatorChar) + DirectorySeparatorChar;
            return GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private static void PrepareFilePath(string filePath)
        {
            // Deletes any existing file and makes sure its directory exists; a path with no
            // directory part skips the creation.
            if (System.IO.File.Exists(filePath))
            {
                System.IO.File.Delete(filePath);
            }

            string dirName = GetDirectoryName(filePath);
            if (dirName != null)
                Directory.CreateDirectory(dirName);
        }

        public HashingProgress ValidationProgress
        {
            get { return _validationProgress; }
            // Has no equality check, so every assignment notifies; SetValidationProgress also
            // re-notifies after changing the object in place.
            set
            {
                _validationProgress = value;
                NotifyPropertyChanged("ValidationProgress");
            }
        }

        void SetValidationProgress(long fileSize)
        {
            // Ignored once validation has finished and cleared the progress object. Otherwise the
            // file's bytes advance Position, and PercentDone takes the percentage HashingProgress
            // reports.
            if (ValidationProgress == null)
                return;
            ValidationProgress.Position += fileSize;
            NotifyPropertyChanged("ValidationProgress");
            PercentDone = ValidationProgress.Percent;
            UpdateState = Properties.Resources.Download_Validating;
        }

        public AsyncDelegateCommand DeleteProductCommand { get; }

        /// <summary>
        /// Refuses while the game runs. After the dialog, deletes with the cache option if the user
        /// confirmed. The version check runs either way, so a deleted game is listed for install
        /// again.
        /// </summary>
        private async Task DeleteProduct()
        {
            if (IsRunning)
            {
                Launcher.MessageBox.ShowLocalized("Error.GameIsRunning", project.name);
                return;
            }

            DeleteGameDialog d = new DeleteGameDialog(this);
            MainWindow.Instance.ShowDialog(d);
            if (d.DialogResult == true)
                await Delete(d.ClearCache.IsChecked == true);

            await CheckForNewVersion();
        }

        /// <summary>
        /// Reads the source created by the latest GetLatestVersion call.
        /// </summary>
        private CancellationToken cancelInstallToken { get { return cancelInstallTokenSource.Token; } }
    }
}
