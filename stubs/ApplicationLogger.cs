// Stands in for LORRIVEX.Logging.ApplicationLogger: writes each message to the trace listeners.
using System;
using System.Diagnostics;

namespace LORRIVEX.Logging
{
    /// <summary>
    /// Application wide logger.
    /// </summary>
    public static class ApplicationLogger
    {
        public static void LogError(string message)
        {
            Write("ERROR", message, null);
        }

        public static void LogError(string message, Exception exception)
        {
            Write("ERROR", message, exception);
        }

        public static void LogWarning(string message)
        {
            Write("WARNING", message, null);
        }

        public static void LogWarning(string message, Exception exception)
        {
            Write("WARNING", message, exception);
        }

        public static void LogInformation(string message)
        {
            Write("INFO", message, null);
        }

        public static void LogDebug(string message)
        {
            Write("DEBUG", message, null);
        }

        private static void Write(string level, string message, Exception exception)
        {
            Trace.WriteLine(string.Format("{0:O} {1}: {2}{3}", DateTime.Now, level, message,
                exception == null ? string.Empty : Environment.NewLine + exception));
        }
    }
}
