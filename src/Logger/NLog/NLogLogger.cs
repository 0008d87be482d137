/*
 * Routes LogService's messages into NLog through one logger named Launcher. Init builds a file
 * target and a single rule from a Configuration, then installs them as NLog's whole configuration,
 * replacing any earlier one. SetLogLevel later moves that rule's minimum level, and it does
 * nothing until Init has run.
 */
using System;
using System.IO;
using Core.Logger;
using global::NLog;
using global::NLog.Config;
using global::NLog.Targets;

namespace Logger.NLog;

/// <summary>
/// Writes LogService's messages to a file through NLog; SetLogLevel takes effect at once.
/// </summary>
public class NLogLogger : Core.Logger.ILogger
{
    public static NLogLogger Instance { get; } = new NLogLogger();

    readonly global::NLog.Logger _logger = LogManager.GetLogger("Launcher");
    LoggingRule _rule;

    public void Init(Configuration configuration)
    {
        var archive = configuration.ArchiveOptions;
        var target = new FileTarget("file")
        {
            FileName = Path.Combine(configuration.LogFolderPath, configuration.LogFileName + ".log"),
            Layout = configuration.MessageLayout,
            MaxArchiveFiles = archive.MaxArchiveFiles,
            ArchiveDateFormat = archive.ArchiveDateFormat,
            ArchiveAboveSize = archive.ArchiveAboveSize,
            ArchiveEvery = (FileArchivePeriod)Enum.Parse(typeof(FileArchivePeriod), archive.ArchivePeriod.ToString())
        };
        var config = new LoggingConfiguration();
        _rule = new LoggingRule("*", ToNLog(configuration.LogLevel), target);
        config.LoggingRules.Add(_rule);
        LogManager.Configuration = config;
    }

    public void SetLogLevel(Core.Logger.LogLevel level)
    {
        if (_rule == null) return;
        // The range runs from the chosen level up to Fatal; for example, Info lets Info, Warn,
        // Error and Fatal through. ReconfigExistingLoggers makes the already created _logger apply
        // the changed rule.
        _rule.SetLoggingLevels(ToNLog(level), global::NLog.LogLevel.Fatal);
        LogManager.ReconfigExistingLoggers();
    }

    /// <summary>
    /// Importatnt, like any other value not listed, maps to Warn, so only warnings and errors pass.
    /// </summary>
    static global::NLog.LogLevel ToNLog(Core.Logger.LogLevel level) => level switch
    {
        Core.Logger.LogLevel.All => global::NLog.LogLevel.Trace,
        Core.Logger.LogLevel.Debug => global::NLog.LogLevel.Debug,
        Core.Logger.LogLevel.Info => global::NLog.LogLevel.Info,
        _ => global::NLog.LogLevel.Warn
    };

    public void Debug(string message) => _logger.Debug(message);
    public void Info(string message) => _logger.Info(message);
    public void Warning(string message) => _logger.Warn(message);
    public void Error(string message) => _logger.Error(message);
}
