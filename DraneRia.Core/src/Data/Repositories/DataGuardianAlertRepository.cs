/*
 * Persists Data Guardian alerts in the SQLite table DataGuardianAlerts, opening a new connection
 * from the injected factory for each call and disposing it before returning, so no connection or
 * transaction spans two calls. Add normalises an alert before inserting it, Merge folds new
 * evidence into an existing row, and Acknowledge and Dismiss change status through one shared
 * update. Every read goes through Map, which fills an instance it is handed, so GetList can reuse
 * it for the list-row type that also carries a job title from a left join. Details text is held to
 * 4000 characters by CapDetails on both insert and merge.
 */
using System;
using DraneRia.Core.Models;
using Microsoft.Data.Sqlite;

namespace DraneRia.Core.Data.Repositories
{
    public sealed class DataGuardianAlertRepository : IDataGuardianAlertRepository
    {
        private readonly SqliteConnectionFactory _connectionFactory;

        public DataGuardianAlertRepository(SqliteConnectionFactory connectionFactory)
        {
            _connectionFactory = connectionFactory;
        }

        /// <summary>
        /// Changes the passed alert before writing it: Details is capped, the paths CSV is
        /// rewritten into the form DataGuardianAffectedPaths.Join produces, and a default
        /// DetectedUtc becomes the current UTC time. After the insert, AlertId is set to the new
        /// row id, so the caller's object matches the stored row.
        /// </summary>
        public int Add(DataGuardianAlert alert)
        {
            alert.Details = CapDetails(alert.Details);
            alert.AffectedPathsCsv =
                DataGuardianAffectedPaths.Join(DataGuardianAffectedPaths.Split(alert.AffectedPathsCsv));
            if (alert.DetectedUtc == default(DateTime)) alert.DetectedUtc = DateTime.UtcNow;

            using (var connection = _connectionFactory.CreateOpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText =
                    @"INSERT INTO DataGuardianAlerts
    (JobId, DetectedUtc, AlertType, Severity, Details, AffectedPathsCsv, Status, AcknowledgedUtc)
VALUES
    ($JobId, $DetectedUtc, $AlertType, $Severity, $Details, $AffectedPathsCsv, $Status, $AcknowledgedUtc);
SELECT last_insert_rowid();";
                // Nullable members are sent as DBNull so those columns hold SQL NULL.
                command.Parameters.AddWithValue("$JobId", (object) alert.JobId ?? DBNull.Value);
                command.Parameters.AddWithValue("$DetectedUtc", alert.DetectedUtc);
                command.Parameters.AddWithValue("$AlertType", alert.AlertType);
                command.Parameters.AddWithValue("$Severity", alert.Severity);
                command.Parameters.AddWithValue("$Details", alert.Details);
                command.Parameters.AddWithValue("$AffectedPathsCsv", (object) alert.AffectedPathsCsv ?? DBNull.Value);
                command.Parameters.AddWithValue("$Status", alert.Status);
                command.Parameters.AddWithValue("$AcknowledgedUtc", (object) alert.AcknowledgedUtc ?? DBNull.Value);
                // last_insert_rowid() from the batch's second statement comes back as a 64-bit
                // integer, so it is unboxed as long before narrowing to int.
                alert.AlertId = (int) (long) command.ExecuteScalar();
                return alert.AlertId;
            }
        }

        public DataGuardianAlert GetById(int alertId)
        {
            using (var connection = _connectionFactory.CreateOpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT * FROM DataGuardianAlerts WHERE AlertId = $AlertId;";
                command.Parameters.AddWithValue("$AlertId", alertId);
                using (var reader = command.ExecuteReader())
                {
                    // Returns null when no row has that id.
                    return reader.Read() ? Map(reader, new DataGuardianAlert()) : null;
                }
            }
        }

