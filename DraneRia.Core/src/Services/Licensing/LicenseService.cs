/*
 * ValidateLicense checks a key in stages, and each stage returns at its first failure. It splits
 * the key, decodes both parts, parses the payload, verifies the signature, reads the required
 * fields, compares the fingerprint and then checks the expiry. All refusals go through Refuse,
 * which logs the reason before building the result. Build copies the payload's fields into the
 * result whenever the payload could be parsed, so even a refused key reports its company, id and
 * dates. BuildMachineRequestCode joins the same hardware fingerprint with the caller's company and
 * label.
 */
using System.Globalization;
using System.Text;
using System.Web.Script.Serialization;

namespace DraneRia.Core.Services.Licensing;

/// <summary>
/// Checks licence keys and builds this machine's request code.
/// A key is Base64(payload) + "." + Base64(signature), where the payload is a UTF-8 JSON object
/// { "companyName", "licenseId", "issuedDateUtc", "expiryDateUtc", "hardwareFingerprint" }
/// (dates in ISO 8601, UTC) and the signature is the RSA signature over the payload bytes that
/// <see cref="LicenseCrypto.TryVerifySignature(byte[], byte[])"/> checks.
/// </summary>
public static class LicenseService
{
    /// <summary>
    /// Checks, in order, the key's form, its signature, the machine it was issued for and its
    /// expiry. An Expired result therefore belongs to a genuine key for this machine.
    /// </summary>
    public static LicenseValidationResult ValidateLicense(string licenseKey, FileLogger fileLogger)
    {
        // A null key is treated as empty. "a.b.c" splits into three parts and ".b" has an empty
        // first part; both are refused as malformed.
        string[] parts = (licenseKey ?? string.Empty).Split('.');
        if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0)
        {
            return Refuse(LicenseFailureReason.MalformedLicenseKey, "It must be two Base64 parts separated by a single '.'.", null, fileLogger);
        }

        byte[] payloadBytes;
        byte[] signatureBytes;
        Dictionary<string, object>? payload;
        try
        {
            payloadBytes = Convert.FromBase64String(parts[0]);
            signatureBytes = Convert.FromBase64String(parts[1]);
            // A JSON value that is not an object, such as an array or a string, makes the cast
            // give null, which is caught by the check below.
            payload = new JavaScriptSerializer().DeserializeObject(Encoding.UTF8.GetString(payloadBytes)) as Dictionary<string, object>;
        }
        catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is InvalidOperationException)
        {
            return Refuse(LicenseFailureReason.MalformedLicenseKey, $"Its parts could not be decoded ({ex.Message}).", null, fileLogger);
        }

        if (payload == null)
        {
            return Refuse(LicenseFailureReason.MalformedLicenseKey, "Its payload is not a JSON object.", null, fileLogger);
        }

        // The signature is checked over the exact decoded bytes before any payload field is
        // trusted, so the machine and expiry checks below only ever see signed content.
        if (!LicenseCrypto.TryVerifySignature(payloadBytes, signatureBytes))
        {
            return Refuse(LicenseFailureReason.SignatureMismatch, "This License Key's signature does not match its contents: the key was altered or was not issued for this product.", payload, fileLogger);
        }

        DateTime? expiryDateUtc = GetDate(payload, "expiryDateUtc");
        string? keyFingerprint = GetString(payload, "hardwareFingerprint");
        // A key with a valid signature but no parsable expiry or fingerprint is still reported as
        // MalformedLicenseKey.
        if (!expiryDateUtc.HasValue || string.IsNullOrWhiteSpace(keyFingerprint))
        {
            return Refuse(LicenseFailureReason.MalformedLicenseKey, "Its payload has no expiry date or no hardware fingerprint.", payload, fileLogger);
        }

        string machineFingerprint = HardwareFingerprintService.GetFingerprint(fileLogger).Fingerprint;
        // Only the key's fingerprint is trimmed; the comparison ignores case.
        if (!string.Equals(keyFingerprint.Trim(), machineFingerprint, StringComparison.OrdinalIgnoreCase))
        {
            return Refuse(LicenseFailureReason.MachineMismatch, $"This License Key was issued for a different machine (key: {keyFingerprint}, this machine: {machineFingerprint}).", payload, fileLogger);
        }

        // An expiry equal to the current UTC instant already counts as expired.
        if (expiryDateUtc.Value <= DateTime.UtcNow)
        {
            return Refuse(LicenseFailureReason.Expired, $"It expired on {expiryDateUtc.Value:yyyy-MM-dd} (UTC).", payload, fileLogger);
        }

        // A valid result carries no FailureDetail.
        return Build(true, LicenseFailureReason.None, null, payload);
    }

    /// <summary>
    /// The request code for this machine: company, hardware fingerprint and label, encrypted by
    /// <see cref="LicenseCrypto.BuildMachineRequestCode"/>.
    /// </summary>
    public static MachineRequestCodeResult BuildMachineRequestCode(string? companyName, string machineLabel, FileLogger fileLogger)
    {
        HardwareFingerprintResult fingerprint = HardwareFingerprintService.GetFingerprint(fileLogger);
        return LicenseCrypto.BuildMachineRequestCode(companyName ?? string.Empty, fingerprint.Fingerprint, machineLabel);
    }

    /// <summary>
    /// The payload is passed only once it has been parsed, so results refused for form or decoding
    /// carry no license fields.
    /// </summary>
    private static LicenseValidationResult Refuse(LicenseFailureReason reason, string detail, Dictionary<string, object>? payload, FileLogger fileLogger)
    {
        fileLogger.Log($"LicenseService: License Key refused ({reason}): {detail}");
        return Build(false, reason, detail, payload);
    }

    private static LicenseValidationResult Build(bool isValid, LicenseFailureReason reason, string? detail, Dictionary<string, object>? payload)
    {
        return new LicenseValidationResult
        {
            IsValid = isValid,
            FailureReason = reason,
            FailureDetail = detail,
            CompanyName = payload == null ? null : GetString(payload, "companyName"),
            LicenseId = payload == null ? null : GetString(payload, "licenseId"),
            IssuedDateUtc = payload == null ? null : GetDate(payload, "issuedDateUtc"),
            ExpiryDateUtc = payload == null ? null : GetDate(payload, "expiryDateUtc"),
            HardwareFingerprint = payload == null ? null : GetString(payload, "hardwareFingerprint")
        };
    }

    private static string? GetString(Dictionary<string, object> payload, string key)
    {
        // A key that is present with a value that is not a string, such as a number, gives null
        // just like a missing key.
        return payload.TryGetValue(key, out object raw) ? raw as string : null;
    }

    private static DateTime? GetDate(Dictionary<string, object> payload, string key)
    {
        // AssumeUniversal reads a date with no offset as UTC, and AdjustToUniversal converts an
        // offset date to UTC: "2030-01-01T00:00:00+02:00" becomes 2029-12-31 22:00 UTC. A missing
        // or unparsable value gives null.
        return DateTime.TryParse(GetString(payload, key), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime value)
            ? value
            : null;
    }
}
