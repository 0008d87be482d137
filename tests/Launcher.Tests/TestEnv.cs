using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Downloader;
using Launcher.Components;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Launcher.Tests
{
    /// <summary>
    /// Before anything touches Settings, points the launcher's data folder (APPDATA on Windows,
    /// XDG_CONFIG_HOME under Mono) and its games folder at a temporary folder. Every test starts
    /// with empty folders, default settings and fresh component and download managers.
    /// </summary>
    public abstract class TestEnv : IDisposable
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "LauncherTests-" + Guid.NewGuid().ToString("N"));
        public static string GamesFolder => Path.Combine(Root, "games");
        static bool initialized;

        protected TestEnv()
        {
            if (!initialized)
            {
                initialized = true;
                Environment.SetEnvironmentVariable("APPDATA", Path.Combine(Root, "appdata"));
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "appdata"));
                if (!Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData).StartsWith(Root))
                    throw new InvalidOperationException("The data folder cannot be redirected to " + Root);
            }
            if (Directory.Exists(Root))
                Directory.Delete(Root, true);
            Restart();
            Settings.LoadFromFile();
            Directory.CreateDirectory(GamesFolder);
            Settings.Instance.GamesFolder = GamesFolder;
            Settings.SaveToFile();
            if (RestApi.API == null)
                RestApi.Initialize();
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }

        public static StoreServer.Server StartServer()
        {
            var server = new StoreServer.Server();
            server.Start();
            RestApi.API.Domain = server.Domain;
            return server;
        }

        /// <summary>
        /// Signs in as the launcher does with the server's answer (LoginResponse2 with both tokens).
        /// </summary>
        public static async Task<Profile> SignIn(string login = "alice@example.com", string password = "alice-pass")
        {
            var response = await RestApi.API.LogIn(Convert.ToBase64String(Encoding.UTF8.GetBytes(login + ":" + password)), true);
            var profile = new Profile();
            profile.PortalLogin(response);
            return profile;
        }

        /// <summary>
        /// What a new start of the launcher sees: no component records or downloads in memory.
        /// </summary>
        public static void Restart()
        {
            typeof(ComponentManager).GetField("instance", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            typeof(DownloadManager).GetField("<Instance>k__BackingField", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, new DownloadManager());
        }
    }
}
