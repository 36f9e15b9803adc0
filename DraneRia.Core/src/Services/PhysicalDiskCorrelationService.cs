using System;
using System.IO;
using System.Management;

namespace DraneRia.Core.Services;

/// <summary>
/// Resolves which physical disk / array actually hosts a mounted volume (drive
/// letter), so the storage-location recovery co-location check can tell two
/// locations apart when they share one OS volume but not one underlying disk —
/// a RAID 5 set exposed as drive D:, with the backup and restore locations each
/// on their own partition/HDD of that same set, being the case that motivates
/// this.
/// </summary>
/// <remarks>
/// Windows-only: this resolves through WMI
/// (<c>Win32_LogicalDisk</c> → <c>Win32_DiskPartition</c> →
/// <c>Win32_DiskDrive</c>) and returns <see langword="null"/> wherever that
/// resolution fails, so callers must be prepared to fall back to comparing
/// mount points / drive letters.
/// </remarks>
public static class PhysicalDiskCorrelationService
{
    /// <summary>
    /// The <c>Win32_DiskDrive.Index</c> of the physical disk an OS drive
    /// letter (e.g. <c>D:</c> or <c>D:\</c>) is mounted on, or <see
    /// langword="null"/> when the disk number cannot be resolved on this
    /// machine — non-Windows, no WMI, or a volume the current user has no
    /// logical-disk access to. Callers should treat <see langword="null"/> as
    /// "could not be correlated", never as "one physical disk".
    /// </summary>
    public static int? GetPhysicalDiskIndex(string driveLetter)
    {
        // A path such as D:\Backups is reduced to "D:" first; UNC, relative or empty input yields
        // null before any WMI query is built.
        var normalizedLetter = NormalizeDriveLetter(driveLetter);
        if (normalizedLetter is null)
            return null;

        try
        {
            // Two hops are needed: logical disk to partition, then partition to physical drive;
            // the first drive found wins and later partitions are not examined.
            using var partitionSearcher = new ManagementObjectSearcher(
                $"ASSOCIATORS OF {{Win32_LogicalDisk.DeviceID='{normalizedLetter}'}} WHERE AssocClass=Win32_LogicalDiskToPartition");
            foreach (ManagementObject partition in partitionSearcher.Get())
            {
                using (partition)
                {
                    // A partition without a DeviceID cannot be followed to a drive, so it is
                    // skipped rather than failing the whole lookup.
                    var partitionDeviceId = partition["DeviceID"]?.ToString();
                    if (string.IsNullOrEmpty(partitionDeviceId))
                        continue;

                    // The partition DeviceID comes back from WMI and can hold characters that must
                    // be escaped inside the quoted WQL literal.
                    using var driveSearcher = new ManagementObjectSearcher(
                        $"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{EscapeForWmiQuery(partitionDeviceId)}'}} WHERE AssocClass=Win32_DiskDriveToDiskPartition");
                    foreach (ManagementObject drive in driveSearcher.Get())
                    {
                        using (drive)
                        {
                            // `Index` is UInt32 on Win32_DiskDrive — never negative; a value beyond
                            // int.MaxValue would raise an OverflowException, which the handler below
                            // does not catch.
                            return Convert.ToInt32(drive["Index"]);
                        }
                    }
                }
            }
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException
                                     or System.Runtime.InteropServices.COMException
                                     or FormatException or InvalidCastException
                                     or NotImplementedException)
        {
            // No WMI, no logical-disk access for this account, or a malformed/empty number — a fail-safe
            // null rather than asserting the two locations are the same physical disk when the signal was
            // never trustworthy.
        }

        // Reached when no partition or drive association was found, or when the query failed with
        // one of the caught exceptions.
        return null;
    }

    /// <summary>
    /// Normalizes either a drive letter (<c>D:</c>) or any Windows path rooted
    /// on one (<c>D:\Backups\FullBackups</c>) to the uppercase <c>X:</c> form
    /// <c>Win32_LogicalDisk.DeviceID</c> uses, or <see langword="null"/> when
    /// the input has no recognizable drive-letter root (a UNC path, a
    /// relative path, or empty).
    /// </summary>
    private static string NormalizeDriveLetter(string driveLetterOrPath)
    {
        var root = SafeGetPathRoot(driveLetterOrPath);
        if (string.IsNullOrEmpty(root))
            return null;

        // Path.GetPathRoot returns "C:\" (with a trailing separator) for rooted paths; Win32_LogicalDisk.DeviceID
        // is the bare "C:" form with no trailing separator.
        var withoutTrailingSeparator = root.TrimEnd('\\');
        // Only a bare letter-colon root is accepted; for example "\\server\share\" survives the
        // trim as a UNC root and is rejected here.
        if (withoutTrailingSeparator.Length != 2 || !char.IsLetter(withoutTrailingSeparator[0])
            || withoutTrailingSeparator[1] != ':')
            return null;

        return withoutTrailingSeparator.ToUpperInvariant();
    }

    private static string SafeGetPathRoot(string path)
    {
        try
        {
            // Path.GetPathRoot throws for some malformed or overlong inputs; those map to null
            // like any other unresolvable root.
            return Path.GetPathRoot(path);
        }
        catch (Exception ex) when (ex is ArgumentException or PathTooLongException)
        {
            return null;
        }
    }

    /// <summary>Escapes a WMI quoted-string literal by doubling its single quotes
    /// — the only input here is itself a WMI-returned <c>DeviceID</c>.</summary>
    private static string EscapeForWmiQuery(string value) => value.Replace("'", "''");
}
