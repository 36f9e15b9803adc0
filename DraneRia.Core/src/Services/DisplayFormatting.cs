/*
 * Turns nullable numbers, timestamps and job settings into short display strings for list screens,
 * with no state and no I/O. The relative-time methods take the current time as a parameter instead
 * of reading the clock. The job schedule text builds on the interval overload, the quiet-period
 * formatter and the effective run times from JobScheduleCalculator.
 */
using System;
using System.Linq;
using DraneRia.Core.Models;

namespace DraneRia.Core.Services
{
    // Small pure formatting helpers the list screens share.
    public static class DisplayFormatting
    {
        /// <summary>
        /// Each unit is 1024 times the previous one. Values of 1024 PB or more stay in PB.
        /// </summary>
        private static readonly string[] SizeUnits = { "B", "KB", "MB", "GB", "TB", "PB" };

        public static string FormatDuration(int? seconds)
        {
            if (seconds == null)
                return string.Empty;

            // Integer division truncates, and the result is at least 1. Both 0 and 30 seconds show
            // '1m', and 150 seconds shows '2m'.
            int minutes = Math.Max(1, seconds.Value / 60);
            return $"{minutes}m";
        }

        public static string FormatSize(long? bytes)
        {
            if (bytes == null)
                return string.Empty;

            // Always gigabytes with one decimal: 1610612736 bytes shows '1.5 GB', and 1 MB shows
            // '0.0 GB'.
            return $"{bytes.Value / 1024d / 1024d / 1024d:0.0} GB";
        }

        // Unlike FormatSize (hard-coded GB), picks the most readable unit for
        // the value.
        public static string FormatSizeHuman(long? bytes)
        {
            if (bytes == null)
                return string.Empty;

            long value = bytes.Value;
            // Zero and negative sizes both show '0 B'.
            if (value <= 0)
                return "0 B";

            double size = value;
            int unitIndex = 0;
            while (size >= 1024 && unitIndex < SizeUnits.Length - 1)
            {
                size /= 1024;
                unitIndex++;
            }

            // Scaled values under 100 keep one decimal, while larger values and plain bytes are
            // whole numbers. So 1536 gives '1.5 KB', 153600 gives '150 KB' and 500 gives '500 B'.
            return $"{(unitIndex > 0 && size < 100 ? size.ToString("0.0") : size.ToString("0"))} {SizeUnits[unitIndex]}";
        }

        public static string FormatNextRunRelative(DateTime? nextRun, DateTime now)
        {
            if (nextRun == null)
                return "none scheduled";

            var target = nextRun.Value;
            var today = now.Date;
            var datePart = target.Date;

            // Compares calendar dates only. A time earlier today that has already passed still
            // shows 'today HH:mm', and only earlier days count as overdue.
            if (datePart < today) return "overdue";
            if (datePart == today) return $"today {target:HH:mm}";
            if (datePart == today.AddDays(1)) return $"tomorrow {target:HH:mm}";
            return target.ToString("d MMM yyyy, HH:mm");
        }

        // Coarse relative countdown ("in 3h", "in 47m") for a future instant.
        // "overdue" for a past instant so the caller can colour it.
        public static string FormatRelativeUntil(DateTime? target, DateTime now)
        {
            if (target == null)
                return string.Empty;

            TimeSpan remaining = target.Value - now;
            if (remaining <= TimeSpan.Zero)
                return "overdue";

            if (remaining < TimeSpan.FromHours(1))
                return $"in {Math.Max(1, (int)remaining.TotalMinutes)}m";
            if (remaining < TimeSpan.FromHours(48))
                return $"in {(int)remaining.TotalHours}h";
            return $"in {(int)remaining.TotalDays} days";
        }

        // Day granularity, not minutes.
        public static string FormatRelativePast(DateTime? when, DateTime now)
        {
            if (when == null)
                return string.Empty;

            // Counts calendar days, so 23:59 yesterday seen at 00:01 today shows 'yesterday'. A
            // future date gives zero or less and shows 'today'.
            int days = (now.Date - when.Value.Date).Days;
            if (days <= 0) return "today";
            if (days == 1) return "yesterday";
            return $"{days} days ago";
        }

        public static string FormatSchedule(int everyDays, DateTime startDateTime)
        {
            string time = startDateTime.ToString("HH:mm");
            // Only the time of day from startDateTime is shown; its date is not used.
            return everyDays == 1 ? $"Daily {time}" : $"Every {everyDays} days {time}";
        }

        // Full schedule text for any trigger type (not just interval-based
        // ones).
        public static string FormatSchedule(Job job)
        {
            // Run times are computed for every trigger but appear only in the Weekly and Monthly
            // texts.
            string times = string.Join(", ", JobScheduleCalculator.GetEffectiveRunTimes(job).Select(t => t.ToString(@"hh\:mm")));
            // Daily and any trigger type not listed fall through to the interval overload. That
            // overload gets IntervalValue, or EveryDays when IntervalValue is null, raised to at
            // least 1. Monthly shows 'last day' when IntervalValue equals
            // TriggerTypes.LastDayOfMonth.
            return job.TriggerType switch
            {
                "IntervalMinutes" => job.IntervalValue == 1 ? "Every minute" : $"Every {job.IntervalValue} minutes",
                "IntervalHours" => job.IntervalValue == 1 ? "Every hour" : $"Every {job.IntervalValue} hours",
                "OnAppStart" => "When Dorrarel starts",
                "OnNetworkAvailable" => "When network available",
                "OnUsbConnect" => "When USB drive connects",
                "OnFileChange" => $"On file change ({FormatQuietPeriod(job.FileChangeDebounceSeconds)} quiet)",
                "ContinuousProtection" => $"Continuous Protection ({FormatQuietPeriod(job.FileChangeDebounceSeconds)})",
                "Weekly" => $"Weekly {job.WeekdaysCsv} {times}",
                "Monthly" => $"Monthly {(job.IntervalValue == TriggerTypes.LastDayOfMonth ? "last day" : $"day {job.IntervalValue}")} {times}",
                // Daily
                _ => FormatSchedule(Math.Max(1, job.IntervalValue ?? job.EveryDays), job.StartDateTime)
            };
        }

        public static string FormatQuietPeriod(int? seconds)
        {
            // Null and negative inputs count as 0. Then 45 gives '45 s', 90 gives '1 min 30 s' and
            // 120 gives '2 min'.
            int total = Math.Max(0, seconds ?? 0);
            if (total < 60)
                return $"{total} s";

            int minutes = total / 60;
            int leftover = total % 60;
            return leftover == 0 ? $"{minutes} min" : $"{minutes} min {leftover} s";
        }

        // Shows "MS SQL Server" as just "SQL" wherever a jobType value is
        // printed, without changing the stored value itself.
        public static string FormatJobTypeBadge(string? jobType)
        {
            // Every value other than "MS SQL Server" is returned unchanged.
            return jobType == "MS SQL Server" ? "SQL" : jobType!;
        }

        public static string ResolveSource(Job job)
        {
            // Folder jobs show their source folder, and full system image jobs show a fixed label
            // chosen by SystemImageMode. Every other job type shows its server name, and a missing
            // folder or server name becomes an empty string.
            return job.JobType switch
            {
                "Folder" => job.SourceFolder ?? string.Empty,
                "FullSystemImage" => job.SystemImageMode == "SystemState" ? "This PC (System State)" : "This PC (Full Image)",
                _ => job.ServerName ?? string.Empty
            };
        }
    }
}
