using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using DraneRia.Core.Data;
using DraneRia.Core.Data.Repositories;
using DraneRia.Core.Models;
using DraneRia.Core.Services.BackupProviders;
using DraneRia.Core.Services.Licensing;
using DraneRia.Core.Services.RestoreProviders;

namespace DraneRia.Core.Services.DataGuardian
{
    /// <summary>
    /// Data Guardian's <b>Backup Integrity Proof</b>: baselines every successful local backup
    /// (SHA-256 + optional RSA signature, recorded asynchronously after the run — never on the backup's
    /// critical path), re-verifies them on demand, opens a finding when a file has
    /// changed or been removed, and runs the same on-demand verification over the Event Log's tamper-evident hash
    /// chain.
    /// </summary>
    /// <remarks>
    /// Baselines are only recorded where Data Guardian is enabled
    /// (<see cref="DataGuardianSettings.Enabled"/>). The signing key is generated lazily, on
    /// the first signed baseline.
    /// </remarks>
    public sealed class BackupIntegrityService : IDisposable
    {
        private readonly IBackupIntegrityRepository _repository;
        private readonly IAppSettingsRepository _appSettingsRepository;
        private readonly BackupSigningKeyStore _keyStore;
        private readonly DataGuardianService _dataGuardianService;
        private readonly SqliteConnectionFactory _connectionFactory;
        private readonly FileLogger? _fileLogger;
        private readonly Func<DateTime> _utcNow;

        /// <summary>Raised (on a background thread) after a baseline is recorded or a verification updates its row.</summary>
        public event EventHandler? RecordsChanged;

        private JobSchedulerService? _subscribedScheduler;
        /// <summary>
        /// Read through Volatile and changed only through Interlocked, because it is touched from
        /// thread-pool tasks.
        /// </summary>
        private int _pendingBaselines;            // baselines queued but not yet recorded
        /// <summary>
        /// Without this gate, two concurrent first baselines could each generate and store a
        /// different signing key.
        /// </summary>
        private readonly SemaphoreSlim _baselineGate = new(1, 1);   // serializes record + key generation

        /// <summary>
        /// <c>recordSynchronously</c> makes the completion handler record the baseline inline instead of on a
        /// thread-pool task.
        /// </summary>
        public BackupIntegrityService(
            IBackupIntegrityRepository repository,
            IAppSettingsRepository appSettingsRepository,
            BackupSigningKeyStore keyStore,
            DataGuardianService dataGuardianService,
            SqliteConnectionFactory connectionFactory,
            FileLogger? fileLogger = null,
            Func<DateTime>? utcNow = null,
            bool recordSynchronously = false)
        {
            _repository = repository;
            _appSettingsRepository = appSettingsRepository;
            _keyStore = keyStore;
            _dataGuardianService = dataGuardianService;
            _connectionFactory = connectionFactory;
            _fileLogger = fileLogger;
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
            _recordSynchronously = recordSynchronously;
        }

        /// <summary>
        /// Set only in the constructor; it decides whether QueueBaseline blocks its caller.
        /// </summary>
        private readonly bool _recordSynchronously;

        public int PendingBaselineCount => Volatile.Read(ref _pendingBaselines);

        /// <summary>Subscribes the integrity service to the scheduler's <see cref="JobSchedulerService.BackupRunCompleted"/> feed.</summary>
        public void AttachTo(JobSchedulerService scheduler)
        {
            _subscribedScheduler = scheduler;
            scheduler.BackupRunCompleted += OnBackupRunCompleted;
        }

        private void OnBackupRunCompleted(object? sender, BackupRunCompletedEventArgs e)
        {
            QueueBaseline(e.Job, e.Result, e.CompletedAt, e.EventId);
        }

