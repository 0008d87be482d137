/*
 * Holds the user's session: the long-term token, the access token, the hardware Id and the
 * server-side user info, shared through the lazily created Instance. LogIn, KeepAlive and
 * LoginInternal each store the tokens returned by the server and copy them into RestApi.API, so
 * later requests use them. Setting LongTermToken writes it to the cache file, or deletes that file
 * when the value is empty, and the constructor reads the file back to restore the session. Status
 * and UserInfo raise PropertyChanged for data binding, and UserInfo feeds the region and
 * download-host properties.
 */
using _belraDex.Public;
using API.Base;
using Core.Logger;
using Logger.NLog;
using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;

namespace Launcher
{
    /// <summary>
    /// Профиь пользователя
    /// </summary>
    public sealed class Profile : INotifyPropertyChanged
    {
        /// <summary>
        /// ID пользователя
        /// </summary>
        public int Id
        {
            // Stays 0 until GetUserInfo has loaded the user info.
            get => userInfo?.id ?? 0;
        }

        /// <summary>
        /// Аппаратный ID машины, нужен для идентификции
        /// </summary>
        public string HwId { get; private set; }

        /// <summary>
        /// The constructor assigns this field directly, so a token restored from the cache is not
        /// written back to disk.
        /// </summary>
        string longTermToken;
        /// <summary>
        /// Долгосрочный токен пользователя
        /// </summary>
        public string LongTermToken
        {
            get => longTermToken;
            // A null or empty value deletes the cached token file. A failed write or delete is
            // only logged, and the in-memory value stays set.
            private set
            {
                longTermToken = value;

                // сохраним сессию
                try
                {
                    if (string.IsNullOrEmpty(value))
                        File.Delete(Path.Combine(Settings.CacheFolder, "token"));
                    else
                        File.WriteAllText(Path.Combine(Settings.CacheFolder, "token"), longTermToken);
                }
                catch (Exception e)
                {
                    LogService.Instance.Warning("Cannot save session. Reason: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Токен доступа
        /// </summary>
        public string AccessToken { get; private set; }

        /// <summary>
        /// Имя пользователя
        /// </summary>
        public string NickName { get; private set; }

        /// <summary>
        /// Информация о пользователе
        /// </summary>
        public UserInfoResponse UserInfo
        {
            get => userInfo;
            // UserRegionId and IsUserDevRegion are computed from userInfo, so their change
            // notifications are raised here as well.
            set
            {
                userInfo = value;
                NotifyPropertyChanged("UserInfo");
                NotifyPropertyChanged("UserRegionId");
                NotifyPropertyChanged("IsUserDevRegion");
            }
        }
        /// <summary>
        /// Returns the download host suffix. In Auto mode it is taken from the server's
        /// "east"/"west" value, so UserInfo must be loaded first. Any other server value, or any
        /// setting outside the three cases, gives an empty string.
        /// </summary>
        public string DownloadRegion
        {
            get
            {
                var path = "";
                switch (Settings.Instance.DownloadRegion)
                {
                    case DownloadSource.Auto:
                        switch (UserInfo.download)
                        {
                            case "east":
                                path = "yandexcloud.net/";
                                break;
                            case "west":
                                path = "core.windows.net/";
                                break;
                            default:
                                path = "";
                                break;
                        }
                        break;

                    case DownloadSource.East:
                        path = "yandexcloud.net/";
                        break;

                    case DownloadSource.West:
                        path = "core.windows.net/";
                        break;

                }
                return path;
            }
        }

        /// <summary>
        /// Возвращает да, если вход выполнен
        /// </summary>
        public bool IsLoggedIn => !String.IsNullOrEmpty(AccessToken);

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Обновляет состояние свойства
        /// </summary>
        /// <param name="propertyName"></param>
        public void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Создаёт профиль, присваивает hw_id
        /// </summary>
        public Profile()
        {
            // Computed once, when the profile is created.
            HwId = HardwareId.GetId();

            // попытка получить токен из сессии
            if (File.Exists(Path.Combine(Settings.CacheFolder, "token")))
                longTermToken = File.ReadAllText(Path.Combine(Settings.CacheFolder, "token"));
        }

        /// <summary>
        /// Backing field for Status.
        /// </summary>
        ProfileStatus status;

        /// <summary>
        /// Статус соединения с сервером
        /// </summary>
        public ProfileStatus Status { get => status; set
            {
                status = value;
                NotifyPropertyChanged("Status");
            }
        }

        /// <summary>
        /// Предавторизация, получение графических данных входа
        /// </summary>
        public async Task<PreAuthResponse> PreAuthorize()
        {
            // Busy is set before the request. A null response leaves Status at Busy, and only an
            // exception sets NoConnection.
            Status = ProfileStatus.Busy;

            try
            {
                var response = await RestApi.API.PreAuthorize();

                if (response != null)
                    Status = ProfileStatus.Ok;

                return response;
            }
            catch (Exception e)
            {
                LogService.Instance.Warning(e.Message);
                Status = ProfileStatus.NoConnection;
                return null;
            }
        }

        /// <summary>
        /// Вход в профиль
        /// </summary>
        /// <param name="login">логин</param>
        /// <param name="password">пароль</param>
        /// <param name="autosign"></param>
        /// <returns></returns>
        public async Task<LoginResponse2> LogIn(string login, string password, bool autosign)
        {
            Status = ProfileStatus.Busy;
            // Builds UTF-8 "login:password" and Base64-encodes it. For example, login "a" with
            // password "b" gives "a:b", which becomes "YTpi".
            string credentials = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(login + ":" + password));

            try
            {
                LoginResponse2 response = await RestApi.API.LogIn(credentials, autosign);
                Status = ProfileStatus.Ok;

                // A response with both tokens empty is treated as a ban. A missing ban_expired
                // selects the permanent-ban message. Status has already been set to Ok at this
                // point.
                if (response != null && response.l_token == "" && response.sid == "")
                {
                    if (!response.ban_expired.HasValue)
                        MessageBox.ShowLocalized("Ban.LoginPermanent", response.reason);
                    else
                        MessageBox.ShowLocalized("Ban.Login", response.reason, response.ban_expired);
                    return null;
                }

                // Checked after the ban test, because that test already guards against null.
                if (response == null)
                {
                    Status = ProfileStatus.NoConnection;
                    return null;
                }

                // Goes through the property setter, so the long-term token is also saved to the
                // cache file.
                LongTermToken = response.l_token;
                AccessToken = response.sid;
                RestApi.API.AccessToken = AccessToken;
                RestApi.API.LongTermToken = LongTermToken;
                
                return response;
            }
            catch (Exception e)
            {
                Core.Logger.LogService.Instance.Warning(e.Message);

                // Any API error is reported to statistics, using Instance.Id, which is 0 when no
                // user info has been loaded. Status code 615 is treated as wrong credentials, and
                // every other status code as no connection.
                if (e is APIException apiException)
                {
                    if (apiException.StatusCode == 615)
                    {
                        Status = ProfileStatus.WrongCredentials;

                    }
                    else
                    {
                        Status = ProfileStatus.NoConnection;
                    }
                    // стата
                    RestApi.API.StatLogin(Settings.Instance.ApplicationVersion, Profile.Instance.Id, StatLoginReason.unknow, apiException.StatusCode);
                    return null;
                }
                else
                {
                    LogService.Instance.Warning(e.Message);
                    Status = ProfileStatus.NoConnection;
                    return null;
                }
            }
        }

        /// <summary>
        /// Выход из профиля
        /// </summary>
        /// <returns></returns>
        public async Task<bool> LogOut()
        {
            // The server must confirm the logout first. If it fails or throws, the method returns
            // false and the local tokens stay unchanged.
            try
            {
                if (!await RestApi.API.LogOut())
                    return false;

                RestApi.API.StatLogout(Id, StatLogoutReason.unknown);
            }
            catch (Exception e)
            {
                Core.Logger.LogService.Instance.Warning(e.Message);
                return false;
            }

            // Only the access token is cleared, which makes IsLoggedIn false. The long-term token
            // and its cache file remain.
            AccessToken = null;

            return true;
        }

        /// <summary>
        /// Продление сессии, обновляет токены
        /// </summary>
        /// <returns></returns>
        public async Task<bool> KeepAlive()
        {
            // Returns false for a null response. Exceptions are logged and then rethrown, so
            // callers must handle them.
            try
            {
                AuthResponse response = await RestApi.API.KeepAlive();

                if (response != null)
                {
                    LongTermToken = response.l_token;
                    AccessToken = response.sid;
                    RestApi.API.LongTermToken = longTermToken;
                    RestApi.API.AccessToken = AccessToken;

                    return true;
                }
            }
            catch (Exception e)
            {
                LogService.Instance.Warning("Error requesting KeepAlive: " + e.Message);
                throw e;
            }

            return false;
        }

        UserInfoResponse userInfo;

        /// <summary>
        /// Outside dev mode this reads userInfo without a null check, so user info must be loaded
        /// first.
        /// </summary>
        public int UserRegionId
        {
            get
            {
                return Settings.DevMode ? 9 : userInfo.region_id;
            }
        }
        /// <summary>
        /// Unlike UserRegionId, this is safe to read before user info arrives: it gives false
        /// unless dev mode is on.
        /// </summary>
        public bool IsUserDevRegion
        {
            get => Settings.DevMode || userInfo?.region_id == 9;
        }


        /// <summary>
        /// Запрашивает данные о пользователе
        /// </summary>
        public async Task<bool> GetUserInfo()
        {
            // If the request throws, UserInfo keeps its earlier value, and the return value
            // reflects that earlier value.
            try
            {
                UserInfo = await RestApi.API.GetUserInfo();
                Core.Logger.LogService.Instance.Info($"User info recieved for user id '{UserInfo?.id}': region #{UserInfo.region_id}");

                // Full logging is enabled only when debug tracing is on and the user is in the dev
                // region. Otherwise the level is set back to Info.
                if (Settings.Instance.DebugTrace && IsUserDevRegion)
                    NLogLogger.Instance.SetLogLevel(LogLevel.All);
                else
                    NLogLogger.Instance.SetLogLevel(LogLevel.Info);
            }
            catch (Exception e)
            {
                Core.Logger.LogService.Instance.Warning("Error recieving user info: " + e.Message);
            }
            return UserInfo != null;
        }

        public void WSSLogin(LoginResponse2 nodeResponse)
        {
            LoginInternal(nodeResponse);
        }

        public void PortalLogin(LoginResponse2 response)
        {
            LoginInternal(response);
        }

        /// <summary>
        /// Applies the same token handling as a successful LogIn, without changing Status. The
        /// response must be non-null.
        /// </summary>
        void LoginInternal(LoginResponse2 response) {
            LongTermToken = response.l_token;
            AccessToken = response.sid;
            RestApi.API.AccessToken = AccessToken;
            RestApi.API.LongTermToken = LongTermToken;
        }


        /// <summary>
        /// Экземпляр профиля (Singleton)
        /// </summary>
        private static Profile instance;
        /// <summary>
        /// Created on first access. The constructor reads the cached token at that point.
        /// </summary>
        public static Profile Instance
        {
            get
            {
                if (instance == null)
                    instance = new Profile();
                return instance;
            }
        }
    }
}
