/*
 * Code-behind for the launcher's main window. The constructor applies saved size and position, and
 * Initialize loads the user profile and product list, routes product balloon events to the tray
 * icon and starts an hourly launcher update check. Selecting a game records it in Settings,
 * activates that product and slides its ads panel in. The install, update, run and pause handlers
 * all act on ProductsList.Instance.SelectedItem, and modal child windows go through ShowDialog,
 * which blurs and dims the main grid around the call. The static Instance field lets other code
 * minimize or raise the window through the dispatcher; it is set in the constructor and cleared in
 * Closed, and closing is refused while a game runs.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

using _belraDex.Public;
using Core.Logger;
using Downloader;
using H.NotifyIcon;
using Launcher.Theme;
using Launcher.ViewModels;
using Path = System.IO.Path;
using Application = System.Windows.Application;
using Control = System.Windows.Controls.Control;
using ListView = System.Windows.Controls.ListView;
using MenuItem = System.Windows.Controls.MenuItem;
using Timer = System.Timers.Timer;

namespace Launcher
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public sealed partial class MainWindow : Window, INotifyPropertyChanged
	{
		#region Static

		/// <summary>
		/// Turns dialog boxes of a WPF WebBrowser off or on. It reaches the underlying COM browser
		/// object through IOleServiceProvider and sets its Silent property by late-bound IDispatch.
		/// </summary>
		public static class BrowserHandler
		{
			/// <summary>
			/// Parsed into Guids for QueryService: the first names the service to query, the second
			/// the interface wanted back.
			/// </summary>
			private const string IWebBrowserAppGUID = "0002DF05-0000-0000-C000-000000000046";
			private const string IWebBrowser2GUID = "D30C1661-CDAF-11d0-8A3E-00C04FC9E26E";

			/// <summary>
			/// The provider comes from browser.Document, so when Document is null or does not
			/// implement the interface the method returns without doing anything.
			/// </summary>
			public static void SetSilent(System.Windows.Controls.WebBrowser browser, bool silent)
			{
				// A null browser is logged and shown to the user as a lost connection, and the
				// call then returns with nothing changed.
				if (browser == null)
				{
					LogService.Instance.Warning("No Internet Connection");
					MessageBox.Show("No Internet Connection");
					return;
                }
					
				var serviceProvider = browser.Document as IOleServiceProvider;
				if (serviceProvider != null)
				{
					var IID_IWebBrowserApp = new Guid(IWebBrowserAppGUID);
					var IID_IWebBrowser2 = new Guid(IWebBrowser2GUID);

					object webBrowser2;
					// PreserveSig means a failed query does not throw and its HRESULT is ignored
					// here; only a non-null out object is acted on.
					serviceProvider.QueryService(ref IID_IWebBrowserApp, ref IID_IWebBrowser2, out webBrowser2);

					// PutDispProperty makes the reflection call go through IDispatch, so no typed
					// interop wrapper for the browser is needed.
					webBrowser2?.GetType().InvokeMember("Silent", System.Reflection.BindingFlags.Instance
																   | System.Reflection.BindingFlags.Public
																   | System.Reflection.BindingFlags.PutDispProperty,
														null, webBrowser2, new object[] { silent });
				}
			}
        }

        /// <summary>
        /// Minimal COM declaration of the service-provider interface; the cast in SetSilent
        /// succeeds only if this Guid matches the COM interface ID.
        /// </summary>
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("6D5140C1-7436-11CE-8034-00AA006009FA")]
        public interface IOleServiceProvider
        {
            /// <summary>
            /// Returns the HRESULT as an int instead of throwing; the out object is marshalled as
            /// IDispatch so it can be driven by reflection.
            /// </summary>
            [PreserveSig]
            int QueryService([In] ref Guid guidService, [In] ref Guid riid, [MarshalAs(UnmanagedType.IDispatch)] out object ppvObject);
        }
    }

	#endregion

    public sealed partial class MainWindow
    {
        /// <summary>
        /// Created and started in Initialize and disposed in MainWindow_Closed; it stays null until
        /// Initialize runs.
        /// </summary>
        private System.Timers.Timer SelfUpdateTimer;
		/// <summary>
		/// Set by the constructor and cleared in MainWindow_Closed. The static Minimize and
		/// BringToFront use it without a null check, so they only work while this window is open.
		/// </summary>
		internal static MainWindow Instance;

		/// <summary>
		/// Holds a single FriendsWindow between clicks; FriendsClick sets it back to null when that
		/// window closes.
		/// </summary>
		public FriendsWindow Friends { get; set; }

		#region INotifyPropertyChanged

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Raises PropertyChanged for bindings; Initialize sets GamePanel's DataContext to this
		/// window.
		/// </summary>
		private void NotifyPropertyChanged(string propertyName)
		{
			this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

        #endregion

        private void ViewerWebBrowserControlView_Navigated(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
        }

        #region Constructor/Destructor

        public MainWindow()
        {
			// Assigned first, so Instance is already set while InitializeComponent runs.
			Instance = this;

            this.InitializeComponent();

            // Only the window state changes here; hiding the taskbar button is done by Minimize,
            // which the constructor does not call.
            if (Settings.Instance.StartMinimized)
                this.WindowState = WindowState.Minimized;

            // Saved values are applied only when in range, otherwise the XAML defaults stay. Size
            // must lie within Min and Max, and Left and Top must be at least 0 and below the
            // virtual screen size. For example, a saved Left of -20 is ignored, and Left 1500 on a
            // 1920-wide virtual screen is kept.
            if (Settings.Instance.Width >= this.MinWidth && Settings.Instance.Width <= this.MaxWidth)
                this.Width = Settings.Instance.Width;
            if (Settings.Instance.Height >= this.MinHeight && Settings.Instance.Height <= this.MaxHeight)
                this.Height = Settings.Instance.Height;

            if (Settings.Instance.Left >= 0 && Settings.Instance.Left < SystemParameters.VirtualScreenWidth)
                this.Left = Settings.Instance.Left;

            if (Settings.Instance.Top >= 0 && Settings.Instance.Top < SystemParameters.VirtualScreenHeight)
                this.Top = Settings.Instance.Top;

            this.Closed += this.MainWindow_Closed;
            this.Closing += this.MainWindow_Closing;
            // The version history window is queued with BeginInvoke, so it opens after Loaded
            // returns. CollapseGamesBar_Click toggles rather than collapses, so this collapses the
            // bar only if it starts wider than 128, and it stores CollapseGameList again.
            this.Loaded += (s, e) =>
              {
                  if (Settings.Instance.IsNeedToShowChanges)
                  {
                      this.Dispatcher.BeginInvoke(new Action(() =>
                      {
                          MainViewModel.Instance.ShowVersionHistoryWindowCommand.Execute();
                      }));
                  }
                  if (Settings.Instance.CollapseGameList)
                  {
                      CollapseGamesBar_Click(this, null);
                  }
              };

            // Removed again in MainWindow_Closed.
            this.GamesList.SelectionChanged += this.GamesList_SelectionChanged;

            // TestLabel is shown only when the API is not on its primary domain.
            if (!RestApi.API.IsPrimaryDomain)
                this.TestLabel.Visibility = Visibility.Visible;

            // Raises the process-wide limit on concurrent connections per host for
            // ServicePointManager-based requests; it applies to connections created after this
            // point.
            ServicePointManager.DefaultConnectionLimit = 100;
        }

        /// <summary>
        /// Closing is cancelled while any product is running. Otherwise the download cache is saved
        /// and installs are cancelled on the UI thread. A background thread then logs the exit and
        /// releases DownloadManager, while the UI thread polls IsFinalized behind a wait cursor.
        /// The window closes whether or not finalization finished.
        /// </summary>
        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            var game = ProductsList.Instance.RunningItem;
            if (game != null)
            {
                MessageBox.Show(string.Format(Properties.Resources.ResourceManager.GetString("Error.GameIsRunning"), game.Name));
                e.Cancel = true;
            }
            else
            {
                Mouse.OverrideCursor = Cursors.Wait;
                DownloadManager.Instance.SaveDownloadersCache();
                InstallManager.Instance.Cancel();
                Thread stopThread = new Thread(() => { RestApi.API.StatLogout(Profile.Instance.Id, StatLogoutReason.USER_EXIT); DownloadManager.Release(); });
                stopThread.Start();
                // i++ < 500 tests before incrementing, so there are at most 500 sleeps of 100 ms,
                // about 50 seconds of blocking the UI thread.
                int i = 0;
                while (!DownloadManager.IsFinalized && i++ < 500)
                {
                    Thread.Sleep(100);
                }
                Mouse.OverrideCursor = Cursors.Arrow;
            }
        }

        /// <summary>
        /// Stores the actual size and position, truncated to int, for the next constructor run. It
        /// then hides the tray icon and unhooks the handlers added in the constructor and in
        /// Initialize.
        /// </summary>
        private void MainWindow_Closed(object sender, EventArgs e)
        {
            Settings.Instance.Width = (int)this.ActualWidth;
            Settings.Instance.Height = (int)this.ActualHeight;
            Settings.Instance.Left = (int)this.Left;
            Settings.Instance.Top = (int)this.Top;
            Settings.SaveToFile();
            this.TrayIcon.Visibility = Visibility.Collapsed;
            this.GamesList.SelectionChanged -= this.GamesList_SelectionChanged;
            ProductsList.Instance.ShowBaloonEvent -= this.ShowBalloon;
            this.SelfUpdateTimer?.Dispose();

            // From here on, the static Minimize and BringToFront would dereference null.
            MainWindow.Instance = null;
        }

        #endregion Constructor/Destructor

        #region Initialization

        /// <summary>
        /// Order matters here. The balloon handler is attached before GetItemsList, so balloons
        /// raised while the list loads are shown. The timer handler is also called once directly,
        /// so the first update check does not wait an hour. Protocol commands are processed last,
        /// after the product list has loaded.
        /// </summary>
        public async Task Initialize()
        {
            // If the profile fetch fails, UserLabel stays unbound and the name field shows ERROR.
            if (await Profile.Instance.GetUserInfo())
                this.UserLabel.DataContext = Profile.Instance;
            else
                this.UserName.Text = "ERROR";
            ProductsList.Instance.ShowBaloonEvent += this.ShowBalloon;
            await ProductsList.Instance.GetItemsList();

            // run game from startup
            if (Environment.GetCommandLineArgs().Contains("-autostart"))
            {
                // With -autostart on the command line the window minimizes right after the product
                // list loads.
                Button_Click(this, null);
            }

            this.GamePanel.DataContext = this;

            // 3600000 ms is one hour, and AutoReset repeats it. A System.Timers timer raises
            // Elapsed on a thread-pool thread, so ShowBalloon has to marshal to the dispatcher.
            this.SelfUpdateTimer = new Timer(3600000);
            this.SelfUpdateTimer.AutoReset = true;
            this.SelfUpdateTimer.Elapsed += this.SelfUpdateTimer_Elapsed;
            this.SelfUpdateTimer.Start();

            // Null event args are fine here because the handler never reads them.
            SelfUpdateTimer_Elapsed(this, null);

            MainViewModel.Instance.ProcessProtocolCommands();
        }

        /// <summary>
        /// Once UpdateFound is set, later ticks return before any network call, although the timer
        /// keeps firing. The four file version parts of the running assembly are sent to
        /// UpdateChecker.Check; a true result sets the flag and shows a balloon without a logo.
        /// </summary>
        private async void SelfUpdateTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (MainViewModel.Instance.UpdateFound)
                return;
            var fileVersionInfo = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
            if (await UpdateChecker.Check(fileVersionInfo.FileMajorPart, fileVersionInfo.FileMinorPart, fileVersionInfo.FileBuildPart, fileVersionInfo.FilePrivatePart))
            {
                MainViewModel.Instance.UpdateFound = true;
                this.ShowBalloon(this, new ShowBaloonArgs
                {
                    Logo = null,
                    Header = Properties.Resources.ResourceManager.GetString("calreTec"),
                    Text = Properties.Resources.ResourceManager.GetString("UpdateFound")
                });
            }
        }

        /// <summary>
        /// Callable from any thread, such as product events or the timer. Dispatcher.Invoke blocks
        /// the caller until the popup is built on the UI thread, and the tray shows it with a fade
        /// for 5000 ms.
        /// </summary>
        public void ShowBalloon(object sender, ShowBaloonArgs e)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                PopupWindow popup = new PopupWindow();

                popup.GameIcon.Source = e.Logo;
                popup.GameName.Text = e.Header;
                popup.GameStatus.Text = e.Text;
                this.TrayIcon.ShowCustomBalloon(popup, System.Windows.Controls.Primitives.PopupAnimation.Fade, 5000);
            }));
        }

        #endregion

        #region Window Control Buttons

        /// <summary>
        /// DragMove runs until the left button is released. A double click then toggles between
        /// maximized and normal.
        /// </summary>
        private void ContentPresenter_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
            if (e.ClickCount == 2)
                if (this.WindowState == WindowState.Maximized)
                    this.WindowState = WindowState.Normal;
                else
                    this.WindowState = WindowState.Maximized;
        }

        /// <summary>
        /// Static so other code can minimize without a reference. Unless ShowOnTaskBar is set it
        /// also hides the taskbar button; TrayIcon_TrayMouseDoubleClick and BringToFront turn it
        /// back on.
        /// </summary>
        public static void Minimize()
        {
            Instance.Dispatcher.Invoke(new Action(() =>
            {
                Instance.WindowState = WindowState.Minimized;
                if (!Settings.Instance.ShowOnTaskBar)
                    Instance.ShowInTaskbar = false;
            }));
        }

        /// <summary>
        /// Initialize also calls this for -autostart with a null event argument, which Minimize
        /// never uses.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e) => Minimize();

        private void TrayIcon_TrayMouseDoubleClick(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Normal;
            this.ShowInTaskbar = true;
            this.Activate();
        }

        /// <summary>
        /// Unlike BringToForeground, this marshals through the dispatcher and does not call Show on
        /// a hidden window.
        /// </summary>
        public static void BringToFront()
        {
            Instance.Dispatcher.Invoke(new Action(() =>
            {
                Instance.WindowState = WindowState.Normal;
                Instance.ShowInTaskbar = true;
                Instance.Activate();
            }));
        }
        #endregion

        /// <summary>
        /// IsInstalling guards against repeat clicks while the awaits run, and once it is set the
        /// finally block resets it. Suspended products are rechecked with a forced version check
        /// and reinstalled. Uninstalled products must pass the system requirements check or the
        /// user's prompt, and then the EULA and purchase step, before the install dialog opens.
        /// Installed products update only if the EULA step passes and an update version is found;
        /// any exception is logged and reported as a download error.
        /// </summary>
        public async void Update_Click(object sender, RoutedEventArgs e)
        {
            var updateItem = ProductsList.Instance.SelectedItem;

            if (updateItem.IsInstalling)
                return;

            updateItem.IsInstalling = true;

            try
            {
                if (updateItem.ProductData.State == ProductState.Suspended)
                {
                    await updateItem.CheckForNewVersion(true);
                    await updateItem.Install();
                }
                else
                {
                    if (!updateItem.IsInstalled)
                    {
                        // The prompt appears only when the requirements check fails; answering No
                        // aborts, and a passing check skips the prompt.
                        if (!await updateItem.CheckSystemRequirements()
                            && !QuestionBox.ShowLocalized("querydialog.Attention", "Message.SystemRequirementsNotMatch",
                                                    "querydialog.Yes", "querydialog.No"))
                        {
                            return;
                        }

                        else if (!await Launcher.ViewModels.MainViewModel.ShowEULAandBuy(updateItem))
                        {
                            return;
                        }
                        else
                        {
                            // Must run before the stat call, which reads NewVersion.id.
                            await updateItem.GetInstallVersion();
                            RestApi.API.StatInstallStage(updateItem.Id, "install", "pending", "", "", updateItem.NewVersion.id, updateItem.ProductData.Build);
                            InstallGameWindow installWindow = new InstallGameWindow(updateItem);
                            // ShowDialog blocks until the install window closes, so IsInstalling
                            // stays true for that whole time.
                            ShowDialog(installWindow);
                        }
                    }
                    else if (await Launcher.ViewModels.MainViewModel.ShowEULAandBuy(updateItem) && await updateItem.GetUpdateVersion())
                    {
                        RestApi.API.StatInstallStage(updateItem.Id, "update", "pending", "", "", updateItem.NewVersion.id, updateItem.ProductData.Build);
                        await updateItem.Update();
                    }
                }
            }
            catch (Exception ex)
            {
                LogService.Instance.Warning("Error Installing " + updateItem.Name + ": " + ex.Message);

                MessageBox.ShowLocalized("Error.Downloading");
            }
            finally
            {
                if (updateItem != null)
                    updateItem.IsInstalling = false;
            }
        }

        private void Maximize_Click(object sender, RoutedEventArgs e)
        {
            if (WindowState == WindowState.Maximized)
                this.WindowState = WindowState.Normal;
            else
                this.WindowState = WindowState.Maximized;
        }

        /// <summary>
        /// Opens the profile page, the same target as EditProfile_Click.
        /// </summary>
        private void UserName_Click(object sender, MouseButtonEventArgs e) => ExternalLink.SafeOpen("http://" + RestApi.BaseSiteURL + "/profile");

        /// <summary>
        /// Animates a new BlurEffect on the whole window to radius 15 and MainGrid opacity to 0.5,
        /// both over 250 ms. Each call replaces any earlier effect, and the window argument is
        /// unused.
        /// </summary>
        internal void FadeInDialog(Window window)
        {
            var effect = new BlurEffect
            {
                RenderingBias = RenderingBias.Performance,
            };
            var daRadius = new DoubleAnimation(15, TimeSpan.FromMilliseconds(250));
            effect.BeginAnimation(BlurEffect.RadiusProperty, daRadius);
            Effect = effect;

            var da = new DoubleAnimation(0.5, TimeSpan.FromMilliseconds(250));
            MainGrid.BeginAnimation(OpacityProperty, da);
        }

        /// <summary>
        /// Animates opacity back to 1 and blur radius to 1 instead of removing the effect. It
        /// dereferences Effect directly, so FadeInDialog must have run first.
        /// </summary>
        internal void FadeOutDialog(Window window)
        {
            var da = new DoubleAnimation(1, TimeSpan.FromMilliseconds(250));
            MainGrid.BeginAnimation(OpacityProperty, da);

            var daRadius = new DoubleAnimation(1, TimeSpan.FromMilliseconds(250));
            Effect.BeginAnimation(BlurEffect.RadiusProperty, daRadius);
        }

        /// <summary>
        /// Makes this window the owner, blurs it, blocks in ShowDialog until the child closes, then
        /// fades the blur back out.
        /// </summary>
        internal void ShowDialog(Window window)
        {
            window.Owner = this;
            FadeInDialog(window);
            window.ShowDialog();
            FadeOutDialog(window);
        }

        /// <summary>
        /// Refused while a game runs. After a successful logout the LoginWindow becomes MainWindow
        /// before the loop, so the loop skips it and closes every other window. That includes this
        /// one, which runs MainWindow_Closing and MainWindow_Closed.
        /// </summary>
        private async void LogOut_Click(object sender, RoutedEventArgs e)
        {
            var game = ProductsList.Instance.RunningItem;
            if (game != null)
                MessageBox.Show(string.Format(Properties.Resources.ResourceManager.GetString("Error.GameIsRunning"), game.Name));
            else if (await Profile.Instance.LogOut())
            {
                LoginWindow loginWindow = new LoginWindow();
                Application.Current.MainWindow = loginWindow;
                loginWindow.Show();
                foreach (Window window in Application.Current.Windows)
                {
                    if (window != Application.Current.MainWindow)
                        window.Close();
                }
            }
        }

        /// <summary>
        /// Setting Topmost to true and then back to false lifts the window above others without
        /// leaving it pinned on top.
        /// </summary>
        public void BringToForeground()
        {
            if (this.WindowState == WindowState.Minimized || this.Visibility == Visibility.Hidden)
            {
                this.Show();
                this.WindowState = WindowState.Normal;
            }
            this.Activate();
            this.Topmost = true;
            this.Topmost = false;
            this.Focus();
        }

        /// <summary>
        /// Shows the AdsGears indicator while Activate runs. Afterwards the selected game's ads
        /// slide in from a 250 px left margin to 0 and fade from 0 to 1 over 500 ms, with an
        /// exponential ease-out of exponent 6.
        /// </summary>
        private async void GamesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Product selected = ProductsList.Instance.SelectedItem;

            if (selected == null)
                return;

            // Saved before Activate, so the last clicked game is stored even if a later selection
            // supersedes this one.
            Settings.Instance.LastSelectedGame = selected.Id;


            RunVariations.ItemsSource = selected.StartSettingsListWithoutDefault;

            this.AdsGears.Visibility = Visibility.Visible;
            this.AdsPanel.Visibility = Visibility.Collapsed;

            await selected.Activate();
            // A game selected while Activate ran shows its own ads instead.
            if (selected != ProductsList.Instance.SelectedItem)
                return;

            this.AdsPanel.Content = selected.AdsPanel.Component;

            this.AdsGears.Visibility = Visibility.Collapsed;
            this.AdsPanel.Visibility = Visibility.Visible;
            // Each newly shown ad strip starts scrolled to its left end.
            this.AdsPanel.ScrollToHorizontalOffset(0);


            var MarginAnimation = new ThicknessAnimation(new System.Windows.Thickness(250, 0, 0, 0), new System.Windows.Thickness(0, 0, 0, 0), TimeSpan.FromMilliseconds(500));
            MarginAnimation.EasingFunction = new ExponentialEase { Exponent = 6, EasingMode = EasingMode.EaseOut };
            this.AdsPanel.BeginAnimation(MarginProperty, MarginAnimation);

            var OpacityAnimation = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(500));
            this.AdsPanel.BeginAnimation(OpacityProperty, OpacityAnimation);
            e.Handled = true;
        }

        /// <summary>
        /// Converts wheel input to horizontal scrolling. One notch up (Delta 120) lowers the offset
        /// by 120 px, scrolling left, and a notch down scrolls right; the sender must be a
        /// ScrollViewer.
        /// </summary>
        private void ScrollViewer_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            (sender as ScrollViewer).ScrollToHorizontalOffset((sender as ScrollViewer).ContentHorizontalOffset - e.Delta);
            e.Handled = true;
        }

        /// <summary>
        /// Opens the same promo page as RedeemCode_Click.
        /// </summary>
        private void StackPanel_MouseUp_1(object sender, MouseButtonEventArgs e)
        {
            ExternalLink.SafeOpen("http://" + RestApi.BaseSiteURL + "/profile/promo");
        }

        /// <summary>
        /// Reuses one FriendsWindow. The Closed handler clears the property so the next click
        /// builds a new one, because a closed WPF window cannot be shown again.
        /// </summary>
        private void FriendsClick(object sender, MouseButtonEventArgs e)
        {
            if (Friends == null)
            {
                Friends = new FriendsWindow();
                Friends.Closed += (s2, e2) => { Friends = null; };
            }

            Friends.Show();
            Friends.Activate();
            Friends.Topmost = true;
            Friends.Topmost = false;
            Friends.Focus();
        }
        /// <summary>
        /// Shows the reconnect dialog modally, with the blur and dim of ShowDialog.
        /// </summary>
        public void ShowReconnectDialog()
        {
            ReconnectDialogWindow dialog = new ReconnectDialogWindow();
            dialog.Owner = Application.Current.MainWindow;
            ShowDialog(dialog);
        }

        /// <summary>
        /// Next is hidden at the right end (offset equals ScrollableWidth), Previous at the left
        /// end (offset 0), and both while the panel is collapsed. With a ScrollableWidth of 440, an
        /// offset of 220 shows both buttons.
        /// </summary>
        private void AdsPanel_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (e.HorizontalOffset == this.AdsPanel.ScrollableWidth || this.AdsPanel.Visibility == Visibility.Collapsed)
                this.NextAdButton.Visibility = Visibility.Hidden;
            else
                this.NextAdButton.Visibility = Visibility.Visible;

            if (e.HorizontalOffset == 0 || this.AdsPanel.Visibility == Visibility.Collapsed)
                this.PreviousAdButton.Visibility = Visibility.Hidden;
            else
                this.PreviousAdButton.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Moves in steps of 220 px; ScrollViewer clamps the offset, so a step past either end
        /// stops at that end.
        /// </summary>
        private void PreviousAdButton_Click(object sender, RoutedEventArgs e)
        {
            this.AdsPanel.ScrollToHorizontalOffset(this.AdsPanel.HorizontalOffset - 220);
        }

        private void NextAdButton_Click(object sender, RoutedEventArgs e)
        {
            this.AdsPanel.ScrollToHorizontalOffset(this.AdsPanel.HorizontalOffset + 220);
        }

        private void Pause_Click(object sender, RoutedEventArgs e)
        {
            ProductsList.Instance.SelectedItem.Pause();
        }

        /// <summary>
        /// The menu item's Header carries the StartSettings to run; a header of any other type
        /// becomes null through as and is passed on as null.
        /// </summary>
        private async void RunAs_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem && menuItem.Header != null)
                await ProductsList.Instance.SelectedItem.Run(menuItem.Header as StartSettings);
        }

        /// <summary>
        /// Does nothing for products without a site. For the product with Id 18, clicked from a
        /// Button, a region notice comes first, and a false result from it cancels. Failures
        /// opening the link are logged and reported.
        /// </summary>
        private void Details_Click(object sender, RoutedEventArgs e)
        {
            if (!String.IsNullOrEmpty(ProductsList.Instance.SelectedItem.project.site))
            {
                if (ProductsList.Instance.SelectedItem.Id == 18 && sender is System.Windows.Controls.Button && !QuestionBox.ShowLocalized("calreTec", "Message.NotAvailableInRegion", "Details", "querydialog.Ok", ProductsList.Instance.SelectedItem.Name))
                    return;

                try
                {
                    ExternalLink.SafeOpen(ProductsList.Instance.SelectedItem.WebSite);
                }
                catch(Exception ex)
                {
                    LogService.Instance.Warning("Error opening details for " + ProductsList.Instance.SelectedItem.Name + ": " + ex.Message);

                    MessageBox.ShowLocalized("Error.Requesting");
                }
            }
        }

        /// <summary>
        /// Opens the log file from the data folder with the program associated with it; if the file
        /// is missing, nothing happens.
        /// </summary>
        private void ShowLog_Click(object sender, RoutedEventArgs e)
        {
            string logFileName = Path.Combine(Settings.DataFolder, "1CLauncherLog.log");
            if (File.Exists(logFileName))
                System.Diagnostics.Process.Start(logFileName);
        }

        private void GamePanel_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Clearing the selection first means RunVariation_Click runs nothing unless an entry is
        /// picked during this opening of the popup.
        /// </summary>
        private void RunVariations_Click(object sender, RoutedEventArgs e)
        {
            RunVariations.SelectedItem = null;
            RunVariationsPopup.IsOpen = true;
        }

        private async void RunVariation_Click(object sender, MouseButtonEventArgs e)
        {
            if (RunVariations.SelectedItem != null)
                await ProductsList.Instance.SelectedItem.Run(RunVariations.SelectedItem as StartSettings);
        }

        /// <summary>
        /// Each link handler builds an http URL from RestApi.BaseSiteURL plus a path and hands it
        /// to ExternalLink.SafeOpen.
        /// </summary>
        private void EditProfile_Click(object sender, RoutedEventArgs e)
        {
            ExternalLink.SafeOpen("http://" + RestApi.BaseSiteURL + "/profile");
        }

        private void Forums_Click(object sender, RoutedEventArgs e)
        {
            ExternalLink.SafeOpen("http://" + RestApi.BaseSiteURL + "/forum");
        }
        private void WebSite_Click(object sender, RoutedEventArgs e)
        {
            ExternalLink.SafeOpen("http://" + RestApi.BaseSiteURL);
        }

        private void Support_Click(object sender, RoutedEventArgs e)
        {
            ExternalLink.SafeOpen("http://" + RestApi.BaseSiteURL + "/support");
        }

        private void ForumsMouseDown_Click(object sender, MouseButtonEventArgs e)
        {
            ExternalLink.SafeOpen("http://" + RestApi.BaseSiteURL + "/forum");
        }

        private void SupportMouseDown_Click(object sender, MouseButtonEventArgs e)
        {
            ExternalLink.SafeOpen("http://" + RestApi.BaseSiteURL + "/support");
        }

        /// <summary>
        /// Toggles the games column's MaxWidth between 200 and 78 over 150 ms, using 128 as the
        /// threshold, and stores the state for the Loaded handler. The animation holds its end
        /// value, so MaxWidth then reads 78 or 200, which is what the next toggle tests.
        /// </summary>
        private void CollapseGamesBar_Click(object sender, RoutedEventArgs e)
        {
            var animation = new DoubleAnimation();
            if (GamesPanel.MaxWidth > 128)
            {
                animation = new DoubleAnimation(200, 78, TimeSpan.FromMilliseconds(150));
                animation.AccelerationRatio = 1;
                GamesPanel.BeginAnimation(ColumnDefinition.MaxWidthProperty, animation);
                Settings.Instance.CollapseGameList = true;
            }
            else
            {
                animation = new DoubleAnimation(78, 200, TimeSpan.FromMilliseconds(150));
                animation.AccelerationRatio = 1;
                GamesPanel.BeginAnimation(ColumnDefinition.MaxWidthProperty, animation);
                Settings.Instance.CollapseGameList = false;
            }
        }

        private void StoreMouseDown_Click(object sender, MouseButtonEventArgs e)
        {
            ExternalLink.SafeOpen("http://" + RestApi.BaseSiteURL + "/games");
        }

        private void RedeemCode_Click(object sender, RoutedEventArgs e)
        {
            ExternalLink.SafeOpen("http://" + RestApi.BaseSiteURL + "/profile/promo");
        }

        /// <summary>
        /// Starts the external update agent with the current access token; the first argument is
        /// passed as given.
        /// </summary>
        private void UpdateFound_Click(object sender, MouseButtonEventArgs e)
        {
            UpdateChecker.StartUpdateAgent("launcherbeta", Profile.Instance.AccessToken);
        }

		/// <summary>
		/// Left Ctrl, Left Shift and F1 together open a TorrentWatchWindow, only for users in the
		/// dev region; each press opens another window.
		/// </summary>
		private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (Keyboard.IsKeyDown(Key.LeftCtrl) && Keyboard.IsKeyDown(Key.LeftShift) && e.Key == Key.F1 && Profile.Instance.IsUserDevRegion)
            {
                TorrentWatchWindow torrentsWatchWindow = new TorrentWatchWindow();
                torrentsWatchWindow.Show();
            }
        }
    }
}
