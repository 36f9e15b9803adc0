using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneRia.Core.Services.DataGuardian
{
    /// <summary>
    /// Inputs for <see cref="JobHealthScorer"/>, gathered by the caller from
    /// the job's own run history and its data-safety settings. Plain values
    /// only so the maths stays testable in isolation.
    /// </summary>
    public sealed class JobHealthInputs
    {
        /// <summary>
        /// Recent run outcomes, capped at
        /// <see cref="JobHealthScorer.RecentRunsConsidered"/>; each has already
        /// been mapped to Success / Warning / Error by the caller.
        /// </summary>
        public int RecentSuccesses { get; set; }

        /// <summary>
        /// A warning run earns half the credit of a success in the backup-reliability component.
        /// </summary>
        public int RecentWarnings { get; set; }

        /// <summary>
        /// A failed run earns nothing, but it still counts in the run total that divides the earned
        /// credit.
        /// </summary>
        public int RecentFailures { get; set; }

        /// <summary>
        /// True/false when RPO monitoring is on and a reading is available,
        /// null when RPO monitoring is off or has never checked.
        /// </summary>
        public bool? RpoWithinThreshold { get; set; }

        /// <summary>
        /// Encryption is always scored. When this is false, the recovery-key component becomes not
        /// applicable rather than failing.
        /// </summary>
        public bool EncryptionEnabled { get; set; }

        /// <summary>
        /// True if the managed recovery key for this job has been exported
        /// at least once. Only meaningful when <see cref="EncryptionEnabled"/>.
        /// </summary>
        public bool RecoveryKeyExported { get; set; }

        /// <summary>True if Data Guardian's recovery testing is enabled for this job.</summary>
        public bool RecoveryTestingEnabled { get; set; }

        /// <summary>
        /// The most recent recovery test's outcome for this job
        /// ("Passed" / "Failed"), or null if recovery testing is off or has
        /// never completed a run.
        /// </summary>
        public string LastRecoveryTestResult { get; set; }
    }

    /// <summary>
    /// One weighted component of the score, with its own plain-English
    /// explanation.
    /// </summary>
    public sealed class HealthComponent
    {
        /// <summary>
        /// Earned is stored as given and is not clamped to 0..Weight, so callers must keep it
        /// within that range.
        /// </summary>
        public HealthComponent(string name, double weight, double earned, bool applicable, string explanation)
        {
            Name = name;
            Weight = weight;
            Earned = earned;
            Applicable = applicable;
            Explanation = explanation;
        }

        public string Name { get; }

        /// <summary>This component's share of the total, before normalisation.</summary>
        public double Weight { get; }

        /// <summary>How much of <see cref="Weight"/> this component earned, 0..Weight.</summary>
        public double Earned { get; }

        /// <summary>
        /// False when the component doesn't apply to this job (e.g. RPO
        /// monitoring is off) — such components are excluded from both the
        /// numerator's max and the denominator, rather than counting as 0.
        /// </summary>
        public bool Applicable { get; }

        public string Explanation { get; }
    }

    /// <summary>
    /// The final 0..100 health score for one job, the remaining risk, its
    /// colour band, and the full component breakdown behind it.
    /// </summary>
    public sealed class JobHealthScore
    {
        /// <summary>
        /// Band is passed in rather than derived from score, so callers must keep the two
        /// consistent.
        /// </summary>
        public JobHealthScore(int score, string band, IReadOnlyList<HealthComponent> components)
        {
            Score = score;
            Band = band;
            Components = components;
        }

        /// <summary>0 (worst) .. 100 (best).</summary>
        public int Score { get; }

        /// <summary>100 - <see cref="Score"/>: how much risk remains.</summary>
        public int Risk => 100 - Score;

        /// <summary>
        /// "Healthy" (80-100), "At risk" (50-79) or "High risk" (0-49).
        /// </summary>
        public string Band { get; }

        /// <summary>
        /// The list holds every component, including the non-applicable ones, so explanations for
        /// excluded parts can still be shown.
        /// </summary>
        public IReadOnlyList<HealthComponent> Components { get; }
    }

    /// <summary>
    /// Pure, dependency-free scoring. Same inputs always produce the same
    /// score — no clock reads, filesystem access or randomness inside the
    /// maths itself; run history is a snapshot the caller gathers first and
    /// passes in, so the exact weighting is unit-testable without
    /// constructing a database.
    /// </summary>
    public static class JobHealthScorer
    {
        /// <summary>
        /// How many of the job's most recent runs feed the backup-reliability
        /// component — recency matters more than the full lifetime history.
        /// </summary>
        public const int RecentRunsConsidered = 10;

        /// <summary>The weights below always sum to exactly 100.</summary>
        public const double BackupReliabilityWeight = 40;
        /// <summary>
        /// RPO is excluded from the total when RpoWithinThreshold is null, so its 25 points then
        /// neither help nor hurt.
        /// </summary>
        public const double RpoWeight = 25;
        public const double EncryptionWeight = 10;
        public const double RecoveryKeyWeight = 10;
        /// <summary>
        /// When recovery testing is enabled but no result is "Passed" or "Failed" (including null),
        /// the component still applies and earns 0.
        /// </summary>
        public const double RecoveryTestWeight = 15;

        public const string Healthy = "Healthy";
        public const string AtRisk = "At risk";
        public const string HighRisk = "High risk";

        /// <summary>
        /// Scores one job from a snapshot of its run history and data-safety
        /// settings. Components that don't apply to this job (RPO monitoring
        /// off or not yet checked, recovery testing off, job not encrypted)
        /// are excluded from both the numerator and the denominator so the
        /// visible 0..100 score stays comparable across jobs instead of
        /// silently counting as failures.
        /// </summary>
        public static JobHealthScore Score(JobHealthInputs inputs)
        {
            var components = new List<HealthComponent>();

            // 1. Backup reliability — the recent-runs weighted average.
            int recentRunCount = inputs.RecentSuccesses + inputs.RecentWarnings + inputs.RecentFailures;
            // With no runs this component still counts as applicable and earns 0, so a brand-new
            // job is pulled towards "High risk" instead of being left out.
            if (recentRunCount == 0)
            {
                components.Add(new HealthComponent(
                    "Backup reliability", BackupReliabilityWeight, 0, true,
                    "No backup has run yet."));
            }
            else
            {
                // A warning earns half credit. Example: 6 successes, 2 warnings and 2 failures
                // give 40 * (6 + 1) / 10 = 28 of 40.
                double earned = BackupReliabilityWeight *
                                (inputs.RecentSuccesses + 0.5 * inputs.RecentWarnings) / recentRunCount;
                components.Add(new HealthComponent(
                    "Backup reliability", BackupReliabilityWeight, earned, true,
                    $"Last {recentRunCount} run(s): {inputs.RecentSuccesses} successful, " +
                    $"{inputs.RecentWarnings} with warnings, {inputs.RecentFailures} failed."));
            }

            // 2. RPO compliance — only when RPO monitoring is on and has a reading.
            components.Add(inputs.RpoWithinThreshold == null
                ? new HealthComponent("RPO compliance", RpoWeight, 0, false,
                    "RPO monitoring is off for this job.")
                : inputs.RpoWithinThreshold.Value
                    ? new HealthComponent("RPO compliance", RpoWeight, RpoWeight, true,
                        "Last successful backup is within the RPO threshold.")
                    : new HealthComponent("RPO compliance", RpoWeight, 0, true,
                        "Last successful backup is OLDER than the RPO threshold."));

            // 3. Encryption.
            components.Add(new HealthComponent(
                "Encryption", EncryptionWeight, inputs.EncryptionEnabled ? EncryptionWeight : 0, true,
                inputs.EncryptionEnabled ? "Backups are encrypted." : "Backups are not encrypted."));

            // 4. Recovery key exported — only meaningful when encryption is on.
            components.Add(!inputs.EncryptionEnabled
                ? new HealthComponent("Recovery key exported", RecoveryKeyWeight, 0, false,
                    "Not applicable — the job isn't encrypted.")
                : new HealthComponent("Recovery key exported", RecoveryKeyWeight,
                    inputs.RecoveryKeyExported ? RecoveryKeyWeight : 0, true,
                    inputs.RecoveryKeyExported
                        ? "The recovery key has been exported."
                        : "The recovery key has never been exported — encrypted backups can't be restored if the password is lost."));

            // 5. Recovery test result — only when recovery testing is on.
            components.Add(!inputs.RecoveryTestingEnabled
                ? new HealthComponent("Recovery test", RecoveryTestWeight, 0, false,
                    "Automated recovery testing isn't enabled for this job.")
                : inputs.LastRecoveryTestResult switch
                {
                    "Passed" => new HealthComponent("Recovery test", RecoveryTestWeight, RecoveryTestWeight, true,
                        "The last recovery test passed."),
                    "Failed" => new HealthComponent("Recovery test", RecoveryTestWeight, 0, true,
                        "The last recovery test FAILED."),
                    _ => new HealthComponent("Recovery test", RecoveryTestWeight, 0, true,
                        "No recovery test has completed yet.")
                });

            // Normalise over the components that actually apply.
            var applicable = components.Where(c => c.Applicable).ToList();
            // Only applicable components count toward the maximum, so a job with RPO monitoring
            // off, no encryption and no recovery testing is scored out of 50 (reliability 40 plus
            // encryption 10) rather than 100.
            double maxPossible = applicable.Sum(c => c.Weight);
            // Encryption and backup reliability are always applicable, so maxPossible is at least
            // 50 and this zero branch only guards the division.
            int score = maxPossible <= 0
                ? 0
                : (int)Math.Round(100.0 * applicable.Sum(c => c.Earned) / maxPossible, MidpointRounding.AwayFromZero);

            // The band thresholds must match those in the JobHealthScore.Band summary, where 80
            // and above is Healthy and 50 to 79 is At risk.
            string band = score >= 80 ? Healthy : (score >= 50 ? AtRisk : HighRisk);
            return new JobHealthScore(score, band, components);
        }
    }
}
