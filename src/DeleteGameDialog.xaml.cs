/*
 * Code-behind for a draggable confirmation dialog that shows a localized delete message containing
 * the product name. Delete sets the dialog result; Cancel or Escape close the window without
 * setting it.
 */
using System.Windows;
using System.Windows.Input;
using Launcher.Properties;
using _belraDex.Public;

namespace Launcher
{
    /// <summary>
    /// Логика взаимодействия для DeleteGameDialog.xaml
    /// </summary>
    public partial class DeleteGameDialog : Window
    {
        public DeleteGameDialog(Product product)
        {
            InitializeComponent();
            // The localized template must contain a {0} placeholder, which is filled with the
            // product name.
            MessageText.Text = string.Format(Properties.Resources.ResourceManager.GetString("deletegame.Message"), product.Name);
        }

        private void Cancel_click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void DockPanel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape
            if (e.Key == Key.Escape)
                Close();
        }

        private void Delete_click(object sender, RoutedEventArgs e)
        {
            // In WPF, setting DialogResult on a window opened with ShowDialog closes it, and
            // ShowDialog then returns true.
            this.DialogResult = true;
        }
    }
}
