using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace DraneRia.Core.Data
{
    /// <summary>
    /// Recent backup-run outcomes for a job. Only "Backup"-type EventLog rows are read, so "Verify"-type
    /// Successful rows are never mistaken for a completed backup run.
    ///
    /// Warning rows count as a run outcome except the informational retention-review notice, which is
    /// excluded by matching its exact text.
    /// </summary>
    public sealed class BackupRunHistory
    {
        private readonly SqliteConnectionFactory _connectionFactory;

        public BackupRunHistory(SqliteConnectionFactory connectionFactory)
        {
            _connectionFactory = connectionFactory;
        }

        /// <summary>
        /// Warning rows whose ActionRequired is NULL need the explicit IS NULL, because NULL
        /// &lt;&gt; text is not true in SQL and would drop them.
        /// </summary>
        private const string RunFilter =
            "JobId = $JobId AND OperationType = 'Backup'\n" +
            "AND (EventType IN ('Successful', 'Error')\n" +
            "     OR (EventType = 'Warning' AND (ActionRequired IS NULL OR ActionRequired <> $RetentionText)))";

        public IReadOnlyList<RunOutcome> GetRecentRuns(int jobId, int maxRuns)
        {
            using SqliteConnection connection = _connectionFactory.CreateOpenConnection();
            using SqliteCommand command = connection.CreateCommand();
            // EventId breaks ties between rows sharing a timestamp, so the order is stable.
            command.CommandText =
                "SELECT EventDateTime, EventType FROM EventLog WHERE " + RunFilter + " ORDER BY EventDateTime DESC, EventId DESC LIMIT $Max;";
            // Both parameters are bound in each method because each builds its own command from
            // RunFilter.
            command.Parameters.AddWithValue("$JobId", jobId);
            // Must match the retention-review notice text exactly.
            command.Parameters.AddWithValue(
                "$RetentionText",
                "Review this job's Retention policy and destination — see the details above for what happened and why. " +
                "A skipped file is left untouched (ownership, policy, or the requested deletion mechanism could not be " +
                "verified safely); a permanent-deletion fallback means the file WAS removed, just not to the Recycle Bin, " +
                "because that destination can never have one.");
            // The limit is clamped to at least 1; zero or negative maxRuns still returns up to one
            // row.
            command.Parameters.AddWithValue("$Max", Math.Max(1, maxRuns));

            List<RunOutcome> runs = new List<RunOutcome>();
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Error rows are included here, so IsSuccess is what separates outcomes.
                runs.Add(new RunOutcome(reader.GetDateTime(0), reader.GetString(1)));
            }

            return runs;
        }

        /// <summary>
        /// Timestamp of the most recent Successful/Warning backup run for this job, or null when there is none.
        /// Skips "Verify"-type rows - a verification pass is not itself a backup run.
        /// </summary>
        public DateTime? GetLastSuccessfulRun(int jobId)
        {
            using SqliteConnection connection = _connectionFactory.CreateOpenConnection();
            using SqliteCommand command = connection.CreateCommand();
            // The extra EventType condition narrows RunFilter to Successful and Warning, leaving
            // Error rows out.
            command.CommandText =
                "SELECT MAX(EventDateTime) FROM EventLog WHERE " + RunFilter + " AND EventType IN ('Successful', 'Warning');";
            command.Parameters.AddWithValue("$JobId", jobId);
            // This text must be identical to the one in GetRecentRuns, or the two methods disagree
            // on which rows count.
            command.Parameters.AddWithValue(
                "$RetentionText",
                "Review this job's Retention policy and destination — see the details above for what happened and why. " +
                "A skipped file is left untouched (ownership, policy, or the requested deletion mechanism could not be " +
                "verified safely); a permanent-deletion fallback means the file WAS removed, just not to the Recycle Bin, " +
                "because that destination can never have one.");
            object? scalar = command.ExecuteScalar();
            // MAX over no rows returns a single NULL, which comes back as DBNull; both cases map
            // to null.
            return scalar == null || scalar is DBNull ? (DateTime?)null : Convert.ToDateTime(scalar, CultureInfo.InvariantCulture);
        }

        public sealed class RunOutcome
        {
            public RunOutcome(DateTime completedAtLocal, string eventType)
            {
                CompletedAtLocal = completedAtLocal;
                EventType = eventType;
            }

            public DateTime CompletedAtLocal { get; }
            public string EventType { get; }
            /// <summary>
            /// Warning counts as success, matching GetLastSuccessfulRun.
            /// </summary>
            public bool IsSuccess => EventType == "Successful" || EventType == "Warning";
        }
    }
}
