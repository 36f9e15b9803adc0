using System;
using System.Globalization;
using System.Text;

namespace DraneRia.Core.Models;

/// <summary>
/// One verifiable record of a produced backup artifact. Records are
/// correlated with the run history on job title + completion time.
/// </summary>
public sealed class BackupIntegrityRecord
{
    /// <summary>
    /// Keys the stored record; correlation with run history uses job title and completion time, not
    /// this id.
    /// </summary>
    public int RecordId { get; set; }
    public string JobTitle { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so a record can still be matched on title and time when there is no job id.
    /// </summary>
    public int? JobId { get; set; }
    public int? EventId { get; set; }

    /// <summary>Exact completion time (local clock) in the shared sub-minute
    /// format <see cref="RunTimeFormat"/>.</summary>
    public string RunCompletedAt { get; set; } = string.Empty;

    public string FilePath { get; set; } = string.Empty;
    public long FileSizeBytes { get; set; }

    /// <summary>SHA-256 of the file bytes as written.</summary>
    public string Sha256 { get; set; } = string.Empty;

    /// <summary>
    /// Null when the backup was not signed; verification can then reach at most VerifiedHashOnly.
    /// </summary>
    public string? Signature { get; set; }
    /// <summary>
    /// Identifies which key produced Signature. Only meaningful when Signature is set.
    /// </summary>
    public string? SigningKeyId { get; set; }

    /// <summary>When this record was created (UTC).</summary>
    public DateTime RecordedUtc { get; set; }

    /// <summary>When the last verification ran (UTC), if any.</summary>
    public DateTime? LastVerifiedUtc { get; set; }

    /// <summary><see cref="IntegrityVerificationStatuses"/> value.</summary>
    public string VerificationStatus { get; set; } = IntegrityVerificationStatuses.NotVerified;

    /// <summary>Plain-language detail from the most recent check.</summary>
    public string? LastVerificationDetail { get; set; }

    /// <summary>Local-clock rendering shared by the run-completion write path
    /// and this store so history rows and integrity records correlate exactly.</summary>
    public const string RunTimeFormat = "yyyy-MM-dd HH:mm:ss.fffffff";

    /// <summary>RunCompletedAt parsed back as local time.</summary>
    public DateTime RunCompletedAtValue =>
        DateTime.TryParseExact(RunCompletedAt, RunTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime local)
            ? local : RecordedUtc.ToLocalTime();

    /// <summary>Local-clock text for run-completion rows.</summary>
    public static string FormatRunTime(DateTime localTime) =>
        localTime.ToString(RunTimeFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// The bytes committed to by the detached signature: a versioned,
    /// newline-joined encoding of the record's identity fields.
    /// </summary>
    public byte[] BuildSignedPayload() => Encoding.UTF8.GetBytes(string.Join(
        "\n",
        "DORRAREL-BACKUP-SIGNATURE-V1",
        JobTitle,
        RunCompletedAt,
        FilePath,
        FileSizeBytes.ToString(CultureInfo.InvariantCulture),
        Sha256));
}

/// <summary>The closed set of verification states.</summary>
public static class IntegrityVerificationStatuses
{
    /// <summary>Never verified.</summary>
    public const string NotVerified = "NotVerified";

    /// <summary>Bytes hash to the record and a trusted signature verifies.</summary>
    public const string Verified = "Verified";

    /// <summary>Bytes hash to the record but the backup was never signed.</summary>
    public const string VerifiedHashOnly = "VerifiedHashOnly";

    /// <summary>Bytes don't hash to the record, or the signature doesn't verify.</summary>
    public const string Mismatch = "Mismatch";

    /// <summary>The archive path no longer resolves to a file.</summary>
    public const string FileMissing = "FileMissing";

    /// <summary>Plain display wording for a state.</summary>
    public static string? DisplayName(string? status) => status switch
    {
        NotVerified => "Not yet verified",
        Verified => Verified,
        VerifiedHashOnly => "Verified by hash only",
        Mismatch => Mismatch,
        FileMissing => "File no longer present",
        _ => status
    };

}
