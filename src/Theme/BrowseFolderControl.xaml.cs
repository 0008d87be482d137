/*
 * A folder picker control exposes three bindable string properties, Directory, InitialDirectory
 * and SubFolder, and writes the user's choice back into Directory. The button click and the border
 * click each open a Windows folder-picker dialog owned by the application's main window. The
 * dialog starts at InitialDirectory or, when that is null, at Directory. On OK the picked folder
 * joined with SubFolder becomes Directory, and only the button path also remembers the picked
 * folder itself as InitialDirectory.
 */
using Microsoft.WindowsAPICodePack.Dialogs;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Launcher.Theme
{
    /// <summary>
    /// Interaction logic for BrowseFolderControl.xaml
    /// </summary>
    public partial class BrowseFolderControl : UserControl
    {
        public BrowseFolderControl()
        {
            InitializeComponent();
        }

        public static readonly DependencyProperty DirectoryProperty =
            DependencyProperty.Register("Directory", typeof(string), typeof(BrowseFolderControl), new PropertyMetadata(""));

        /// <summary>
        /// Defaults to null rather than an empty string, so the handlers' ?? fallback to Directory
        /// applies until something assigns it.
        /// </summary>
        public static readonly DependencyProperty InitialDirectoryProperty =
            DependencyProperty.Register("InitialDirectory", typeof(string), typeof(BrowseFolderControl), new PropertyMetadata(null));

        public static readonly DependencyProperty SubFolderProperty =
            DependencyProperty.Register("SubFolder", typeof(string), typeof(BrowseFolderControl), new PropertyMetadata(""));

        public string Directory
        {
            get => (string)GetValue(DirectoryProperty);
            set => SetValue(DirectoryProperty, value);
        }

        public string InitialDirectory
        {
            get => (string)GetValue(InitialDirectoryProperty);
            set => SetValue(InitialDirectoryProperty, value);
        }

        public string SubFolder
        {
            get => (string)GetValue(SubFolderProperty);
            set => SetValue(SubFolderProperty, value);
        }

        private void Button_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            using (var dlg = new CommonOpenFileDialog())
            {
                dlg.IsFolderPicker = true;
                dlg.InitialDirectory = InitialDirectory ??Directory;

                if (dlg.ShowDialog(Application.Current.MainWindow) == CommonFileDialogResult.Ok)
                {
                    // Picking C:\Games with SubFolder "Data" gives C:\Games\Data; with the default
                    // empty SubFolder, Directory is just C:\Games.
                    Directory = System.IO.Path.Combine(dlg.FileName, SubFolder);
                    // Stores the picked folder without SubFolder, so the next dialog opens at the
                    // parent folder rather than inside the subfolder.
                    InitialDirectory = dlg.FileName;
                }
            }
        }

        private void Border_MouseUp(object sender, MouseButtonEventArgs e)
        {
            using (var dlg = new CommonOpenFileDialog())
            {
                dlg.IsFolderPicker = true;
                dlg.InitialDirectory = InitialDirectory ?? Directory;

                if (dlg.ShowDialog(Application.Current.MainWindow) == CommonFileDialogResult.Ok)
                {
                    // InitialDirectory is not updated here, so this path reopens wherever
                    // InitialDirectory or Directory already point.
                    Directory = System.IO.Path.Combine(dlg.FileName, SubFolder);
                }
            }
        }
    }
}
