using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security;
using System.Security.Principal;
using System.Threading.Tasks;
using DraneRia.Core.Data.Repositories;
using DraneRia.Core.Models;
using Microsoft.Win32;

namespace DraneRia.Core.Services
{
    /// <summary>
    ///     Locale les services de base de données courants (SQL Server, MySQL, PostgreSQL,
    ///     Oracle, ODBC) par lecture seule du Registre et consigne chaque résultat comme
    ///     <see cref="DiscoveredItem" />.
    /// </summary>
    public sealed class DatabaseDiscoveryService
    {
        private readonly IJobRepository _jobRepository;
        private readonly IDiscoveredItemRepository _discoveredItemRepository;
        private readonly IDatabaseConnectionTester _databaseConnectionTester;
        private const string SqlServerInstanceNamesRegistryPath = @"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL";
        public const string SqlServerUnenumerableNote = "SQL Server instance found, could not enumerate databases — verify manually.";
        private const string ServicesRegistryPath = @"SYSTEM\CurrentControlSet\Services";
        private const int MySqlStandardPort = 3306;
        private const int PostgreSqlStandardPort = 5432;
        private static readonly TimeSpan PortProbeTimeout = TimeSpan.FromSeconds(2);

        public DatabaseDiscoveryService(IJobRepository jobRepository, IDiscoveredItemRepository discoveredItemRepository, IDatabaseConnectionTester databaseConnectionTester)
        {
            _jobRepository = jobRepository;
            _discoveredItemRepository = discoveredItemRepository;
            _databaseConnectionTester = databaseConnectionTester;
        }

        /// <summary>
        /// Runs the four discovery passes in sequence and returns how many findings were added or
        /// refreshed. Progress jumps in fixed quarters (25, 50, 75, 100) per pass, not by work
        /// done, so a slow pass holds the bar still.
        /// </summary>
        public async Task<int> AnalyzeAsync(IProgress<int> progress = null)
        {
            var candidateCount = 0;
            candidateCount += await DiscoverSqlServerAsync();
            progress?.Report(25);
            candidateCount += await DiscoverMySqlAndPostgreSqlAsync();
            progress?.Report(50);
            candidateCount += DiscoverOracle();
            progress?.Report(75);
            candidateCount += DiscoverOdbcDataSources();
            progress?.Report(100);
            return candidateCount;
        }

        /// <summary>
        /// Coverage is read once, before the loop, so findings written during this run do not
        /// change which databases count as already covered.
        /// </summary>
        public async Task<int> DiscoverSqlServerAsync()
        {
            var serverAddresses = GetSqlServerInstanceServerAddresses();
            var existingCoverage = GetExistingDatabaseCoverage("MS SQL Server");
            var candidateCount = 0;
            // An instance whose probe fails is still recorded once, with a null database name, so
            // an admin sees it even though its databases could not be listed.
            foreach (var serverAddress in serverAddresses)
            {
                // The probe always uses Windows authentication.
                var job = new Job { JobType = "MS SQL Server", ServerName = serverAddress, UseWindowsAuth = true };
                DatabaseConnectionTestResult result;
                try
                {
                    result = await _databaseConnectionTester.TestConnectionAsync(job, null);
                }
                catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
                {
                    // A thrown probe is turned into a failed result so one unreachable instance
                    // does not stop the remaining instances from being examined.
                    result = new DatabaseConnectionTestResult { Success = false, Message = ex.Message };
                }

                if (!result.Success)
                {
                    // The failed-probe path skips the coverage check, so the instance-level
                    // finding is refreshed on every run even when jobs already exist for that
                    // server.
                    if (UpsertDatabaseFinding("SqlServerDatabase", serverAddress, databaseName: null, confidenceLevel: "High"))
                        candidateCount++;
                    continue;
                }

                foreach (var databaseName in result.DatabaseNames)
                    if (!IsAlreadyCovered(existingCoverage, serverAddress, databaseName) && UpsertDatabaseFinding("SqlServerDatabase", serverAddress, databaseName, confidenceLevel: "High"))
                        candidateCount++;
            }

            return candidateCount;
        }
        
