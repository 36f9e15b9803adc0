namespace DraneRia.Core.Services.BackupProviders;

/// <summary>
/// Tells the databases a MySQL / MariaDB server keeps for itself apart from the user's own, so
/// "All" backs up and Test Connection lists only the user databases.
/// </summary>
public static class MySqlSystemDatabaseFilter
{
    private static readonly HashSet<string> SystemDatabaseNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "information_schema", "mysql", "performance_schema", "sys"
    };

    public static bool IsUserDatabase(string databaseName) => !SystemDatabaseNames.Contains(databaseName);
}
