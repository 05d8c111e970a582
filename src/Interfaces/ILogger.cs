namespace Intuit.FenriVex.FactsEngine.Interfaces
{
    /// <summary>
    /// Logging with a source name; the message is a format string when arguments are given.
    /// </summary>
    public interface ILogger
    {
        void LogDebug(string source, string message, params object[] args);
        void LogInfo(string source, string message, params object[] args);
        void LogWarning(string source, string message, params object[] args);
        void LogError(string source, string message, params object[] args);
    }
}
