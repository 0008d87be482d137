/*
 * A single process-wide view model turns the launcher's user actions into command objects and
 * drives the shared Profile, ProductsList, RestApi, Settings, DownloadManager and window
 * singletons. Product commands take an id as a string, parse it as an int and look it up in the
 * product list. They act only while someone is logged in and a matching product exists. A run
 * request that arrives before login is kept in _latestProductId so that ProcessProtocolCommands
 * can replay it. Portal login parses a token, pre-authenticates it, may log the current user out,
 * and then replaces the login window with a freshly initialized main window.
 */
using _belraDex.Public;
using Core.Logger;
using Core.MVVM.Commands;
using Downloader;
using NLog;
using Sentry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using Launcher.Components;
using Environment = System.Environment;

namespace Launcher.ViewModels
{
    public class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Holds the id from the most recent RunProductById call. It survives only when that call
        /// found nobody logged in, because a logged-in attempt clears it, so
        /// ProcessProtocolCommands can retry the pending request later.
        /// </summary>
        private string _latestProductId;

        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Declared volatile so the unlocked null check in Instance cannot observe a reference to a
        /// partially constructed object.
        /// </summary>
        private static volatile MainViewModel _instance;

        public static MainViewModel Instance
        {
            get
            {
                // The outer check skips the lock once the instance exists. The inner check, made
                // under the lock, stops two threads that both saw null from each constructing a
                // view model.
                if (_instance == null)
                {
                    lock (SyncRoot)
                    {
                        if (_instance == null)
                        {
                            _instance = new MainViewModel();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Private, so Instance is the only way to get the view model; every command property is
        /// assigned here and is read-only afterwards.
        /// </summary>
        private MainViewModel()
        {
            ShowSettingsWindowCommand = new DelegateCommand(ShowSettingsWindow);
            ShowVersionHistoryWindowCommand = new DelegateCommand(ShowVersionHistoryWindow);

            LogOutCommand = new AsyncDelegateCommand(LogOut);

            LogInWithPortalTokenCommand = new AsyncDelegateCommand<string>(LogInWithPortalToken);

            RunProductDefaultCommand = new AsyncDelegateCommand<Product>(RunProductDefault);
            RunProductByIdCommand = new DelegateCommand<string>(RunProductById);

            InstallProductByIdCommand = new DelegateCommand<string>(InstallProductById);
            UninstallProductByIdCommand = new DelegateCommand<string>(UninstallProductById);
            ValidateProductByIdCommand = new DelegateCommand<string>(ValidateProductById);
            OpenProductByIdCommand = new DelegateCommand<string>(OpenProductById);

            ShowEULAandBuyCommand = new AsyncDelegateCommand<Product>(ShowEULAandBuy);

            CloseMainWindowCommand = new DelegateCommand(CloseMainWindow);
            ExitCommand = new DelegateCommand(Exit);

            ClearCacheCommand = new DelegateCommand(ClearCache);
            ClearInstallCacheCommand = new AsyncDelegateCommand(ClearInstallCache);
            ResetToDefaultsCommand = new DelegateCommand(ResetToDefaults);
        }

        /// <summary>
        /// With no pending id this passes null, which RunProductById ignores, so a call without a
        /// pending request does nothing.
        /// </summary>
        public void ProcessProtocolCommands() => RunProductByIdCommand.Execute(_latestProductId);

        private bool updateFound;

        public bool UpdateFound
        {
            get => updateFound;
            set => SetProperty(ref updateFound, value);
        }

        public DelegateCommand ShowSettingsWindowCommand { get; }

        private static void ShowSettingsWindow()
        {
            var dlg = new Options();
            MainWindow.Instance.ShowDialog(dlg);
        }

        public DelegateCommand ShowVersionHistoryWindowCommand { get; }

        private static void ShowVersionHistoryWindow()
        {
            LogService.Instance.Info("User requested TORVATIA Games changelog");

            var dlg = new VersionHistoryWindow(36);
            MainWindow.Instance.ShowDialog(dlg);
        }

        public AsyncDelegateCommand LogOutCommand { get; }

        /// <summary>
        /// Refuses while any product reports IsRunning and shows a formatted message with that
        /// product's name. After a successful profile logout it clears the product list, makes a
        /// new login window the application's main window and closes every other window. MainWindow
        /// is reassigned before the loop, and that is what keeps the new login window out of the
        /// close loop.
        /// </summary>
        private static async Task LogOut()
        {
            if (!Profile.Instance.IsLoggedIn)
            {
                return;
            }

            var runningProduct = ProductsList.Instance.Items.FirstOrDefault(w => w.IsRunning);
            if (runningProduct != null)
            {
                MessageBox.Show(string.Format(Properties.Resources.ResourceManager.GetString("Error.GameIsRunning"),
                    runningProduct.Name));
                return;
            }

            if (await Profile.Instance.LogOut())
            {
                ProductsList.Instance.Clear();
                var wndLogin = new LoginWindow();
                Application.Current.MainWindow = wndLogin;
                wndLogin.Show();
                foreach (Window w in Application.Current.Windows)
                {
                    if (w != Application.Current.MainWindow)
                    {
                        w.Close();
                    }
                }
            }
        }

        public AsyncDelegateCommand<string> LogInWithPortalTokenCommand { get; }

        /// <summary>
        /// The token must be word characters, optionally followed by a slash and a domain of word
        /// characters and dots, then any number of trailing slashes. For example, "tok42/srv.one/"
        /// gives hash "tok42" and domain "srv.one", and "tok42" gives an empty domain. Any input
        /// containing a hyphen or a space fails to match.
        /// </summary>
        private static readonly string PortalTokenRegexPattern = "^(?<hash>\\w+)(\\/(?<domain>[\\w.]+))?\\/*?$";

        private const string TokenGroupName = "hash";
        private const string DomainGroupName = "domain";

        /// <summary>
        /// Runs as a chain of guarded steps, each of which logs a warning and stops on failure:
        /// parse the token, check that no other login is in progress, check the domain, pre-login
        /// to get the account id, resolve an existing session, then log in and swap windows.
        /// Nothing is thrown to the caller, because every exception ends in the outer catch.
        /// </summary>
        public async Task LogInWithPortalToken(string param)
        {
            if (string.IsNullOrEmpty(param))
            {
                LogService.Instance.Warning("Portal login error: Invalid portal token received");
                return;
            }

            LogService.Instance.Info("LogInWithPortalToken called");

            try
            {
                var regEx = new Regex(PortalTokenRegexPattern);
                var m = regEx.Match(param);
                if (!m.Success)
                {
                    LogService.Instance.Warning("Portal login error: Failed to parse portal token");
                    return;
                }

                var token = m.Groups[TokenGroupName].Value;
                LogService.Instance.Debug("Parsed token");
                var domain = m.Groups[DomainGroupName].Value;
                LogService.Instance.Debug($"Parsed domain '{domain}'");

                // This is the same flag this method sets around its own token login below, so a
                // second portal login arriving mid-login is also turned away here.
                if (Profile.Instance.Status == ProfileStatus.Busy)
                {
                    LogService.Instance.Warning(
                        "Portal login error: There was an attempt to login with portal token while logging in with password");
                    return;
                }

                // While logged in, a token naming a different server than the current API domain
                // is refused; a token without a domain skips this check.
                if (Profile.Instance.IsLoggedIn && !string.IsNullOrEmpty(domain) && RestApi.API.Domain !=domain)
                {
                    LogService.Instance.Warning(
                        $"Portal login error: failed to initiate portal login to '{domain}' while logged in to '{RestApi.API.Domain}'");
                    return;
                }

                LogService.Instance.Debug($"Pre login by token initiated");
                var preLoginResponse = await RestApi.API.PreLoginByToken(token);

                // A null response and an AccountId of 0 are both treated as failure.
                if ((preLoginResponse?.AccountId ?? 0) == 0)
                {
                    LogService.Instance.Warning("Portal login error: Failed to pre login");
                    return;
                }

                LogService.Instance.Debug($"Pre login responsed with account id {preLoginResponse.AccountId}");

                // For an existing session, the same account means there is nothing to do, and a
                // different account requires the user to confirm a logout first.
                if (Profile.Instance.IsLoggedIn)
                {
                    if (!(Application.Current.MainWindow is MainWindow))
                    {
                        LogService.Instance.Warning("Portal login error: invalid main window");
                        return;
                    }
                    if (preLoginResponse.AccountId == (Profile.Instance.UserInfo?.id ?? 0))
                    {
                        LogService.Instance.Info("User is already logged in");
                        return;
                    }

                    if (QuestionBox.ShowLocalized("Logout", "Logout"))
                    {
                        LogService.Instance.Info("Log out initiated");
                        // Awaiting the command runs LogOut, which on success makes a new
                        // LoginWindow the main window, so the LoginWindow cast further down finds
                        // it.
                        await LogOutCommand.ExecuteAsync();
                    }
                    // Declining the prompt, a running product or a failed logout each leave
                    // IsLoggedIn true, and the login stops here.
                    if (Profile.Instance.IsLoggedIn)
                    {
                        LogService.Instance.Warning(
                            "Portal login error: Failed to process portal login cause user is still logged in");
                        return;
                    }
                }

                // The main window must be a LoginWindow at this point, either because nobody was
                // logged in or because the logout above installed one.
                var loginWnd = Application.Current.MainWindow as LoginWindow;
                if (loginWnd == null)
                {
                    LogService.Instance.Warning("Portal login error: Main window is not a log in screen");
                    return;
                }

                try
                {
                    LogService.Instance.Debug("Login by token initiated");
                    // Busy is set before the domain changes and the request is sent. The finally
                    // restores Ok on every exit from this block, including the null-response
                    // return and any exception.
                    Profile.Instance.Status = ProfileStatus.Busy;
                    // The API domain changes only when the token carried one; otherwise the
                    // current domain is reused.
                    if (!string.IsNullOrEmpty(domain))
                        RestApi.API.Domain = domain;
                    var resp = await RestApi.API.LoginByToken(token,preLoginResponse.AccountId);
                    if (resp == null)
                    {
                        LogService.Instance.Warning("Portal login error: failed to login by token");
                        return;
                    }
                    Profile.Instance.PortalLogin(resp);

                    // The new main window becomes Application.Current.MainWindow before components
                    // and the window are initialized, and the login window closes only after the
                    // new one is shown.
                    var mainWnd = new MainWindow();
                    Application.Current.MainWindow = mainWnd;
                    await ComponentManager.Instance.Initialize();
                    await mainWnd.Initialize();
                    mainWnd.Show();
                    loginWnd.Close();

                    LogService.Instance.Debug("Portal login finished successfully");
                }
                finally
                {
                    Profile.Instance.Status = ProfileStatus.Ok;
                }
            }
            catch (Exception e)
            {
                // Only the message is logged. Exceptions from any step, including those raised
                // after the inner finally has reset Status, stop here.
                LogService.Instance.Warning(e.Message);
            }
        }

        public AsyncDelegateCommand<Product> RunProductDefaultCommand { get; }

        /// <summary>
        /// Selects the product before the checks, so it stays selected even when ShowEULAandBuy
        /// refuses, and starts the product only when that method returns true.
        /// </summary>
        private static async Task RunProductDefault(Product product)
        {
            if (product == null)
            {
                return;
            }

            ProductsList.Instance.SelectedItem = product;
            if (!await ShowEULAandBuy(product))
            {
                return;
            }

            await product.RunDefault();
        }
        
        public AsyncDelegateCommand<Product> ShowEULAandBuyCommand { get; }

        /// <summary>
        /// Returns true only after every agreement returned for the product has been accepted and
        /// the product is owned, either already or through a free package obtained here. Each
        /// failing step logs, shows a localized message where it has one, and sends a game-start
        /// statistic with its own numeric code before returning false.
        /// </summary>
        public static async Task<bool> ShowEULAandBuy(Product parameter)
        {
            var product = parameter;
            LogService.Instance.Info("acquiring EULA list");
            EULAListResponse listResponse;
            try
            {
                listResponse = await RestApi.API.GetEULA2List(product.Id);
            }
            catch (Exception e)
            {
                LogService.Instance.Warning($"Error acquiring EULA list for {product.Name}. Reason: {e.Message}");
                MessageBox.ShowLocalized("Error.EULA", e.Message);
                return false;
            }

            // A null response or an empty eula collection skips the agreement dialogs entirely.
            if (listResponse != null && listResponse.eula.Count() > 0)
            {
                foreach(var item in listResponse.eula)
                {
                    var eulaDlg = new EULA(item, product.Id)
                    {
                        Owner = MainWindow.Instance
                    }; 
                    MainWindow.Instance.FadeInDialog(eulaDlg);
                    // ShowDialog blocks until the dialog closes, so the fade-in and fade-out wrap
                    // each agreement, shown one at a time in list order. The first agreement whose
                    // DialogResult is false or null stops the loop.
                    eulaDlg.ShowDialog();
                    MainWindow.Instance.FadeOutDialog(eulaDlg);
                    if (eulaDlg.DialogResult != true)
                    {
                        RestApi.API.StatGameStart(parameter.Id, "", "error_prepare", 7);
                        return false;
                    }
                }
            }

            if (!product.project.flags.owned)
            {
                // A product that is not yet owned can be acquired only when it is flagged as
                // having a free pack and carries a package; otherwise the user gets a not-owned
                // message.
                if (product.project.flags.hasfreepack &&
                    product.project.package != null)
                {
                    var buyResult = false;
                    LogService.Instance.Info($"Trying to obtain package for {product.Name}");
                    {
                        try
                        {
                            buyResult = await RestApi.API.BuyPackage(product.project.package);
                        }
                        catch
                        {
                            RestApi.API.StatGameStart(parameter.Id, "", "error_prepare", 6);
                            LogService.Instance.Warning(
                                $"Error while trying to obtain {product.Name} package");
                        }
                    }
                    if (!buyResult)
                    {
                        RestApi.API.StatGameStart(parameter.Id, "", "error_prepare", 5);
                        MessageBox.ShowLocalized("Error.GameUnavailable", product.Name);
                        return false;
                    }
                    // Marks the product as owned in memory, so later calls on this product object
                    // skip the purchase step.
                    product.project.flags.owned = true;
                    LogService.Instance.Info($"Package for {product.Name} obtained successfully");
                }
                else
                {
                    MessageBox.ShowLocalized("Error.GameNotOwned", product.Name);
                    RestApi.API.StatGameStart(parameter.Id, "", "error_prepare", 4);
                    return false;
                }
            }
            return true;
        }

        public DelegateCommand CloseMainWindowCommand { get; }

        private void CloseMainWindow()
        {
            // MinimizeOnClose is a nullable bool in which null means the user has not chosen yet.
            // In that case the first-close dialog is shown and the setting is read again once it
            // closes, and the tray balloon appears only if the answer was to minimize.
            var minimizeOnClose = Settings.Instance.MinimizeOnClose;
            if (!minimizeOnClose.HasValue)
            {
                var firstCloseQuery = new FirstCloseQuery();
                MainWindow.Instance.ShowDialog(firstCloseQuery);
                minimizeOnClose = Settings.Instance.MinimizeOnClose;
                if (minimizeOnClose == true)
                {
                    MainWindow.Instance.ShowBalloon(MainWindow.Instance, new ShowBaloonArgs
                    {
                        Logo = null,
                        Header = Properties.Resources.ResourceManager.GetString("1CLauncher"),
                        Text = Properties.Resources.ResourceManager.GetString("WorkingInTray")
                    });
                }
            }

            // With minimizing chosen and the window not already minimized, it minimizes and hides
            // the taskbar button when ShowOnTaskBar is off. Closing an already minimized window,
            // or closing with the setting false or still null, exits instead.
            if (minimizeOnClose == true && MainWindow.Instance.WindowState != WindowState.Minimized)
            {
                MainWindow.Instance.WindowState = WindowState.Minimized;
                if (!Settings.Instance.ShowOnTaskBar)
                {
                    MainWindow.Instance.ShowInTaskbar = false;
                }
            }
            else
            {
                Exit();
            }
        }

        public DelegateCommand ExitCommand { get; }

        private void Exit()
        {
            MainWindow.Instance.Close();
        }

        public DelegateCommand<string> RunProductByIdCommand { get; }

        /// <summary>
        /// The id must be a decimal integer string: "42" matches the product whose Id is 42, and
        /// int.Parse runs for each item compared.
        /// </summary>
        private void RunProductById(string productId)
        {
            if (string.IsNullOrEmpty(productId))
            {
                return;
            }
            // Stored before the login check, so a request made while logged out stays pending for
            // ProcessProtocolCommands.
            _latestProductId = productId;
            if (!Profile.Instance.IsLoggedIn)
            {
                return;
            }

            var product = ProductsList.Instance.Items.FirstOrDefault(w => w.Id == int.Parse(productId));
            // A missing product passes null through to RunProductDefault, which returns at once.
            // The run is not awaited here, and the pending id is cleared whether or not a product
            // matched.
            if (RunProductDefaultCommand.CanExecute(product))
            {
                RunProductDefaultCommand.Execute(product);
            }

            _latestProductId = null;
        }

        public DelegateCommand<string> InstallProductByIdCommand { get; }

        /// <summary>
        /// Uses the same parsing and lookup as RunProductById, but a missing product returns
        /// silently and the found product is selected before the main window's Update_Click is
        /// invoked.
        /// </summary>
        private static void InstallProductById(string productId)
        {
            if (string.IsNullOrEmpty(productId))
            {
                return;
            }
            if (!Profile.Instance.IsLoggedIn)
            {
                return;
            }

            var product = ProductsList.Instance.Items.FirstOrDefault(w => w.Id == int.Parse(productId));
            if (product == null)
            {
                return;
            }

            ProductsList.Instance.SelectedItem = product;
            MainWindow.Instance.Update_Click(null, null);
        }

        public DelegateCommand<string> UninstallProductByIdCommand { get; }

        private static void UninstallProductById(string productId)
        {
            if (string.IsNullOrEmpty(productId))
            {
                return;
            }
            if (!Profile.Instance.IsLoggedIn)
            {
                return;
            }

            var product = ProductsList.Instance.Items.FirstOrDefault(w => w.Id == int.Parse(productId));
            if (product == null)
            {
                return;
            }

            ProductsList.Instance.SelectedItem = product;
            // As on the install path, selection happens before the product's own delete command
            // runs.
            product.DeleteProductCommand.Execute();
        }

        public DelegateCommand<string> ValidateProductByIdCommand { get; }

        private static void ValidateProductById(string productId)
        {
            if (string.IsNullOrEmpty(productId))
            {
                return;
            }
            if (!Profile.Instance.IsLoggedIn)
            {
                return;
            }

            var product = ProductsList.Instance.Items.FirstOrDefault(w => w.Id == int.Parse(productId));
            if (product == null)
            {
                return;
            }
            // Unlike the install, uninstall and open commands, validation leaves the current
            // selection unchanged.
            product.ValidateInstalledProductCommand.Execute();
        }

        public DelegateCommand<string> OpenProductByIdCommand { get; }

        private static void OpenProductById(string productId)
        {
            if (string.IsNullOrEmpty(productId))
            {
                return;
            }
            if (!Profile.Instance.IsLoggedIn)
            {
                return;
            }

            var product = ProductsList.Instance.Items.FirstOrDefault(w => w.Id == int.Parse(productId));
            if (product == null)
            {
                return;
            }
            // Opening only changes the list selection; nothing is installed or run.
            ProductsList.Instance.SelectedItem = product;
        }

        public DelegateCommand ClearCacheCommand { get; }

        /// <summary>
        /// Deletes each top-level file in the cache folder except the one named "token", and
        /// subfolders are not entered. Per-file delete errors are ignored, so the success message
        /// appears even if some files remain.
        /// </summary>
        private static void ClearCache()
        {
            try
            {
                LogService.Instance.Info("User requested clear cache");
                if (System.IO.Directory.Exists(Settings.CacheFolder))
                {
                    // The file list is collected with ToList before any deletion, so files are not
                    // removed while the directory enumeration is still in progress.
                    foreach (var fileName in System.IO.Directory.EnumerateFiles(Settings.CacheFolder).ToList())
                    {
                        if (System.IO.Path.GetFileName(fileName) == "token")
                        {
                            continue;
                        }

                        try
                        {
                            System.IO.File.Delete(fileName);
                        }
                        catch
                        {
                        }
                    }
                }
                
                MessageBox.ShowLocalized("Message.CacheCleared");
                LogService.Instance.Info("Cache cleared successfully");
            }
            catch (Exception e)
            {
                LogService.Instance.Error(e.Message);
            }
        }

        public AsyncDelegateCommand ClearInstallCacheCommand { get; }

        /// <summary>
        /// Clears the download manager's cache and redundant files first, then deletes the
        /// top-level files in the component cache folder. Files that fail to delete are collected,
        /// and any such failure replaces the success message with an error listing them. An
        /// exception from the download manager steps skips the rest and is only logged.
        /// </summary>
        private static async Task ClearInstallCache()
        {
            try
            {
                LogService.Instance.Info("User requested clear install cache");
                var errorFiles = new List<string>();
                await DownloadManager.Instance.ClearCache();
                DownloadManager.Instance.ClearRedundantFiles();
                if (System.IO.Directory.Exists(Settings.ComponentCacheFolder))
                {
                    foreach (var fileName in System.IO.Directory.EnumerateFiles(Settings.ComponentCacheFolder).ToList())
                    {
                        try
                        {
                            System.IO.File.Delete(fileName);
                        }
                        catch
                        {
                            errorFiles.Add(fileName);
                        }
                    }
                }

                if (errorFiles.Count > 0)
                {
                    LogService.Instance.Warning($"Install cache cleared partially. {errorFiles.Count} cannot be deleted at this time:\n {string.Join(",\n", errorFiles)}");
                    MessageBox.ShowLocalized("Error.ClearCache", string.Join(",\n", errorFiles));
                    return;
                }
                LogService.Instance.Info("Install cache cleared successfully");
                MessageBox.ShowLocalized("Message.InstallCacheCleared");
            }
            catch (Exception e)
            {
                LogService.Instance.Error(e.Message);
            }
        }

        public DelegateCommand ResetToDefaultsCommand { get; }

        /// <summary>
        /// Resets and saves first, then raises a change notification for each public property name
        /// that reflection finds on Settings, so anything bound to Settings.Instance is told to
        /// read its values again.
        /// </summary>
        private static void ResetToDefaults()
        {
            try
            {
                LogService.Instance.Info("User requested settings reset");
                Settings.ResetToDefaults();
                Settings.SaveToFile();
                foreach (var p in typeof(Settings).GetProperties())
                {
                    Settings.Instance.OnPropertyChanged(p.Name);
                }
                LogService.Instance.Info("User settings reseted successfully");
            }
            catch (Exception e)
            {
                LogService.Instance.Error(e.Message);
            }
        }
    }
}
