using System;
using System.Globalization;
using System.IO;

namespace Tordadex.Common.Logging
{
    /// <summary>
    /// Appends log lines to the day's file in <see cref="LogConfig.PathToLog"/>. A failure to write
    /// is swallowed: logging never stops the program.
    /// </summary>
    public static class Logger
    {
        private static readonly object SyncRoot = new object();

        public static void Log(LogLevel level, string message)
        {
            Write(level, message);
        }

        public static void Log(LogLevel level, string format, params object[] args)
        {
            // Formats only when arguments are given, so a message holding braces but no arguments
            // is written as it stands rather than failing in string.Format.
            Write(level, args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args));
        }

        public static void Log(LogLevel level, Exception exception, string format, params object[] args)
        {
            string message = args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args);
            // The exception's text goes on the lines after the message.
            Write(level, exception == null ? message : message + Environment.NewLine + exception);
        }

        private static void Write(LogLevel level, string message)
        {
            try
            {
                // One lock for the whole process, so lines from several threads never interleave
                // within the file.
                lock (SyncRoot)
                {
                    string folder = LogConfig.PathToLog;
                    Directory.CreateDirectory(folder);
                    // One file per local day, named yyyy-MM-dd.log.
                    string file = Path.Combine(folder, DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".log");
                    File.AppendAllText(file, string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}", DateTime.Now, level, message, Environment.NewLine));
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
