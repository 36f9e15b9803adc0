/*
 * Runs MySQL/MariaDB and PostgreSQL jobs end to end against live servers. Each test creates
 * uniquely named databases and saves a Job into a private TestDatabase. It runs the job through
 * JobSchedulerService the way Run now does, restores one dump through RestoreExecutionService, and
 * checks both the restored rows and the Restore event-log entry. Every test drops its databases in
 * a finally block. Connection tests run once through the tester alone and once through a real
 * DatabaseConnectionPanel, whose form is pumped on the UI thread. SQL Server and Oracle jobs point
 * at port 1 so that only their reported failure text is checked.
 */
using System.Windows.Forms;
using DraneRia.Core.Data.Repositories;
using DraneRia.Core.Models;
using DraneRia.Core.Services;
using DraneRia.Core.Services.BackupProviders;
using DraneRia.Core.Services.Licensing;
using DraneRia.Core.Services.RestoreProviders;
using DraneRia.UI.Controls;
using MySqlConnector;
using Npgsql;
using Xunit;

namespace DraneRia.Tests;

/// <summary>
/// Database jobs against the servers that tests/servers/mariadb.sh and postgresql.sh start; host,
/// port, user and password come from the same DORRAREL_MYSQL_* / DORRAREL_PG_* variables.
/// </summary>
public class DatabaseJobsTests
{
    /// <summary>
    /// The fallback applies both when the variable is unset and when it is empty; for example,
    /// DORRAREL_MYSQL_PORT set to "" still gives "13306".
    /// </summary>
    private static string Env(string name, string fallback) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : fallback;

    /// <summary>
    /// These tuples are built once, when the class is first used. A non-numeric port variable makes
    /// int.Parse throw during type initialisation, which fails every test in the class.
    /// </summary>
    private static readonly (string Host, int Port, string User, string Password) MySql =
        (Env("DORRAREL_MYSQL_HOST", "127.0.0.1"), int.Parse(Env("DORRAREL_MYSQL_PORT", "13306")), Env("DORRAREL_MYSQL_USER", "dorrarel"), Env("DORRAREL_MYSQL_PASSWORD", "Dorrarel-Test-1"));

    private static readonly (string Host, int Port, string User, string Password) Pg =
        (Env("DORRAREL_PG_HOST", "127.0.0.1"), int.Parse(Env("DORRAREL_PG_PORT", "15432")), Env("DORRAREL_PG_USER", "postgres"), Env("DORRAREL_PG_PASSWORD", "Dorrarel-Test-1"));

    [Fact]
    public void MySqlJobBacksUpBothDatabasesZippedAndOneRestoresIntoANewDatabase()
    {
        using var db = new TestDatabase();
        string[] names = NewNames("dorrarel_my");
        // The second row's label is the database's own name, so restoring the wrong database's
        // dump shows up as a different label.
        foreach (string name in names)
            MySqlExec($"CREATE DATABASE `{name}`; CREATE TABLE `{name}`.items (id INT PRIMARY KEY, label VARCHAR(64)); INSERT INTO `{name}`.items VALUES (1, 'one'), (2, '{name}');");
        try
        {
            // "CompressedZip" is expected to produce one .zip holding both databases. The checks
            // below require a single output file and no loose .sql files left behind.
            Job job = SaveJob(db, "MySQL", MySql, names, "CompressedZip");
            BackupResult backup = RunNow(db, job);
            Assert.True(backup.Success, backup.Message);
            string zip = Assert.Single(backup.OutputFilePaths!);
            Assert.EndsWith(".zip", zip);
            Assert.Empty(Directory.GetFiles(job.DestinationFolder, "*.sql"));

            // The first database is dropped, so IsNewDatabase has to create it again.
            // SourceDatabaseInDump picks which of the zip's two databases to restore.
            MySqlExec($"DROP DATABASE `{names[0]}`;");
            RestoreResult restore = Wait(() => NewRestoreService(db).RestoreMySqlAsync(new MySqlRestoreRequest
            {
                SourcePath = zip, ServerName = MySql.Host, Port = MySql.Port, Username = MySql.User, PlainTextPassword = MySql.Password,
                SourceDatabaseInDump = names[0], IsNewDatabase = true, JobDestinationFolder = job.DestinationFolder
            }, job.JobId, job.JobTitle));

            Assert.True(restore.Success, restore.Message);
            // GROUP_CONCAT puts both rows into one string, for example "1 one|2
            // dorrarel_my_1a2b3c4d_a", which ExecuteScalar returns in a single value.
            Assert.Equal($"1 one|2 {names[0]}", MySqlExec($"SELECT GROUP_CONCAT(id, ' ', label ORDER BY id SEPARATOR '|') FROM `{names[0]}`.items;"));
            AssertRestoreLogged(db, job, "MySQL");
        }
        finally
        {
            // IF EXISTS is needed because names[0] stays dropped if the restore fails before
            // recreating it.
            foreach (string name in names)
                MySqlExec($"DROP DATABASE IF EXISTS `{name}`;");
        }
    }

