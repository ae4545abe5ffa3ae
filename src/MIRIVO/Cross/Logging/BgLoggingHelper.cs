using System;

namespace MIRIVO.Cross.Logging
{
    public static class BgLoggingHelper
    {
        /// <summary>
        /// Writes one line, "time [level] message", to standard output.
        /// </summary>
        public static void Log(string message, LoggingLevel level)
        {
            Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}");
        }
    }
}