        public System.Collections.Generic.IReadOnlyList<DataGuardianAlertListRow> GetList(
            System.Collections.Generic.IReadOnlyCollection<string> statuses, int maxRows)
        {
            using (var connection = _connectionFactory.CreateOpenConnection())
            using (var command = connection.CreateCommand())
            {
                var where = string.Empty;
                // An empty status collection adds no WHERE clause, so alerts of every status are
                // listed.
                if (statuses.Count > 0)
                {
                    // One numbered parameter is made per status, and the values are bound in the
                    // same enumeration order; for example {"New", "Acknowledged"} gives WHERE
                    // a.Status IN ($Status0, $Status1) with $Status0 = New and $Status1 =
                    // Acknowledged.
                    var names = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(statuses,
                        (status, i) => "$Status" + i));
                    where = "WHERE a.Status IN (" + string.Join(", ", names) + ")";
                    var index = 0;
                    foreach (var status in statuses)
                        command.Parameters.AddWithValue("$Status" + index++, status);
                }

                // The LEFT JOIN keeps alerts whose JobId is null or has no matching job, leaving
                // JobTitle null for them. AlertId DESC orders alerts that share a DetectedUtc,
                // newest id first.
                command.CommandText =
                    "SELECT a.*, j.JobTitle AS JobTitle\nFROM DataGuardianAlerts a\nLEFT JOIN Jobs j ON j.JobId = a.JobId\n" +
                    where + "\nORDER BY a.DetectedUtc DESC, a.AlertId DESC\nLIMIT $MaxRows;";
                // A maxRows of zero or below is raised to 1.
                command.Parameters.AddWithValue("$MaxRows", Math.Max(1, maxRows));

                var list = new System.Collections.Generic.List<DataGuardianAlertListRow>();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Map returns the same instance it was given, so the cast back to the
                        // list-row type holds.
                        var row = (DataGuardianAlertListRow) Map(reader, new DataGuardianAlertListRow());
                        row.JobTitle = reader.GetNullableString("JobTitle");
                        list.Add(row);
                    }

