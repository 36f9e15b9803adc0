/*
 * Runs Intelli Data Discovery on a fresh AppServices over a unique temp directory. Under the watch
 * root there are four folders: Projects with 25 files, Photos with 2, Invoices with 25 and Cache
 * with 30. The constructor builds the tree and the services and points the additional-watch-roots
 * setting at that root, so every manual RunAsync scans it. Results are read back per tab through
 * DiscoveredItemListService, filtered by search text. Database services are written under the
 * machine registry's Services key before a run and removed in finally, whether or not the run
 * throws.
 */
using DraneRia.Core.Models;
using DraneRia.Core.Services;
using DraneRia.UI;
using Microsoft.Win32;
using Xunit;

namespace DraneRia.Tests;

/// <summary>
/// Intelli Data Discovery through the scheduler as the start builds it (AppServices): Analyze Now over a
/// folder tree made under the extra watch root, MySQL and PostgreSQL services registered as a Windows
/// install registers them, and the suggestion actions (job created, dismiss, clear dismissed).
/// </summary>
public sealed class DiscoveryTests : IDisposable
{
    private const string ServicesKeyPath = @"SYSTEM\CurrentControlSet\Services";

    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets its own directory,
    /// database and watch tree.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "dorrarel-discovery-" + Guid.NewGuid().ToString("N"));
    private readonly string _watch;
    private readonly AppServices _services;

    public DiscoveryTests()
    {
        _watch = Path.Combine(_dir, "watch");
        MakeFolder("Projects", 25);
        MakeFolder("Photos", 2);
        MakeFolder("Invoices", 25);
        MakeFolder("Cache", 30);
        _services = new AppServices(_dir, Path.Combine(_dir, "appdata.db"));
        // The setting is stored before any run, so the first manual analysis already includes the
        // watch root.
        _services.AppSettingsRepository.Set("IntelliDiscoveryAdditionalWatchRootsCsv", _watch);
    }

