using System;

namespace DraneRia.Core.Models
{
    /// <summary>
    /// Status starts as "New". AcknowledgedUtc stays null until the alert is acknowledged.
    /// </summary>
    public class DataGuardianAlert
    {
        public int AlertId { get; set; }

        /// <summary>Null when the alert is not tied to one job.</summary>
        public int? JobId { get; set; }

        /// <summary><see cref="DataGuardianAlertTypes"/>.</summary>
        public string AlertType { get; set; } = string.Empty;

        /// <summary><see cref="DataGuardianSeverities"/>.</summary>
        public string Severity { get; set; } = DataGuardianSeverities.Warning;

        public DateTime DetectedUtc { get; set; }

        /// <summary>Human-readable description of what was detected.</summary>
        public string Details { get; set; } = string.Empty;

        /// <summary>Null when no per-path context applies. Joined with '|' — see <see cref="DataGuardianAffectedPaths"/>.</summary>
        public string? AffectedPathsCsv { get; set; }

        /// <summary><see cref="DataGuardianAlertStatuses"/>.</summary>
        public string Status { get; set; } = "New";

        public DateTime? AcknowledgedUtc { get; set; }
    }

    public static class DataGuardianAffectedPaths
    {
        /// <summary>
        /// Paths are stored as one string joined with this character; Split reverses the join.
        /// </summary>
        public const char Separator = '|';

        /// <summary>Keeps the stored CSV within its length bound.</summary>
        public const int MaxPaths = 25;
        /// <summary>
        /// Upper bound in characters for the joined text, separators included.
        /// </summary>
        public const int MaxLength = 4000;

        /// <summary>
        /// Null or empty input gives an empty list. Empty segments, such as the one in "a||b", are
        /// dropped.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<string> Split(string? stored)
            => string.IsNullOrEmpty(stored)
                ? System.Array.Empty<string>()
                : stored.Split(new[] { Separator }, System.StringSplitOptions.RemoveEmptyEntries);

        /// <summary>Drops empty/duplicate paths (first occurrence wins), keeps at most <see cref="MaxPaths"/>, stops before the joined text would exceed <see cref="MaxLength"/>, joins with <see cref="Separator"/>. Returns null when nothing survives.</summary>
        public static string? Join(System.Collections.Generic.IEnumerable<string?> paths)
        {
            var kept = new System.Collections.Generic.List<string>();
            // Duplicates are matched ignoring case, so "C:\Data" and "c:\data" count once and the
            // first spelling is kept.
            var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            var runningLength = 0;
            foreach (var path in paths)
            {
                // Once 25 paths are kept, the remaining input is still read but every further path
                // is skipped.
                if (string.IsNullOrEmpty(path) || !seen.Add(path) || kept.Count >= MaxPaths) continue;
                // A separator is counted only before the second and later paths. For "a" then
                // "bb", the total is 1, then 1 + 2 + 1 = 4, matching "a|bb".
                var wouldBe = runningLength + path.Length + (kept.Count > 0 ? 1 : 0);
                // Stops at the first path that would overflow, so a shorter path later in the
                // input is not tried.
                if (wouldBe > MaxLength) break;
                kept.Add(path);
                runningLength = wouldBe;
            }

            // Null rather than "" when nothing is kept, matching the nullable column.
            return kept.Count == 0 ? null : string.Join(Separator.ToString(), kept);
        }
    }

    /// <summary>
    /// A <see cref="DataGuardianAlert"/> plus the job title for the UI list.
    /// </summary>
    public sealed class DataGuardianAlertListRow : DataGuardianAlert
    {
        /// <summary>
        /// Null when the alert has no job, or when the title could not be joined in.
        /// </summary>
        public string? JobTitle { get; set; }
    }

    /// <summary>Well-known <see cref="DataGuardianAlert.AlertType"/> values.</summary>
    public static class DataGuardianAlertTypes
    {
        public const string EntropySpike = "EntropySpike";
        public const string ExtensionBurst = "ExtensionBurst";
        public const string MassModification = "MassModification";
        public const string HoneypotTriggered = "HoneypotTriggered";
        public const string IntegrityMismatch = "IntegrityMismatch";
        public const string LogChainBroken = "LogChainBroken";
        public const string RecoveryTestFailed = "RecoveryTestFailed";
        public const string RpoExceeded = "RpoExceeded";

        /// <summary>
        /// Every known alert type, in a fixed display order.
        /// </summary>
        public static readonly System.Collections.Generic.IReadOnlyList<string> All = new[]
        {
            EntropySpike, ExtensionBurst, MassModification, HoneypotTriggered,
            IntegrityMismatch, LogChainBroken, RecoveryTestFailed, RpoExceeded,
        };

        /// <summary>True for alert types that are always
        /// <see cref="DataGuardianSeverities.Critical"/>.</summary>
        public static bool IsAlwaysCritical(string alertType)
            => alertType == HoneypotTriggered || alertType == IntegrityMismatch
                || alertType == LogChainBroken || alertType == RecoveryTestFailed;

        /// <summary>The fixed severity for a known alert type, or null when
        /// the caller's choice stands.</summary>
        public static string? FixedSeverity(string alertType) => alertType switch
        {
            IntegrityMismatch or LogChainBroken or RecoveryTestFailed => DataGuardianSeverities.Critical,
            RpoExceeded => DataGuardianSeverities.Warning,
            _ => null,
        };

        /// <summary>Plain display wording for a known type; unknown values
        /// pass through unchanged.</summary>
        public static string DisplayName(string alertType) => alertType switch
        {
            EntropySpike => "Entropy spike",
            ExtensionBurst => "Extension burst",
            MassModification => "Mass modification",
            HoneypotTriggered => "Honeypot triggered",
            IntegrityMismatch => "Integrity mismatch",
            LogChainBroken => "Event Log tampered",
            RecoveryTestFailed => "Recovery test failed",
            RpoExceeded => "RPO exceeded",
            _ => alertType,
        };
    }

    /// <summary>Well-known <see cref="DataGuardianAlert.Severity"/> values.</summary>
    public static class DataGuardianSeverities
    {
        /// <summary>
        /// Severity compares are exact and case-sensitive, so "critical" ranks as Warning.
        /// </summary>
        public const string Warning = "Warning";
        public const string Critical = "Critical";

        /// <summary>Higher is more severe; an unknown value sorts as Warning.</summary>
        public static int Rank(string? severity)
            => severity == Critical ? 2 : 1;
    }
}