        /// <summary>
        /// Resolves the run's single verifiable local file and baselines it — but only where Data Guardian is enabled and the run
        /// succeeded. Runs without such a file (FTP, full-system-image) are skipped, noted in the log.
        /// </summary>
        public void QueueBaseline(Job job, BackupResult result, DateTime completedAt, int? eventId)
        {
            DataGuardianSettings settings = DataGuardianSettings.Load(_appSettingsRepository.Get);
            // Settings are reloaded on every run, so toggling Data Guardian or signing takes
            // effect on the next completion.
            if (!settings.Enabled || !result.Success)
            {
                return;
            }

            string? filePath = ResolveBackupFile(job, result, completedAt);
            if (filePath == null)
            {
                _fileLogger?.Log($"Data Guardian integrity: no single local backup file for '{job.JobTitle}' at {completedAt:yyyy-MM-dd HH:mm:ss} (folder mirror, FTP or system image) — no baseline recorded.");
                return;
            }

            // The count goes up before the record is handed off and down in RecordBaseline's
            // finally block, so it never sticks above zero after a failure.
            Interlocked.Increment(ref _pendingBaselines);
            (int JobId, string JobTitle) jobSnapshot = (job.JobId, job.JobTitle);
            if (_recordSynchronously)
            {
                RecordBaseline(jobSnapshot, filePath, completedAt, eventId, settings.SignBackups);
            }
            else
            {
                // Fire-and-forget: RecordBaseline catches every exception itself, so the task
                // never faults unobserved.
                Task.Run(() => RecordBaseline(jobSnapshot, filePath, completedAt, eventId, settings.SignBackups));
            }
        }