    public void Dispose()
    {
        _services.Dispose();
        // Pooled SQLite connections can keep the database file open; clearing the pools lets the
        // directory delete succeed. An IOException is swallowed so a failed cleanup does not fail
        // the test.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }

    [Fact]
    public async Task AnalyzeNowSuggestsTheMadeFoldersAndTheLocalDatabaseServersButNoFolderAJobBacksUp()
    {
        // Invoices gets a job before the analysis, so it must be absent from the suggestions even
        // though it has as many files as Projects.
        AddFolderJob("Invoices");
        try
        {
            // Each ImagePath is written in the form an installer uses: a quoted executable path
            // followed by its arguments. The discovery has to recognise the engine from that
            // value.
            RegisterService("DorrarelTestMariaDB", @"""C:\Program Files\MariaDB 10.11\bin\mysqld.exe"" ""--defaults-file=C:\Program Files\MariaDB 10.11\data\my.ini""");
            RegisterService("DorrarelTestPostgreSQL", @"""C:\Program Files\PostgreSQL\15\bin\postgres.exe"" -D ""C:\Program Files\PostgreSQL\15\data""");
            // This guards that the service keys landed in the test registry store and not in a
            // real machine registry.
            Assert.True(Directory.Exists(Path.Combine(TestRegistryStore.StorePath, "LocalMachine")), "Mono's machine registry is not the test one");

            await _services.IntelliDiscoveryScheduler.RunAsync(isManualTrigger: true, progress: null);
        }
        finally
        {
            using RegistryKey services = Registry.LocalMachine.OpenSubKey(ServicesKeyPath, writable: true)!;
            services.DeleteSubKeyTree("DorrarelTestMariaDB", throwOnMissingSubKey: false);
            services.DeleteSubKeyTree("DorrarelTestPostgreSQL", throwOnMissingSubKey: false);
            try { Directory.Delete(TestRegistryStore.StorePath, recursive: true); } catch (IOException) { }
        }

        // Searching by the watch root keeps the rows to folders made by this test. Cache is not
        // expected, while Photos is, despite having only 2 files.
        var folders = Suggestions(DiscoveryListTab.Folders, _watch);
        Assert.Equal(new[] { "Photos", "Projects" }, Names(folders));
        Assert.Equal(25, folders.Single(r => r.PathOrServerInstance.EndsWith("Projects")).FileCount);
        // The tab count must agree with the rows listed: Photos and Projects.
        Assert.Equal(2, _services.DiscoveredItemListService.GetTabCounts(_watch).Folders);

        var databases = Suggestions(DiscoveryListTab.Databases, Environment.MachineName);
        Assert.Equal(new[] { "MySqlDatabase", "PostgreSqlDatabase" }, databases.Select(r => r.ItemType).OrderBy(t => t));
        Assert.All(databases, r => Assert.Equal(Environment.MachineName, r.PathOrServerInstance));
        DiscoverySummary summary = _services.DiscoveredItemListService.GetSummary();
        // The two database items share one instance, the machine name, so the summary reports 2
        // databases on 1 instance.
        Assert.Equal((2, 1), (summary.DatabaseCount, summary.DatabaseInstanceCount));

        // The probe the discovery makes on each engine's port answers from the local servers.
        TimeSpan timeout = TimeSpan.FromSeconds(2);
        // Ports come from DORRAREL_MYSQL_PORT and DORRAREL_PG_PORT when they parse as integers,
        // otherwise 13306 and 15432.
        Assert.True(await DatabaseDiscoveryService.IsPortRespondingAsync("localhost", Port("DORRAREL_MYSQL_PORT", 13306), timeout));
        Assert.True(await DatabaseDiscoveryService.IsPortRespondingAsync("localhost", Port("DORRAREL_PG_PORT", 15432), timeout));
    }

    [Fact]
    public async Task ASuggestionTurnedIntoAJobOrDismissedLeavesTheListAndClearDismissedBringsTheDismissedOneBack()
    {
        await _services.IntelliDiscoveryScheduler.RunAsync(isManualTrigger: true, progress: null);
        // This is the baseline for the new-count drop checked after one suggestion gets a job and
        // one is dismissed.
        int newCount = _services.IntelliDiscoveryScheduler.GetCurrentNewCount();
        var rows = Suggestions(DiscoveryListTab.Folders, _watch);
        DiscoveryListRow projects = rows.Single(r => r.PathOrServerInstance.EndsWith("Projects"));
        DiscoveryListRow photos = rows.Single(r => r.PathOrServerInstance.EndsWith("Photos"));

        // What the view does once the prefilled job dialog is saved, and on Dismiss.
        _services.DiscoveredItemRepository.MarkJobCreated(projects.ItemId, AddFolderJob("Projects"));
        _services.DiscoveredItemRepository.MarkDismissed(photos.ItemId);
        // Here Invoices has no job, so it is the only folder left once Projects and Photos are
        // handled.
        Assert.Equal(new[] { "Invoices" }, Names(Suggestions(DiscoveryListTab.Folders, _watch)));
        Assert.Equal(newCount - 2, _services.IntelliDiscoveryScheduler.GetCurrentNewCount());

        // Only Photos was dismissed, so exactly one item is cleared.
        Assert.Equal(1, _services.DiscoveredItemRepository.ClearDismissed());
        // The list is checked again only after another run, which is expected to bring Photos
        // back.
        await _services.IntelliDiscoveryScheduler.RunAsync(isManualTrigger: true, progress: null);

        Assert.Equal(new[] { "Invoices", "Photos" }, Names(Suggestions(DiscoveryListTab.Folders, _watch)));
        // The Projects item stays stored with its JobCreated status, even though it no longer
        // appears in the list.
        Assert.Equal("JobCreated", _services.DiscoveredItemRepository.GetByTypeAndPath("Folder", projects.PathOrServerInstance).Status);
    }

    /// <summary>
    /// This writes files f0.txt to f{files-1}.txt, each with distinct content, so FileCount can be
    /// checked against the requested number.
    /// </summary>
    private void MakeFolder(string name, int files)
    {
        string folder = Path.Combine(_watch, name);
        Directory.CreateDirectory(folder);
        for (int i = 0; i < files; i++)
            File.WriteAllText(Path.Combine(folder, $"f{i}.txt"), name + i);
    }

    private int AddFolderJob(string folderName) => _services.JobRepository.Add(new Job
    {
        JobTitle = folderName, JobType = JobTypes.Folder, SourceFolder = Path.Combine(_watch, folderName), StorageFormat = "CompressedZip",
        DestinationFolder = Path.Combine(_dir, "backups"), StartDateTime = DateTime.Today, RetentionDeletionMode = "Permanent"
    });

    /// <summary>
    /// A page size of 100 is far above the row counts here, so one page holds every matching row.
    /// </summary>
    private IReadOnlyList<DiscoveryListRow> Suggestions(DiscoveryListTab tab, string search) =>
        _services.DiscoveredItemListService.GetPage(new DiscoveryListQuery { Tab = tab, Search = search, PageSize = 100 }).Rows;

    /// <summary>
    /// Rows are reduced to the last path segment and sorted, so comparisons do not depend on the
    /// list's order.
    /// </summary>
    private static IEnumerable<string> Names(IEnumerable<DiscoveryListRow> rows) =>
        rows.Select(r => Path.GetFileName(r.PathOrServerInstance)).OrderBy(n => n);

    private static void RegisterService(string name, string imagePath)
    {
        using RegistryKey key = Registry.LocalMachine.CreateSubKey(ServicesKeyPath + @"\" + name);
        key.SetValue("ImagePath", imagePath);
    }

    /// <summary>
    /// An unset or unparsable variable falls back to the given default port.
    /// </summary>
    private static int Port(string variable, int defaultPort) =>
        int.TryParse(Environment.GetEnvironmentVariable(variable), out int port) ? port : defaultPort;
}
