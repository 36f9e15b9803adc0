using System;
using System.Collections.Generic;
using DraneRia.Core.Models;

namespace DraneRia.Core.Services
{
    /// <summary>
    /// Pure "when does the next execution of a job happen" logic — no clock,
    /// processes, or I/O, so it's directly unit-testable.
    ///
    /// `now` is injectable everywhere for testing.
    /// </summary>
    public static class JobScheduleCalculator
    {
        // Upper bound on how many days ahead the date search scans. Daily,
        // weekly and monthly triggers resolve well within it.
        private const int MaxSearchDays = 800;

        /// <summary>
        /// Next run for the legacy Job.EveryDays value when no TriggerType is
        /// set (the old single-cadence behavior, kept for backwards
        /// compatibility): the first instant strictly after `now` that
        /// falls on a positive whole multiple of `everyDays` days past
        /// `startDateTime`. A job whose StartDateTime is still in the future
        /// runs at its StartDateTime, not a day later.
        /// </summary>
        public static DateTime ComputeNextRunOn(DateTime startDateTime, int everyDays, DateTime? now = null)
        {
            var nowValue = now ?? DateTime.Now;
            // A cadence of zero or less is treated as 1, which also keeps the division below from
            // failing.
            var cadence = Math.Max(1, everyDays);

            if (startDateTime > nowValue)
            {
                return startDateTime;
            }

            // Floor keeps a partial day from counting as a whole period; with cadence 3 and 4.5
            // days elapsed, 4 / 3 + 1 = 2 periods, so the run lands 6 days after the start.
            var elapsedDays = (long)Math.Floor((nowValue - startDateTime).TotalDays);
            // The +1 makes the result strictly after now even when now sits exactly on a period
            // boundary.
            var periodsElapsed = elapsedDays / cadence + 1;

            return startDateTime.AddDays(periodsElapsed * cadence);
        }

        /// <summary>
        /// The next run for a job, or null when there isn't one (e.g. a Weekly trigger
        /// registered with no weekdays selected, or a trigger that only runs
        /// while the app is open). Interval triggers use a fixed step; all
        /// other triggers search day by day for a matching date.
        /// </summary>
        public static DateTime? ComputeNextRunOn(Job job, DateTime? now = null)
        {
            var nowValue = now ?? DateTime.Now;

            if (TriggerTypes.RunsOnlyWhileAppOpen(job.TriggerType))
            {
                return null;
            }

            if (TriggerTypes.IsInterval(job.TriggerType))
            {
                return ComputeNextInterval(job, nowValue);
            }

            var runTimes = GetEffectiveRunTimes(job);
            if (runTimes.Count == 0)
            {
                return null;
            }

            Func<DateTime, bool> datePredicate;
            var startDate = job.StartDateTime.Date;

            switch (job.TriggerType)
            {
                case "Weekly":
                    var weekdays = TriggerTypes.ParseWeekdays(job.WeekdaysCsv);
                    if (weekdays.Count == 0)
                    {
                        return null;
                    }

                    datePredicate = date => weekdays.Contains(date.DayOfWeek);
                    break;

                // IntervalValue holds the day of the month, or -1 for the
                // month's last day; a day past the end of a shorter month
                // clamps to that month's last day.
                case "Monthly":
                    var dayOfMonth = job.IntervalValue ?? TriggerTypes.LastDayOfMonth;
                    // Anything other than -1 outside 1..31 cannot name a day, so the job gets no
                    // next run.
                    if (dayOfMonth != TriggerTypes.LastDayOfMonth && (dayOfMonth < JobValidator.MinDayOfMonth || dayOfMonth > JobValidator.MaxDayOfMonth))
                    {
                        return null;
                    }

                    // With 31 in a 30-day month this resolves to 30, so the month's last day
                    // matches rather than nothing matching.
                    datePredicate = date => date.Day == ResolveMonthlyDay(dayOfMonth, date.Year, date.Month);
                    break;

                default: // Daily / EveryN
                    var everyDays = Math.Max(
                        1,
                        job.IntervalValue ?? job.EveryDays);

                    // Days since the start date, taken modulo the cadence, so with EveryN 3 the
                    // dates 0, 3, 6 days after the start match, whatever today's date is.
                    datePredicate = date => (date - startDate).Days % everyDays == 0;
                    break;
            }

            // The search never begins before the start date, so a future-dated job matches nothing
            // earlier than its own first day.
            var candidate = startDate > nowValue.Date ? startDate : nowValue.Date;

            for (var dayOffset = 0; dayOffset < MaxSearchDays; dayOffset++)
            {
                if (datePredicate(candidate))
                {
                    // Run times are taken in list order and the first one after now wins, so an
                    // earlier time later in the list is only reached if it is still in the future.
                    foreach (var runTime in runTimes)
                    {
                        var instant = candidate + runTime;
                        // On today's date, times that have already passed are skipped and the scan
                        // moves on to the next matching day.
                        if (instant > nowValue)
                        {
                            return instant;
                        }
                    }
                }

                candidate = candidate.AddDays(1);
            }

            // This is reached only when no matching instant turns up within MaxSearchDays days.
            return null;
        }

