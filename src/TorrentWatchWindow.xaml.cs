/*
 * Shows a live list of every downloader from DownloadManager and acts on the selected one. A
 * one-second timer refreshes the list on the UI thread. The three commands are enabled only while
 * an item is selected, and are re-evaluated whenever SelectedItem changes. ForceAnnounce sends
 * command code 1, ForceStopAndClear clears the cache, and ForceRestart stops and restarts an
 * already-loaded downloader with a one-second pause.
 */
using Core.MVVM.Commands;
using Downloader;
using Launcher.ViewModels;
using System;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Input;

namespace Launcher
{
    public partial class TorrentWatchWindow : Window
    {
        private BaseDownloader _selectedItem;
        public BaseDownloader SelectedItem
        {
            get { return _selectedItem; }
            set 
            { 
                // Raising CanExecuteChanged makes bound controls re-query CanExecuteTorrentFunc
                // for the new selection.
                _selectedItem = value;
                ForceAnnounceCommand.RaiseCanExecuteChanged();
                ForceRestartCommand.RaiseCanExecuteChanged();
                ForceStopAndClearCommand.RaiseCanExecuteChanged();
            }
        }

        public TorrentWatchWindow()
        {
            // The commands are created before InitializeComponent so XAML bindings find them
            // already set.
            ForceAnnounceCommand = new DelegateCommand(ForceAnnounce, CanExecuteTorrentFunc);
            ForceRestartCommand = new AsyncDelegateCommand(ForceRestart, CanExecuteTorrentFunc);
            ForceStopAndClearCommand = new DelegateCommand(ForceStopAndClear, CanExecuteTorrentFunc);

            InitializeComponent();
            Data.ItemsSource = DownloadManager.Instance.Items;

            // The timer is disposed when the window closes.
            var timer = new Timer
            {
                Interval = 1000,
                AutoReset = true
            };

            timer.Elapsed += Timer_Elapsed;
            timer.Start();
            Closed += (s, e) => timer.Dispose();
        }

        /// <summary>
        /// System.Timers raises Elapsed on a pool thread, so the refresh is marshalled to the UI
        /// thread; exceptions from a refresh are swallowed so one failed tick does not stop the
        /// window.
        /// </summary>
        private void Timer_Elapsed(object sender, EventArgs e)
        {
            Dispatcher.Invoke(() => 
            {
                try
                {
                    Data.Items.Refresh();
                }
                catch { };
            });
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

        private void Ok_click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        public bool CanExecuteTorrentFunc()
        {
            return SelectedItem is not null;
        }

        public DelegateCommand ForceAnnounceCommand { get; }
        public void ForceAnnounce()
        {
            if (SelectedItem is null)
            {
                return;
            }

            SelectedItem.SendCommand(1);
        }

        public DelegateCommand ForceStopAndClearCommand { get; }
        public void ForceStopAndClear()
        {
            if (SelectedItem is null)
            {
                return;
            }

            SelectedItem.ClearCache();
        }

        public AsyncDelegateCommand ForceRestartCommand { get; }
        public async Task ForceRestart()
        {
            if (SelectedItem is null)
            {
                return;
            }

            // Only an already-loaded downloader is restarted; in any other state the command does
            // nothing.
            if (SelectedItem.Info.Status == DownloaderState.AlreadyLoaded)
            {
                await SelectedItem.Stop();
                await Task.Delay(1000);
                await SelectedItem.Start();
            }
        }
    }
}
