// Stands in for the maker's helper library: the process-wide logger. Appends one line per call to
// <Settings.DataFolder>/<application name>.log; thread-safe, and never throws.
using System;
using System.Globalization;
using System.IO;
using System.Threading;

namespace Evvarix.Helpers
{
    /// <summary>
    /// Process-wide logger that appends lines to the log file in the application's data folder.
    /// </summary>
    public class Logger
    {
        #region Fields
        private static readonly Logger _instance = new Logger();
        private readonly object _sync = new object();
        #endregion

        #region Construction
        private Logger() { }

        /// <summary>
        /// Returns the one logger of the process.
        /// </summary>
        public static Logger GetInstance() => _instance;
        #endregion

        #region Logging
        /// <summary>
        /// Logs a debug line.
        /// </summary>
        public void Debug(string message) => Write("DEBUG", message);

        /// <summary>
        /// Logs an information line.
        /// </summary>
        public void Info(string message) => Write("INFO", message);

        /// <summary>
        /// Logs an error line.
        /// </summary>
        public void Error(string message) => Write("ERROR", message);

        private void Write(string level, string message)
        {
            try
            {
                string line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] [{2}] {3}{4}",
                    DateTime.Now, level, Thread.CurrentThread.ManagedThreadId, message, Environment.NewLine);
                lock (_sync)
                {
                    string folder = Settings.DataFolder;
                    Directory.CreateDirectory(folder);
                    File.AppendAllText(Path.Combine(folder, Settings.AppName + ".log"), line);
                }
            }
            catch
            {
                // A logger that cannot write stays silent: it is called inside catch blocks.
            }
        }
        #endregion
    }
}
