namespace DraneRia.Core.Services.RestoreProviders;

/// <summary>
/// Structured restore request for a plain file/zip folder tree. Plain copy/extract only ever
/// needs a source file and a destination folder tree. Callers are responsible for resolving
/// <see cref="SourcePath"/> to an actual local file path first — this type is plain local
/// path-in/result-out, matching every other restore request here.
/// </summary>
public sealed class FolderRestoreRequest
{
    /// <summary>
    /// The file/zip to restore from (previously synced down to a local working path by the
    /// caller, or already a plain local file).
    /// </summary>
    public required string SourcePath { get; init; }

    /// <summary>
    /// The local folder tree the source's contents should land in. Callers that need to restore
    /// into a network tree first resolve it to a local working path before constructing this
    /// request.
    /// </summary>
    public required string DestinationFolder { get; init; }

    /// <summary>
    /// When <c>true</c> (the default), a <see cref="SourcePath"/> ending in <c>.zip</c> (case-
    /// insensitive) is extracted into <see cref="DestinationFolder"/> instead of just being copied
    /// as-is.
    /// </summary>
    public bool ExtractZipContents { get; init; } = true;
}

/// <summary>
/// Structured SQL Server restore request. Credential fields are plain text.
/// </summary>
public sealed class SqlServerRestoreRequest
{
    /// <summary>
    /// Local working file path of the backup to restore.
    /// </summary>
    public required string SourcePath { get; init; }

    /// <summary>
    /// Target server for the restore.
    /// </summary>
    public required string ServerName { get; init; }

    public bool UseWindowsAuth { get; init; }

    public string? Username { get; init; }

    public string? PlainTextPassword { get; init; }

    /// <summary>
    /// Target database name, or original database name when <see cref="IsNewDatabase"/> is
    /// <c>true</c>.
    /// </summary>
    public required string TargetDatabaseName { get; init; }

    /// <summary>
    /// Create a new database instead of overwriting an existing one of the same name.
    /// </summary>
    public required bool IsNewDatabase { get; init; }

    /// <summary>
    /// Mirrors <c>Job.DestinationFolder</c> — used to place the restore staging area
    /// (<see cref="RestoreStagingPathResolver"/>).
    /// </summary>
    public string? JobDestinationFolder { get; init; }
}

/// <summary>
/// Structured Oracle restore request. <see cref="SourcePath"/> is a plain local/UNC path. Oracle
/// Data Pump (<c>impdp</c>) runs against a <c>DIRECTORY</c> object that must point at the folder
/// containing the dump, so <see cref="OracleRestoreProvider"/> creates/replaces
/// <c>TELTALIX_RESTORE_DIR</c> to the dump file's parent directory. Credential fields are plain
/// text.
/// </summary>
public sealed class OracleRestoreRequest
{
    /// <summary>
    /// Local working path of the Oracle Data Pump <c>.dmp</c> file, or of a <c>.zip</c> that
    /// contains it — the provider extracts it into a unique temp folder and uses that extracted
    /// folder as the directory object target.
    /// </summary>
    public required string SourcePath { get; init; }

    /// <summary>
    /// Also used as the connect identifier after "@" in the impdp credential segment.
    /// </summary>
    public required string ServerName { get; init; }

    public bool UseWindowsAuth { get; init; }

    public string? Username { get; init; }

    /// <summary>
    /// Also placed in plain text on the impdp command line when UseWindowsAuth is false.
    /// </summary>
    public string? PlainTextPassword { get; init; }

    /// <summary>
    /// The schema name baked into the dump file — unknown in advance for a bare .dmp path, so
    /// the caller must supply it. Used to build
    /// <c>REMAP_SCHEMA=&lt;source schema in dump&gt;:&lt;Name of Schema&gt;</c>.
    /// </summary>
    public string? SourceSchemaInDump { get; init; }

    /// <summary>
    /// Target schema name for the import — the schema to create (when <see cref="IsNewSchema"/>)
    /// or an existing schema to impdp into.
    /// </summary>
    public required string TargetSchemaName { get; init; }

