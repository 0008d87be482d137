/*
 * Exposes a lazily created, process-wide protocol handler that maps command names to commands,
 * most of them taken from the main view model singleton, and falls back to a warning-logging
 * command for unrecognised names. Reading Instance for the first time builds the map, so
 * MainViewModel.Instance must already be usable at that point. Register and HandleStartup defer to
 * the base class but log any exception as a warning instead of passing it to the caller. The
 * message command shows its text in a balloon on the main window.
 */
using Core.Logger;
using Core.MVVM.Commands;
using Launcher.ViewModels;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace Launcher.Services
{
    public sealed class LauncherProtocolService : ProtocolService
    {
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Marked volatile so that a thread reading a non-null value through the double-checked
        /// lock sees a fully constructed instance.
        /// </summary>
        private static volatile LauncherProtocolService _instance;

        public static LauncherProtocolService Instance
        {
            get
            {
                // The outer check skips the lock once the instance exists, and the inner check
                // stops two threads that both saw null from each building one.
                if (_instance == null)
                {
                    lock (SyncRoot)
                    {
                        if (_instance == null)
                        {
                            _instance = new LauncherProtocolService();
                        }
                    }
                }

                return _instance;
            }
        }

        protected override Dictionary<string, ICommand> CommandCollection { get; }
        protected override ICommand UnknownCommand { get; }

        private LauncherProtocolService()
        :base("games1c", null)
        {
            UnknownCommand = new DelegateCommand(UnknownCommandImpl);
            ShowMessageCommand = new DelegateCommand<string>(ShowMessage);
            // The dictionary uses the default comparer, so keys match case-sensitively, and a
            // duplicate key here would throw during construction. It stores the command references
            // the view model holds at this moment, so replacing a command property on the view
            // model later is not reflected here.
            CommandCollection = new Dictionary<string, ICommand>
            {
                { "run", MainViewModel.Instance.RunProductByIdCommand },
                { "message", ShowMessageCommand },
                { "install", MainViewModel.Instance.InstallProductByIdCommand },
                { "uninstall", MainViewModel.Instance.UninstallProductByIdCommand },
                { "validate", MainViewModel.Instance.ValidateProductByIdCommand },
                { "open", MainViewModel.Instance.OpenProductByIdCommand },
                { "logout", MainViewModel.Instance.LogOutCommand },
                { "login", MainViewModel.Instance.LogInWithPortalTokenCommand },
                { "clearcache", MainViewModel.Instance.ClearCacheCommand },
                { "clearinstallcache", MainViewModel.Instance.ClearInstallCacheCommand },
                { "resetsettings", MainViewModel.Instance.ResetToDefaultsCommand },
            };
        }

        public DelegateCommand<string> ShowMessageCommand { get; set; }
        
        /// <summary>
        /// Dispatcher.Invoke runs the balloon on the UI thread and blocks the caller until it
        /// finishes. If the main window is not a MainWindow, the message is dropped without notice.
        /// </summary>
        private static void ShowMessage(string message)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if(Application.Current.MainWindow is MainWindow mainWindow)
                {
                    mainWindow.ShowBalloon(null, new ShowBaloonArgs { Header = "Test protocol message", Text = message });
                }
            });
        }

        /// <summary>
        /// A failure in the base registration is only logged, so startup continues without the
        /// protocol being registered.
        /// </summary>
        public override void Register(string exePath = null)
        {
            try
            {
                base.Register(exePath);
            }
            catch (Exception ex)
            {
                LogService.Instance.Warning(ex.Message);
            }
        }

        /// <summary>
        /// As with Register, the caller never sees an exception here, only the logged warning
        /// message.
        /// </summary>
        public override void HandleStartup()
        {
            try
            {
                base.HandleStartup();
            }
            catch (Exception ex)
            {
                LogService.Instance.Warning(ex.Message);
            }

        }

        private static void UnknownCommandImpl()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                LogService.Instance.Warning("Unknown protocol command");
            });
        }
    }
}
