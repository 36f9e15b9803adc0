using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using DraneRia.Core.Models;
using DraneRia.Core.Services.BackupProviders;
using Microsoft.Data.SqlClient;
using Oracle.ManagedDataAccess.Client;

namespace DraneRia.Core.Services.DataGuardian
{
    /// <summary>
    /// Names the ephemeral database/schema the recovery tester creates and
    /// drops every run — one unique name per run, so a leftover from an
    /// interrupted previous run can never collide with (or be mistaken for
    /// evidence about) the current one. Every name starts with
    /// <see cref="Prefix"/>, which is also what the drop routines check.
    /// </summary>
    public static class RecoveryTestNaming
    {
        public const string Prefix = "BKV_DGTEST_";

        public static string NewName(DateTime utcNow)
        {
            // A random suffix so two runs started in the same second
            // can never collide either.
            byte[] suffixBytes = new byte[3];
            // Three random bytes become six hex characters, giving 16,777,216 possible suffixes
            // per second.
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(suffixBytes);
            string suffix = BitConverter.ToString(suffixBytes).Replace("-", string.Empty);
            // Example: at 14:03:07 UTC on a day written as yyMMdd "240105", with suffix "A1B2C3",
            // the name is BKV_DGTEST_240105140307A1B2C3.
            return $"{Prefix}{utcNow:yyMMddHHmmss}{suffix}";
        }

        public static bool IsTestName(string name) =>
            !string.IsNullOrEmpty(name) && name.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);

        public static void EnsureTestName(string name)
        {
            // Every drop routine calls this before touching the server, so only names carrying the
            // prefix can ever be dropped.
            if (!IsTestName(name))
                throw new InvalidOperationException(
                    $"Refusing to drop '{name}': it is not a Dorrarel recovery-test target.");
        }

