/*
 * Reconnect prompt: the Reconnect button renews the session through Profile.KeepAlive and closes
 * the window only when that succeeds.
 */
using _belraDex.Public;
using Core.Logger;
using System;
using System.Security.Policy;
using System.Windows;
using System.Windows.Input;

namespace Launcher
{
    /// <summary>
    /// Окно запроса на переподключение
    /// </summary>
    public sealed partial class ReconnectDialogWindow : Window
    {
        /// <summary>
        /// Конструктор
        /// </summary>
        public ReconnectDialogWindow()
        {
            InitializeComponent();
        }

        private void DockPanel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        /// <summary>
        /// A false result keeps the window open so the user can retry.
        /// </summary>
        private async void Reconnect_Click(object sender, RoutedEventArgs e)
        {
            if (await Profile.Instance.KeepAlive())
                Close();
        }
    }
}
