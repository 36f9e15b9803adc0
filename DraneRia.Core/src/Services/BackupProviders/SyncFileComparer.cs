using System;
using System.IO;
using System.Security.Cryptography;
using DraneRia.Core.Models;

namespace DraneRia.Core.Services.BackupProviders;

public static class SyncFileComparer
{
    /// <summary>
    /// Minimum difference in last-write timestamps treated as meaningful. File systems store timestamps
    /// with different resolutions (e.g. FAT/exFAT keep 2-second granularity), and copying a file can
    /// shift its stored timestamp by a tiny amount without the content changing — a 2-second tolerance
    /// accommodates that normal filesystem jitter so an unchanged file isn't needlessly re-copied.
    /// </summary>
    public static readonly TimeSpan TimestampTolerance = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Classifies one source file against its already-resolved destination counterpart. Caller decides
    /// whether the destination exists and supplies its size/timestamp/hash; this type holds only the
    /// judgment call, not the file-system lookup.
    /// </summary>
    /// <param name="destinationExists">Whether the destination file exists at all.</param>
    /// <param name="sourceSizeBytes">Source file size.</param>
    /// <param name="sourceLastWriteUtc">Source file's last-write timestamp (UTC).</param>
    /// <param name="destinationSizeBytes">Destination file's size (only consulted when it exists).</param>
    /// <param name="destinationLastWriteUtc">Destination file's last-write timestamp (UTC, only consulted when it exists).</param>
    /// <param name="verifyChecksum">
    /// When true, a same-size/same-timestamp pair also gets a real content check via
    /// <paramref name="contentsDiffer"/> — the only way to catch a change that leaves both signals identical.
    /// </param>
    /// <param name="contentsDiffer">
    /// Lazily evaluated only when <paramref name="verifyChecksum"/> is true AND size/timestamp alone found
    /// no difference; returns true when the source and destination actually differ in content.
    /// </param>
    public static SyncFileAction Compare(
        bool destinationExists,
        long sourceSizeBytes,
        DateTime sourceLastWriteUtc,
        long destinationSizeBytes,
        DateTime destinationLastWriteUtc,
        bool verifyChecksum,
        Func<bool>? contentsDiffer = null)
    {
        // A missing destination is Added regardless of the other arguments.
        if (!destinationExists)
        {
            return SyncFileAction.Added;
        }

        var sizeDiffers = sourceSizeBytes != destinationSizeBytes;
        // Duration makes the test symmetric: a destination newer or older by more than 2 seconds
        // counts as changed. Exactly 2 seconds apart still counts as the same.
        var timestampDiffers = (sourceLastWriteUtc - destinationLastWriteUtc).Duration() > TimestampTolerance;
        // Either cheap signal returns before the content callback, so hashing runs only when both
        // size and timestamp agree.
        if (sizeDiffers || timestampDiffers)
        {
            return SyncFileAction.Updated;
        }

        // A null callback with verifyChecksum true is treated as no difference, giving Unchanged.
        if (verifyChecksum && contentsDiffer?.Invoke() == true)
        {
            return SyncFileAction.Updated;
        }

        return SyncFileAction.Unchanged;
    }

    /// <summary>
    /// Computes a file's SHA-256 content hash. A file's hash is determined entirely by its bytes,
    /// independent of its metadata (timestamps, attributes), so two files with the same hash are
    /// content-identical — which makes this safe for verifying that a copy landed intact.
    /// </summary>
    public static byte[] ComputeFileHash(string path)
    {
        using var sha256 = SHA256.Create();
        using var stream = File.OpenRead(path);
        // The file is read through the stream rather than loaded whole, and the result is always
        // 32 bytes.
        return sha256.ComputeHash(stream);
    }
}
