using System;
using System.Globalization;

namespace DraneRia.Core.Models
{
    /// <summary>
    /// Data Guardian's global settings, persisted as AppConfig rows. A
    /// numeric value that is missing, unparseable or outside its allowed
    /// range falls back to its default rather than throwing.
    /// </summary>
    public sealed class DataGuardianSettings
    {
        /// <summary>
        /// Entropy threshold, in bits per byte. Valid range 6.0-7.99.
        /// </summary>
        public const double DefaultEntropyThreshold = 7.5;
        public const double MinEntropyThreshold = 6.0;
        public const double MaxEntropyThreshold = 7.99;

        /// <summary>
        /// Extension-burst threshold, in files. Valid range 2-1000.
        /// </summary>
        public const int DefaultExtensionBurstThreshold = 5;
        public const int MinExtensionBurstThreshold = 2;
        public const int MaxExtensionBurstThreshold = 1000;

        /// <summary>
        /// Mass-modification threshold, in files. Valid range 10-100000.
        /// </summary>
        public const int DefaultMassModificationThreshold = 100;
        public const int MinMassModificationThreshold = 10;
        public const int MaxMassModificationThreshold = 100_000;

        /// <summary>
        /// Number of honeypot files. Zero is allowed and is the low end of the range.
        /// </summary>
        public const int DefaultHoneypotFileCount = 2;
        public const int MinHoneypotFileCount = 0;
        public const int MaxHoneypotFileCount = 10;

        /// <summary>
        /// Off by default. Load turns it on only when the stored value is exactly "1".
        /// </summary>
        public bool Enabled { get; set; } = false;
        public double EntropyThreshold { get; set; } = DefaultEntropyThreshold;
        public int ExtensionBurstThreshold { get; set; } = DefaultExtensionBurstThreshold;
        public int MassModificationThreshold { get; set; } = DefaultMassModificationThreshold;
        public int HoneypotFileCount { get; set; } = DefaultHoneypotFileCount;

        /// <summary>
        /// Whether new backups are signed. Off unless the
        /// <c>DataGuardianSignBackups</c> value is anything but "0".
        /// </summary>
        public bool SignBackups { get; set; } = true;

        /// <summary>
        /// Recovery-test cadence: "Off", "Weekly" (the default) or "Monthly".
        /// </summary>
        public string RecoveryTestFrequency { get; set; } = "Weekly";

        /// <summary>Global RPO, in whole hours, applied when a job's own RpoThresholdHours is null. Defaults to 48.</summary>
        public const int DefaultRpoThresholdHours = 48;
        /// <summary>
        /// Every range check is inclusive: 1 and 8760 are both accepted, 0 and 8761 fall back to
        /// 48.
        /// </summary>
        public const int MinRpoThresholdHours = 1;
        public const int MaxRpoThresholdHours = 8760; // 365 * 24
        public int RpoThresholdHours { get; set; } = DefaultRpoThresholdHours;

        /// <summary>
        /// A job's effective RPO: its own positive threshold when set (a
        /// stored value of 0 means "exempt" — no RPO alerting for this job),
        /// otherwise this global default. Null only when the job is exempt.
        /// </summary>
        public TimeSpan? EffectiveRpoFor(Job job)
        {
            // Only a non-null job value is looked at here.
            if (job.RpoThresholdHours is { } jobThreshold)
            {
                // Zero exempts the job; the caller receives null and raises no RPO alert.
                if (jobThreshold == 0) return null;
                // A value of 12 gives 12 hours.
                if (jobThreshold > 0) return TimeSpan.FromHours(jobThreshold);
            }

            // A negative job value is not exempt: like null, it falls through to the global
            // threshold.
            return TimeSpan.FromHours(RpoThresholdHours);
        }

        /// <summary>
        /// Builds settings from stored values read through <paramref name="get"/>
        /// (invariant culture). Falls back to defaults when a value is
        /// missing, unparseable or out of range.
        /// </summary>
        public static DataGuardianSettings Load(Func<string, string?> get)
        {
            // The frequency key is read twice, so get should return the same value on both calls.
            return new DataGuardianSettings
            {
                Enabled = get("DataGuardianEnabled") == "1",
                EntropyThreshold = ParseDouble(get("DataGuardianEntropyThreshold"), DefaultEntropyThreshold, MinEntropyThreshold, MaxEntropyThreshold),
                ExtensionBurstThreshold = ParseInt(get("DataGuardianExtensionBurstThreshold"), DefaultExtensionBurstThreshold, MinExtensionBurstThreshold, MaxExtensionBurstThreshold),
                MassModificationThreshold = ParseInt(get("DataGuardianMassModificationThreshold"), DefaultMassModificationThreshold, MinMassModificationThreshold, MaxMassModificationThreshold),
                HoneypotFileCount = ParseInt(get("DataGuardianHoneypotFileCount"), DefaultHoneypotFileCount, MinHoneypotFileCount, MaxHoneypotFileCount),
                SignBackups = get("DataGuardianSignBackups") != "0",
                RecoveryTestFrequency = get("DataGuardianRecoveryTestFrequency") is "Off" or "Monthly"
                    ? get("DataGuardianRecoveryTestFrequency")!
                    : "Weekly",
                RpoThresholdHours = ParseInt(get("DataGuardianRpoThresholdHours"), DefaultRpoThresholdHours, MinRpoThresholdHours, MaxRpoThresholdHours),
            };
        }

        /// <summary>Formats an entropy threshold for storage or display (e.g. 7.5, 7.25 — no scientific notation, culture-invariant).</summary>
        public static string FormatEntropy(double value)
            => value.ToString("0.0#", CultureInfo.InvariantCulture);

        /// <summary>
        /// For example, "7,5" fails to parse under invariant culture and "8.5" is out of range;
        /// both give the default.
        /// </summary>
        private static double ParseDouble(string? raw, double fallback, double min, double max)
            => double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) && parsed >= min && parsed <= max
                ? parsed
                : fallback;

        /// <summary>
        /// Non-integer text such as "12.0" fails to parse and gives the fallback.
        /// </summary>
        private static int ParseInt(string? raw, int fallback, int min, int max)
            => int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) && parsed >= min && parsed <= max
                ? parsed
                : fallback;
    }
}