        /// <summary>
        /// 1-based day-of-month -> the actual day to run in a given year/month.
        /// The -1 sentinel resolves to that month's real last day;
        /// any other day clamps at the
        /// 28/30 boundaries instead of silently rolling over into the NEXT
        /// month (a Feb 30 next-run estimate pointing at March
        /// would be worse than just being wrong-by-a-day).
        /// </summary>
        public static int ResolveMonthlyDay(int dayOfMonth, int year, int month)
        {
            var daysInMonth = DateTime.DaysInMonth(year, month);
            return dayOfMonth == TriggerTypes.LastDayOfMonth
                ? daysInMonth
                : Math.Min(dayOfMonth, daysInMonth);
        }

        /// <summary>
        /// The job's fixed run times-of-day — parsed from RunTimesCsv with a
        /// fallback to StartDateTime's time-of-day for jobs saved before
        /// Job.RunTimesCsv existed.
        /// </summary>
        public static List<TimeSpan> GetEffectiveRunTimes(Job job)
        {
            if (job.RunTimesCsv == null)
            {
                return new List<TimeSpan> { job.StartDateTime.TimeOfDay };
            }

            // The parse result is ignored; an empty list here makes the caller return null.
            TriggerTypes.TryParseRunTimes(job.RunTimesCsv, out var runTimes);
            return runTimes;
        }

        public static TimeSpan GetIntervalStep(Job job)
        {
            // A missing or non-positive IntervalValue becomes 1, so the step is never zero and the
            // tick division cannot fail.
            var value = Math.Max(
                1,
                job.IntervalValue ?? 1);
            // Any interval trigger other than IntervalHours is measured in minutes.
            return job.TriggerType == "IntervalHours"
                ? TimeSpan.FromHours(value)
                : TimeSpan.FromMinutes(value);
        }

        // Fixed grid anchored to the later of LastRun and StartDateTime,
        // so repeated checks between runs always agree on the same next
        // instant instead of each recomputing a slightly different one.
        private static DateTime ComputeNextInterval(Job job, DateTime now)
        {
            if (job.StartDateTime > now)
            {
                return job.StartDateTime;
            }

            var step = GetIntervalStep(job);
            var anchor = job.LastRun is DateTime lastRun && lastRun > job.StartDateTime
                ? lastRun
                : job.StartDateTime;

            // A single step from the anchor covers the usual case where the last run was recent,
            // so the tick arithmetic is only needed after missed runs.
            var next = anchor + step;
            if (next > now)
            {
                return next;
            }

            // Integer division counts whole steps already passed, and +1 moves one step past now;
            // with a 15-minute step and 50 minutes since the anchor, 3 + 1 = 4 steps gives anchor
            // + 60 minutes.
            var stepsElapsed = (now - anchor).Ticks / step.Ticks + 1;
            return anchor + TimeSpan.FromTicks(stepsElapsed * step.Ticks);
        }
    }
}
