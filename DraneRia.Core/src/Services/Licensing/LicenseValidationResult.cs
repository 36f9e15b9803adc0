namespace DraneRia.Core.Services.Licensing;

/// <summary>
/// The outcome of checking a licence key. The payload fields are filled whenever the payload
/// was decoded, even on a failing result.
/// </summary>
public sealed class LicenseValidationResult
{
    public bool IsValid { get; init; }
    public LicenseFailureReason FailureReason { get; init; }
    public string? FailureDetail { get; init; }
    public string? CompanyName { get; init; }
    public string? LicenseId { get; init; }
    public DateTime? IssuedDateUtc { get; init; }
    public DateTime? ExpiryDateUtc { get; init; }
    public string? HardwareFingerprint { get; init; }
}
