/*
 * Profile status outcomes; Ok is the zero value and default.
 */
namespace Launcher
{
    public enum ProfileStatus
    {
        Ok,
        WrongCredentials,
        NoConnection,
        Busy
    }
}
