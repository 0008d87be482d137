/*
 * Checks that the NLog logger, once registered with LogService, writes to its file only messages
 * at or above the level currently in force. Changing the level with SetLogLevel applies to later
 * calls only. The file is read back after NLog is flushed and shut down.
 */
using System.IO;
using System.Linq;
using Core.Logger;
using Logger.NLog;
using Xunit;

namespace Launcher.Tests
{
    public class LogTests : TestEnv
    {
        [Fact]
        public void LogFileFollowsTheLevelSetAtRunTime()
        {
            NLogLogger.Instance.Init(new Configuration
            {
                LogLevel = LogLevel.Importatnt,
                MessageLayout = "${level}: ${message}",
                ArchiveOptions = new ArchiveOptions { MaxArchiveFiles = 3, ArchiveDateFormat = "yyyyMMdd", ArchiveAboveSize = 1 << 20, ArchivePeriod = Period.Day },
                LogFolderPath = Settings.DataFolder,
                LogFileName = "1CLauncherLog"
            });
            LogService.Instance.AddLogger(NLogLogger.Instance);

            // The level starts at Importatnt, so this info line and, after the switch, the debug
            // line are both expected to be filtered out, leaving two lines.
            LogService.Instance.Info("info before");
            LogService.Instance.Warning("warning");
            NLogLogger.Instance.SetLogLevel(LogLevel.Info);
            LogService.Instance.Info("info after");
            LogService.Instance.Debug("debug");
            // Flush writes pending lines to disk. Clearing the configuration then releases NLog's
            // file targets, so the file can be read here and the temporary folder deleted
            // afterwards.
            NLog.LogManager.Flush();
            NLog.LogManager.Configuration = null;

            var lines = File.ReadAllLines(Path.Combine(Settings.DataFolder, "1CLauncherLog.log"));
            Assert.Equal(2, lines.Length);
            // The layout only adds level and message, yet the warning line is expected to end with
            // the calling method and file, so that call-site text comes from the logging path.
            Assert.StartsWith("Warn: warning (LogFileFollowsTheLevelSetAtRunTime, LogTests.cs:", lines[0]);
            Assert.Equal("Info: info after", lines.Last());
        }
    }
}
