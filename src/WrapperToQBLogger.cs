/*
 * Implements ILogger by prefixing each message with its source and passing it to the matching
 * TraceMessage level.
 */
using Intuit.FenriVex.FactsEngine.Interfaces;
using ManagedCommon.Utils.Tracing;

namespace Intuit.FenriVex.FactsEngine.Helpers
{
    public class WrapperToQBLogger : ILogger
    {
        public void LogDebug(string source, string message, params object[] args)
        {
            var logMessage = GetLogMessage(source, message, args);
            TraceMessage.Debug(logMessage);
        }

        public void LogInfo(string source, string message, params object[] args)
        {
            var logMessage = GetLogMessage(source, message, args);
            TraceMessage.Info(logMessage);
        }

        public void LogWarning(string source, string message, params object[] args)
        {
            var logMessage = GetLogMessage(source, message, args);
            TraceMessage.Warning(logMessage);
        }

        public void LogError(string source, string message, params object[] args)
        {
            var logMessage = GetLogMessage(source, message, args);
            TraceMessage.Error(logMessage);
        }

        private string GetLogMessage(string source, string message, params object[] args)
        {
            string logMessage = message;
            // Formatting only when arguments are given lets messages without arguments contain
            // literal braces.
            if (args != null && args.Length != 0)
            {
                // A format item without a matching argument makes string.Format throw, and the
                // exception reaches the caller.
                logMessage = string.Format(message, args);
            }

            // For example, source "QBDatabaseAccess", message "Error:{0}" and argument "x" give
            // "QBDatabaseAccess : Error:x".
            logMessage = string.Format("{0} : {1}", source, logMessage);

            return logMessage;
        }
    }
}
