/*
 * Window whose DataContext is Profile.Instance, with its own title bar handling for dragging,
 * maximizing, minimizing and closing.
 */
using System.Windows;
using System.Windows.Input;

namespace Launcher
{
	/// <summary>
	/// Логика взаимодействия для FriendsWindow.xaml
	/// </summary>
	public sealed partial class FriendsWindow : Window
    {
        public FriendsWindow()
        {
			InitializeComponent();

			DataContext = Profile.Instance;
        }

        private void DockPanel_MouseDown(object sender, MouseButtonEventArgs e)
        {
			if (e.ChangedButton == MouseButton.Left)
				this.DragMove();

			// A double click on the bar toggles between maximized and normal, the same switch that
			// Maximize_Click performs.
			if (e.ClickCount == 2)
			{
				if (WindowState != WindowState.Maximized)
					WindowState = WindowState.Maximized;
				else
					WindowState = WindowState.Normal;
			}
		}

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Maximize_Click(object sender, RoutedEventArgs e)
        {
			if (WindowState == WindowState.Maximized)
				WindowState = WindowState.Normal;
			else
				WindowState = WindowState.Maximized;
		}

        private void Minimize_Click(object sender, RoutedEventArgs e)
        {
			WindowState = WindowState.Minimized;
		}
    }
}
