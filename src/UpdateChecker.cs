/*
 * Checks a server release history to see whether a newer launcher version exists, and hands
 * updating over to a separate agent program. StartUpdateAgent launches that agent with details
 * about the current process in environment variables, and then ends this process.
 */
using Core.Logger;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Linq;

namespace Launcher
{
    public static class UpdateChecker
    {
        /// <summary>
        /// Returns true only when the current four-part version is lower than the newest entry in
        /// the history. A failed request, a null response or an empty list all return false.
        /// </summary>
        public static async Task<bool> Check(int release, int major, int minor, int build)
        {
            _belraDex.Public.LauncherHistoryResponse History = null;
            try
            {
                History = await RestApi.API.GetHistory("launcherbeta");
            }
            catch (Exception e)
            {
                LogService.Instance.Warning(e.Message);
                return false;
            }

            if (History != null && History.version.Count > 0)
            {
                // find the last version
                _belraDex.Public.Version last_version = History.version.OrderBy(o => o.id).LastOrDefault();

                LogService.Instance.Info(string.Format("Current version is {0}.{1}.{2}.{3}", release, major, minor, build));
                LogService.Instance.Info(string.Format("Last version is {0}.{1}.{2}.{3}", last_version.release, last_version.major, last_version.minor, last_version.build));
                return Version.Parse(string.Format("{0}.{1}.{2}.{3}", release, major, minor, build)) < Version.Parse(string.Format("{0}.{1}.{2}.{3}", last_version.release, last_version.major, last_version.minor, last_version.build));
            }
            else
                return false;
        }

        /// <summary>
        /// On success this method does not return, because the process exits after the agent
        /// starts. Any failure is logged and returns normally, so the launcher keeps running.
        /// </summary>
        public static void StartUpdateAgent(string UpdateAppCode, string Arguments=null)
        {
            string appdir;
            string agent;
            try
            {
                appdir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                agent = Path.Combine(appdir, @"UpdateAgent\UpdateAgent.exe");
            }
            catch (Exception e)
            {
                LogService.Instance.Warning("Error getting current dir: " + e.Message);
                return;
            }

            // A missing agent is reported to the user through a localized message box as well as
            // in the log.
            if (!File.Exists(agent))
            {
                LogService.Instance.Warning("UpdateAgent is missing. Cannot update 1C Games!");
                MessageBox.ShowLocalized("Error.MissingUpdateAgent");
                return;
            }

            LogService.Instance.Info("Starting UpdateAgent...");
            ProcessStartInfo sInfo = new ProcessStartInfo(agent);
            // Environment variables can only be set on ProcessStartInfo when UseShellExecute is
            // false.
            sInfo.UseShellExecute = false;
            if(!string.IsNullOrEmpty(Arguments))
            {
                sInfo.Arguments = Arguments;
            }
            sInfo.WorkingDirectory = Path.Combine(appdir, "UpdateAgent");
            // These variables give the agent the current process's name, its executable path, and
            // the application code to update.
            sInfo.EnvironmentVariables["UpdateProcessName"] = Process.GetCurrentProcess().ProcessName;
            sInfo.EnvironmentVariables["UpdateProcessExe"] = Assembly.GetExecutingAssembly().Location;
            sInfo.EnvironmentVariables["UpdateAppCode"] = UpdateAppCode;
            try
            {
                Process.Start(sInfo);
            }
            catch (Exception e)
            {
                LogService.Instance.Warning(e.Message);
                return;
            }

            LogService.Instance.Info("Terminating...");
            // Exits with code 0 immediately after Process.Start, without waiting for the agent.
            Environment.Exit(0);
        }
    }
}
