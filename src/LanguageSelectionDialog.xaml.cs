/*
 * Shows the language picker, preselecting the locale whose short name equals the current UI
 * culture name. Clicking a language switches the thread's UI culture at once and relabels the
 * header and Continue button. Continue applies and saves the chosen settings locale, then makes a
 * new login window the main window and closes this one.
 */
using Core.Logger;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Input;

namespace Launcher
{
    public partial class LanguageSelectionDialog : Window
    {
        public LanguageSelectionDialog()
        {
            InitializeComponent();
            DataContext = Settings.Instance;

            // The match is an exact string comparison, so "en-US" does not match "en". If nothing
            // matches, nothing is preselected here.
            foreach (Locale l in Settings.Instance.AvailableLocales)
            {
                if (l.ShortName == CultureInfo.CurrentUICulture.Name)
                {
                    l.IsSelected = true;
                    ContinueButton.IsEnabled = true;
                    // Only the first matching locale is selected.
                    break;
                }
            }
        }

        void Apply_click(object sender, RoutedEventArgs e)
        {
            // With no locale chosen, the culture is left alone and nothing is saved, but the login
            // window still opens.
            if (Settings.Instance.Locale != null)
            {
                LogService.Instance.Info("Applying language pack '" + Settings.Instance.Locale + "'");
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(Settings.Instance.Locale);

                Settings.SaveToFile();
            }

            LoginWindow form = new();
            Application.Current.MainWindow = form;
            form.Show();
            Close();
        }

        void DockPanel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        private void ChangeLanguage_Click(object sender, RoutedEventArgs e)
        {
            // The sender must be a RadioButton whose Tag holds a culture name; otherwise this line
            // throws.
            CultureInfo newCulture = new((sender as System.Windows.Controls.RadioButton).Tag as string);
            Thread.CurrentThread.CurrentUICulture = newCulture;

            // Only these two texts are re-read from the resources for the new culture.
            HeaderBlock.Text = Properties.Resources.ResourceManager.GetString("language.ChooseLanguage");
            ContinueButton.Content = Properties.Resources.ResourceManager.GetString("language.Continue");
            ContinueButton.IsEnabled = true;

        }
    }
}