    [Fact]
    public void PostgreSqlJobBacksUpBothDatabasesAndOneRestoresIntoANewDatabase()
    {
        using var db = new TestDatabase();
        string[] names = NewNames("dorrarel_pg");
        // The restore goes to a separate name, so the original database and its copy exist side by
        // side and both are dropped at the end.
        string restored = names[0] + "_restored";
        foreach (string name in names)
        {
            PgExec("postgres", $"CREATE DATABASE {name};");
            PgExec(name, $"CREATE TABLE items (id INT PRIMARY KEY, label TEXT); INSERT INTO items VALUES (1, 'one'), (2, '{name}');");
        }
        try
        {
            Job job = SaveJob(db, "PostgreSQL", Pg, names, "SameStructure");
            BackupResult backup = RunNow(db, job);
            Assert.True(backup.Success, backup.Message);
            // "SameStructure" writes one file per database, so there are two paths. Only the first
            // database's path contains names[0], since names[1] differs in its "_a"/"_b" suffix.
            Assert.Equal(2, backup.OutputFilePaths!.Count);

            RestoreResult restore = Wait(() => NewRestoreService(db).RestorePostgreSqlAsync(new PostgreSqlRestoreRequest
            {
                SourcePath = backup.OutputFilePaths!.Single(p => p.Contains(names[0])), ServerName = Pg.Host, Port = Pg.Port,
                Username = Pg.User, PlainTextPassword = Pg.Password, TargetDatabaseName = restored, IsNewDatabase = true,
                JobDestinationFolder = job.DestinationFolder
            }, job.JobId, job.JobTitle));

            Assert.True(restore.Success, restore.Message);
            Assert.Equal($"1 one|2 {names[0]}", PgExec(restored, "SELECT string_agg(id || ' ' || label, '|' ORDER BY id) FROM items;"));
            AssertRestoreLogged(db, job, "PostgreSQL");
        }
        finally
        {
            // PostgreSQL refuses DROP DATABASE while connections to it are open. Idle pooled
            // connections left behind by the job or restore providers would block the cleanup
            // below.
            NpgsqlConnection.ClearAllPools();
            foreach (string name in names.Append(restored))
                PgExec("postgres", $"DROP DATABASE IF EXISTS {name};");
        }
    }

    [Fact]
    public void TestConnectionRefusesAWrongPasswordInTheServersOwnWords()
    {
        var tester = new DatabaseConnectionTester();
        // The Job carries only connection fields. The password is passed separately, so "wrong" is
        // tested without being stored on the job.
        DatabaseConnectionTestResult my = Wait(() => tester.TestConnectionAsync(new Job { JobType = "MySQL", ServerName = MySql.Host, DbPort = MySql.Port, DbUsername = MySql.User }, "wrong"));
        Assert.False(my.Success);
        // The messages are the servers' own texts, checked by substring, so they depend on the
        // server's wording and language.
        Assert.Contains("Access denied", my.Message);
        DatabaseConnectionTestResult pg = Wait(() => tester.TestConnectionAsync(new Job { JobType = "PostgreSQL", ServerName = Pg.Host, DbPort = Pg.Port, DbUsername = Pg.User }, "wrong"));
        Assert.False(pg.Success);
        Assert.Contains("password authentication failed", pg.Message);
    }

    [Fact]
    public void TestConnectionListsTheUserDatabasesOnThePortThePanelShows()
    {
        using var db = new TestDatabase();
        string[] myNames = NewNames("dorrarel_tc");
        // A second NewNames call gives a different run token, so the PostgreSQL name does not
        // repeat either MySQL name.
        string pgName = NewNames("dorrarel_tc")[0];
        MySqlExec($"CREATE DATABASE `{myNames[0]}`; CREATE DATABASE `{myNames[1]}`;");
        PgExec("postgres", $"CREATE DATABASE {pgName};");
        try
        {
            DatabaseConnectionTestResult my = TestThroughPanel(db, "MySQL", MySql);
            Assert.True(my.Success, my.Message);
            Assert.Contains(myNames[0], my.DatabaseNames);
            Assert.Contains(myNames[1], my.DatabaseNames);
            // The panel's list must leave out the MySQL system databases even though the test user
            // can see them.
            Assert.DoesNotContain(my.DatabaseNames, n => n is "mysql" or "sys" or "information_schema" or "performance_schema");

            DatabaseConnectionTestResult pg = TestThroughPanel(db, "PostgreSQL", Pg);
            Assert.True(pg.Success, pg.Message);
            Assert.Contains(pgName, pg.DatabaseNames);
            // The "postgres" maintenance database is left out of the listed user databases.
            Assert.DoesNotContain("postgres", pg.DatabaseNames);
        }
        finally
        {
            MySqlExec($"DROP DATABASE `{myNames[0]}`; DROP DATABASE `{myNames[1]}`;");
            PgExec("postgres", $"DROP DATABASE {pgName};");
        }
    }

