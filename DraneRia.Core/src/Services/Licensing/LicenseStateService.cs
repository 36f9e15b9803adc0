using System.Globalization;
using DraneRia.Core.Data.Repositories;
using DraneRia.Core.Models;

namespace DraneRia.Core.Services.Licensing;

/// <summary>
/// Works out the licence state from the stored "LicenseKey" setting: without a key, the 14-day
/// trial from the first run; with one, licensed, expiring soon, expired within the 7-day grace
/// period, then blocked; or a stored key that does not validate, which blocks as well.
/// </summary>
public sealed class LicenseStateService
{
    public const int TrialDays = 14;
    public const int GracePeriodDays = 7;
    public const int ExpiringSoonDays = 30;

    /// <summary>Set on the first evaluation; ISO 8601, UTC.</summary>
    private const string TrialStartedSettingKey = "TrialStartedUtc";

    private readonly IAppSettingsRepository _appSettingsRepository;
    private readonly IUserRepository _userRepository;
    private readonly FileLogger _fileLogger;

    public LicenseStateService(IAppSettingsRepository appSettingsRepository, IUserRepository userRepository, FileLogger fileLogger)
    {
        _appSettingsRepository = appSettingsRepository;
        _userRepository = userRepository;
        _fileLogger = fileLogger;
    }

    public LicenseStateResult Evaluate()
    {
        DateTime nowUtc = DateTime.UtcNow;
        string licenseKey = _appSettingsRepository.Get("LicenseKey");
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            int trialDaysLeft = CeilingDays(GetTrialStartUtc(nowUtc).AddDays(TrialDays) - nowUtc);
            return new LicenseStateResult
            {
                State = trialDaysLeft > 0 ? LicenseState.TrialActive : LicenseState.TrialExpired,
                IsBlocking = trialDaysLeft <= 0,
                TrialDaysRemaining = Math.Max(0, Math.Min(TrialDays, trialDaysLeft))
            };
        }

        LicenseValidationResult validation = LicenseService.ValidateLicense(licenseKey, _fileLogger);
        if (validation.IsValid)
        {
            int daysLeft = CeilingDays(validation.ExpiryDateUtc!.Value - nowUtc);
            return new LicenseStateResult
            {
                State = daysLeft <= ExpiringSoonDays ? LicenseState.LicenseExpiringSoon : LicenseState.LicensedActive,
                ExpiringSoonDaysRemaining = daysLeft,
                ValidationResult = validation
            };
        }

        // Expired comes only from a genuine key for this machine (LicenseService checks it last).
        if (validation.FailureReason == LicenseFailureReason.Expired)
        {
            DateTime expiryUtc = validation.ExpiryDateUtc!.Value;
            int graceDaysLeft = CeilingDays(expiryUtc.AddDays(GracePeriodDays) - nowUtc);
            return new LicenseStateResult
            {
                State = graceDaysLeft > 0 ? LicenseState.LicenseExpiredInGracePeriod : LicenseState.LicenseExpiredBlocked,
                IsBlocking = graceDaysLeft <= 0,
                GracePeriodDaysRemaining = Math.Max(0, graceDaysLeft),
                DaysPastExpiry = (int)(nowUtc - expiryUtc).TotalDays,
                ValidationResult = validation
            };
        }

        return new LicenseStateResult { State = LicenseState.LicenseKeyInvalid, IsBlocking = true, ValidationResult = validation };
    }

    /// <summary>
    /// The earliest of the stored trial start and the first user's creation (made when the
    /// database was first created), so deleting the setting or moving it forward does not restart
    /// the trial. Stored on the first evaluation and whenever it moves.
    /// </summary>
    private DateTime GetTrialStartUtc(DateTime nowUtc)
    {
        string stored = _appSettingsRepository.Get(TrialStartedSettingKey);
        DateTime trialStartUtc = nowUtc;
        if (DateTime.TryParse(stored, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime storedUtc) && storedUtc < trialStartUtc)
        {
            trialStartUtc = storedUtc;
        }

        foreach (User user in _userRepository.GetAll())
        {
            // CreatedDate is the database's datetime('now'), which is UTC.
            DateTime createdUtc = DateTime.SpecifyKind(user.CreatedDate, DateTimeKind.Utc);
            if (createdUtc < trialStartUtc)
            {
                trialStartUtc = createdUtc;
            }
        }

        string trialStartText = trialStartUtc.ToString("o", CultureInfo.InvariantCulture);
        if (stored != trialStartText)
        {
            _appSettingsRepository.Set(TrialStartedSettingKey, trialStartText);
        }

        return trialStartUtc;
    }

    /// <summary>Partial days count as whole ones: 0.2 days left is 1 day.</summary>
    private static int CeilingDays(TimeSpan span) => (int)Math.Ceiling(span.TotalDays);
}
