/*
 * Keeps event log text within fixed lengths by cutting it and appending a truncation notice. When
 * event details are too long, the full message is written to its own file in the logger's
 * directory unless a path is already known. That path is returned with the cut text so the entry
 * can point to the full message.
 */
using System;
using System.IO;

namespace DraneRia.Core.Services
{
    public static class EventLogFieldCapper
    {
        public static (string? Details, string? DetailLogFilePath) CapEventDetails(string? rawMessage, FileLogger fileLogger, string logFileNamePrefix, string? existingDetailLogFilePath)
        {
            if (rawMessage == null || rawMessage.Length <= DraneRia.Core.Models.EventLogFieldLimits.EventDetailsMaxLength)
                return (rawMessage, existingDetailLogFilePath);

            string? detailLogFilePath = existingDetailLogFilePath ?? TryWriteFullMessage(rawMessage, fileLogger, logFileNamePrefix);
            string notice = detailLogFilePath == null
                ? "... (truncated)"
                : "... (truncated, see full log for details)";
            // Sizes the cut so that text, newline and notice add up to exactly the maximum. The
            // longer notice is used only when a full-log path exists.
            int keep = Math.Max(0, DraneRia.Core.Models.EventLogFieldLimits.EventDetailsMaxLength - notice.Length - Environment.NewLine.Length);
            return (rawMessage.Substring(0, keep) + Environment.NewLine + notice, detailLogFilePath);
        }

        public static string? CapActionRequired(string? text)
        {
            if (text == null || text.Length <= 2000)
                return text;

            string notice = "... (truncated)";
            // With a two-character newline and the 15-character notice, 1983 characters are kept,
            // giving a 2000-character result.
            int keep = 2000 - notice.Length - Environment.NewLine.Length;
            return text.Substring(0, keep) + Environment.NewLine + notice;
        }

        private static string? TryWriteFullMessage(string content, FileLogger fileLogger, string logFileNamePrefix)
        {
            try
            {
                // The timestamp plus a GUID gives each full-message file its own name.
                string fileName = $"{logFileNamePrefix}_{DateTime.Now:yyyyMMdd-HHmmss}_{Guid.NewGuid():N}.log";
                string filePath = Path.Combine(fileLogger.LogDirectory, fileName);
                File.WriteAllText(filePath, content);
                return filePath;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // I/O and access failures yield null, so the details get the notice that does not
                // point to a full log.
                return null;
            }
        }
    }
}
