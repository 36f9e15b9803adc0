/*
 * Builds the program's object graph once at start, in dependency order: the logger and SQLite
 * connection factory, database initialisation, settings seeded from the install config, then
 * repositories and the services built over them. Several instances are shared. One watcher
 * registry serves both file-change triggers and the Data Guardian. One run history serves recovery
 * tests and health checks. IsExecutionAllowed gates the scheduler and the triggers by licence
 * state. StartBackgroundServices must be called after construction to start the background parts,
 * CreateMainShell passes the shared instances to the main window, and Dispose stops them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DraneRia.Core.Data;
using DraneRia.Core.Data.Repositories;
using DraneRia.Core.Models;
using DraneRia.Core.Services;
using DraneRia.Core.Services.DataGuardian;
using DraneRia.Core.Services.Licensing;
using DraneRia.Core.Services.RestoreProviders;
using DraneRia.Core.Services.Updates;
using DraneRia.UI.Forms;
using DraneRia.UI.Services;

namespace DraneRia.UI;

/// <summary>
/// Every service of the program, each built once at start over appdata.db, the logs folder and
/// install-config.ini in the install folder, and the background parts they start.
/// </summary>
public sealed class AppServices : IDisposable
{
    /// <summary>
    /// Created before the constructor body runs and passed to both FileChangeTriggerService and
    /// DataGuardianService, so both use the same registry; Dispose releases it last, after both of
    /// them.
    /// </summary>
    private readonly SharedFolderWatcherRegistry _watcherRegistry = new SharedFolderWatcherRegistry();

    public AppServices(string installDirectory, string databasePath)
    {
        FileLogger = new FileLogger(Path.Combine(installDirectory, "logs"));
        ConnectionFactory = new SqliteConnectionFactory(databasePath);
        // Called before any repository is built, because the settings repository is read straight
        // away by ApplyInstallConfig and LocalizationService below.
        AppDatabaseInitializer.Initialize(ConnectionFactory);

        AppSettingsRepository = new AppSettingsRepository(ConnectionFactory);
        // Runs after AppSettingsRepository exists, which it uses, and before the services below
        // read settings; LocalizationService, for one, reads the Language setting in its
        // constructor.
        ApplyInstallConfig(installDirectory);
        UserRepository = new UserRepository(ConnectionFactory);
        UserRightsRepository = new UserRightsRepository(ConnectionFactory);
        // Jobs go through the ObservableJobRepository wrapper, and each service here that takes
        // jobs is given this wrapped instance rather than the plain JobRepository.
        JobRepository = new ObservableJobRepository(new JobRepository(ConnectionFactory));
        EventLogRepository = new EventLogRepository(ConnectionFactory);
        DiscoveredItemRepository = new DiscoveredItemRepository(ConnectionFactory);
        DataGuardianAlertRepository = new DataGuardianAlertRepository(ConnectionFactory);
        BackupIntegrityRepository = new BackupIntegrityRepository(ConnectionFactory);
        RecoveryTestRepository = new RecoveryTestRepository(ConnectionFactory);
        LanguageRepository = new LanguageRepository(ConnectionFactory);
        // The translation repository is created only for this service and is not exposed as a
        // property.
        LocalizationService = new LocalizationService(AppSettingsRepository, new TranslationRepository(ConnectionFactory));
        AuthService = new AuthService(UserRepository);
        LicenseStateService = new LicenseStateService(AppSettingsRepository, UserRepository, FileLogger);

        DashboardService = new DashboardService(ConnectionFactory);
        JobsListService = new JobsListService(JobRepository);
        UsersListService = new UsersListService(ConnectionFactory);
        EventLogListService = new EventLogListService(ConnectionFactory);
        DiscoveredItemListService = new DiscoveredItemListService(ConnectionFactory);
        DatabaseConnectionTester = new DatabaseConnectionTester();
        NetworkFolderConnectionTester = new NetworkFolderConnectionTester(FileLogger);
        FtpConnectionTester = new FtpConnectionTester();
        LegacyBackupFileCleanupService = new LegacyBackupFileCleanupService();

        // IsExecutionAllowed is passed as a delegate, so the licence is evaluated again each time
        // the delegate is invoked, not once at start.
        JobSchedulerService = new JobSchedulerService(JobRepository, EventLogRepository, FileLogger, IsExecutionAllowed);
        // One restore provider per source kind: folder, SQL Server, Oracle, MySQL and PostgreSQL.
        RestoreExecutionService = new RestoreExecutionService(EventLogRepository, new FolderRestoreProvider(), new SqlServerRestoreProvider(),
            new OracleRestoreProvider(), new MySqlRestoreProvider(), new PostgreSqlRestoreProvider(), FileLogger);
        // Event-triggered jobs go through the same scheduler and licence check; the coordinator is
        // given the network-availability and USB-volume-arrival trigger sources.
        EventTriggerCoordinator = new EventTriggerCoordinator(
            new EventTriggerService(JobRepository, JobSchedulerService, IsExecutionAllowed, FileLogger),
            new IEventTriggerSource[] { new NetworkAvailableTriggerSource(), new UsbVolumeArrivalTriggerSource() },
            FileLogger);
        FileChangeTriggerService = new FileChangeTriggerService(JobRepository, JobSchedulerService, IsExecutionAllowed, FileLogger, watcherRegistry: _watcherRegistry);

        // The database discovery service reuses DatabaseConnectionTester, the same instance the
        // main window receives.
        IntelliDiscoveryScheduler = new IntelliDiscoveryScheduler(
            new FolderDiscoveryService(JobRepository, DiscoveredItemRepository, AppSettingsRepository, FileLogger),
            new DatabaseDiscoveryService(JobRepository, DiscoveredItemRepository, DatabaseConnectionTester),
            DiscoveredItemRepository, AppSettingsRepository, FileLogger);
        // The manifest URL is read once here and passed in as a value.
        UpdateService = new UpdateService(new HttpUpdateManifestFetcher(), new HttpUpdatePackageDownloader(), FileLogger, UpdateManifestUrlSetting.Read());
        UpdateApplyService = new UpdateApplyService(FileLogger);

        // One run history instance is shared by RecoveryTestService and DataGuardianHealthService
        // and is not exposed as a property.
        var runHistory = new BackupRunHistory(ConnectionFactory);
        // Built before the integrity, recovery-test and health services, since each of them takes
        // it as a dependency.
        DataGuardianService = new DataGuardianService(JobRepository, DataGuardianAlertRepository, AppSettingsRepository, _watcherRegistry, FileLogger);
        BackupIntegrityService = new BackupIntegrityService(BackupIntegrityRepository, AppSettingsRepository,
            new BackupSigningKeyStore(AppSettingsRepository, FileLogger), DataGuardianService, ConnectionFactory, FileLogger);
        RecoveryTestService = new RecoveryTestService(JobRepository, RecoveryTestRepository, AppSettingsRepository, RestoreExecutionService,
            JobSchedulerService, EventLogRepository, runHistory, DataGuardianService,
            new IRecoveryTestDatabaseTarget[] { new SqlServerRecoveryTestTarget(), new OracleRecoveryTestTarget(), new PostgreSqlRecoveryTestTarget() },
            FileLogger);
        DataGuardianHealthService = new DataGuardianHealthService(JobRepository, AppSettingsRepository, runHistory, RecoveryTestRepository,
            DataGuardianAlertRepository, DataGuardianService, FileLogger);
    }

    /// <summary>
    /// Each property is set once in the constructor, and MainShell receives these same instances.
    /// </summary>
    public FileLogger FileLogger { get; }
    public SqliteConnectionFactory ConnectionFactory { get; }
    public IAppSettingsRepository AppSettingsRepository { get; }
    public IUserRepository UserRepository { get; }
    public IUserRightsRepository UserRightsRepository { get; }
    public ObservableJobRepository JobRepository { get; }
    public IEventLogRepository EventLogRepository { get; }
    public IDiscoveredItemRepository DiscoveredItemRepository { get; }
    public IDataGuardianAlertRepository DataGuardianAlertRepository { get; }
    public IBackupIntegrityRepository BackupIntegrityRepository { get; }
    public IRecoveryTestRepository RecoveryTestRepository { get; }
    public ILanguageRepository LanguageRepository { get; }
    public LocalizationService LocalizationService { get; }
    public IAuthService AuthService { get; }
    public LicenseStateService LicenseStateService { get; }
    public IDashboardService DashboardService { get; }
    public IJobsListService JobsListService { get; }
    public IUsersListService UsersListService { get; }
    public IEventLogListService EventLogListService { get; }
    public IDiscoveredItemListService DiscoveredItemListService { get; }
    public IDatabaseConnectionTester DatabaseConnectionTester { get; }
    public INetworkFolderConnectionTester NetworkFolderConnectionTester { get; }
    public IFtpConnectionTester FtpConnectionTester { get; }
    public LegacyBackupFileCleanupService LegacyBackupFileCleanupService { get; }
    public JobSchedulerService JobSchedulerService { get; }
    public RestoreExecutionService RestoreExecutionService { get; }
    public EventTriggerCoordinator EventTriggerCoordinator { get; }
    public FileChangeTriggerService FileChangeTriggerService { get; }
    public IntelliDiscoveryScheduler IntelliDiscoveryScheduler { get; }
    public UpdateService UpdateService { get; }
    public UpdateApplyService UpdateApplyService { get; }
    public DataGuardianService DataGuardianService { get; }
    public BackupIntegrityService BackupIntegrityService { get; }
    public RecoveryTestService RecoveryTestService { get; }
    public DataGuardianHealthService DataGuardianHealthService { get; }

    /// <summary>Backups run only while the licence (or the trial) is not blocking.</summary>
    public bool IsExecutionAllowed() => !LicenseStateService.Evaluate().IsBlocking;

    /// <summary>
    /// Starts the scheduler, the event and file-change triggers, the discovery schedule and the
    /// Data Guardian; a start-up launch (--minimized) also fires the jobs that run on app start.
    /// </summary>
    public void StartBackgroundServices(bool isStartupLaunch)
    {
        // The integrity service is attached to the scheduler before Start is called on it, so the
        // attachment is in place when scheduling begins.
        BackupIntegrityService.AttachTo(JobSchedulerService);
        JobSchedulerService.Start();
        EventTriggerCoordinator.Start();
        FileChangeTriggerService.Start();
        IntelliDiscoveryScheduler.Start();
        DataGuardianService.Start();
        RecoveryTestService.Start();
        DataGuardianHealthService.Start();
        // The app-start firing is not awaited: its task is discarded, so this method returns while
        // those jobs may still be starting.
        if (isStartupLaunch)
            _ = EventTriggerCoordinator.FireAppStartAsync();
    }

    /// <summary>The main window for a signed-in user.</summary>
    public MainShell CreateMainShell(CurrentUserSession currentUserSession) => new MainShell(
        AppSettingsRepository, DashboardService, JobsListService, UsersListService, JobRepository, JobSchedulerService,
        DatabaseConnectionTester, NetworkFolderConnectionTester, FtpConnectionTester, RestoreExecutionService,
        DiscoveredItemRepository, DiscoveredItemListService, IntelliDiscoveryScheduler, UpdateService, UpdateApplyService,
        LicenseStateService, UserRepository, UserRightsRepository, EventLogRepository, EventLogListService,
        LegacyBackupFileCleanupService, LanguageRepository, LocalizationService, currentUserSession, FileLogger,
        DataGuardianService, DataGuardianAlertRepository, BackupIntegrityRepository, BackupIntegrityService,
        RecoveryTestRepository, RecoveryTestService, DataGuardianHealthService);

    /// <summary>
    /// Stops the scheduler and the discovery schedule, then disposes the triggers and the Data
    /// Guardian parts. DataGuardianService is disposed after the services built over it, and the
    /// shared watcher registry last.
    /// </summary>
    public void Dispose()
    {
        JobSchedulerService.Stop();
        IntelliDiscoveryScheduler.Stop();
        EventTriggerCoordinator.Dispose();
        FileChangeTriggerService.Dispose();
        DataGuardianHealthService.Dispose();
        RecoveryTestService.Dispose();
        BackupIntegrityService.Dispose();
        DataGuardianService.Dispose();
        _watcherRegistry.Dispose();
    }

    /// <summary>
    /// The installer's company and computer names fill the licence identity settings that are
    /// still empty; a value the user has already set is kept.
    /// </summary>
    private void ApplyInstallConfig(string installDirectory)
    {
        // When TryRead gives null, no setting is changed.
        InstallConfig config = InstallConfigReader.TryRead(installDirectory);
        if (config == null)
            return;
        // For example, with a company name in the config and LicenseTo empty or whitespace,
        // LicenseTo takes the config value; if LicenseTo already holds text, it is kept even when
        // the config differs. BackupPcName follows the same rule.
        if (!string.IsNullOrWhiteSpace(config.CompanyName) && string.IsNullOrWhiteSpace(AppSettingsRepository.Get("LicenseTo")))
            AppSettingsRepository.Set("LicenseTo", config.CompanyName);
        if (!string.IsNullOrWhiteSpace(config.ComputerName) && string.IsNullOrWhiteSpace(AppSettingsRepository.Get("BackupPcName")))
            AppSettingsRepository.Set("BackupPcName", config.ComputerName);
    }
}
