/*
 * Appends timestamped lines to a per-day file under one directory; the constructor creates that
 * directory up front, so Log can append without checking for it first.
 */
using System;
using System.IO;

namespace DraneRia.Core.Services
{
    /// <summary>
    /// Lightweight daily rolling log file (app-yyyy-MM-dd.log) in the given directory.
    /// </summary>
    public sealed class FileLogger
    {
        private readonly string _logDirectory;
        public string LogDirectory { get { return _logDirectory; } }
        /// <summary>
        /// This lock belongs to the instance, so it serializes appends only among callers that
        /// share this logger.
        /// </summary>
        private readonly object _writeLock = new object();

        public FileLogger(string logDirectory)
        {
            _logDirectory = logDirectory;
            Directory.CreateDirectory(_logDirectory);
        }

        public void Log(string message)
        {
            // Each entry is local time to the second, two spaces, the message, then the platform
            // newline.
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss}  {1}{2}", DateTime.Now, message, Environment.NewLine);
            string filePath = Path.Combine(_logDirectory, string.Format("app-{0:yyyy-MM-dd}.log", DateTime.Now));
            lock (_writeLock)
            {
                File.AppendAllText(filePath, line);
            }
        }
    }
}
