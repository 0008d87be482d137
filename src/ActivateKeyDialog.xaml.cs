/*
 * Dialog for entering an activation code; Escape or the cancel button closes it, and a left-button
 * press on the dock panel drags the window.
 */
using System.Windows;
using System.Windows.Input;

namespace Launcher
{
    /// <summary>
    /// Логика взаимодействия для ActivateKeyDialog.xaml
    /// </summary>
    public partial class ActivateKeyDialog : Window
    {
        public ActivateKeyDialog()
        {
            InitializeComponent();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                Close();
        }

        private void DockPanel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, hence the check on ChangedButton.
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void UseCode_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Не реализовано");
            Close();
        }
    }
}
