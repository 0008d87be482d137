namespace Core.Logger;

/// <summary>
/// The least severe message a logger writes: All writes everything, Importatnt only warnings and errors.
/// </summary>
public enum LogLevel
{
    All,
    Debug,
    Info,
    Importatnt
}
