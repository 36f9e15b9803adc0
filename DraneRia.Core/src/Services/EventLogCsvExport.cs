/*
 * Exports event log entries as CSV text and proposes a file name for the export. Each entry
 * becomes one line ending in CRLF, and every field passes through a quoting step. The Action
 * Required column shows the same text as the Event Log screen, through EventLogFormatting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DraneRia.Core.Models;

namespace DraneRia.Core.Services
{
    public static class EventLogCsvExport
    {
        public static string SuggestedFileName(string device, DateTime start, DateTime end)
        {
            // A blank device name becomes 'events'. Spaces and characters invalid in file names
            // become '-', so 'My PC' gives 'My-PC'.
            string safeDevice = Sanitize(string.IsNullOrWhiteSpace(device) ? "events" : device.Trim());
            return $"dorrarel-events_{safeDevice}_{start:yyyy-MM-dd}_{end:yyyy-MM-dd}.csv";
        }

        public static string ToCsv(IReadOnlyList<EventLogEntry> rows)
        {
            var builder = new StringBuilder();
            builder.Append("No,Date/Time,Job Name,Operation,Event Type,Event Details,Action Required,Sync Log,EventId\r\n");
            for (int index = 0; index < rows.Count; index++)
            {
                EventLogEntry row = rows[index];
                // The No column is the 1-based position in the list. The EventId has its own last
                // column.
                AppendField(builder, (index + 1).ToString());
                builder.Append(',');
                AppendField(builder, row.EventDateTime.ToString("yyyy-MM-dd HH:mm"));
                builder.Append(',');
                AppendField(builder, row.JobName ?? string.Empty);
                builder.Append(',');
                AppendField(builder, row.OperationType);
                builder.Append(',');
                AppendField(builder, row.EventType);
                builder.Append(',');
                AppendField(builder, row.EventDetails ?? string.Empty);
                builder.Append(',');
                AppendField(builder, EventLogFormatting.ResolveActionRequired(row));
                builder.Append(',');
                // Sync Log holds 'Yes' when a detail log path is recorded and is empty otherwise.
                AppendField(builder, string.IsNullOrWhiteSpace(row.DetailLogFilePath) ? string.Empty : "Yes");
                builder.Append(',');
                AppendField(builder, row.EventId.ToString());
                builder.Append("\r\n");
            }
            return builder.ToString();
        }

        private static readonly char[] MustQuote = { ',', '"', '\r', '\n' };

        private static void AppendField(StringBuilder builder, string value)
        {
            // A field containing a comma, a quote, CR or LF is wrapped in quotes with its inner
            // quotes doubled. For example, He said "hi" becomes "He said ""hi""".
            if (value.IndexOfAny(MustQuote) >= 0)
            {
                builder.Append('"').Append(value.Replace("\"", "\"\"")).Append('"');
                return;
            }
            builder.Append(value);
        }

        private static string Sanitize(string value)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            return new string(value.Select(c => invalid.Contains(c) || c == ' ' ? '-' : c).ToArray());
        }
    }
}
