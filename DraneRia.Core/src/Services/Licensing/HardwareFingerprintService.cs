/*
 * Derives a machine fingerprint from three WMI values: the system product UUID, the baseboard
 * serial number and the processor id. GetFingerprint queries each one, turning a failed query into
 * null, and passes the labelled list to ComputeFromValues, which can also be called directly with
 * supplied values. Blank values are left out and listed in MissingFields and the log. The rest are
 * trimmed, joined with '|' in list order and hashed with SHA-256, so a change in which fields are
 * readable changes the fingerprint.
 */
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace DraneRia.Core.Services.Licensing;

public static class HardwareFingerprintService
{
    public static HardwareFingerprintResult GetFingerprint(FileLogger? fileLogger = null)
    {
        var values = new List<(string Field, string? Value)>
        {
            ("Win32_ComputerSystemProduct.UUID", TryReadWmiProperty("Win32_ComputerSystemProduct", "UUID", fileLogger)),
            ("Win32_BaseBoard.SerialNumber", TryReadWmiProperty("Win32_BaseBoard", "SerialNumber", fileLogger)),
            ("Win32_Processor.ProcessorId", TryReadWmiProperty("Win32_Processor", "ProcessorId", fileLogger))
        };

        return ComputeFromValues(values, fileLogger);
    }

    public static HardwareFingerprintResult ComputeFromValues(
        IReadOnlyList<(string Field, string? Value)> values,
        FileLogger? fileLogger = null)
    {
        var missing = new List<string>();
        var usableValues = new List<string>();

        foreach (var (field, value) in values)
        {
            // Whitespace-only counts as missing, so a serial reported as spaces never enters the
            // hash.
            if (string.IsNullOrWhiteSpace(value))
            {
                missing.Add(field);
            }
            else
            {
                // Trimming makes ' ABC ' and 'ABC' hash alike.
                usableValues.Add(value.Trim());
            }
        }

        if (missing.Count > 0)
        {
            fileLogger?.Log(
                $"HardwareFingerprintService: missing/blank WMI field(s): {string.Join(", ", missing)} — " +
                $"fingerprint computed from the remaining {usableValues.Count} of {values.Count} field(s).");
        }

        var combined = string.Join("|", usableValues);
        using var sha256 = SHA256.Create();
        // BitConverter gives dash-separated uppercase byte pairs; dropping the dashes and lowering
        // yields 64 lowercase hex characters for the 32-byte hash.
        var fingerprint = BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(combined))).Replace("-", string.Empty).ToLowerInvariant();
        return new HardwareFingerprintResult { Fingerprint = fingerprint, MissingFields = missing };
    }

    // Each ManagementObject is disposed explicitly, since foreach does not dispose the
    // elements of the collection.
    private static string? TryReadWmiProperty(string wmiClass, string propertyName, FileLogger? fileLogger)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher($"SELECT {propertyName} FROM {wmiClass}");
            using ManagementObjectCollection results = searcher.Get();
            // With several instances, such as multiple processors, the first non-blank value wins.
            foreach (ManagementObject result in results)
            {
                using (result)
                {
                    var value = result[propertyName]?.ToString();
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value;
                    }
                }
            }
            return null;
        }
        catch (Exception ex) when (ex is ManagementException || ex is UnauthorizedAccessException || ex is System.Runtime.InteropServices.COMException || ex is NotImplementedException)
        {
            fileLogger?.Log($"HardwareFingerprintService: WMI query for {wmiClass}.{propertyName} failed ({ex.GetType().Name}: {ex.Message}).");
            return null;
        }
    }
}
