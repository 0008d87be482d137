/*
 * Holds the shared PublicAPI client and attaches success and error callbacks to every request
 * created through CustomAPI. Initialize builds the client with a user agent that includes the
 * application version, then subscribes to RequestCreated. Each new request then gets OnSuccess and
 * OnError. Errors with status 613 open a reconnect dialog, and status 618 shows the EULA-and-buy
 * flow for the selected product. When debug tracing is on for a developer-region user, both
 * callbacks log the request and its outcome, and errors also show a message box.
 */
using _belraDex.Public;
using API.Base;
using Launcher.ViewModels;
using System.Net;
using System.Windows;

namespace Launcher
{
    public static class RestApi
    {
        /// <summary>
        /// Null until Initialize runs; BaseSiteURL and Banner read it, so they must not be used
        /// earlier.
        /// </summary>
        public static PublicAPI API;

        /// <summary>
        /// API.BaseSiteURL
        /// </summary>
        public static string BaseSiteURL => API.Domain;
        /// <summary>
        /// Строка к баннеру.
        /// </summary>
        public static string Banner => $"https://{BaseSiteURL}/upload/baner/{{0}}/{{1}}";

        public static void OnError(RequestData sender, ErrorResponse response)
        {
            // The reconnect dialog appears only when the current main window is a MainWindow;
            // other windows ignore 613.
            if (sender.StatusCode == 613 && Application.Current.MainWindow is MainWindow mainWindow)
            {
                mainWindow.ShowReconnectDialog();
            }

            if(sender.StatusCode == 618)
            {
                MainViewModel.ShowEULAandBuy(ProductsList.Instance.SelectedItem);
            }

            if (Settings.Instance.DebugTrace && Profile.Instance.IsUserDevRegion)
            {
                Core.Logger.LogService.Instance.Info($"Requesting {sender.Uri}");
                Core.Logger.LogService.Instance.Error(response.Exception.Message);
                MessageBox.Show($"Error requesting: {sender.Uri}\n\nStatus Code: {sender.StatusCode}\n\nMessage: {response.Exception.Message}");
            }
        }

        public static void OnSuccess(RequestData sender, SuccessResponse response)
        {
            if (Settings.Instance.DebugTrace && Profile.Instance.IsUserDevRegion)
            {
                Core.Logger.LogService.Instance.Info($"Requesting {sender.Uri}");
                Core.Logger.LogService.Instance.Info(response.Content);
            }
        }

        private static void OnRequestCreated(RequestData sender, WebRequest request)
        {
            // Attached per request, so each request reports through these two handlers.
            sender.SuccessResponseCallback += OnSuccess;
            sender.ErrorResponseCallback += OnError;
        }

        public static void Initialize()
        {
            API = new PublicAPI
            {
                UserAgent = "belraDex " + Settings.Instance.ApplicationVersion
            };

            CustomAPI.RequestCreated += OnRequestCreated;
        }
    }
}
