/*
 * Shows an agreement as a modal window, loads its text from the REST API in a chosen language, and
 * sends the user's accept or decline back to the server. The window is its own DataContext, so
 * bindings read Item, EulaContent and AcceptButtonEnabled, and the setters raise change events by
 * name. The dialog result is true only when the accept call returns a true result.
 */
using _belraDex.Public;
using Core.Logger;
using System;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Launcher
{
    public sealed partial class EULA : Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private int _projectId;
        private bool _scrolledToTheEnd;
        private bool _checkBoxChecked;

        public _belraDex.Public.EulaItem Item { get; set; }

        public bool ScrolledToTheEnd
        {
            get
            {
                return _scrolledToTheEnd;
            }
            set
            {
                // Only AcceptButtonEnabled is announced, not this property, so bindings on the
                // derived value re-read it.
                _scrolledToTheEnd = value;
                this.NotifyPropertyChanged("AcceptButtonEnabled");
            }
        }

        public bool CheckBoxChecked
        {
            get
            {
                return _checkBoxChecked;
            }
            set
            {
                _checkBoxChecked = value;
                this.NotifyPropertyChanged("AcceptButtonEnabled");
            }
        }

        /// <summary>
        /// Each requirement applies only when its Item flag is set: with checkbox true and scroll
        /// false, the button enables once the box is checked, whatever the scroll position.
        /// </summary>
        public bool AcceptButtonEnabled
        {
            get
            {
                if (Item.checkbox && !CheckBoxChecked)
                    return false;
                if (Item.scroll && !ScrolledToTheEnd)
                    return false;

                return true;
            }
        }

        public EULAContentResponse EulaContent { get; set; }

        private void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public EULA(EulaItem eula, int projectId)
        {
            InitializeComponent();
            Item = eula;
            _projectId = projectId;
            this.DataContext = this;

            NotifyPropertyChanged("Item");
            NotifyPropertyChanged("AcceptButtonEnabled");

            // Hides each language button whose Tag string is not in availableLang; the loop stops
            // at the first child that is not a Button, leaving any later children unchecked.
            foreach (var item in LanguageBar.Children)
            {
                if (!(item is Button button))
                    return;
                var available = Item.availableLang.FirstOrDefault(c => c == button.Tag as string);
                if (available == null)
                {
                    button.Visibility = Visibility.Collapsed;
                }
            }

            // The first load uses the launcher's saved locale and runs on the UI thread after the
            // constructor, so the window can open before the content arrives.
            Dispatcher.InvokeAsync(() =>
            {
                GetEula(Settings.Instance.Locale);
            });
        }

        /// <summary>
        /// EulaContent is cleared and announced first, so the view drops the previous text while
        /// the request runs. On failure it stays null after the error is logged and shown; either
        /// way the view is notified again and scrolled to the top.
        /// </summary>
        private async Task GetEula(string Lang)
        {
            EulaContent = null;
            NotifyPropertyChanged("EulaContent");
            try
            {
                EulaContent = await RestApi.API.GetEULA2Content(_projectId, Item.id, Lang);
            }
            catch (Exception exception)
            {
                LogService.Instance.Warning(string.Format("Error acquiring content for EULA {0} lang {1}", Item.id, Lang), nameof(GetEula));
                MessageBox.ShowLocalized("Error.EULA", exception.Message);
            }
            NotifyPropertyChanged("EulaContent");
            ScrollBox.ScrollToVerticalOffset(0.0);
        }

        private async void Accept_click(object sender, RoutedEventArgs e)
        {
            EULAAcceptResponse response = null;
            try
            {
                // Acceptance is sent as 1 with the loaded content's language. If no content
                // loaded, the dereference throws inside the try and the dialog ends with false.
                response = await RestApi.API.AcceptEULA2(_projectId, Item.id, EulaContent.lang, 1);
            }
            catch (Exception exception)
            {
                LogService.Instance.Warning(string.Format("Error accepting EULA {0} lang {1}. Reason: {2}", Item.id, EulaContent?.lang, exception.Message), nameof(Accept_click));
                MessageBox.ShowLocalized("Error.EULA", exception.Message);
            }
            if (response != null)
                this.DialogResult = response.result;
            else
                this.DialogResult = false;
            this.Close();
        }

        private async void Decline_click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Decline is sent as 0; the result is false whether or not the call succeeds.
                await RestApi.API.AcceptEULA2(_projectId, Item.id, EulaContent.lang, 0);
            }
            catch (Exception exception)
            {
                LogService.Instance.Warning(string.Format("Error declining EULA {0} lang {1}. Reason: {2}", Item.id, EulaContent?.lang, exception.Message), nameof(Decline_click));
                MessageBox.ShowLocalized("Error.EULA", exception.Message);
            }
            this.DialogResult = false;
            this.Close();
        }

        private void DockPanel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape)
                return;
            this.DialogResult = false;
            this.Close();
        }

        private void EULA_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Exact equality marks the end. Text shorter than the viewport has ScrollableHeight 0
            // at offset 0, so it counts as read.
            ScrolledToTheEnd = e.VerticalOffset == ScrollBox.ScrollableHeight;
        }

        private async void ChangeLanguage_Click(object sender, RoutedEventArgs e)
        {
            // The Tag carries the language code, the same value matched against availableLang in
            // the constructor.
            await GetEula((sender as FrameworkElement).Tag as string);
        }
    }
}
