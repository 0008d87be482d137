/*
 * Passes each log message to every ILogger added through AddLogger, with Instance as the shared
 * entry point. Adding and writing lock the same list, so they may come from different threads, and
 * the loggers are called one after another while the lock is held.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

namespace Core.Logger;

/// <summary>
/// The application's logging facade: every message goes to each added logger.
/// </summary>
public class LogService
{
    public static LogService Instance { get; } = new LogService();

    readonly List<ILogger> _loggers = new();

    public void AddLogger(ILogger logger)
    {
        lock (_loggers)
            _loggers.Add(logger);
    }

    public void Debug(string message) => Write(l => l.Debug(message));

    public void Info(string message) => Write(l => l.Info(message));

    public void Warning(string message, [CallerMemberName] string member = null, [CallerFilePath] string file = null, [CallerLineNumber] int line = 0) =>
        Write(l => l.Warning(member == null ? message : $"{message} ({member}, {Path.GetFileName(file)}:{line})"));

    public void Error(string message) => Write(l => l.Error(message));

    /// <summary>
    /// Written at Error level. ToString includes the exception's type, message and stack trace.
    /// </summary>
    public void Exception(Exception exception) => Write(l => l.Error(exception.ToString()));

    void Write(Action<ILogger> write)
    {
        lock (_loggers)
            _loggers.ForEach(write);
    }
}