        /// <summary>
        /// The run's verifiable local file: the provider's single recorded output, otherwise the newest generation
        /// <c>RestoreSourceResolver</c> finds by the job's naming scheme.
        /// </summary>
        public static string? ResolveBackupFile(Job job, BackupResult result, DateTime completedAt)
        {
            IReadOnlyList<string> outputs = result.OutputFilePaths;
            // Zero or several outputs fall through to the naming-scheme lookup; only exactly one
            // existing file is taken directly.
            if (outputs != null && outputs.Count == 1 && File.Exists(outputs[0]))
            {
                return outputs[0];
            }

            // FTP and full-system-image runs are not resolved by the naming scheme.
            if (job.DestinationLocationType == "FTP" || job.JobType == "FullSystemImage")
            {
                return null;
            }

            try
            {
                string candidate = RestoreSourceResolver.ResolveSourcePath(job, completedAt);
                return candidate != null && File.Exists(candidate) ? candidate : null;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
            {
                return null;
            }
        }

        private void RecordBaseline((int JobId, string JobTitle) job, string filePath, DateTime completedAt, int? eventId, bool sign)
        {
            // Synchronous wait: a backlog of runs queues up here one at a time, each holding a
            // pool thread.
            _baselineGate.Wait();
            try
            {
                // The size is read before the file is hashed; a file still being written between
                // the two reads would give values that disagree.
                var record = new BackupIntegrityRecord
                {
                    JobId = job.JobId,
                    JobTitle = job.JobTitle,
                    EventId = eventId,
                    RunCompletedAt = BackupIntegrityRecord.FormatRunTime(completedAt),
                    FilePath = filePath,
                    FileSizeBytes = new FileInfo(filePath).Length,
                    Sha256 = ToHex(SyncFileComparer.ComputeFileHash(filePath)),
                    RecordedUtc = _utcNow(),
                    VerificationStatus = "NotVerified"
                };
                // Signing failure is not an error: the record is stored unsigned and later
                // verifies as hash-only.
                if (sign && _keyStore.TrySign(record.BuildSignedPayload(), out string signatureBase64, out string keyId))
                {
                    record.Signature = signatureBase64;
                    record.SigningKeyId = keyId;
                }

                _repository.Add(record);
                _fileLogger?.Log($"Data Guardian integrity baseline recorded for '{job.JobTitle}': {filePath} ({record.FileSizeBytes:N0} bytes, SHA-256 {record.Sha256}{(record.Signature == null ? ", unsigned" : ", signed with key " + record.SigningKeyId)}).");
                RecordsChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception exception)
            {
                _fileLogger?.Log($"Data Guardian integrity baseline for '{job.JobTitle}' ({filePath}) failed and was skipped: {exception.Message}");
            }
            finally
            {
                Interlocked.Decrement(ref _pendingBaselines);
                _baselineGate.Release();
            }
        }

        /// <summary>Replays one stored baseline against its file right now and records the outcome; a mismatch also opens a finding.</summary>
        public IntegrityVerificationResult Verify(int recordId)
        {
            // An unknown id throws, unlike the status results below, which are returned for
            // missing or unreadable files.
            BackupIntegrityRecord? record = _repository.GetById(recordId)
                ?? throw new ArgumentException($"No integrity record {recordId}.", nameof(recordId));

            IntegrityVerificationResult result = Evaluate(record);
            // The outcome is persisted before the finding is raised, so a failure in RecordSignal
            // still leaves the status stored.
            _repository.UpdateVerification(recordId, result.Status, _utcNow(), result.Detail);

            // Only Mismatch raises a finding; FileMissing and NotVerified update the row silently.
            if (result.Status == "Mismatch")
            {
                _dataGuardianService.RecordSignal(record.JobId, new DataGuardianSignal(
                    "IntegrityMismatch",
                    $"Backup integrity check failed for '{record.JobTitle}' (run {record.RunCompletedAtValue:yyyy-MM-dd HH:mm}): {result.Detail} The file has not been changed by Dorrarel.",
                    new[] { record.FilePath }));
            }

            _fileLogger?.Log($"Data Guardian Verify Integrity — record {recordId} ({record.FilePath}): {result.Status}. {result.Detail}");
            RecordsChanged?.Invoke(this, EventArgs.Empty);
            return result;
        }

        public Task<IntegrityVerificationResult> VerifyAsync(int recordId) => Task.Run(() => Verify(recordId));

        private IntegrityVerificationResult Evaluate(BackupIntegrityRecord record)
        {
            if (!File.Exists(record.FilePath))
            {
                return new IntegrityVerificationResult("FileMissing",
                    "The backup file is no longer there (it may have been removed by the retention policy or moved).");
            }

            byte[] currentHash;
            long currentSize;
            try
            {
                currentHash = SyncFileComparer.ComputeFileHash(record.FilePath);
                currentSize = new FileInfo(record.FilePath).Length;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return new IntegrityVerificationResult("NotVerified", "The file could not be read to verify it (" + exception.Message + "). Try again later.");
            }

            // Hex comparison ignores case, so stored hashes in either case match the lowercase
            // ToHex output.
            if (!string.Equals(ToHex(currentHash), record.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                string sizePart = currentSize == record.FileSizeBytes
                    ? "same size"
                    : $"size {record.FileSizeBytes:N0} → {currentSize:N0} bytes";
                return new IntegrityVerificationResult("Mismatch",
                    "The file's SHA-256 no longer matches the hash recorded when the backup completed (" + sizePart + ") — it has been changed or corrupted since it was written.");
            }

            // The signature is checked only after the hash matches, so a changed file always
            // reports the hash mismatch first.
            if (record.Signature == null)
            {
                return new IntegrityVerificationResult("VerifiedHashOnly",
                    "The file matches the hash recorded at backup time. No digital signature was created for this backup (signing was off, or it predates signing).");
            }

            bool? signatureValid = _keyStore.Verify(record.BuildSignedPayload(), record.Signature);
            return signatureValid switch
            {
                true => new IntegrityVerificationResult("Verified",
                    "The file matches the hash recorded at backup time and the record's digital signature is valid."),
                false => new IntegrityVerificationResult("Mismatch",
                    "The file matches its recorded hash, but the record's digital signature does NOT verify — the integrity record itself was altered, or it was signed by a different key."),
                // No usable key for this Windows account: not evidence of tampering, the hash itself still checked out above.
                _ => new IntegrityVerificationResult("VerifiedHashOnly",
                    "The file matches the hash recorded at backup time. Its signature could not be checked: this machine's signing key isn't available to the current Windows account."),
            };
        }

        /// <summary>
        /// Verifies the Event Log's tamper-evident hash chain (<see cref="EventLogHashChain"/>), opening one
        /// consolidated finding listing the broken entries when it fails.
        /// </summary>
        public EventLogChainVerificationResult VerifyEventLog(IProgress<long>? progress = null)
        {
            EventLogChainVerificationResult result = EventLogHashChain.Verify(_connectionFactory, progress);

            if (!result.IsIntact)
            {
                // Example: 1 broken of 1,234 reads "1 entry out of 1,234 checked"; 3 reads "3
                // entries".
                var details = new StringBuilder($"The Event Log's tamper-evident hash chain is broken ({result.BrokenEventIds.Count} entr{(result.BrokenEventIds.Count == 1 ? "y" : "ies")} out of {result.RowsChecked:N0} checked{(result.HeadMismatch ? "; newest entry mismatch" : string.Empty)}) — entries were altered, deleted or inserted outside Dorrarel.");
                // The finding text is capped at five problems and the paths at 25 ids to keep one
                // signal readable.
                foreach (string problem in result.Problems.Take(5))
                {
                    details.Append(' ').Append(problem);
                }

                _dataGuardianService.RecordSignal(null, new DataGuardianSignal(
                    "LogChainBroken",
                    details.ToString(),
                    result.BrokenEventIds.Take(25).Select(id => "EventLog #" + id.ToString(CultureInfo.InvariantCulture)).ToList()));
            }

            _fileLogger?.Log($"Data Guardian Verify Log Integrity: {result.RowsChecked:N0} entries checked — {(result.IsIntact ? "intact" : "BROKEN (" + string.Join(" | ", result.Problems.Take(5)) + ")")}.");
            return result;
        }

        public Task<EventLogChainVerificationResult> VerifyEventLogAsync(IProgress<long>? progress = null) => Task.Run(() => VerifyEventLog(progress));

        private static string ToHex(byte[] hash)
        {
            // Two lowercase hex characters per byte; a 32-byte SHA-256 gives 64 characters.
            var builder = new StringBuilder(hash.Length * 2);
            foreach (byte value in hash)
            {
                builder.Append(value.ToString("x2", CultureInfo.InvariantCulture));
            }

            return builder.ToString();
        }

        public void Dispose()
        {
            // Safe to call twice; the handler is detached only once and the reference cleared.
            if (_subscribedScheduler != null)
            {
                _subscribedScheduler.BackupRunCompleted -= OnBackupRunCompleted;
                _subscribedScheduler = null;
            }
        }
    }

    public sealed class IntegrityVerificationResult
    {
        public IntegrityVerificationResult(string status, string detail)
        {
            Status = status;
            Detail = detail;
        }

        public string Status { get; }
        public string Detail { get; }
    }

    /// <summary>
    /// The machine-local RSA keypair (2048-bit) for signing backup integrity records. The private key is stored in
    /// app settings as its RSA XML, protected by <c>CredentialProtector</c>. Generated lazily, on the first signature.
    /// </summary>
    public sealed class BackupSigningKeyStore
    {
        public const int KeySizeBits = 2048;
        private readonly IAppSettingsRepository _appSettingsRepository;
        private readonly FileLogger? _fileLogger;
        /// <summary>
        /// Cached after the first successful load or creation so each signature avoids a settings
        /// read and DPAPI decrypt.
        /// </summary>
        private RSAParameters? _cachedPrivateKey;
        private readonly object _gate = new();

        public BackupSigningKeyStore(IAppSettingsRepository appSettingsRepository, FileLogger? fileLogger = null)
        {
            _appSettingsRepository = appSettingsRepository;
            _fileLogger = fileLogger;
        }

        /// <summary>True once a keypair exists in settings.</summary>
        public bool KeyExists => !string.IsNullOrEmpty(_appSettingsRepository.Get("DataGuardianSigningKey"));

        /// <summary>
        /// Signs with the machine key, generating it on first use. Returns false when the stored key exists but this
        /// Windows account cannot decrypt it — it never creates a replacement then.
        /// </summary>
        public bool TrySign(byte[] payload, out string signatureBase64, out string keyId)
        {
            signatureBase64 = string.Empty;
            keyId = string.Empty;
            if (!TryGetPrivateKey(createIfMissing: true, out RSAParameters privateKey))
            {
                return false;
            }

            using var rsa = RSA.Create();
            rsa.ImportParameters(privateKey);
            // PKCS#1 v1.5 over SHA-256; Verify must use the same hash and padding for signatures
            // to check.
            signatureBase64 = Convert.ToBase64String(rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            keyId = KeyIdFor(privateKey);
            return true;
        }

        /// <summary>Verifies with the machine key: true = valid, false = present but invalid, null = this account has no usable key.</summary>
        public bool? Verify(byte[] payload, string signatureBase64)
        {
            if (!TryGetPrivateKey(createIfMissing: false, out RSAParameters privateKey))
            {
                return null;
            }

            byte[] signature;
            try
            {
                signature = Convert.FromBase64String(signatureBase64);
            }
            catch (FormatException)
            {
                return false;
            }

            // Public components only.
            var publicKey = new RSAParameters { Modulus = privateKey.Modulus, Exponent = privateKey.Exponent };
            return LicenseCrypto.TryVerifySignature(payload, signature, publicKey);
        }

        /// <summary>
        /// Short id for a public key: first 8 bytes (16 hex chars) of SHA-256(modulus).
        /// </summary>
        public static string KeyIdFor(RSAParameters key)
        {
            // Example: a hash beginning 3f a0 … gives an id beginning "3fa0"; always 16 hex
            // characters from the first 8 bytes.
            using var sha256 = SHA256.Create();
            byte[] hash = sha256.ComputeHash(key.Modulus!);
            var builder = new StringBuilder();
            for (int index = 0; index < 8; index++)
            {
                builder.Append(hash[index].ToString("x2", CultureInfo.InvariantCulture));
            }

            return builder.ToString();
        }

        private bool TryGetPrivateKey(bool createIfMissing, out RSAParameters privateKey)
        {
            // The lock makes the check-then-create atomic within this instance; two instances
            // share no lock.
            lock (_gate)
            {
                if (_cachedPrivateKey != null)
                {
                    privateKey = _cachedPrivateKey.Value;
                    return true;
                }

                privateKey = default;
                string stored = _appSettingsRepository.Get("DataGuardianSigningKey");
                if (string.IsNullOrEmpty(stored))
                {
                    if (!createIfMissing)
                    {
                        return false;
                    }

                    // The key is persisted before being cached, so a failing Set throws and leaves
                    // no in-memory key.
                    using var fresh = new RSACryptoServiceProvider(KeySizeBits);
                    string keyXml = fresh.ToXmlString(includePrivateParameters: true);
                    _appSettingsRepository.Set("DataGuardianSigningKey", CredentialProtector.Protect(keyXml));
                    privateKey = fresh.ExportParameters(includePrivateParameters: true);
                    _cachedPrivateKey = privateKey;
                    _fileLogger?.Log($"Data Guardian created this machine's backup-signing key ({KeySizeBits}-bit RSA, id {KeyIdFor(privateKey)}), DPAPI-protected for the current Windows user.");
                    return true;
                }

                try
                {
                    using RSA rsa = RSA.Create();
                    rsa.FromXmlString(CredentialProtector.Unprotect(stored));
                    privateKey = rsa.ExportParameters(includePrivateParameters: true);
                    _cachedPrivateKey = privateKey;
                    return true;
                }
                catch (Exception exception) when (exception is CryptographicException or FormatException or XmlException)
                {
                    // The stored key cannot be decrypted by this Windows account. It is deliberately not regenerated:
                    // overwriting it would invalidate every signature already made with it.
                    _fileLogger?.Log($"Data Guardian backup-signing key could not be decrypted by this Windows account ({exception.GetType().Name}) — signing skipped; no replacement key is generated.");
                    return false;
                }
            }
        }
    }
}
