/*
 * Settings that NLogLogger.Init turns into its one file target and logging rule.
 */
using Core.Logger;

namespace Logger.NLog;

/// <summary>
/// Where and how NLogLogger writes: the file LogFolderPath/LogFileName.log, in MessageLayout.
/// </summary>
public class Configuration
{
    public LogLevel LogLevel { get; set; }
    public string MessageLayout { get; set; }
    public ArchiveOptions ArchiveOptions { get; set; }
    public string LogFolderPath { get; set; }
    public string LogFileName { get; set; }
}

public class ArchiveOptions
{
    public int MaxArchiveFiles { get; set; }
    public string ArchiveDateFormat { get; set; }
    public long ArchiveAboveSize { get; set; }
    public Period ArchivePeriod { get; set; }
}

/// <summary>
/// Init converts this to NLog's FileArchivePeriod by name, so every member needs a
/// FileArchivePeriod member of the same name.
/// </summary>
public enum Period
{
    Day
}
