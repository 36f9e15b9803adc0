/*
 * Manages throwaway PostgreSQL databases used to test whether backups restore. It checks that the
 * job's role may create and drop databases, tests whether a target database exists, drops one, and
 * summarises a restored copy. Connection details come from the job and the plain-text password.
 * Existence checks and drops connect to the "postgres" maintenance database, while the summary
 * connects to the restored database itself. Each call opens and disposes its own connection, so no
 * state is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using DraneRia.Core.Models;
using DraneRia.Core.Services.BackupProviders;
using Npgsql;

namespace DraneRia.Core.Services.DataGuardian
{
    public sealed class PostgreSqlRecoveryTestTarget : IRecoveryTestDatabaseTarget
    {
        public string JobType => "PostgreSQL";

        public string TargetKind => "Database";

        /// <summary>
        /// Lowercases the name so that connecting, the pg_database lookup and the quoted DROP all
        /// use the same spelling: "RT_Orders" becomes "rt_orders".
        /// </summary>
        public static string ToPostgresName(string targetName)
        {
            return targetName.ToLowerInvariant();
        }

        public async Task<string> CheckCanCreateAndDropAsync(Job job, string plainTextPassword)
        {
            using var connection = new NpgsqlConnection(PostgreSqlConnectionStringHelper.BuildForDatabase(job, plainTextPassword, "postgres"));
            await connection.OpenAsync();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT (rolcreatedb OR rolsuper) FROM pg_roles WHERE rolname = current_user;";
            object value = await command.ExecuteScalarAsync();
            // Returns null when the role may create databases. Otherwise it returns the reason,
            // including when no pg_roles row matches.
            return value is bool allowed && allowed ? null : "the job's PostgreSQL role lacks CREATEDB (or superuser), so a separate test database can't be created and dropped safely";
        }

        public async Task<bool> ExistsAsync(Job job, string plainTextPassword, string targetName)
        {
            using var connection = new NpgsqlConnection(PostgreSqlConnectionStringHelper.BuildForDatabase(job, plainTextPassword, "postgres"));
            await connection.OpenAsync();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM pg_database WHERE datname = @name;";
            command.Parameters.AddWithValue("name", ToPostgresName(targetName));
            // COUNT(*) comes back as a bigint, so it is converted to a long before comparing.
            return Convert.ToInt64(await command.ExecuteScalarAsync()) > 0;
        }

        public async Task DropAsync(Job job, string plainTextPassword, string targetName)
        {
            // The name is validated before any connection is opened or any session is ended.
            RecoveryTestNaming.EnsureTestName(targetName);
            // Idle pooled connections from this process would keep sessions on the target open and
            // block the DROP.
            NpgsqlConnection.ClearAllPools();
            string name = ToPostgresName(targetName);
            using var connection = new NpgsqlConnection(PostgreSqlConnectionStringHelper.BuildForDatabase(job, plainTextPassword, "postgres"));
            await connection.OpenAsync();
            using (var terminate = connection.CreateCommand())
            {
                // Ends every other session on the target and leaves this session open.
                terminate.CommandText = "SELECT pg_terminate_backend(pid) FROM pg_stat_activity WHERE datname = @name AND pid <> pg_backend_pid();";
                terminate.Parameters.AddWithValue("name", name);
                await terminate.ExecuteNonQueryAsync();
            }

            using var drop = connection.CreateCommand();
            // The name is embedded as a quoted identifier, with inner quotes doubled: a"b becomes
            // "a""b".
            drop.CommandText = "DROP DATABASE IF EXISTS \"" + name.Replace("\"", "\"\"") + "\";";
            await drop.ExecuteNonQueryAsync();
        }

        public async Task<string> SanityCheckAsync(Job job, string plainTextPassword, string targetName)
        {
            using var connection = new NpgsqlConnection(PostgreSqlConnectionStringHelper.BuildForDatabase(job, plainTextPassword, ToPostgresName(targetName)));
            await connection.OpenAsync();
            var tables = new List<string>();
            using (var command = connection.CreateCommand())
            {
                // Names come back already quoted by quote_ident, so they can be concatenated into
                // the COUNT query. They are ordered by the estimated live-row statistic.
                command.CommandText = "SELECT quote_ident(schemaname) || '.' || quote_ident(relname) FROM pg_stat_user_tables ORDER BY n_live_tup DESC;";
                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync()) tables.Add(reader.GetString(0));
            }

            var counts = new List<string>();
            // Exact row counts are taken only for the first two tables by estimate.
            foreach (string table in tables.Take(2))
            {
                using var command = connection.CreateCommand();
                command.CommandText = "SELECT COUNT(*) FROM " + table + ";";
                counts.Add(string.Format("{0}: {1:N0} rows", table, Convert.ToInt64(await command.ExecuteScalarAsync())));
            }

            // Gives, for example, "3 table(s) in the restored copy; largest: public.orders: 1,200
            // rows". With no tables it gives just "0 table(s)…".
            return string.Format("{0} table(s) in the restored copy", tables.Count) + (counts.Count > 0 ? "; largest: " + string.Join(", ", counts) : string.Empty);
        }
    }
}
