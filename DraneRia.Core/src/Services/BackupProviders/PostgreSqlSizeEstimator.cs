/*
 * Sums pg_database_size over the named databases, one parameterized query per name on the caller's
 * already-open connection. A name with no matching database adds nothing, so unknown names or an
 * empty list give 0.
 */
namespace DraneRia.Core.Services.BackupProviders;

using Npgsql;

public static class PostgreSqlSizeEstimator
{
    public static async Task<long> EstimateTotalBytesAsync(NpgsqlConnection openConnection, IReadOnlyList<string> databaseNames)
    {
        long totalBytes = 0;
        foreach (var databaseName in databaseNames)
        {
            using var command = new NpgsqlCommand(
                "SELECT pg_database_size(d.datname) FROM pg_database d WHERE d.datname = @dbName",
                openConnection);
            command.Parameters.AddWithValue("dbName", databaseName);

            var result = await command.ExecuteScalarAsync();
            if (result != null && result is not DBNull)
                totalBytes += Convert.ToInt64(result);
        }
        return totalBytes;
    }
}
