/*
 * Waits for a login completed outside the launcher. On load it connects a LoginListener and waits
 * on its static loginDone handle. When a result arrives, the profile logs in, a new MainWindow
 * becomes the application's main window, components and that window are initialized, and this
 * dialog closes. Closing the dialog or pressing any key reports a user cancel, cancels the
 * listener and closes the dialog.
 */
using _belraDex.Public;
using Launcher.Components;
using System;
using System.Windows;

namespace Launcher
{
    /// <summary>
    /// Логика взаимодействия для WebAuthorizeDialog.xaml
    /// </summary>
    public partial class WebAuthorizeDialog : Window
    {
        private LoginListener listener = null;
        public WebAuthorizeDialog()
        {
            InitializeComponent();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Cancel();
        }

        private void Cancel()
        {
            // The cancel is reported with the current application version and profile id before
            // the listener is stopped.
            RestApi.API.StatLogin(Settings.Instance.ApplicationVersion, Profile.Instance.Id, StatLoginReason.CancelByUser, 0);
            listener.Cancel();
            Close();
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            listener = new LoginListener();
            await listener.Connect();

            // The wait runs off the UI thread, so the window stays responsive and can be cancelled.
            await System.Threading.Tasks.Task.Run(() => LoginListener.loginDone.WaitOne());
            // If the handle is signalled with a null result, the dialog simply stays open.
            if (LoginListener.loginResult!=null)
            {
                Profile.Instance.WSSLogin(LoginListener.loginResult);
                var main = new MainWindow();
                Application.Current.MainWindow = main;
                // Components are initialized before the main window's own Initialize runs.
                await ComponentManager.Instance.Initialize();
                await main.Initialize();
                main.Show();
                Close();
            }
        }

        /// <summary>
        /// Every key, not only Escape, cancels the login.
        /// </summary>
        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            Cancel();
        }
    }
}
