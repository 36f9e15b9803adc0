-- The schema of appdata.db. Every statement is idempotent: it runs at each start, before anything reads the database.
-- Dates are stored as TEXT (Microsoft.Data.Sqlite binds DateTime as "yyyy-MM-dd HH:mm:ss.FFFFFFF").
-- Job ids stay in other tables after a job is deleted, so no foreign keys are declared.

CREATE TABLE IF NOT EXISTS AppSettings (
    SettingKey   TEXT PRIMARY KEY,
    SettingValue TEXT
);

CREATE TABLE IF NOT EXISTS Jobs (
    JobId                                   INTEGER PRIMARY KEY,
    JobTitle                                TEXT NOT NULL,
    JobDetails                              TEXT,
    JobType                                 TEXT NOT NULL,
    IsInactive                              INTEGER NOT NULL DEFAULT 0,
    SourceFolder                            TEXT,
    SourceLocationType                      TEXT NOT NULL DEFAULT 'Local',
    SourceNetworkUseCurrentCredentials      INTEGER NOT NULL DEFAULT 0,
    SourceNetworkUsername                   TEXT,
    SourceNetworkPasswordEncrypted          TEXT,
    SourceNetworkCredentialFormatHint       TEXT,
    ServerName                              TEXT,
    UseWindowsAuth                          INTEGER NOT NULL DEFAULT 0,
    DbUsername                              TEXT,
    DbPasswordEncrypted                     TEXT,
    DatabaseNamesCsv                        TEXT,
    DbPort                                  INTEGER,
    DestinationFolder                       TEXT NOT NULL DEFAULT '',
    DestinationLocationType                 TEXT NOT NULL DEFAULT 'Local',
    DestinationNetworkUseCurrentCredentials INTEGER NOT NULL DEFAULT 0,
    DestinationNetworkUsername              TEXT,
    DestinationNetworkPasswordEncrypted     TEXT,
    DestinationNetworkCredentialFormatHint  TEXT,
    FtpProtocol                             TEXT,
    FtpHost                                 TEXT,
    FtpPort                                 INTEGER,
    FtpUsername                             TEXT,
    FtpPasswordEncrypted                    TEXT,
    FtpRemotePath                           TEXT,
    FtpPassiveMode                          INTEGER NOT NULL DEFAULT 1,
    StorageFormat                           TEXT NOT NULL,
    ZipFileNameFormat                       TEXT,
    RetentionDays                           INTEGER,
    RetentionDeletionMode                   TEXT,
    LegacyFormatNoticeLogged                INTEGER NOT NULL DEFAULT 0,
    SyncModeEnabled                         INTEGER NOT NULL DEFAULT 0,
    SyncDeletionPolicy                      TEXT NOT NULL DEFAULT 'Archive',
    SyncVerifyChecksum                      INTEGER NOT NULL DEFAULT 0,
    SystemImageAdditionalVolumesCsv         TEXT,
    SystemImageMode                         TEXT NOT NULL DEFAULT '',
    EveryDays                               INTEGER NOT NULL DEFAULT 1,
    StartDateTime                           TEXT NOT NULL,
    RetryOnFailure                          INTEGER NOT NULL DEFAULT 0,
    RetryIntervalMinutes                    INTEGER NOT NULL DEFAULT 0,
    TriggerType                             TEXT,
    IntervalValue                           INTEGER,
    WeekdaysCsv                             TEXT,
    RunTimesCsv                             TEXT,
    EventTriggerLastFiredUtc                TEXT,
    FileChangeDebounceSeconds               INTEGER,
    EncryptionEnabled                       INTEGER NOT NULL DEFAULT 0,
    EncryptionAlgorithm                     TEXT,
    EncryptionPasswordHashForVerification   TEXT,
    EncryptionKeySalt                       TEXT,
    WrappedDekPassword                      TEXT,
    DpapiEntropy                            TEXT,
    WrappedDekDpapi                         TEXT,
    RecoveryKeyLastExportedDate             TEXT,
    Status                                  TEXT NOT NULL DEFAULT 'Active',
    LastRun                                 TEXT,
    LastRunResult                           TEXT,
    LastRunDurationSeconds                  INTEGER,
    LastRunSizeBytes                        INTEGER,
    NextRunOn                               TEXT,
    CreatedDate                             TEXT NOT NULL DEFAULT (datetime('now')),
    ModifiedDate                            TEXT,
    RecoveryTestEnabled                     INTEGER NOT NULL DEFAULT 0,
    RpoThresholdHours                       INTEGER
);

