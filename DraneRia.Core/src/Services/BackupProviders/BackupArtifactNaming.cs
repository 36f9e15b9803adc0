/*
 * Builds and parses a filename prefix that ties a backup artifact to one saved job: the marker
 * constant, the JobId zero-padded to ten digits, then "--". Every builder goes through
 * GetOwnershipPrefix, so none of them accepts a job whose JobId is not positive. TryGetOwnerJobId
 * reverses the same layout on the last path segment of a name to recover the owning job.
 */
using System.Globalization;
using DraneRia.Core.Models;

namespace DraneRia.Core.Services.BackupProviders;

public static class BackupArtifactNaming
{
    private const string PrefixMarker = "TeltalixJob-";

    private const string PrefixTerminator = "--";

    /// <summary>
    /// Ten digits holds every positive int, since int.MaxValue has ten digits, and TryGetOwnerJobId
    /// reads exactly this many.
    /// </summary>
    private const int JobIdDigitCount = 10;

    public static string GetOwnershipPrefix(Job job)
    {
        if (job.JobId <= 0)
            throw new InvalidOperationException(
                "A backup artifact cannot be created until the job has been saved and has a positive JobId.");

        // For JobId 42 this gives the marker, then "0000000042--". The invariant culture keeps the
        // digits ASCII.
        return PrefixMarker + job.JobId.ToString("D10", CultureInfo.InvariantCulture) + PrefixTerminator;
    }

    public static string PrefixFileName(Job job, string displayFileName)
    {
        if (string.IsNullOrEmpty(displayFileName))
            throw new ArgumentException("A display filename is required.", nameof(displayFileName));

        return GetOwnershipPrefix(job) + displayFileName;
    }

    public static string PrefixStem(Job job, string displayStem)
    {
        if (string.IsNullOrEmpty(displayStem))
            throw new ArgumentException("A display filename stem is required.", nameof(displayStem));

        return GetOwnershipPrefix(job) + displayStem;
    }

    public static string BuildOwnedGlob(Job job, string extension)
    {
        if (string.IsNullOrWhiteSpace(extension))
            throw new ArgumentException("An artifact extension is required.", nameof(extension));

        var normalizedExtension = extension.Trim();

        if (!normalizedExtension.StartsWith(".", StringComparison.Ordinal))
            normalizedExtension = "." + normalizedExtension;

        // Input "zip" becomes ".zip", giving prefix + "*.zip". A lone "." is rejected, and so is
        // any wildcard or separator that would let the glob match beyond this job's files.
        if (normalizedExtension.Length == 1 || normalizedExtension.IndexOfAny(['*', '?', '\\', '/']) >= 0)
            throw new ArgumentException("The artifact extension must not contain wildcards or path separators.", nameof(extension));

        return GetOwnershipPrefix(job) + "*" + normalizedExtension;
    }

    public static bool TryGetOwnerJobId(string? fileName, out int ownerJobId)
    {
        ownerJobId = 0;

        if (string.IsNullOrEmpty(fileName))
            return false;

        // Both separator kinds are stripped on every platform.
        var separator = fileName.LastIndexOfAny(['\\', '/']);
        var leaf = separator >= 0 ? fileName.Substring(separator + 1) : fileName;

        var markerLength = PrefixMarker.Length;
        var minimumLength = markerLength + JobIdDigitCount + PrefixTerminator.Length;

        // The marker match ignores case, but the terminator must match exactly. The length check
        // runs first, so the Substring is always in range.
        if (leaf.Length < minimumLength ||
            !leaf.StartsWith(PrefixMarker, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(leaf.Substring(markerLength + JobIdDigitCount, PrefixTerminator.Length),
                PrefixTerminator, StringComparison.Ordinal))
        {
            return false;
        }

        var digits = leaf.Substring(markerLength, JobIdDigitCount);

        // NumberStyles.None rejects signs and spaces. "0000000000" parses to 0 and fails, and
        // "9999999999" overflows int and fails.
        return int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out ownerJobId)
               && ownerJobId > 0;
    }
}