    [Fact]
    public void SystemDatabasesAndSchemasAreLeftOut()
    {
        // Mixed case "Performance_Schema" and lower-case "xdb" are still treated as system names,
        // so both filters ignore case.
        Assert.False(MySqlSystemDatabaseFilter.IsUserDatabase("Performance_Schema"));
        Assert.False(MySqlSystemDatabaseFilter.IsUserDatabase("mysql"));
        Assert.True(MySqlSystemDatabaseFilter.IsUserDatabase("shop"));
        Assert.False(OracleSystemSchemaFilter.IsUserSchema("SYSTEM"));
        Assert.False(OracleSystemSchemaFilter.IsUserSchema("xdb"));
        Assert.True(OracleSystemSchemaFilter.IsUserSchema("HR"));
    }

    [Fact]
    public void SqlServerAndOracleJobsEndInTheErrorTheyReport()
    {
        using var db = new TestDatabase();
        // Port 1 has nothing listening, so neither job can reach a server.
        var server = (Host: "127.0.0.1", Port: 1, User: "sa", Password: "pw");

        BackupResult sqlServer = RunNow(db, SaveJob(db, "MS SQL Server", server, ["All"], "SameStructure"));
        Assert.False(sqlServer.Success);
        // The expected prefix is the SqlClient type-initializer message, so the SQL Server job
        // fails while loading its client library, before any network attempt.
        Assert.StartsWith("Backup failed: The type initializer for 'Microsoft.Data.SqlClient", sqlServer.Message);

        BackupResult oracle = RunNow(db, SaveJob(db, "Oracle", server, ["All"], "SameStructure"));
        Assert.False(oracle.Success);
        // ORA-12541 is Oracle's "no listener" error, here reported from port 1 under the same
        // "Backup failed: " prefix.
        Assert.StartsWith("Backup failed: ORA-12541", oracle.Message);
    }

    private static string[] NewNames(string prefix)
    {
        // The first 8 lower-case hex digits of a new GUID keep parallel or repeated runs apart.
        // Lower case matters because PgExec uses unquoted names, which PostgreSQL folds to lower
        // case.
        string run = Guid.NewGuid().ToString("N").Substring(0, 8);
        return [$"{prefix}_{run}_a", $"{prefix}_{run}_b"];
    }

    private static Job SaveJob(TestDatabase db, string jobType, (string Host, int Port, string User, string Password) server, string[] databases, string storageFormat)
    {
        var jobs = new JobRepository(db.Factory);
        int id = jobs.Add(new Job
        {
            JobTitle = jobType + " nightly", JobType = jobType, ServerName = server.Host, DbPort = server.Port, DbUsername = server.User,
            DbPasswordEncrypted = CredentialProtector.Protect(server.Password), DatabaseNamesCsv = string.Join(",", databases),
            DestinationFolder = Path.Combine(db.Directory, "backups"), StorageFormat = storageFormat, Status = "Active"
        });
        // The job is read back, so the run uses exactly what the repository stores rather than the
        // object that was built here.
        return jobs.GetById(id)!;
    }

    /// <summary>
    /// Every test here stays on its xunit thread: Mono posts all WinForms continuations to the
    /// thread that first made a control, so an async test that moved the run to another thread
    /// would leave the UI tests after it pumping the wrong queue.
    /// </summary>
    private static T Wait<T>(Func<Task<T>> run) => Task.Run(run).GetAwaiter().GetResult();

    /// <summary>Runs the job as Run now does, through the scheduler as the program builds it, and
    /// returns what its provider reported.</summary>
    private static BackupResult RunNow(TestDatabase db, Job job) => Wait(async () =>
    {
        var logger = new FileLogger(Path.Combine(db.Directory, "logs"));
        var licence = new LicenseStateService(new AppSettingsRepository(db.Factory), new UserRepository(db.Factory), logger);
        var scheduler = new JobSchedulerService(new ObservableJobRepository(new JobRepository(db.Factory)), new EventLogRepository(db.Factory),
            logger, () => !licence.Evaluate().IsBlocking);
        BackupResult? result = null;
        // The handler is attached before the run starts, so the completion event raised during
        // ExecuteJobAsync is captured.
        scheduler.BackupRunCompleted += (_, e) => result = e.Result;
        JobExecutionOutcome outcome = await scheduler.ExecuteJobAsync(job, isManualRun: true);
        // The outcome and the event must carry the same message. If the event never fired, result!
        // throws here.
        Assert.Equal(outcome.Message, result!.Message);
        return result;
    });

