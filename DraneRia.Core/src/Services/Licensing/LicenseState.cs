namespace DraneRia.Core.Services.Licensing;

/// <summary>
/// Where the licence stands: the 14-day trial, then a key's life from active through the
/// grace period after expiry, or a stored key that does not validate.
/// </summary>
public enum LicenseState
{
    TrialActive,
    TrialExpired,
    LicensedActive,
    LicenseExpiringSoon,
    LicenseExpiredInGracePeriod,
    LicenseExpiredBlocked,
    LicenseKeyInvalid
}
