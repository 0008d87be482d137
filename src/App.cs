/*
 * Runs the launcher as a single-instance WPF app. Main sets up file logging, logs device info, and
 * runs the app inside a Sentry scope. On startup a named mutex tells whether this process came
 * first. A later process signals a named event, hands its startup to the protocol service and
 * exits. The first process keeps a background thread waiting on that event to bring its main
 * window forward. It then installs unhandled-exception handlers, loads settings, initializes the
 * REST API and protocol handling, and opens either the language-selection dialog or the login
 * window.
 */
using Core.Logger;
using Launcher.Properties;
using Launcher.Services;
using Sentry;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Application = System.Windows.Application;

namespace Launcher
{
    /// <summary>
    /// Логика взаимодействия для App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Every instance opens the event and mutex by these names, so the strings must stay the
        /// same for running instances to find each other.
        /// </summary>
        private const string UniqueEventName = "{095BF2C7-2BB4-4F04-8D1E-0D49043BE711}";
        private const string UniqueMutexName = "{A9123DB6-D356-4260-A171-261C658A5902}";

        /// <summary>
        /// Auto-reset event that a later process sets to ask this one to come to the front.
        /// </summary>
        private EventWaitHandle eventWaitHandle;
        private Mutex mutex;

        private void AppOnStartup(object sender, StartupEventArgs e)
        {
            // isOwned is true only for the process that created the mutex with initial ownership;
            // a later process gets false while the first still holds it.
            mutex = new Mutex(true, UniqueMutexName, out bool isOwned);
            eventWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset, UniqueEventName);

            if (!isOwned)
            {
                // Wakes the first instance's waiting thread so it shows its window.
                eventWaitHandle.Set();
                // The protocol service handles this process's startup before it shuts down, and
                // the return skips loading settings and opening any window.
                LauncherProtocolService.Instance.HandleStartup();
                Shutdown();
                return;
            }

            // NOTE: Don't change it
            GC.KeepAlive(mutex);

            // Loops for the life of the process; with auto-reset each Set wakes one wait, and
            // BringToForeground is posted to the UI thread because the window can only be touched
            // there.
            var thread = new Thread(() =>
            {
                while (eventWaitHandle.WaitOne())
                {
                    Current.Dispatcher.BeginInvoke((Action)(() =>
                        BringToForeground(Current.MainWindow)));
                }
            })
            {
                // A background thread does not keep the process alive once the UI shuts down.
                IsBackground = true
            };

            thread.Start();

            DispatcherUnhandledException += (object o, DispatcherUnhandledExceptionEventArgs args) =>
            {
                HandleException(args.Exception);
                // Marking it handled stops WPF from terminating on its own; HandleException then
                // shows the error and shuts down.
                args.Handled = true;
            };

            AppDomain.CurrentDomain.UnhandledException += (object o, UnhandledExceptionEventArgs args) =>
            {
                // The cast gives null when the thrown object is not an Exception, and the message
                // formatting in HandleException uses null-conditional access for that case.
                HandleException(args.ExceptionObject as Exception);
            };

            // Loaded before the render-mode check, the API user agent and the choice of first
            // window, all of which read Settings.Instance.
            Settings.LoadFromFile();

            if (Settings.Instance.DisableHardwareAcceleration)
            {
                // Process-wide switch, set before the first window is shown.
                RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
            }
            RestApi.Initialize();

            LauncherProtocolService.Instance.Register();
            LauncherProtocolService.Instance.HandleStartup();

            // ResetToDefaults never sets Locale, so a fresh settings file leaves it null and opens
            // the language dialog first.
            Current.MainWindow = Settings.Instance.Locale == null ? new LanguageSelectionDialog() : new LoginWindow();
            Current.MainWindow.Show();
        }

        [STAThread]
        public static void Main()
        {
            var app = new App();
            app.InitializeComponent();

            // Logging is configured before Run so that startup code can log. It keeps at most 3
            // archives, rolling daily or above 10 * 1024 * 1024 = 10,485,760 bytes, and reading
            // Settings.DataFolder creates the folder if needed.
            Logger.NLog.Configuration configuration = new Logger.NLog.Configuration
            {
                LogLevel = LogLevel.Importatnt,
                MessageLayout = "${date:universalTime=True:format=dd.MM.yyyy HH\\:mm\\:ss.fff} [${level}]: ${message}",
                ArchiveOptions = new Logger.NLog.ArchiveOptions
                {
                    MaxArchiveFiles = 3,
                    ArchiveDateFormat = "yyyyMMdd",
                    ArchiveAboveSize = 10 * 1024 * 1024,
                    ArchivePeriod = Logger.NLog.Period.Day
                },
                LogFolderPath = Settings.DataFolder,
                LogFileName = "1CLauncherLog"
            };
            Logger.NLog.NLogLogger.Instance.Init(configuration);

            // Registering with LogService routes every LogService.Instance call to this file
            // logger.
            LogService.Instance.AddLogger(Logger.NLog.NLogLogger.Instance);

            try
            {
                // A failure here only logs a warning; startup continues.
                HardwareId.LogDeviceInfo();
            }
            catch (Exception ex)
            {
                LogService.Instance.Warning($"Error aqquiring device info: {ex.Message}");
            }

            // Sentry stays initialized for the whole of Run and is disposed when Run returns.
            using (SentrySdk.Init("https://PUBLIC_KEY@errors.example/3"))
            {
                app.Run();
            }
        }

        /// <summary>
        /// Restores a minimized or hidden window before activating it; switching Topmost on and
        /// straight off raises the window above others without leaving it pinned on top.
        /// </summary>
        public static void BringToForeground(Window window)
        {
            if (window.WindowState == WindowState.Minimized || window.Visibility == Visibility.Hidden)
            {
                // Only a MainWindow gets its taskbar button back; other windows keep their
                // ShowInTaskbar value.
                if (window is MainWindow)
                {
                    window.ShowInTaskbar = true;
                }

                window.Show();
                window.WindowState = WindowState.Normal;
            }

            window.Activate();
            window.Topmost = true;
            window.Topmost = false;
            window.Focus();
        }

        private void HandleException(Exception exception)
        {
            SentrySdk.CaptureException(exception);

            string version = "{Unknown}";
            try
            {
                var fileVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                version = $"{fileVersion.FileMajorPart}.{fileVersion.FileMinorPart}.{fileVersion.FileBuildPart}.{fileVersion.FilePrivatePart}";
            }
            catch { }

            // Fallback formats are used when a resource is missing; the text takes {0} message and
            // {1} stack trace, the header takes {0} version.
            string unhandledExceptionText = Launcher.Properties.Resources.ResourceManager.GetString("Error.UnhandledException") ?? "No exception text! {0} {1}";
            string unhandledExceptionHeader = string.Format(Launcher.Properties.Resources.ResourceManager.GetString("Error.UnhandledExceptionHeader") ?? "No exception header! {0}", version);

            string message = string.Format(unhandledExceptionText, exception?.Message, exception?.StackTrace);
            System.Windows.MessageBox.Show(message, unhandledExceptionHeader);

            LogService.Instance.Warning($"{message}");
            // The handler may run on a worker thread; Shutdown must run on the UI thread.
            Dispatcher.Invoke(Shutdown);
        }
    }
}