        /// <summary>
        /// The default instance "MSSQLSERVER" maps to the bare machine name; a named instance
        /// becomes "MACHINE\NAME", e.g. "SRV01\SQLEXPRESS".
        /// </summary>
        public static IReadOnlyList<string> GetSqlServerInstanceServerAddresses()
        {
            var serverAddresses = new List<string>();
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(SqlServerInstanceNamesRegistryPath);
                if (key == null) return serverAddresses;

                foreach (var instanceName in key.GetValueNames())
                {
                    serverAddresses.Add(string.Equals(instanceName, "MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
                        ? Environment.MachineName
                        : $"{Environment.MachineName}\\{instanceName}");
                }
            }
            catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
            {
                // KEY NOTE : Registry read failure — best-effort, caller will simply find no
                // SQL Server instance (an empty discovery list is also a valid, expected outcome).
            }

            return serverAddresses;
        }
        
        /// <summary>
        /// A match is any service whose ImagePath contains the server executable name. At most one
        /// finding per engine is recorded, always keyed to this machine's name.
        /// </summary>
        public async Task<int> DiscoverMySqlAndPostgreSqlAsync()
        {
            var serviceEntries = GetAllServiceRegistryEntries();
            var candidateCount = 0;

            if (serviceEntries.Any(e => e.ImagePath != null && e.ImagePath.IndexOf("mysqld.exe", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                // The port probe's result is discarded, so a closed port does not stop the
                // finding; it only adds up to PortProbeTimeout (2 s) of waiting per engine.
                await IsPortRespondingAsync("localhost", MySqlStandardPort, PortProbeTimeout);
                // The existing-job check matches type and server only, with no database names, so
                // any job for that server suppresses the finding.
                if (!HasExistingJobForServer("MySQL", Environment.MachineName))
                    if (UpsertDatabaseFinding("MySqlDatabase", Environment.MachineName, databaseName: null, confidenceLevel: "Medium"))
                        candidateCount++;
            }

            if (serviceEntries.Any(e => e.ImagePath != null && e.ImagePath.IndexOf("postgres.exe", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                await IsPortRespondingAsync("localhost", PostgreSqlStandardPort, PortProbeTimeout);
                if (!HasExistingJobForServer("PostgreSQL", Environment.MachineName))
                    if (UpsertDatabaseFinding("PostgreSqlDatabase", Environment.MachineName, databaseName: null, confidenceLevel: "Medium"))
                        candidateCount++;
            }

            return candidateCount;
        }

        /// <summary>
        /// Returns every service subkey name, with a null ImagePath when the value is missing, is
        /// not a string, or cannot be read.
        /// </summary>
        public static IReadOnlyList<(string ServiceName, string ImagePath)> GetAllServiceRegistryEntries()
        {
            var entries = new List<(string ServiceName, string ImagePath)>();
            try
            {
                using var servicesKey = Registry.LocalMachine.OpenSubKey(ServicesRegistryPath);
                if (servicesKey == null) return entries;

                foreach (var serviceName in servicesKey.GetSubKeyNames())
                {
                    string imagePath = null;
                    try
                    {
                        using var subKey = servicesKey.OpenSubKey(serviceName);
                        imagePath = subKey?.GetValue("ImagePath") as string;
                    }
                    catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException)
                    {
                        // KEY NOTE : a single unreadable service entry must not abort the whole enumeration —
                        // record it with a null ImagePath; every caller already handles "no match found" as a
                        // normal outcome, so a null here is simply treated as not-a-match (same pattern as
                        // GetSqlServerInstanceServerAddresses above).
                    }

                    entries.Add((serviceName, imagePath));
                }
            }
            catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
            {
                // KEY NOTE : Registry read failure — best-effort, caller finds nothing.
            }

            return entries;
        }
        
        /// <summary>
        /// Returns false on timeout, refusal or disposal. A timed-out connect attempt is not
        /// cancelled; it ends when the client is disposed on return.
        /// </summary>
        public static async Task<bool> IsPortRespondingAsync(string host, int port, TimeSpan timeout)
        {
            using var client = new TcpClient();
            try
            {
                var connectTask = client.ConnectAsync(host, port);
                var completed = await Task.WhenAny(connectTask, Task.Delay(timeout));
                // WhenAny never throws, so the connect task is awaited separately to surface its
                // exception into the catch below.
                if (completed != connectTask) return false;
                await connectTask;
                return client.Connected;
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
            {
                return false;
            }
        }

        private bool HasExistingJobForServer(string jobType, string serverName)
        {
            return _jobRepository.GetAll().Any(j => j.JobType == jobType && string.Equals(j.ServerName, serverName, StringComparison.OrdinalIgnoreCase));
        }

        // OracleService-* — "OracleService" prefix is 13 chars, stripped to reveal the SID directly.
        private const string OracleServiceNamePrefix = "OracleService";

        /// <inheritdoc cref="DatabaseDiscoveryService" />
        /// <remarks>
        ///     Service-entry presence alone, low confidence (just surfaces the SID name for an admin):
        ///     the standard listener port (1521) is not probed.
        /// </remarks>
        public int DiscoverOracle()
        {
            var serviceEntries = GetAllServiceRegistryEntries();
            var candidateCount = 0;
            foreach (var (serviceName, _) in serviceEntries)
            {
                if (!serviceName.StartsWith(OracleServiceNamePrefix, StringComparison.OrdinalIgnoreCase))
                    continue;

                var sid = serviceName.Substring(OracleServiceNamePrefix.Length);
                if (string.IsNullOrWhiteSpace(sid)) continue;

                // The finding is keyed by the SID alone, so the same SID on two machines would
                // share one record.
                if (UpsertDatabaseFinding("OracleDatabase", sid, databaseName: null, confidenceLevel: "Low"))
                    candidateCount++;
            }

            return candidateCount;
        }

        private const string OdbcDataSourcesRegistrySubPath = @"SOFTWARE\ODBC\ODBC.INI\ODBC Data Sources";

        /// <inheritdoc cref="DatabaseDiscoveryService" />
        /// <remarks>
        ///     Both HKLM and HKCU hives, since a DSN may be configured per-user or per-machine. The DSN
        ///     itself is not always a database — a "Low" confidence label leaves that decision to the
        ///     administrator.
        /// </remarks>
        public int DiscoverOdbcDataSources()
        {
            // HKCU requires the user's hive to be loaded — otherwise that hive simply contributes nothing this run.
            var dsnNames = GetOdbcDsnNames(Registry.LocalMachine).Concat(GetOdbcDsnNames(Registry.CurrentUser)).Distinct(StringComparer.OrdinalIgnoreCase);

            var candidateCount = 0;
            foreach (var dsnName in dsnNames)
            {
                if (UpsertDatabaseFinding("OdbcDataSource", dsnName, databaseName: null, confidenceLevel: "Low"))
                    candidateCount++;
            }

            return candidateCount;
        }

        private static IReadOnlyList<string> GetOdbcDsnNames(RegistryKey hive)
        {
            try
            {
                using var key = hive.OpenSubKey(OdbcDataSourcesRegistrySubPath);
                return key?.GetValueNames().Where(name => !string.IsNullOrWhiteSpace(name)).ToList() ?? new List<string>();
            }
            catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
            {
                // KEY NOTE : Registry read failure on one hive — best-effort, the other hive's DSNs
                // are still returned by the caller; an empty list here is a normal, expected outcome.
                return Array.Empty<string>();
            }
        }

        /// <summary>
        ///     Wildcard marker: at least one job for the server already covers every database
        ///     (DatabaseNamesCsv empty or "All"), regardless of which specific names apply.
        /// </summary>
        private const string AllDatabasesCoveredMarker = "\0ALL\0";

        /// <summary>
        /// Builds a map from server name (case-insensitive) to the database names its jobs cover. A
        /// job with an empty list or "All" adds the wildcard marker instead of names.
        /// </summary>
        private Dictionary<string, HashSet<string>> GetExistingDatabaseCoverage(string jobType)
        {
            var coverageByServer = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var job in _jobRepository.GetAll())
            {
                if (job.JobType != jobType || string.IsNullOrWhiteSpace(job.ServerName)) continue;

                if (!coverageByServer.TryGetValue(job.ServerName, out var databaseSet))
                {
                    databaseSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    coverageByServer[job.ServerName] = databaseSet;
                }

                if (string.IsNullOrWhiteSpace(job.DatabaseNamesCsv) || job.DatabaseNamesCsv.Equals("All", StringComparison.OrdinalIgnoreCase))
                {
                    // KEY NOTE : one wildcard ("All") job covers every database on the server — no
                    // per-name tracking needed, a sentinel marker is enough for the hit test below.
                    databaseSet.Add(AllDatabasesCoveredMarker);
                }
                else
                {
                    // Names are trimmed, so "a, b" covers "a" and "b". Empty entries such as in
                    // "a,,b" are dropped.
                    foreach (var name in job.DatabaseNamesCsv.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                        databaseSet.Add(name.Trim());
                }
            }
            
            return coverageByServer;
        }
        
        private static bool IsAlreadyCovered(Dictionary<string, HashSet<string>> coverage, string serverAddress, string databaseName)
        {
            return coverage.TryGetValue(serverAddress, out var databases) && (databases.Contains(AllDatabasesCoveredMarker) || databases.Contains(databaseName));
        }
        
        /// <summary>
        ///     A Dismissed record is never re-opened; an existing same-key record only refreshes ConfidenceLevel and
        ///     LastSeenDate, or resets JobCreated back to New if the linked job no longer covers this exact entry; a
        ///     new record is created with a New status. Returns false only for a Dismissed record.
        /// </summary>
        private bool UpsertDatabaseFinding(string itemType, string pathOrServerInstance, string databaseName, string confidenceLevel)
        {
            var existing = _discoveredItemRepository.GetByTypeAndPathAndDatabase(itemType, pathOrServerInstance, databaseName);
            if (existing != null && existing.Status == "Dismissed") return false;

            if (existing == null)
            {
                _discoveredItemRepository.Add(new DiscoveredItem
                {
                    ItemType = itemType,
                    PathOrServerInstance = pathOrServerInstance,
                    DatabaseName = databaseName,
                    ConfidenceLevel = confidenceLevel,
                    FirstDetectedDate = DateTime.Now,
                    LastSeenDate = DateTime.Now,
                    Status = "New",
                });
                return true;
            }

            existing.ConfidenceLevel = confidenceLevel;
            existing.LastSeenDate = DateTime.Now;
            // A JobCreated finding whose linked job was deleted, retargeted or narrowed returns to
            // New so it surfaces again.
            if (existing.Status == "JobCreated" && !IsLinkedDatabaseJobStillCovering(existing.LinkedJobId, itemType, pathOrServerInstance, databaseName))
            {
                existing.Status = "New";
                existing.LinkedJobId = null;
            }

            _discoveredItemRepository.Update(existing);
            return true;
        }

        private bool IsLinkedDatabaseJobStillCovering(int? linkedJobId, string itemType, string pathOrServerInstance, string databaseName)
        {
            if (!linkedJobId.HasValue) return false;
            var job = _jobRepository.GetById(linkedJobId.Value);
            if (job == null) return false;
            // KEY NOTE : reuses the exact finding-key fields — a linked job is recognized as still
            // covering this item if its type and server match, and (for a per-database finding) the
            // database name appears in its DatabaseNamesCsv (or it uses the "All" wildcard). Oracle is
            // matched on JobType alone (the finding holds the SID, not a server address — see
            // DiscoverOracle above).
            var expectedJobType = itemType switch
            {
                "SqlServerDatabase" => "MS SQL Server",
                "MySqlDatabase" => "MySQL",
                "PostgreSqlDatabase" => "PostgreSQL",
                "OracleDatabase" => "Oracle",
                _ => null,
            };
            if (expectedJobType == null || job.JobType != expectedJobType) return false;
            // Oracle findings hold a SID and not a server name, so a matching job type is enough.
            if (itemType == "OracleDatabase") return true;
            if (!string.Equals(job.ServerName, pathOrServerInstance, StringComparison.OrdinalIgnoreCase)) return false;
            // An empty list or "All" covers every database, including an instance-level finding
            // with no database name.
            if (string.IsNullOrWhiteSpace(job.DatabaseNamesCsv) || job.DatabaseNamesCsv.Equals("All", StringComparison.OrdinalIgnoreCase)) return true;
            // A finding with no database name is covered only by the wildcard case above.
            if (databaseName == null) return false;
            return job.DatabaseNamesCsv.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Any(n => string.Equals(n.Trim(), databaseName, StringComparison.OrdinalIgnoreCase));
        }
    }
}
