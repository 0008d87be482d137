/*
 * Hides the control when its close button is clicked; a collapsed control takes no layout space.
 */
using System.Windows;
using System.Windows.Controls;

namespace Launcher
{
	public sealed partial class PopupWindow : UserControl
    {
		public PopupWindow()
		{
			InitializeComponent();
		}
		void Close_Click(object sender, RoutedEventArgs e)
		{
            Visibility = Visibility.Collapsed;
		}
	}
}
