namespace DraneRia.Core.Data;

/// <summary>
/// Where the program keeps its SQLite database: appdata.db beside the executable, a top-level
/// entry of the install folder that the updater leaves in place.
/// </summary>
public static class DatabasePathResolver
{
    public const string FileName = "appdata.db";

    public static string Resolve() => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName);
}
