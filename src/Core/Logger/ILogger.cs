namespace Core.Logger;

/// <summary>
/// A sink that LogService hands every message to.
/// </summary>
public interface ILogger
{
    void Debug(string message);
    void Info(string message);
    void Warning(string message);
    void Error(string message);
}
