using DraneRia.Core.Data;

// Tests drive timers, file watchers and WinForms message loops: one at a time keeps their timing honest.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DraneRia.Tests;

/// <summary>A fresh appdata.db in its own temp folder, created as the program's start creates it.</summary>
public sealed class TestDatabase : IDisposable
{
    public TestDatabase()
    {
        Directory = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dorrarel-test-" + Guid.NewGuid().ToString("N"));
        System.IO.Directory.CreateDirectory(Directory);
        Path = System.IO.Path.Combine(Directory, DatabasePathResolver.FileName);
        Factory = new SqliteConnectionFactory(Path);
        AppDatabaseInitializer.Initialize(Factory);
    }

    public string Directory { get; }
    public string Path { get; }
    public SqliteConnectionFactory Factory { get; }

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { System.IO.Directory.Delete(Directory, recursive: true); } catch (IOException) { }
    }
}
