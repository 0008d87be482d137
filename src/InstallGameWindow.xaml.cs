/*
 * Install dialog for one Product: when loaded it fetches the installer size, and on confirmation
 * it saves the chosen folder in the product data and calls GetLatestVersion. Closing by button or
 * Escape reports a cancelled install stage for the product selected in ProductsList.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace Launcher
{
    /// <summary>
    /// Логика взаимодействия для InstallGameWindow.xaml
    /// </summary>
    public sealed partial class InstallGameWindow : Window
    {
        private Product Product;

        public InstallGameWindow(Product product)
        {
            Product = product;

			InitializeComponent();

			DataContext = Product;
			Loaded += InstallGameWindow_LoadedAsync;
        }

        private async void InstallGameWindow_LoadedAsync(object sender, RoutedEventArgs e)
        {
            // A size of 0 counts as a failed request: an error is shown and the window closes
            // without showing a size.
            var size = await Product.GetInstallerSize();
            if (size == 0)
            {
                MessageBox.Show(Properties.Resources.Error_Requesting);
                Close();
                return;
            }

            InstallSize.Text = FormatUtils.FileSizeToString(size);
            // Gears is collapsed only after a size arrives, so it stays visible while the request
            // runs.
            Gears.Visibility = Visibility.Collapsed;
        }

        private void DockPanel_MouseDown(object sender, MouseButtonEventArgs e)
        {
			if (e.ChangedButton == MouseButton.Left)
				this.DragMove();
		}

        private void Close_Click(object sender, RoutedEventArgs e)
        {
		    RestApi.API.StatInstallStage(ProductsList.Instance.SelectedItem.Id, "install", "cancel", "", "", -1, -1);
			Close();
		}

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
			if (e.Key == Key.Escape)
			{
        	    RestApi.API.StatInstallStage(ProductsList.Instance.SelectedItem.Id, "install", "cancel", "", "", -1, -1);
				Close();
        	}
        }

		private void Install_Click(object sender, RoutedEventArgs e)
        {
            if (!Product.CanBeInstalled)
            {
                MessageBox.ShowLocalized("Error.CannotInstall");
                return;
            }

            // Any existing target directory, even an empty one, asks for confirmation; a false
            // answer returns and leaves the dialog open.
            if (Directory.Exists(GameFolder.Directory) && !QuestionBox.ShowLocalized("querydialog.Attention", "Message.FolderNotEmpty", "querydialog.Continue", "querydialog.Back"))
            {
                return;
            }

            // The folder is saved to the product data before GetLatestVersion is called.
            Product.ProductData.InstallFolder = GameFolder.Directory;
            Product.ProductData.Save();
            Product.GetLatestVersion();
            Close();
        }
    }
}
