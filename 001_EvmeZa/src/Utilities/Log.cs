/*
 * Appends timestamped entries to one text file per LogType in the application's base directory,
 * and can also show a message box on the UI thread. Each public WriteAsync overload builds one
 * entry string with a FormatLogMessage variant and passes it to WriteLogToFile. WriteLogToFile
 * appends the entry while holding a single shared semaphore, so appends made through this class
 * run one at a time. The static constructor makes sure the folder exists, then sets the flag that
 * WriteLogToFile checks.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace EvmeZa.Utilities
{
    public static class Log
    {
        /// <summary>
        /// One slot shared by every log type, so appends to different files also wait for each
        /// other.
        /// </summary>
        private static readonly SemaphoreSlim _fileLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// WriteLogToFile silently drops entries while this is false.
        /// </summary>
        private static bool _hasSetup = false;

        public enum LogLevel
        {
            Info,
            Debug,
            Warning,
            Error,
            Critical
        }

        public enum LogType
        {
            General,
            Connection,
            AccountManagement,
            SessionManager,
            SocketListener,
            Client,
            Container
        }

        /// <summary>
        /// Path.Combine with a single argument returns it unchanged, so the folder created here is
        /// the base directory itself.
        /// </summary>
        static Log()
        {
            var path = GetLogFolderPath();
            var exists = Directory.Exists(path);
            if (!exists)
            {
                Directory.CreateDirectory(path);
            }
            _hasSetup = true;
        }

        public static async Task WriteToMessageBox(string error, string caption = "")
        {
            // The delegate has to run on the UI thread, so it is queued on the Dispatcher. The
            // await finishes once it has run, and it needs Application.Current.MainWindow to be a
            // MainWindow.
            await Application.Current.Dispatcher.BeginInvoke(() =>
            {
                ((MainWindow)Application.Current.MainWindow).ShowMessageBox(error, caption);
            });
        }

        /// <summary>
        /// The entry has no function tag, for example "[timestamp] [Error] text".
        /// </summary>
        public static async Task WriteAsync(LogLevel level, LogType logType, string message)
        {
            string logMessage = FormatLogMessage(level, message, null);
            await WriteLogToFile(logType, logMessage);
        }

        public static async Task WriteAsync(LogLevel level, LogType logType, string function, string message, params object[] values)
        {
            // With values {"a", 3}, "Lost {0} after {1} tries" becomes "Lost a after 3 tries". A
            // literal brace must be doubled, or Format throws FormatException.
            message = string.Format(message, values);
            string logMessage = FormatLogMessage(level, function, message, null);
            await WriteLogToFile(logType, logMessage);
        }

        public static async Task WriteAsync(LogLevel level, LogType logType, string function, Exception ex)
        {
            string logMessage = FormatLogMessage(level, function, null, ex);
            await WriteLogToFile(logType, logMessage);
        }

        public static async Task WriteAsync(LogLevel level, LogType logType, string function, string message, Exception ex)
        {
            string logMessage = FormatLogMessage(level, function, message, ex);
            await WriteLogToFile(logType, logMessage);
        }

        private static string FormatLogMessage(LogLevel level, string function, string message, Exception ex)
        {
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            // With level Warning, function Connect and a null message, the line is "[timestamp]
            // [Warning] [Connect] " with a trailing space.
            string logMessage = $"[{timestamp}] [{level}] [{function}] {message ?? ""}";

            if (ex != null)
            {
                logMessage += $"{Environment.NewLine}Exception: {ex.Message}{Environment.NewLine}StackTrace: {ex.StackTrace}";
                // Only one level of inner exception is written.
                if (ex.InnerException != null)
                {
                    logMessage += $"{Environment.NewLine}Inner Exception: {ex.InnerException.Message}{Environment.NewLine}Inner StackTrace: {ex.InnerException.StackTrace}";
                }
            }
            return logMessage + Environment.NewLine;
        }

        private static string FormatLogMessage(LogLevel level, string message, Exception ex)
        {
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            string logMessage = $"[{timestamp}] [{level}] {message ?? ""}";

            if (ex != null)
            {
                logMessage += $"{Environment.NewLine}Exception: {ex.Message}{Environment.NewLine}StackTrace: {ex.StackTrace}";
                if (ex.InnerException != null)
                {
                    logMessage += $"{Environment.NewLine}Inner Exception: {ex.InnerException.Message}{Environment.NewLine}Inner StackTrace: {ex.InnerException.StackTrace}";
                }
            }
            return logMessage + Environment.NewLine;
        }

        private static string GetLogFolderPath()
        {
            var exePath = AppDomain.CurrentDomain.BaseDirectory;
            return Path.Combine(exePath);
        }

        private static async Task WriteLogToFile(LogType logType, string logMessage)
        {
            if (!_hasSetup)
                return;
            // The file name comes from the enum name, so LogType.SessionManager appends to
            // SessionManager.txt.
            var logFilePath = Path.Combine(GetLogFolderPath(), logType.ToString() + ".txt");
            await _fileLock.WaitAsync();
            try
            {
                await File.AppendAllTextAsync(logFilePath, logMessage);
            }
            finally
            {
                // Releasing in finally means a failed append does not leave the slot held and
                // block every later write. The exception still reaches the caller.
                _fileLock.Release();
            }
        }
    }
}
