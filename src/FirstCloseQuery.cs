/*
 * Asks how closing should behave, stores whether the minimize option is checked in
 * Settings.MinimizeOnClose, and writes the settings to file before closing.
 */
using System.Windows;
using System.Windows.Input;

namespace Launcher
{
    /// <summary>
    /// Логика взаимодействия для FirstCloseQuery.xaml
    /// </summary>
    public sealed partial class FirstCloseQuery : Window
    {
        public FirstCloseQuery()
        {
            InitializeComponent();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Settings.Instance.MinimizeOnClose = MinimizeRadio.IsChecked;
            Settings.SaveToFile();
            Close();
        }

        private void DockPanel_MouseDown(object sender, MouseButtonEventArgs e)
        {

        }
    }
}
