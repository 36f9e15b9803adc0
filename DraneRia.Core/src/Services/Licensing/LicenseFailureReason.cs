namespace DraneRia.Core.Services.Licensing;

/// <summary>
/// Why <see cref="LicenseService.ValidateLicense"/> refused a key; None on a valid result.
/// </summary>
public enum LicenseFailureReason
{
    None,
    MalformedLicenseKey,
    SignatureMismatch,
    Expired,
    MachineMismatch
}
