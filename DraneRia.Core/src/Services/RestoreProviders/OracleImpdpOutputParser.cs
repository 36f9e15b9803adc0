using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DraneRia.Core.Services.RestoreProviders
{
    /// <summary>
    /// Pure (no I/O, no process launches) parsing logic for Oracle
    /// Data Pump (<c>impdp.exe</c>) output — split out from
    /// <see cref="OracleRestoreProvider"/> so it's testable without a
    /// real Oracle client installation/database.
    /// </summary>
    public static class OracleImpdpOutputParser
    {
        /// <summary>
        /// Matches a fully schema-qualified, quoted object reference
        /// (e.g. <c>"APP_SCHEMA"."ACTIONHISTORY"</c>) —
        /// deliberately NOT a broader "any quoted identifier followed by
        /// a dot" pattern, which would also match column-level
        /// references inside e.g. a <c>PRIMARY KEY (...)</c> clause that
        /// aren't schemas at all.
        /// </summary>
        private static readonly Regex SchemaQualifiedObjectRegex = new(
            @"""([A-Za-z][A-Za-z0-9_$#]*)""\s*\.\s*""[A-Za-z0-9_$#]+""",
            RegexOptions.Compiled);

        /// <summary>
        /// Captures the quoted user name in CREATE USER statements; matching ignores case.
        /// </summary>
        private static readonly Regex CreateUserRegex = new(
            @"CREATE\s+USER\s+""([A-Za-z][A-Za-z0-9_$#]*)""",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Oracle-supplied accounts excluded from detection and from Test Connection's schema list
        /// (OracleSystemSchemaFilter), compared case-insensitively.
        /// </summary>
        internal static readonly HashSet<string> SystemSchemaNames = new(System.StringComparer.OrdinalIgnoreCase)
        {
            "SYS", "SYSTEM", "OUTLN", "XDB", "ORDSYS", "ORDDATA", "MDSYS", "CTXSYS", "DBSNMP", "APPQOSSYS",
            "GSMADMIN_INTERNAL", "AUDSYS", "DVSYS", "DVF", "LBACSYS", "REMOTE_SCHEDULER_AGENT", "SYSBACKUP",
            "SYSDG", "SYSKM", "SYSRAC", "GSMCATUSER", "GSMUSER", "GSMROOTUSER", "ORACLE_OCM", "WMSYS", "PUBLIC"
        };

        /// <summary>
        /// Only the Data Pump summary line's error count is captured; with no such line, the
        /// outcome is always a failure.
        /// </summary>
        private static readonly Regex JobCompletedWithErrorsRegex = new(
            @"Job\s+"".*?""\s+completed with (\d+) error",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Captures the five-digit number of every ORA- code in the output.
        /// </summary>
        private static readonly Regex OraErrorCodeRegex = new(
            @"ORA-(\d{5})",
            RegexOptions.Compiled);

        /// <summary>
        /// Discovers the non-system schema names an Oracle dump
        /// contains, by scanning its whole extracted <c>.sql</c> text
        /// for <c>CREATE USER</c> statements and schema-qualified object
        /// references, in order of first appearance.
        /// </summary>
        public static IReadOnlyList<string> DetectSchemaNames(string sqlFileContent)
        {
            // CREATE USER names are gathered first, so they come before names found only in object
            // references.
            var found = new List<string>();
            foreach (Match match in CreateUserRegex.Matches(sqlFileContent))
                AddIfNew(match.Groups[1].Value);
            foreach (Match match in SchemaQualifiedObjectRegex.Matches(sqlFileContent))
                AddIfNew(match.Groups[1].Value);
            return found;

            void AddIfNew(string rawName)
            {
                // Names are upper-cased, so "app" and "APP" collapse into one entry.
                string name = rawName.ToUpperInvariant();
                if (SystemSchemaNames.Contains(name))
                    return;
                if (!found.Contains(name, System.StringComparer.OrdinalIgnoreCase))
                    found.Add(name);
            }
        }

        /// <summary>
        /// Classifies <c>impdp.exe</c>'s raw output (e.g. Data Pump
        /// exiting with a non-zero code when an object it was asked to
        /// create already existed) into an honest outcome instead of
        /// blanket-failing on any non-zero exit code — still surfaces
        /// a genuine, unrecognized Oracle failure (connection error,
        /// privilege error, ...) as a failure, but no longer reports it
        /// as one when every problem Data Pump itself managed to report
        /// is a known, benign condition.
        /// </summary>
        public static (bool isSuccess, string message) ClassifyOutcome(int exitCode, string stdOut, string stdErr)
        {
            // Both streams are searched together, since codes and the summary line can appear in
            // either.
            string combinedOutput = stdOut + System.Environment.NewLine + stdErr;
            string rawFailureMessage = $"impdp exited with code {exitCode}: {(string.IsNullOrWhiteSpace(stdErr) ? stdOut : stdErr)}";

            Match summaryMatch = JobCompletedWithErrorsRegex.Match(combinedOutput);
            if (!summaryMatch.Success)
                return (false, rawFailureMessage);

            List<string> errorCodes = OraErrorCodeRegex.Matches(combinedOutput)
                .Cast<Match>()
                .Select(m => m.Groups[1].Value)
                .Distinct()
                .ToList();

            // A summary line without any ORA- code is not treated as success.
            bool allKnownSafe = errorCodes.Count > 0 && errorCodes.All(code => IsSafeCode(code, combinedOutput));
            if (!allKnownSafe)
                return (false, rawFailureMessage);

            // ORA-39083 only reaches here when its inner codes were safe, so it counts as an
            // already-existed case.
            bool anyAlreadyExists = errorCodes.Any(code => AlreadyExistsOraCodes.Contains(code) || code == "39083");
            bool anyCompilationWarning = errorCodes.Any(code => CompilationWarningOraCodes.Contains(code));
            string qualification = anyAlreadyExists
                ? (anyCompilationWarning
                    ? "already existed and were skipped, or were created with compilation warnings (both normal, non-fatal conditions)"
                    : "already existed and were skipped")
                : "created with compilation warnings (a normal, usually self-healing Data Pump condition)";

            // Example: summary "completed with 3 error(s)" and codes 31684 and 39082 produce "3
            // object(s) already existed ... (ORA-31684, ORA-39082)".
            return (true, $"Restored — {summaryMatch.Groups[1].Value} object(s) {qualification} (ORA-{string.Join(", ORA-", errorCodes)}). Everything else was restored normally.");
        }

        private static readonly HashSet<string> AlreadyExistsOraCodes = new(System.StringComparer.OrdinalIgnoreCase)
        {
            "31684", // object type already exists
            "39151", // table already exists
            "27477", // object already exists
            "39111"  // dependent object skipped, base object already exists
        };

        private static readonly HashSet<string> CompilationWarningOraCodes = new(System.StringComparer.OrdinalIgnoreCase)
        {
            "39082" // object created with compilation warnings
        };

        private static readonly HashSet<string> AllKnownSafeOraCodes = new(
            AlreadyExistsOraCodes.Concat(CompilationWarningOraCodes),
            System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Captures the first ORA- code on the line right after an ORA-39083 line.
        /// </summary>
        private static readonly Regex Ora39083InnerCodeRegex = new(
            @"ORA-39083:[^\r\n]*\r?\n\s*ORA-(\d{5})",
            RegexOptions.Compiled);

        /// <summary>
        /// Whether a single reported ORA- code is one this parser
        /// considers safe/expected. ORA-39083 (a generic Data Pump
        /// wrapper) is only trusted when every ORA- code found on the
        /// line right after an ORA-39083 line is itself known-safe —
        /// a "table already existed" condition produces 39083 wrapping
        /// a benign code, while an unrelated failure wrapped by 39083
        /// must still be reported as a failure.
        /// </summary>
        private static bool IsSafeCode(string code, string combinedOutput)
        {
            // Codes already in the known-safe lists need no further check of the output.
            if (AllKnownSafeOraCodes.Contains(code))
                return true;
            if (code != "39083")
                return false;

            // Every 39083 occurrence in the output is checked, not just one, so a single unsafe
            // inner code makes them all unsafe.
            var innerCodes = Ora39083InnerCodeRegex.Matches(combinedOutput).Cast<Match>().Select(m => m.Groups[1].Value).ToList();
            return innerCodes.Count > 0 && innerCodes.All(inner => AllKnownSafeOraCodes.Contains(inner));
        }
    }
}
