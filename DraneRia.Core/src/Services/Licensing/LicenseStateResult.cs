namespace DraneRia.Core.Services.Licensing;

/// <summary>
/// The licence state at one moment. IsBlocking means the scheduler stops and the user is sent
/// back to sign-in. ValidationResult is null while no key is stored.
/// </summary>
public sealed class LicenseStateResult
{
    public LicenseState State { get; init; }
    public bool IsBlocking { get; init; }
    public int TrialDaysRemaining { get; init; }
    public int ExpiringSoonDaysRemaining { get; init; }
    public int GracePeriodDaysRemaining { get; init; }
    public int DaysPastExpiry { get; init; }
    public LicenseValidationResult? ValidationResult { get; init; }
}
