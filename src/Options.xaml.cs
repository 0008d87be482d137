/*
 * Shows the options window. It reads the per-user Run registry value to tick Start with Windows,
 * and ticking or unticking that box writes or deletes the value. The window also reloads settings
 * and applies the saved locale to the UI culture. Settings are saved only through the Close
 * button; Escape closes the window without saving. Clicking a website text block opens its text as
 * a link.
 */
using Core.Logger;
using Microsoft.Win32;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Input;

namespace Launcher
{
    public sealed partial class Options : Window
    {
        public Options()
        {
            InitializeComponent();

            try
            {
                // The key is opened writable even though it is only read here. Any failure,
                // including a missing key that makes OpenSubKey return null, is caught and logged.
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true))
                if (rk.GetValue("TORVATIA Launcher") != null)
                    StartWithWindows.IsChecked = true;
            }
            catch
            {
                LogService.Instance.Warning(@"Cannot read/write registry key 'SOFTWARE\Microsoft\Windows\CurrentVersion\Run\TORVATIA Launcher'");
            }

            Settings.LoadFromFile(false);
            if (Settings.Instance.Locale != null)
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(Settings.Instance.Locale);
        }

        void Close_Click(object sender, RoutedEventArgs e)
        {
            // Only this path saves settings. Escape closes the window without writing them.
            Settings.SaveToFile();
            Close();
        }

        void StartUpWithWindows_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The stored command is the quoted executable path followed by -autostart, and the
                // quotes keep paths with spaces intact.
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true))

                if (StartWithWindows.IsChecked == true)
                    rk.SetValue("TORVATIA Launcher", "\"" + System.Reflection.Assembly.GetExecutingAssembly().Location + "\" -autostart");
                else
                    rk.DeleteValue("TORVATIA Launcher", false);
            }
            catch
            {
                LogService.Instance.Warning(@"Cannot read/write registry key 'SOFTWARE\Microsoft\Windows\CurrentVersion\Run\TORVATIA Launcher'");
            }
        }

        void DockPanel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                Close();
        }

        void Website_Click(object sender, MouseButtonEventArgs e)
        {
            // The block's displayed text is used directly as the link target.
            string itemClicked = (sender as System.Windows.Controls.TextBlock).Text;
            ExternalLink.SafeOpen(itemClicked);
        }
    }
}
