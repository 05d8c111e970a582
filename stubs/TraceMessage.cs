// Stand-in for the host's tracing, ManagedCommon.Utils.Tracing.TraceMessage: one line per message,
// with its level, on standard error.
using System;

namespace ManagedCommon.Utils.Tracing
{
    public static class TraceMessage
    {
        public static void Debug(string message)
        {
            Write("Debug", message);
        }

        public static void Info(string message)
        {
            Write("Info", message);
        }

        public static void Warning(string message)
        {
            Write("Warning", message);
        }

        public static void Error(string message)
        {
            Write("Error", message);
        }

        private static void Write(string level, string message)
        {
            Console.Error.WriteLine(level + ": " + message);
        }
    }
}
