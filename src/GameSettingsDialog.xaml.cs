/*
 * Dialog window that is dragged by its bar with the left mouse button and closed by its button or
 * the Escape key.
 */
using System.Windows;
using System.Windows.Input;

namespace Launcher
{
	/// <summary>
	/// Логика взаимодействия для GameSettingsDialog
	/// </summary>
	public partial class GameSettingsDialog : Window
    {
        public GameSettingsDialog()
        {
            InitializeComponent();
        }

        private void DockPanel_MouseDown(object sender, MouseButtonEventArgs e)
        {
			if (e.ChangedButton == MouseButton.Left)
				this.DragMove();
		}

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
			if (e.Key == Key.Escape)
        	    this.Close();
        }
    }
}
