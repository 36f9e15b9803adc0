using System;

namespace DraneRia.Core.Services {
    /// <summary>
    /// Pure, clock-injectable rules for when an event-trigger firing is accepted or
    /// discarded. The current time is passed in at the call site, never read inside
    /// this type, so every branch here is unit-testable without sleeping.
    /// </summary>
    public static class EventTriggerGuard {
        /// <summary>
        /// Event triggers (especially Network Available) can fire in rapid bursts —
        /// connect, briefly disconnect, reconnect. A firing that lands inside this gap
        /// after the job's previous firing is discarded, not queued.
        /// </summary>
        public static readonly TimeSpan MinimumGap = TimeSpan.FromMinutes(5);

        /// <summary>True when a firing is allowed given the last recorded firing time
        /// (null when the job has never fired) and the current time.</summary>
        public static bool ShouldFire(DateTime? lastFiredUtc, DateTime nowUtc) {
            // A job that has never fired is always allowed.
            if (lastFiredUtc == null) {
                return true;
            }
            // Duration makes the gap symmetric, so a last-fired time in the future (clock moved
            // back) still needs five minutes of distance. Example: last 10:00, now 10:04 is
            // refused; now 10:05 fires.
            return (nowUtc - lastFiredUtc.Value).Duration() >= MinimumGap;
        }
    }
}