    /// <summary>The restore service as the program builds it for the Restore screen.</summary>
    private static RestoreExecutionService NewRestoreService(TestDatabase db) => new(
        new EventLogRepository(db.Factory), new FolderRestoreProvider(), new SqlServerRestoreProvider(), new OracleRestoreProvider(),
        new MySqlRestoreProvider(), new PostgreSqlRestoreProvider(), new FileLogger(Path.Combine(db.Directory, "logs")));

    private static void AssertRestoreLogged(TestDatabase db, Job job, string restoreType)
    {
        // The fifth argument narrows the search to restore entries; exactly one is expected for
        // this job.
        EventLogEntry entry = Assert.Single(new EventLogRepository(db.Factory).Search(job.JobId, null, null, null, "Restore"));
        Assert.Equal("Successful", entry.EventType);
        Assert.StartsWith($"Restore ({restoreType}) from job '{job.JobTitle}'", entry.EventDetails);
    }

    /// <summary>Runs the wizard's Test Connection on a shown panel and waits for its result.</summary>
    private static DatabaseConnectionTestResult TestThroughPanel(TestDatabase db, string jobType, (string Host, int Port, string User, string Password) server)
    {
        DatabaseConnectionTestResult? tested = null;
        // The result is read right after Run returns, so this relies on Run coming back only once
        // the delegate has finished on the UI thread.
        UiThread.Run(() => tested = TestThroughPanelOnUiThread(db, jobType, server));
        return tested!;
    }

    private static DatabaseConnectionTestResult TestThroughPanelOnUiThread(TestDatabase db, string jobType, (string Host, int Port, string User, string Password) server)
    {
        using var form = new Form();
        var panel = new DatabaseConnectionPanel(new DatabaseConnectionTester(), jobType, new LocalizationService(new AppSettingsRepository(db.Factory), new TranslationRepository(db.Factory)))
        {
            ServerName = server.Host, Port = server.Port, UseWindowsAuth = false, Username = server.User, Password = server.Password
        };
        form.Controls.Add(panel);
        // The form is shown so the panel has live window handles before its button is clicked.
        form.Show();
        DatabaseConnectionTestResult? result = null;
        // The handler is attached before the click, so a result raised on the first pumped message
        // is not missed.
        panel.ConnectionTested += (_, r) => result = r;
        // A failed test shows its message in a box; closing it lets the result through.
        using var closeMessageBox = new System.Windows.Forms.Timer { Interval = 500 };
        // Every 500 ms the timer closes every open form except this one, which dismisses a failure
        // message box.
        closeMessageBox.Tick += (_, _) => Application.OpenForms.Cast<Form>().Where(f => f != form).ToList().ForEach(f => f.Close());
        closeMessageBox.Start();
        FindButton(panel, "Test Connection")!.PerformClick();
        var waited = System.Diagnostics.Stopwatch.StartNew();
        // The loop pumps messages for up to 30 seconds, because the panel's result arrives through
        // continuations that run on this thread.
        while (result is null && waited.Elapsed < TimeSpan.FromSeconds(30))
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        return result ?? throw new TimeoutException("Test Connection gave no result.");
    }

    /// <summary>
    /// The search is depth first: it tries direct child buttons first, then each child's subtree in
    /// order. The text must match exactly, and null means no such button exists.
    /// </summary>
    private static Button? FindButton(Control parent, string text) =>
        parent.Controls.OfType<Button>().FirstOrDefault(b => b.Text == text)
        ?? parent.Controls.Cast<Control>().Select(c => FindButton(c, text)).FirstOrDefault(b => b is not null);

    private static string? MySqlExec(string sql)
    {
        // No database is named in the connection, so every statement passed in must qualify its
        // database names itself.
        using var connection = new MySqlConnection($"Server={MySql.Host};Port={MySql.Port};User ID={MySql.User};Password={MySql.Password}");
        connection.Open();
        using var command = new MySqlCommand(sql, connection);
        // ExecuteScalar yields the first column of the first row, or null when a statement returns
        // no rows, as CREATE and DROP do.
        return command.ExecuteScalar()?.ToString();
    }

    private static string? PgExec(string database, string sql)
    {
        // Pooling=false closes the connection on dispose, so these helper connections never block
        // a later DROP DATABASE.
        using var connection = new NpgsqlConnection($"Host={Pg.Host};Port={Pg.Port};Username={Pg.User};Password={Pg.Password};Database={database};Pooling=false");
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        return command.ExecuteScalar()?.ToString();
    }
}
