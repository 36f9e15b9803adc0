/*
 * Stores and reads the RecoveryTestRuns table, opening a new SQLite connection on each call. Add
 * writes one run, turns absent optional values into SQL NULL, trims the two detail texts to a
 * fixed length and writes the generated TestId back onto the run. Every read goes through Query,
 * which binds up to two parameters named $A and $B and builds each row with Map. Newest-first
 * reads sort by StartedUtc and then TestId, so of two runs with the same start time the later
 * insert comes first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraneRia.Core.Data;
using DraneRia.Core.Models;
using Microsoft.Data.Sqlite;

namespace DraneRia.Core.Data.Repositories
{
    /// <summary>
    /// Persistence for test-restore outcomes (RecoveryTestRuns).
    /// </summary>
    public sealed class RecoveryTestRepository : IRecoveryTestRepository
    {
        /// <summary>
        /// Upper bound on the stored length of Details and CleanupDetails, with the truncation
        /// marker counted in it.
        /// </summary>
        private const int MaxDetailsLength = 4000;

        private readonly SqliteConnectionFactory _connectionFactory;

        public RecoveryTestRepository(SqliteConnectionFactory connectionFactory)
        {
            _connectionFactory = connectionFactory;
        }

        public int Add(RecoveryTestRun run)
        {
            using (var connection = _connectionFactory.CreateOpenConnection())
            using (var command = connection.CreateCommand())
            {
                // The insert and last_insert_rowid() run as one batch on the same connection, so
                // the scalar is the new TestId.
                command.CommandText =
                    @"INSERT INTO RecoveryTestRuns
    (JobId, JobTitle, JobType, TriggeredBy, StartedUtc, CompletedUtc, BackupFilePath, TargetKind, TargetName,
     Result, Details, CleanupStatus, CleanupDetails)
VALUES
    ($JobId, $JobTitle, $JobType, $TriggeredBy, $StartedUtc, $CompletedUtc, $BackupFilePath, $TargetKind, $TargetName,
     $Result, $Details, $CleanupStatus, $CleanupDetails);
SELECT last_insert_rowid();";
                // Boxing an empty nullable gives null, and the ?? turns that into DBNull so the
                // column gets SQL NULL.
                command.Parameters.AddWithValue("$JobId", (object)run.JobId ?? DBNull.Value);
                command.Parameters.AddWithValue("$JobTitle", run.JobTitle);
                command.Parameters.AddWithValue("$JobType", run.JobType);
                command.Parameters.AddWithValue("$TriggeredBy", run.TriggeredBy);
                command.Parameters.AddWithValue("$StartedUtc", run.StartedUtc);
                command.Parameters.AddWithValue("$CompletedUtc", (object)run.CompletedUtc ?? DBNull.Value);
                command.Parameters.AddWithValue("$BackupFilePath", run.BackupFilePath ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("$TargetKind", run.TargetKind ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("$TargetName", run.TargetName ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("$Result", run.Result);
                // A missing Details is stored as an empty string rather than NULL, because Map
                // reads Details with the non-nullable GetString. CleanupDetails below does become
                // NULL.
                command.Parameters.AddWithValue("$Details", Cap(run.Details) ?? string.Empty);
                command.Parameters.AddWithValue("$CleanupStatus", run.CleanupStatus);
                command.Parameters.AddWithValue("$CleanupDetails", (object)Cap(run.CleanupDetails) ?? DBNull.Value);
                // SQLite returns integers as long, so the scalar is unboxed to long before it is
                // narrowed to int. Unboxing it straight to int would throw.
                run.TestId = (int)(long)command.ExecuteScalar();
                return run.TestId;
            }
        }

        public RecoveryTestRun GetById(int testId)
        {
            // Returns null when no run has this TestId.
            return Query("SELECT * FROM RecoveryTestRuns WHERE TestId = $A;", testId).FirstOrDefault();
        }

        public IReadOnlyList<RecoveryTestRun> GetList(int? jobId, int maxRows)
        {
            if (jobId != null)
            {
                // The row limit takes $A and the job id takes $B. Math.Max turns a zero or
                // negative maxRows into LIMIT 1, so a negative value never reaches SQLite, where
                // it would mean no limit.
                return Query("SELECT * FROM RecoveryTestRuns WHERE JobId = $B ORDER BY StartedUtc DESC, TestId DESC LIMIT $A;", Math.Max(1, maxRows), jobId.Value);
            }
            return Query("SELECT * FROM RecoveryTestRuns ORDER BY StartedUtc DESC, TestId DESC LIMIT $A;", Math.Max(1, maxRows));
        }

        public RecoveryTestRun GetLatestCompleted(int jobId)
        {
            // Only the Passed and Failed results count as completed, so a run with any other
            // Result value is passed over.
            return Query(
                "SELECT * FROM RecoveryTestRuns WHERE JobId = $A AND Result IN ('Passed','Failed') ORDER BY StartedUtc DESC, TestId DESC LIMIT 1;",
                jobId).FirstOrDefault();
        }

        public RecoveryTestRun GetLatestAttempt(int jobId)
        {
            return Query("SELECT * FROM RecoveryTestRuns WHERE JobId = $A ORDER BY StartedUtc DESC, TestId DESC LIMIT 1;", jobId).FirstOrDefault();
        }

        public DateTime? GetLastSuccessUtc(int jobId)
        {
            var latestPassing = Query(
                "SELECT * FROM RecoveryTestRuns WHERE JobId = $A AND Result = 'Passed' ORDER BY StartedUtc DESC, TestId DESC LIMIT 1;",
                jobId).FirstOrDefault();
            // Uses CompletedUtc and falls back to StartedUtc when the passing run has no
            // completion time. It gives null when the job has never passed.
            return latestPassing == null ? (DateTime?)null : (latestPassing.CompletedUtc ?? latestPassing.StartedUtc);
        }

        /// <summary>
        /// $B is bound only when b is non-null, so any SQL that uses $B must be given a non-null b.
        /// </summary>
        private List<RecoveryTestRun> Query(string sql, object a, object b = null)
        {
            using (var connection = _connectionFactory.CreateOpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                command.Parameters.AddWithValue("$A", a);
                if (b != null)
                {
                    command.Parameters.AddWithValue("$B", b);
                }
                var list = new List<RecoveryTestRun>();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        list.Add(Map(reader));
                    }
                    return list;
                }
            }
        }

        /// <summary>
        /// Text up to the limit comes back unchanged, and so does null. For longer text, a
        /// 5000-character string keeps its first 3985 characters and gets the 15-character "...
        /// (truncated)" suffix, which brings it to exactly 4000.
        /// </summary>
        private static string Cap(string text)
        {
            if (text == null || text.Length <= MaxDetailsLength)
            {
                return text;
            }
            return text.Substring(0, MaxDetailsLength - "... (truncated)".Length) + "... (truncated)";
        }

        /// <summary>
        /// SpecifyKind marks the read times as UTC without moving the clock value, so later
        /// conversions treat them as UTC.
        /// </summary>
        private static RecoveryTestRun Map(SqliteDataReader reader)
        {
            var completed = reader.GetNullableDateTime("CompletedUtc");
            return new RecoveryTestRun
            {
                TestId = reader.GetInt32(reader.GetOrdinal("TestId")),
                JobId = reader.GetNullableInt32("JobId"),
                JobTitle = reader.GetString(reader.GetOrdinal("JobTitle")),
                JobType = reader.GetString(reader.GetOrdinal("JobType")),
                TriggeredBy = reader.GetString(reader.GetOrdinal("TriggeredBy")),
                StartedUtc = DateTime.SpecifyKind(reader.GetDateTime(reader.GetOrdinal("StartedUtc")), DateTimeKind.Utc),
                CompletedUtc = completed == null ? (DateTime?)null : DateTime.SpecifyKind(completed.Value, DateTimeKind.Utc),
                BackupFilePath = reader.GetNullableString("BackupFilePath"),
                TargetKind = reader.GetNullableString("TargetKind"),
                TargetName = reader.GetNullableString("TargetName"),
                Result = reader.GetString(reader.GetOrdinal("Result")),
                Details = reader.GetString(reader.GetOrdinal("Details")),
                CleanupStatus = reader.GetString(reader.GetOrdinal("CleanupStatus")),
                CleanupDetails = reader.GetNullableString("CleanupDetails")
            };
        }
    }
}