                    return list;
                }
            }
        }

        public int CountByStatus(string status, string severity = null)
        {
            using (var connection = _connectionFactory.CreateOpenConnection())
            using (var command = connection.CreateCommand())
            {
                // A null severity counts alerts of every severity with that status.
                command.CommandText = severity == null
                    ? "SELECT COUNT(*) FROM DataGuardianAlerts WHERE Status = $Status;"
                    : "SELECT COUNT(*) FROM DataGuardianAlerts WHERE Status = $Status AND Severity = $Severity;";
                command.Parameters.AddWithValue("$Status", status);
                if (severity != null) command.Parameters.AddWithValue("$Severity", severity);
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }

        public System.Collections.Generic.IReadOnlyList<DataGuardianAlert> GetNewSince(int? jobId, DateTime sinceUtc)
        {
            using (var connection = _connectionFactory.CreateOpenConnection())
            using (var command = connection.CreateCommand())
            {
                // A missing jobId needs its own IS NULL query because JobId = NULL never matches
                // in SQL. Only alerts still in status New are returned, oldest first, with
                // DetectedUtc at or after sinceUtc.
                command.CommandText = jobId.HasValue
                    ? "SELECT * FROM DataGuardianAlerts WHERE Status = 'New' AND JobId = $JobId AND DetectedUtc >= $Since ORDER BY DetectedUtc;"
                    : "SELECT * FROM DataGuardianAlerts WHERE Status = 'New' AND JobId IS NULL AND DetectedUtc >= $Since ORDER BY DetectedUtc;";
                command.Parameters.AddWithValue("$Since", sinceUtc);
                if (jobId.HasValue) command.Parameters.AddWithValue("$JobId", jobId.Value);

                var alerts = new System.Collections.Generic.List<DataGuardianAlert>();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read()) alerts.Add(Map(reader, new DataGuardianAlert()));
                    return alerts;
                }
            }
        }

        /// <summary>
        /// Reads the alert and writes it back on separate connections; an unknown alertId returns
        /// without doing anything.
        /// </summary>
        public void Merge(int alertId, string severity, string detailsNote,
            System.Collections.Generic.IEnumerable<string> additionalPaths)
        {
            var existing = GetById(alertId);
            if (existing == null) return;

            // Severity only rises: the new value is taken when it is non-null and
            // DataGuardianSeverities.Rank ranks it higher, otherwise the stored severity stays.
            var mergedSeverity = severity != null && DataGuardianSeverities.Rank(severity) > DataGuardianSeverities.Rank(existing.Severity)
                ? severity
                : existing.Severity;
            // A note that is empty, or already a substring of Details, is not appended again.
            // Otherwise it goes on a new line and the combined text is capped.
            var mergedDetails = string.IsNullOrEmpty(detailsNote) || existing.Details.Contains(detailsNote)
                ? existing.Details
                : CapDetails(existing.Details + Environment.NewLine + detailsNote);
            // Stored and additional paths are concatenated and passed to Join as one sequence.
            var mergedPaths = DataGuardianAffectedPaths.Join(System.Linq.Enumerable.Concat(
                DataGuardianAffectedPaths.Split(existing.AffectedPathsCsv), additionalPaths));

            using (var connection = _connectionFactory.CreateOpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText =
                    @"UPDATE DataGuardianAlerts
SET Severity = $Severity, Details = $Details, AffectedPathsCsv = $AffectedPathsCsv
WHERE AlertId = $AlertId;";
                command.Parameters.AddWithValue("$Severity", mergedSeverity);
                command.Parameters.AddWithValue("$Details", mergedDetails);
                command.Parameters.AddWithValue("$AffectedPathsCsv", (object) mergedPaths ?? DBNull.Value);
                command.Parameters.AddWithValue("$AlertId", alertId);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Unlike GetNewSince, this counts alerts in any status and matches a null JobId through IS
        /// NULL. It returns true when at least one row of that type was detected at or after
        /// sinceUtc.
        /// </summary>
        public bool ExistsSince(int? jobId, string alertType, DateTime sinceUtc)
        {
            using (var connection = _connectionFactory.CreateOpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = jobId.HasValue
                    ? "SELECT COUNT(*) FROM DataGuardianAlerts WHERE JobId = $JobId AND AlertType = $Type AND DetectedUtc >= $Since;"
                    : "SELECT COUNT(*) FROM DataGuardianAlerts WHERE JobId IS NULL AND AlertType = $Type AND DetectedUtc >= $Since;";
                command.Parameters.AddWithValue("$Type", alertType);
                command.Parameters.AddWithValue("$Since", sinceUtc);
                if (jobId.HasValue) command.Parameters.AddWithValue("$JobId", jobId.Value);
                return Convert.ToInt64(command.ExecuteScalar()) > 0;
            }
        }

        public void Acknowledge(int alertId, DateTime acknowledgedUtc)
        {
            SetStatus(alertId, "Acknowledged", acknowledgedUtc);
        }

        public void Dismiss(int alertId)
        {
            // Dismissing writes NULL to AcknowledgedUtc, clearing any earlier acknowledgement
            // time.
            SetStatus(alertId, "Dismissed", null);
        }

        private void SetStatus(int alertId, string status, DateTime? acknowledgedUtc)
        {
            using (var connection = _connectionFactory.CreateOpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText =
                    "UPDATE DataGuardianAlerts SET Status = $Status, AcknowledgedUtc = $AcknowledgedUtc WHERE AlertId = $AlertId;";
                command.Parameters.AddWithValue("$Status", status);
                command.Parameters.AddWithValue("$AcknowledgedUtc", (object) acknowledgedUtc ?? DBNull.Value);
                command.Parameters.AddWithValue("$AlertId", alertId);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Null becomes an empty string. Text over 4000 characters keeps its first 3985 and gets
        /// the 15-character marker, so the result is exactly 4000: a 5000-character string becomes
        /// 3985 characters plus the marker, while a 4000-character string passes unchanged.
        /// </summary>
        private static string CapDetails(string details)
        {
            const int maxDetailsLength = 4000;
            const string truncationMarker = "... (truncated)";
            var value = details ?? string.Empty;
            return value.Length > maxDetailsLength
                ? value.Substring(0, maxDetailsLength - truncationMarker.Length) +
                  truncationMarker
                : value;
        }

        /// <summary>
        /// Fills and returns the instance it is given. Both timestamps are marked DateTimeKind.Utc,
        /// whatever Kind the reader yields.
        /// </summary>
        private static DataGuardianAlert Map(SqliteDataReader reader, DataGuardianAlert alert)
        {
            alert.AlertId = reader.GetInt32(reader.GetOrdinal("AlertId"));
            alert.JobId = reader.GetNullableInt32("JobId");
            alert.DetectedUtc =
                DateTime.SpecifyKind(reader.GetDateTime(reader.GetOrdinal("DetectedUtc")), DateTimeKind.Utc);
            alert.AlertType = reader.GetString(reader.GetOrdinal("AlertType"));
            alert.Severity = reader.GetString(reader.GetOrdinal("Severity"));
            alert.Details = reader.GetString(reader.GetOrdinal("Details"));
            alert.AffectedPathsCsv = reader.GetNullableString("AffectedPathsCsv");
            alert.Status = reader.GetString(reader.GetOrdinal("Status"));
            var acknowledged = reader.GetNullableDateTime("AcknowledgedUtc");
            alert.AcknowledgedUtc = acknowledged.HasValue
                ? DateTime.SpecifyKind(acknowledged.Value, DateTimeKind.Utc)
                : (DateTime?) null;
            return alert;
        }
    }
}