    /// <summary>
    /// When true, the provider creates the target user and grants CONNECT and RESOURCE before
    /// importing; a password is then required.
    /// </summary>
    public required bool IsNewSchema { get; init; }

    /// <summary>
    /// Plain-text password given to a newly created schema; ignored when
    /// <see cref="IsNewSchema"/> is <c>false</c>.
    /// </summary>
    public string? NewSchemaPassword { get; init; }

    /// <summary>
    /// Parent location for the unique staging folder used when SourcePath is a zip.
    /// </summary>
    public string? JobDestinationFolder { get; init; }
}

/// <summary>
/// Structured MySQL/MariaDB restore request. Unlike SQL Server/Oracle, one MySQL dump file can
/// contain multiple databases, so <see cref="SourceDatabaseInDump"/> identifies which one to
/// extract and restore.
/// </summary>
public sealed class MySqlRestoreRequest
{
    /// <summary>
    /// Local working dump file path. Must already be a plain file reachable by the restore
    /// process.
    /// </summary>
    public required string SourcePath { get; init; }

    public required string ServerName { get; init; }

    /// <summary>
    /// Null means the provider's default port.
    /// </summary>
    public int? Port { get; init; }

    public string? Username { get; init; }

    public string? PlainTextPassword { get; init; }

    /// <summary>
    /// Which database inside the dump to extract and restore, as confirmed/changed by the user
    /// in the Restore window. Case preserved.
    /// </summary>
    public required string SourceDatabaseInDump { get; init; }

    /// <summary>
    /// Create a new database instead of overwriting an existing one of the same name.
    /// </summary>
    public required bool IsNewDatabase { get; init; }

    public string? JobDestinationFolder { get; init; }
}

/// <summary>
/// Structured PostgreSQL restore request. Unlike MySQL, a PostgreSQL custom-format dump
/// (<c>pg_dump</c> <c>.backup</c>) is a single logical database per file — there is no
/// dump-internal database-switch equivalent to MySQL's <c>USE `...`;</c> — so the target
/// database is its own explicit request field.
/// </summary>
public sealed class PostgreSqlRestoreRequest
{
    /// <summary>
    /// Local working .backup file path, or a .zip containing one. Must already be a plain file
    /// reachable by the restore process.
    /// </summary>
    public required string SourcePath { get; init; }

    public required string ServerName { get; init; }

    /// <summary>
    /// Null falls back to 5432 for pg_restore.
    /// </summary>
    public int? Port { get; init; }

    public string? Username { get; init; }

    /// <summary>
    /// Passed to pg_restore through PGPASSWORD rather than on its command line.
    /// </summary>
    public string? PlainTextPassword { get; init; }

    /// <summary>
    /// The database to restore into. Case preserved.
    /// </summary>
    public required string TargetDatabaseName { get; init; }

    /// <summary>
    /// Create a new database on the target server before restoring, instead of restoring into
    /// an existing database of the same name.
    /// </summary>
    public required bool IsNewDatabase { get; init; }

    /// <summary>
    /// Parent location for the unique staging folder used when SourcePath is a zip.
    /// </summary>
    public string? JobDestinationFolder { get; init; }
}

/// <summary>
/// Structured Oracle schema-detection request: the dump to inspect and the Oracle server (with
/// its credentials) whose Data Pump is used to read it. Deliberately separate from
/// <see cref="OracleRestoreRequest"/>.
/// </summary>
public sealed class OracleSchemaDetectionRequest
{
    /// <summary>
    /// Local working dump file, or a .zip containing one (extracted to a unique temp folder
    /// first) — same conventions as <see cref="OracleRestoreRequest.SourcePath"/>.
    /// </summary>
    public required string SourcePath { get; init; }

    /// <summary>
    /// Detection runs impdp on this server and creates or replaces its TELTALIX_RESTORE_DIR
    /// directory object.
    /// </summary>
    public required string ServerName { get; init; }

    public bool UseWindowsAuth { get; init; }

    public string? Username { get; init; }

    public string? PlainTextPassword { get; init; }

    /// <summary>
    /// Parent location for the staging folder when SourcePath is a zip.
    /// </summary>
    public string? JobDestinationFolder { get; init; }
}