        /// <summary>
        /// A one-off random password for an Oracle recovery-test user.
        /// </summary>
        public static string NewOraclePassword()
        {
            const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789";
            byte[] bytes = new byte[24];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            // The fixed letter at the start and the digit at the end guarantee the password has
            // both letters and a digit, whatever the random middle is. Note that b % 57 makes the
            // first 28 characters in the set slightly more likely than the rest.
            return "Dg" + new string(bytes.Select(b => chars[b % chars.Length]).ToArray()) + "9";
        }
    }

    /// <summary>
    /// Restores a copy into a separate, Dorrarel-owned database on the same
    /// SQL Server instance as the source, runs a shallow sanity check, then
    /// drops it — all using the job's own credentials, so it reuses exactly
    /// the connection mechanism every other job type already depends on.
    /// </summary>
    public sealed class SqlServerRecoveryTestTarget : IRecoveryTestDatabaseTarget
    {
        public string JobType => "MS SQL Server";
        public string TargetKind => "Database";

        public async Task<string> CheckCanCreateAndDropAsync(Job job, string plainTextPassword)
        {
            using var connection = new SqlConnection(
                SqlServerConnectionStringHelper.BuildForDatabase(job, plainTextPassword, "master"));
            await connection.OpenAsync();
            using var command = connection.CreateCommand();
            // HAS_PERMS_BY_NAME can return NULL, which ISNULL maps to 0 so that Convert.ToInt32
            // always gets a number.
            command.CommandText = "SELECT ISNULL(HAS_PERMS_BY_NAME(NULL, NULL, 'CREATE ANY DATABASE'), 0);";
            bool canCreate = Convert.ToInt32(await command.ExecuteScalarAsync()) == 1;
            // The method returns null on success and a reason string on failure, the same contract
            // as the Oracle target.
            return canCreate ? null : "the job's SQL Server login lacks CREATE ANY DATABASE (dbcreator / sysadmin), so a separate test database can't be created and dropped safely";
        }

        public async Task<bool> ExistsAsync(Job job, string plainTextPassword, string targetName)
        {
            using var connection = new SqlConnection(
                SqlServerConnectionStringHelper.BuildForDatabase(job, plainTextPassword, "master"));
            await connection.OpenAsync();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM sys.databases WHERE name = @name;";
            command.Parameters.AddWithValue("@name", targetName);
            return Convert.ToInt32(await command.ExecuteScalarAsync()) > 0;
        }

        public async Task DropAsync(Job job, string plainTextPassword, string targetName)
        {
            RecoveryTestNaming.EnsureTestName(targetName);
            // A connection left behind by the restore can sit pooled for a
            // while afterwards — a fresh connection then trying to SET
            // SINGLE_USER on the database would get "Database is currently
            // busy". Clearing the pool first makes sure we're not reusing
            // whatever the restore left open.
            SqlConnection.ClearAllPools();
            using var connection = new SqlConnection(
                SqlServerConnectionStringHelper.BuildForDatabase(job, plainTextPassword, "master"));
            await connection.OpenAsync();
            // The name becomes a bracketed identifier with any "]" doubled, because DDL cannot
            // take the name as a parameter.
            string quoted = "[" + targetName.Replace("]", "]]") + "]";
            // SINGLE_USER WITH ROLLBACK IMMEDIATE cuts off any other
            // connection a backup/restore might have left open before the
            // DROP.
            using (var single = connection.CreateCommand())
            {
                // SINGLE_USER is only attempted when the database is ONLINE, since a database
                // still restoring or left offline would make the ALTER fail before the DROP is
                // reached.
                single.CommandText =
                    $"IF DB_ID(@name) IS NOT NULL AND DATABASEPROPERTYEX(@name, 'Status') = 'ONLINE' " +
                    $"ALTER DATABASE {quoted} SET SINGLE_USER WITH ROLLBACK IMMEDIATE;";
                single.Parameters.AddWithValue("@name", targetName);
                await single.ExecuteNonQueryAsync();
            }
            using var drop = connection.CreateCommand();
            // The IF DB_ID check makes the drop a no-op when the database is already gone, so
            // dropping twice does no harm.
            drop.CommandText = $"IF DB_ID(@name) IS NOT NULL DROP DATABASE {quoted};";
            drop.Parameters.AddWithValue("@name", targetName);
            await drop.ExecuteNonQueryAsync();
        }

        public async Task<string> SanityCheckAsync(Job job, string plainTextPassword, string targetName)
        {
            using var connection = new SqlConnection(
                SqlServerConnectionStringHelper.BuildForDatabase(job, plainTextPassword, targetName));
            await connection.OpenAsync();

            using var count = connection.CreateCommand();
            count.CommandText = "SELECT COUNT(*) FROM sys.tables WHERE is_ms_shipped = 0;";
            int tables = Convert.ToInt32(await count.ExecuteScalarAsync());

            using var largest = connection.CreateCommand();
            // Index ids 0 and 1 are the heap or the clustered index, so each row is counted once.
            // The two names picked here come from metadata estimates and are then counted exactly
            // below.
            largest.CommandText = "SELECT TOP 2 QUOTENAME(s.name) + '.' + QUOTENAME(t.name), SUM(p.rows)\n" +
                                  "FROM sys.tables t\n" +
                                  "JOIN sys.schemas s ON s.schema_id = t.schema_id\n" +
                                  "JOIN sys.partitions p ON p.object_id = t.object_id AND p.index_id IN (0, 1)\n" +
                                  "WHERE t.is_ms_shipped = 0\n" +
                                  "GROUP BY s.name, t.name\n" +
                                  "ORDER BY SUM(p.rows) DESC;";
            var names = new System.Collections.Generic.List<string>();
            using (var reader = await largest.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync())
                    names.Add(reader.GetString(0));
            }

            var counts = new System.Collections.Generic.List<string>();
            foreach (var name in names)
            {
                using var exact = connection.CreateCommand();
                // QUOTENAME() above already produced the bracketed, escaped
                // identifier — safe to interpolate directly.
                exact.CommandText = "SELECT COUNT_BIG(*) FROM " + name + ";";
                counts.Add($"{name}: {Convert.ToInt64(await exact.ExecuteScalarAsync()):N0} rows");
            }

            string detail = $"{tables} table(s) in the restored copy";
            if (counts.Count > 0)
                detail += "; largest: " + string.Join(", ", counts);
            return detail;
        }
    }

    /// <summary>
    /// Restores a copy into a separate, Dorrarel-owned schema using the job's
    /// own credentials, then runs a shallow, read-only sanity check and drops
    /// the schema. Requires an admin-level Oracle credential
    /// (<see cref="CheckCanCreateAndDropAsync"/>) before any restore is
    /// attempted.
    /// </summary>
    public sealed class OracleRecoveryTestTarget : IRecoveryTestDatabaseTarget
    {
        public string JobType => "Oracle";
        public string TargetKind => "Schema";

        /// <summary>
        /// Returns null when the connecting user holds CREATE USER, DROP USER,
        /// GRANT ANY ROLE (or GRANT ANY PRIVILEGE / the DBA role) and a Data
        /// Pump import role; otherwise a description of what is missing.
        /// </summary>
        public async Task<string> CheckCanCreateAndDropAsync(Job job, string plainTextPassword)
        {
            using var connection = new OracleConnection(OracleConnectionStringHelper.Build(job, plainTextPassword));
            await connection.OpenAsync();

            var privileges = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var command = connection.CreateCommand())
            {
                command.CommandText =
                    "SELECT PRIVILEGE FROM SESSION_PRIVS WHERE PRIVILEGE IN ('CREATE USER', 'DROP USER', 'GRANT ANY ROLE', 'GRANT ANY PRIVILEGE')";
                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                    privileges.Add(reader.GetString(0));
            }

            var roles = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var command = connection.CreateCommand())
            {
                command.CommandText =
                    "SELECT ROLE FROM SESSION_ROLES WHERE ROLE IN ('DBA', 'DATAPUMP_IMP_FULL_DATABASE', 'IMP_FULL_DATABASE')";
                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                    roles.Add(reader.GetString(0));
            }

            var missing = new System.Collections.Generic.List<string>();
            if (!privileges.Contains("CREATE USER")) missing.Add("CREATE USER");
            if (!privileges.Contains("DROP USER")) missing.Add("DROP USER");
            // Holding the DBA role is accepted in place of either grant privilege.
            if (!privileges.Contains("GRANT ANY ROLE") && !privileges.Contains("GRANT ANY PRIVILEGE") &&
                !roles.Contains("DBA"))
                missing.Add("GRANT ANY ROLE");
            // The roles set only ever contains the three queried roles, so any one of them, DBA
            // included, satisfies the Data Pump requirement.
            if (roles.Count == 0)
                missing.Add("DATAPUMP_IMP_FULL_DATABASE (needed for impdp REMAP_SCHEMA)");

            return missing.Count == 0 ? null :
                "the job's Oracle account lacks " + string.Join(", ", missing) +
                " — an admin-level credential is needed to create and drop a separate test schema safely";
        }

        public async Task<bool> ExistsAsync(Job job, string plainTextPassword, string targetName)
        {
            using var connection = new OracleConnection(OracleConnectionStringHelper.Build(job, plainTextPassword));
            await connection.OpenAsync();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM ALL_USERS WHERE USERNAME = :name";
            // Unquoted Oracle user names are stored in upper case, so the lookup is upper-cased to
            // match.
            command.Parameters.Add(new OracleParameter("name", targetName.ToUpperInvariant()));
            return Convert.ToInt32(await command.ExecuteScalarAsync()) > 0;
        }

        public async Task DropAsync(Job job, string plainTextPassword, string targetName)
        {
            RecoveryTestNaming.EnsureTestName(targetName);
            // Same pool-clearing as the SQL Server target — the restore's own
            // leftover connection must not stop the DROP USER below.
            OracleConnection.ClearAllPools();
            using var connection = new OracleConnection(OracleConnectionStringHelper.Build(job, plainTextPassword));
            await connection.OpenAsync();
            // This check uses the already-open connection, so no second connection is opened after
            // the pools were cleared.
            if (!await ExistsOnAsync(connection, targetName))
                return;
            using var command = connection.CreateCommand();
            // Upper-casing here must match how the schema name was created; a schema created in
            // mixed case would not be found by this DROP.
            command.CommandText = $"DROP USER \"{targetName.ToUpperInvariant().Replace("\"", "\"\"")}\" CASCADE";
            await command.ExecuteNonQueryAsync();
        }

        private static async Task<bool> ExistsOnAsync(OracleConnection connection, string targetName)
        {
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM ALL_USERS WHERE USERNAME = :name";
            command.Parameters.Add(new OracleParameter("name", targetName.ToUpperInvariant()));
            return Convert.ToInt32(await command.ExecuteScalarAsync()) > 0;
        }

        public async Task<string> SanityCheckAsync(Job job, string plainTextPassword, string targetName)
        {
            string owner = targetName.ToUpperInvariant();
            using var connection = new OracleConnection(OracleConnectionStringHelper.Build(job, plainTextPassword));
            await connection.OpenAsync();

            var tables = new System.Collections.Generic.List<string>();
            using (var command = connection.CreateCommand())
            {
                command.CommandText =
                    "SELECT TABLE_NAME FROM ALL_TABLES WHERE OWNER = :owner ORDER BY NVL(NUM_ROWS, 0) DESC";
                command.Parameters.Add(new OracleParameter("owner", owner));
                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                    tables.Add(reader.GetString(0));
            }

            var counts = new System.Collections.Generic.List<string>();
            foreach (var table in tables.Take(2))
            {
                using var command = connection.CreateCommand();
                // Double-quoted (case-sensitive) identifiers, escaping any
                // embedded quote by doubling it.
                command.CommandText = $"SELECT COUNT(*) FROM \"{owner.Replace("\"", "\"\"")}\".\"{table.Replace("\"", "\"\"")}\"";
                counts.Add($"{table}: {Convert.ToInt64(await command.ExecuteScalarAsync()):N0} rows");
            }

            string detail = $"{tables.Count} table(s) in the restored schema";
            if (counts.Count > 0)
                detail += "; largest: " + string.Join(", ", counts);
            return detail;
        }
    }
}
