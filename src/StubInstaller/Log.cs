/*
 * Every public method reduces to Write, which builds the line once and writes it under a lock;
 * Exception joins an optional message with the exception's full text. Program sets LogToFile and
 * ShowDebug from its switches, so lines written before that follow the defaults.
 */
using System;
using System.IO;
using StubInstaller.Utilities;

namespace StubInstaller
{
    /// <summary>
    /// Writes one line per call to the console and, when Config.LogToFile is set, appends it to
    /// Config.LogFilePath. Debug lines are written only when ShowDebug is set.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Held around both the console and the file write, so lines from different threads stay
        /// whole and in the same order in both places.
        /// </summary>
        private static readonly object _lock = new object();

        public static bool ShowDebug { get; set; } = false;

        public static void Info(string message, string source = "")
        {
            Write("INFO", message, source);
        }

        public static void Warning(string message, string source = "")
        {
            Write("WARNING", message, source);
        }

        public static void Error(string message, string source = "")
        {
            Write("ERROR", message, source);
        }

        public static void Debug(string message, string source = "")
        {
            if (ShowDebug)
            {
                Write("DEBUG", message, source);
            }
        }

        public static void Exception(Exception ex, string source = "")
        {
            Exception(string.Empty, ex, source);
        }

        public static void Exception(string message, Exception ex, string source = "")
        {
            Write("EXCEPTION", (message.HasValue() ? message + " " : string.Empty) + ex, source);
        }

        private static void Write(string level, string message, string source)
        {
            // Example: level INFO, source Uninstall and message Done give the time followed by
            // "[INFO] Uninstall: Done"; with an empty source the part after the level is left out,
            // giving "[INFO] Done".
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}]{(string.IsNullOrEmpty(source) ? string.Empty : " " + source + ":")} {message}";
            lock (_lock)
            {
                Console.WriteLine(line);
                if (!Config.LogToFile)
                {
                    return;
                }
                try
                {
                    // The folder is created on every write, which does nothing once it exists; a
                    // failure to create or append is shown on the console, and the line is missing
                    // only from the file.
                    Directory.CreateDirectory(Path.GetDirectoryName(Config.LogFilePath));
                    File.AppendAllText(Config.LogFilePath, line + Environment.NewLine);
                }
                catch (System.Exception e)
                {
                    Console.WriteLine($"Unable to write the log file {Config.LogFilePath}: {e.Message}");
                }
            }
        }
    }
}