CREATE TABLE IF NOT EXISTS EventLog (
    EventId           INTEGER PRIMARY KEY,
    JobId             INTEGER,
    JobName           TEXT,
    EventDateTime     TEXT NOT NULL,
    EventType         TEXT NOT NULL,
    EventDetails      TEXT,
    ActionRequired    TEXT,
    OperationType     TEXT,
    DetailLogFilePath TEXT,
    HashChainValue    TEXT
);

-- Usernames are unique whatever their case: "Admin" cannot stand beside the built-in "admin".
CREATE TABLE IF NOT EXISTS Users (
    UserId        INTEGER PRIMARY KEY,
    Username      TEXT NOT NULL UNIQUE COLLATE NOCASE,
    PasswordHash  TEXT NOT NULL,
    PasswordSalt  TEXT NOT NULL,
    FullName      TEXT NOT NULL,
    Role          TEXT,
    IsActive      INTEGER NOT NULL DEFAULT 1,
    CreatedDate   TEXT NOT NULL DEFAULT (datetime('now')),
    LastLoginDate TEXT
);

CREATE TABLE IF NOT EXISTS UserRights (
    UserRightId INTEGER PRIMARY KEY,
    UserId      INTEGER NOT NULL,
    ScreenName  TEXT NOT NULL,
    OptionName  TEXT NOT NULL,
    IsGranted   INTEGER NOT NULL DEFAULT 0,
    UNIQUE (UserId, ScreenName, OptionName)
);

CREATE TABLE IF NOT EXISTS Languages (
    LanguageCode TEXT PRIMARY KEY,
    DisplayName  TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS Translations (
    LanguageCode  TEXT NOT NULL,
    ResourceKey   TEXT NOT NULL,
    ResourceValue TEXT NOT NULL,
    UNIQUE (LanguageCode, ResourceKey)
);

CREATE TABLE IF NOT EXISTS DiscoveredItems (
    ItemId               INTEGER PRIMARY KEY,
    ItemType             TEXT NOT NULL,
    PathOrServerInstance TEXT NOT NULL,
    DatabaseName         TEXT,
    ConfidenceLevel      TEXT NOT NULL,
    FileCount            INTEGER,
    TotalSizeBytes       INTEGER,
    LastModifiedDate     TEXT,
    FrequencyEstimate    TEXT,
    FirstDetectedDate    TEXT NOT NULL,
    LastSeenDate         TEXT NOT NULL,
    Status               TEXT NOT NULL DEFAULT 'New',
    DismissedDate        TEXT,
    LinkedJobId          INTEGER
);

CREATE TABLE IF NOT EXISTS DataGuardianAlerts (
    AlertId          INTEGER PRIMARY KEY,
    JobId            INTEGER,
    DetectedUtc      TEXT NOT NULL,
    AlertType        TEXT NOT NULL,
    Severity         TEXT NOT NULL,
    Details          TEXT NOT NULL,
    AffectedPathsCsv TEXT,
    Status           TEXT NOT NULL DEFAULT 'New',
    AcknowledgedUtc  TEXT
);

CREATE TABLE IF NOT EXISTS BackupIntegrityRecords (
    RecordId               INTEGER PRIMARY KEY,
    JobId                  INTEGER,
    JobTitle               TEXT NOT NULL,
    EventId                INTEGER,
    RunCompletedAt         TEXT NOT NULL,
    FilePath               TEXT NOT NULL,
    FileSizeBytes          INTEGER NOT NULL,
    Sha256                 TEXT NOT NULL,
    Signature              TEXT,
    SigningKeyId           TEXT,
    RecordedUtc            TEXT NOT NULL,
    VerificationStatus     TEXT NOT NULL,
    LastVerifiedUtc        TEXT,
    LastVerificationDetail TEXT
);

CREATE TABLE IF NOT EXISTS RecoveryTestRuns (
    TestId          INTEGER PRIMARY KEY,
    JobId           INTEGER,
    JobTitle        TEXT NOT NULL,
    JobType         TEXT NOT NULL,
    TriggeredBy     TEXT NOT NULL,
    StartedUtc      TEXT NOT NULL,
    CompletedUtc    TEXT,
    BackupFilePath  TEXT,
    TargetKind      TEXT,
    TargetName      TEXT,
    Result          TEXT NOT NULL,
    Details         TEXT NOT NULL,
    CleanupStatus   TEXT NOT NULL,
    CleanupDetails  TEXT
);
