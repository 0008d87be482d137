/*
 * Installer states numbered in tens, after Initial at zero.
 */
namespace Launcher
{
    public enum InstallerState
    {
        Initial,
        Preparing = 10,
        Installing = 20,
        Validating = 30,
        Complete = 40,
        Error = 50,
        Cancelled = 60
    }
}
