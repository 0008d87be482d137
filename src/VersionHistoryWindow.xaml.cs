/*
 * Dialog that loads a project's patch notes when shown and lists their versions. Window_Loaded
 * awaits RestApi.API.GetPatchNotes for the project id given to the constructor, which is 36 when
 * none is passed. It then binds the versions list. On failure it shows a localized error and logs
 * a warning, and it hides the wait indicator either way.
 */
using _belraDex.Public;
using System;
using System.Windows;
using System.Windows.Input;

namespace Launcher
{
    public sealed partial class VersionHistoryWindow : Window
    {
        private int _projectId;

        public ProjectPatchNotes ChangeLog { get; set; }

        public VersionHistoryWindow(int projectId = 36)
        {
            InitializeComponent();

            _projectId = projectId;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void DockPanel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }
        
        /// <summary>
        /// As an async void event handler, it catches its own exceptions so a failed request does
        /// not reach the dispatcher's unhandled-exception handler.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                ChangeLog = await RestApi.API.GetPatchNotes(_projectId);
                HistoryListBox.ItemsSource = ChangeLog.versions;
            }
            catch (Exception ex)
            {
                Launcher.MessageBox.ShowLocalized("Error.Requesting");
                Core.Logger.LogService.Instance.Warning($"Error retrieving changelog: {ex.Message}");
            }
            finally
            {
                WaitIndocator.Visibility = Visibility.Hidden;
            }
        }
    }
}
