/*
 * Runs the launcher's login window. On load it applies command-line switches, swaps in a staged
 * UpdateAgent folder, may check for a launcher update, and tries pre-authorization before binding
 * the profile. A manual login goes through Login_Click, which accepts an optional domain prefix
 * and opens the main window on success. After three wrong-credential results, Login_Click disables
 * entry for three seconds. LoginEnabled combines two flags: CredentialsValidated, which is
 * recomputed on every login or password edit, and TimerElapsed, which the lockout clears and a
 * one-shot timer sets again.
 */
using _belraDex.Public;
using Core.Logger;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace Launcher
{
    /// <summary>
    /// Interaction logic for LoginWindow.xaml
    /// </summary>
    public sealed partial class LoginWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// One constant sets both the number of wrong results before lockout and, multiplied by
        /// 1000, the lockout length: 3 gives 3000 ms.
        /// </summary>
        const int WRONG_CREDENTIALS_TRESHOLD = 3;

        /// <summary>
        /// A System.Timers.Timer raises Elapsed on a thread-pool thread, so TimerElapsed and the
        /// LoginEnabled notification are set off the UI thread.
        /// </summary>
        System.Timers.Timer LoginAttemptTimer;
        /// <summary>
        /// Nothing in this class resets the count, so every wrong-credential result from the third
        /// one on starts the lockout again.
        /// </summary>
        int LoginAttemptCount;
        bool CredentialsValidated;
        bool TimerElapsed;
        /// <summary>
        /// Bound by EnterButton once the load handler sets its DataContext. It also gates the
        /// Return key in the password box.
        /// </summary>
        public bool LoginEnabled { get { return CredentialsValidated && TimerElapsed; } }


        public event PropertyChangedEventHandler PropertyChanged;


        /// <summary>
        /// The null check lets the event be raised even when nothing is subscribed.
        /// </summary>
        void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public LoginWindow()
        {
            LogService.Instance.Info("Starting belraDex");

            // Setting language
            if (Settings.Instance.Locale != null)
            {
                LogService.Instance.Info("Applying language pack '" + Settings.Instance.Locale + "'");
                // This runs before InitializeComponent, so resources loaded there use the chosen
                // UI culture. An unknown locale name makes CultureInfo throw out of the
                // constructor.
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(Settings.Instance.Locale);
            }


            Loaded += LoginWindow_Loaded;

            LoginAttemptCount = 0;
            CredentialsValidated = false;
            LoginAttemptTimer = new System.Timers.Timer(WRONG_CREDENTIALS_TRESHOLD * 1000);
            // With AutoReset off, each Start gives exactly one Elapsed.
            LoginAttemptTimer.AutoReset = false;
            LoginAttemptTimer.Elapsed += (s, e) => { TimerElapsed = true; NotifyPropertyChanged("LoginEnabled"); };
            // Starts true, so at first only the field check gates login.
            TimerElapsed = true;

            InitializeComponent();
        }

        private async void LoginWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Profile.Instance.Status = ProfileStatus.Busy;
            Keyboard.Focus(Login);

            // Анализ строки запуска
            if (Environment.GetCommandLineArgs().Length > 2 && Environment.GetCommandLineArgs()[1] == "-region")
            {
                // Element 0 is the executable path, so -region is honoured only as the first
                // switch with a value after it.
                RestApi.API.Domain = Environment.GetCommandLineArgs()[2];
            }

            // Здоровье лаунчера
            var exeVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);

            // Если в корневом каталоге лаунчера есть папка _UpdateAgent, значит обновляем UpdateAgent и удаляем её

            try
            {
                // These are relative paths, resolved against the current working directory. The
                // sequence moves the current agent aside, moves the staged one in, then deletes
                // the old copy. Any failure is only logged, and loading continues.
                if (Directory.Exists("_UpdateAgent"))
                {
                    LogService.Instance.Info("Updating UpdateAgent");
                    if (Directory.Exists("UpdateAgent"))
                    {
                        // A folder left by an earlier failed delete would make the move throw.
                        if (Directory.Exists("UpdateAgent_Old"))
                            Directory.Delete("UpdateAgent_Old", true);
                        Directory.Move("UpdateAgent", "UpdateAgent_Old");
                    }

                    Directory.Move("_UpdateAgent", "UpdateAgent");

                    if (Directory.Exists("UpdateAgent_Old"))
                    {
                        Directory.Delete("UpdateAgent_Old", true);
                    }
                }
            }

            catch(Exception ex)
            {
                LogService.Instance.Warning(ex.Message);
            }

            // Признак обновления
            bool isNoUpdateMode = false;

            // Анализ параметров запуска
            foreach (var arg in Environment.GetCommandLineArgs())
            {
                // Unlike -region, -noupdate and -devmode are matched in any position.
                if (arg == "-noupdate")
                {
                    isNoUpdateMode = true;
                }

                if (arg == "-devmode")
                {
                    Settings.DevMode = true;
                }
            }

            if (!isNoUpdateMode)
            {
                // When the check returns true, the update agent is started, and the window goes on
                // loading afterwards.
                if (await UpdateChecker.Check(
                    exeVersion.FileMajorPart,
                    exeVersion.FileMinorPart,
                    exeVersion.FileBuildPart,
                    exeVersion.FilePrivatePart))
                {
                    UpdateChecker.StartUpdateAgent("launcherbeta", null);
                }
            }

            // When users has token, try to autologin
            RestApi.API.LongTermToken = Profile.Instance.LongTermToken;
            RestApi.API.HWid = Profile.Instance.HwId;
            // The process id is sent as a decimal string.
            RestApi.API.PId = System.Diagnostics.Process.GetCurrentProcess().Id.ToString();
            RestApi.API.Language = Settings.Instance.Locale;

            // A full pre-authorization starts a login from inside this call, and that login may
            // close the window.
            await PreAuth();


            // Binding
            DataContext = Profile.Instance;
            // The window binds to the profile, while the button binds to this object to read
            // LoginEnabled.
            EnterButton.DataContext = this;
        }

        private async void Login_Click(object sender, RoutedEventArgs e)
        {
            // Overriding domain
            if (Login.Text.Contains(":"))
            {
                var args = Login.Text.Split(':');
                // Only exactly one colon counts as a domain override. For example, "srv:user@mail"
                // sets Domain to "srv" and the login to "user@mail". Text with two colons is left
                // alone. Rewriting Login.Text raises OnLoginChanged, which checks the credentials
                // again.
                if (args.Length == 2)
                {
                    RestApi.API.Domain = args[0];
                    Login.Text = args[1];
                }
            }

            // Anything else - valid login
            LogService.Instance.Info("Attempting to login to " + RestApi.BaseSiteURL);
            // IsChecked is a bool?, so null counts as unchecked.
            var entity = await Profile.Instance.LogIn(Login.Text, Password.Password, AutoSign.IsChecked == true);
            if (entity != null)
            {
                Profile.Instance.Status = ProfileStatus.Busy;

                LogService.Instance.Info("Authorization succeded");
                MainWindow window = new MainWindow();
                // Components are initialized before the main window, and both are awaited before
                // this window closes.
                await Components.ComponentManager.Instance.Initialize();
                await window.Initialize();
                Application.Current.MainWindow = window;
                Close();
                window.Show();

                Profile.Instance.Status = ProfileStatus.Ok;

                RestApi.API.StatLogin(Settings.Instance.ApplicationVersion, Profile.Instance.Id, StatLoginReason.Ok, 0);
            }

            // The status is read after the attempt. A failure with any other status neither counts
            // toward lockout nor starts it.
            if (Profile.Instance.Status == ProfileStatus.WrongCredentials)
            {
                LoginAttemptCount++;
                // For example, the third wrong result brings the count to 3, clears TimerElapsed,
                // and disables login for 3 s.
                if (LoginAttemptCount >= WRONG_CREDENTIALS_TRESHOLD)
                {
                    TimerElapsed = false;
                    NotifyPropertyChanged("LoginEnabled");
                    LoginAttemptTimer.Start();
                }
            }

        }

        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Dragging the image with the left button moves the borderless window.
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }

        private void PasswordBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Return only logs in when the button itself would be enabled.
            if (e.Key == Key.Return && LoginEnabled)
                Login_Click(sender, new RoutedEventArgs());
        }

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Return in the login box moves focus to the password box instead of submitting.
            if (e.Key == Key.Return)
                Password.Focus();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            RestApi.API.StatLogin(Settings.Instance.ApplicationVersion, Profile.Instance.Id, StatLoginReason.Cancel, 0);
            // The cancel statistic is sent and then the whole process ends, not only this window.
            Environment.Exit(0);
        }

        private void Minimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        #region Events
        void FadeInDialog(Window window)
        {
            var blur = new System.Windows.Media.Effects.BlurEffect() { RenderingBias = RenderingBias.Performance };
            // The blur radius animates to 15 and the grid opacity to 0.5, both over 250 ms.
            DoubleAnimation blurAnimation = new DoubleAnimation(15, TimeSpan.FromMilliseconds(250));
            blur.BeginAnimation(BlurEffect.RadiusProperty, blurAnimation);
            this.Effect = blur;
            DoubleAnimation fadeAnimation = new DoubleAnimation(0.5, TimeSpan.FromMilliseconds(250));
            MainGrid.BeginAnimation(Grid.OpacityProperty, fadeAnimation);
        }
        void FadeOutDialog(Window window)
        {
            DoubleAnimation animation = new DoubleAnimation(1, TimeSpan.FromMilliseconds(250));
            MainGrid.BeginAnimation(Grid.OpacityProperty, animation);
            DoubleAnimation blurAnimation = new DoubleAnimation(1, TimeSpan.FromMilliseconds(250));
            // This relies on the Effect set by FadeInDialog. The radius goes back to 1 rather than
            // 0, and the effect stays attached.
            this.Effect.BeginAnimation(BlurEffect.RadiusProperty, blurAnimation);
        }
        internal void ShowDialog(Window window)
        {
            window.Owner = this;
            FadeInDialog(window);
            // ShowDialog blocks until the dialog closes, so the fade-out runs afterwards.
            window.ShowDialog();
            FadeOutDialog(window);
        }

        private void Login1C_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new WebAuthorizeDialog();
            ShowDialog(dialog);
            // Success is judged by IsLoggedIn, not by the dialog's result.
            if (Profile.Instance.IsLoggedIn)
            {
                RestApi.API.StatLogin(Settings.Instance.ApplicationVersion, Profile.Instance.Id, StatLoginReason.Ok1C, 0);
                Close();
            }
        }

        private void CreateAccount_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The registration page is always opened over http, on the current base site.
            ExternalLink.SafeOpen("http://" + RestApi.BaseSiteURL + "/registration");
            RestApi.API.StatLogin(Settings.Instance.ApplicationVersion, Profile.Instance.Id, StatLoginReason.RegClick, 0);
        }
        #endregion

        async Task PreAuth()
        {
            // A null result means there is no pre-authorization, and the form is left empty.
            var profile = await Profile.Instance.PreAuthorize();
            if (profile != null)
            {
                Login.Text = profile.login;

                // Full pre-auth overrides login procedures
                if (profile.mode == AuthMode.Full)
                {
                    LogService.Instance.Info("Full Pre-Authorization succeded");
                    Login.Text = profile.login;
                    // This is placeholder text, so the form looks filled in.
                    Password.Password = "***********";
                    AutoSign.IsChecked = true;
                    // Login_Click is async void and is not awaited, so PreAuth returns before the
                    // login finishes.
                    Login_Click(this, new RoutedEventArgs());
                }
                else
                {
                    LogService.Instance.Info("Partial Pre-Authorization succeded");
                }

            }
        }

        private void ForgotPassword_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ExternalLink.SafeOpen("http://" + RestApi.BaseSiteURL + "/forgot_password");
            RestApi.API.StatLogin(Settings.Instance.ApplicationVersion, Profile.Instance.Id, StatLoginReason.RemCrClick, 0);
        }

        private void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            // The rule is a non-empty login containing "@" plus a non-empty password.
            // OnLoginChanged repeats the same rule.
            CredentialsValidated = Login.Text.Length > 0 && Login.Text.Contains("@") && Password.Password.Length > 0;
            NotifyPropertyChanged("LoginEnabled");
        }

        private void OnLoginChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // The login text is read from the control that raised the event, and is empty if that
            // control is not a TextBox.
            var login = (e.OriginalSource as TextBox)?.Text ?? "";
            CredentialsValidated = (login.Length > 0 && login.Contains("@") && Password.Password.Length > 0);
            NotifyPropertyChanged("LoginEnabled");
        }
    }
}
