/*
 * Download source choices; Auto, the zero value, is the default.
 */
namespace Launcher
{
    public enum DownloadSource
    {
        Auto,
        West,
        East
    }
}
