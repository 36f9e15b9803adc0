using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DraneRia.Core.Models
{
    /// <summary>
    /// The well-known values of <see cref="BackupJob.TriggerType"/>. The column has always been a plain string,
    /// so these are constants and helpers rather than an enum.
    /// </summary>
    public static class TriggerTypes
    {
        // ---- pre-existing schedule triggers (unchanged, so existing rows keep working) -------------------
        public const string IntervalMinutes = "IntervalMinutes";
        public const string IntervalHours = "IntervalHours";
        public const string Daily = "Daily";
        public const string Weekly = "Weekly";
        public const string Monthly = "Monthly";

        // ---- event triggers -----------------------------------------------------------------------------
        /// <summary>Runs once, shortly after the app starts.</summary>
        public const string OnAppStart = "OnAppStart";
        /// <summary>Runs when the machine has network access.</summary>
        public const string OnNetworkAvailable = "OnNetworkAvailable";
        /// <summary>Runs each time a USB storage device is plugged in.</summary>
        public const string OnUsbConnect = "OnUsbConnect";

        // ---- file-watch triggers ------------------------------------------------------------------------
        /// <summary>Runs after files change under the job's source, after a quiet period.</summary>
        public const string OnFileChange = "OnFileChange";
        /// <summary>As OnFileChange, but with a shorter default quiet period for continuous-protection use.</summary>
        public const string ContinuousProtection = "ContinuousProtection";

        // ---- defaults -----------------------------------------------------------------------------------
        /// <summary>Default quiet period before an OnFileChange job runs. Five minutes, so a
        /// big sync doesn't kick off a run per file.</summary>
        public const int DefaultFileChangeDebounceSeconds = 300;

        /// <summary>Continuous protection is meant to be quick off the mark, so its default quiet period is much shorter.</summary>
        public const int DefaultContinuousProtectionDebounceSeconds = 60;

        /// <summary>Monthly <c>RunDayOfMonth</c> value meaning "the last day of the month", which avoids inventing a
        /// meaningless 31st-of-February run.</summary>
        public const int LastDayOfMonth = -1;

        /// <summary>Every trigger a job can be configured with, in a stable, display-friendly order.</summary>
        public static readonly IReadOnlyList<string> All = new[]
        {
            IntervalMinutes, IntervalHours, Daily, Weekly, Monthly,
            OnAppStart, OnNetworkAvailable, OnUsbConnect, OnFileChange, ContinuousProtection
        };

        /// <summary>The event triggers.</summary>
        public static readonly IReadOnlyList<string> EventTypes = new[] { OnAppStart, OnNetworkAvailable, OnUsbConnect };

        /// <summary>True for the two "every N" schedule triggers, which are evaluated from a configured unit count.</summary>
        public static bool IsInterval(string triggerType) =>
            triggerType == IntervalMinutes || triggerType == IntervalHours;

        /// <summary>True for the event triggers — things that fire once when something happens.</summary>
        public static bool IsEvent(string triggerType) =>
            triggerType == OnAppStart || triggerType == OnNetworkAvailable || triggerType == OnUsbConnect;

        /// <summary>True for the file-watch triggers — things that fire while a source folder is being watched.</summary>
        public static bool IsFileWatch(string triggerType) =>
            triggerType == OnFileChange || triggerType == ContinuousProtection;

        /// <summary>The whole alert-style block: everything that runs from within the app rather than a schedule.</summary>
        public static bool RunsOnlyWhileAppOpen(string triggerType) => IsEvent(triggerType) || IsFileWatch(triggerType);

        /// <summary>
        /// The quiet period a file-watch job should debounce on when the user hasn't set one of their own.
        /// </summary>
        public static int DefaultDebounceSecondsFor(string triggerType) =>
            triggerType == ContinuousProtection ? DefaultContinuousProtectionDebounceSeconds : DefaultFileChangeDebounceSeconds;

        /// <summary>True for the triggers that take a set of times of day — Daily, Weekly and Monthly.</summary>
        public static bool UsesRunTimes(string triggerType) =>
            triggerType == Daily || triggerType == Weekly || triggerType == Monthly;

        // ---- RunDays (Weekly) / RunTimes ----------------------------------------------------------------
        //
        // The columns are plain strings, so these are validated where they're read rather than at the database.
        // Unparseable days are dropped and unparseable times skipped rather than thrown, so a single mangled
        // value can't take the whole scheduler down on its tick.

        /// <summary>Each weekday with the three-letter label used in the stored list.</summary>
        public static readonly IReadOnlyList<(DayOfWeek Day, string ShortName)> Weekdays = new[]
        {
            (DayOfWeek.Monday, "Mon"), (DayOfWeek.Tuesday, "Tue"), (DayOfWeek.Wednesday, "Wed"),
            (DayOfWeek.Thursday, "Thu"), (DayOfWeek.Friday, "Fri"), (DayOfWeek.Saturday, "Sat"),
            (DayOfWeek.Sunday, "Sun")
        };

        /// <summary>Parses a comma-separated list of weekday names. Never returns null; an empty result means "no days configured".</summary>
        public static HashSet<DayOfWeek> ParseWeekdays(string? csv)
        {
            // A HashSet, so "Mon,mon,MON" yields Monday once; names outside Weekdays, such as
            // "Monday", are dropped without error.
            HashSet<DayOfWeek> days = new HashSet<DayOfWeek>();
            foreach (string day in SplitCsv(csv))
                foreach ((DayOfWeek value, string shortName) in Weekdays)
                    if (string.Equals(day, shortName, StringComparison.OrdinalIgnoreCase))
                        days.Add(value);
            return days;
        }

        /// <summary>The canonical comma-separated form, in the same order <see cref="Weekdays"/> lists them.</summary>
        public static string FormatWeekdays(IEnumerable<DayOfWeek> days)
        {
            // Input order and duplicates are ignored: {Fri, Mon, Fri} formats as "Mon,Fri", so
            // equal sets always store the same string.
            HashSet<DayOfWeek> set = new HashSet<DayOfWeek>(days);
            return string.Join(",", Weekdays.Where(w => set.Contains(w.Day)).Select(w => w.ShortName));
        }

        /// <summary>
        /// Parses a comma-separated list of times of day, as <c>TimeSpan</c>s since midnight. Unparseable entries
        /// are dropped. The result is de-duplicated and sorted.
        /// </summary>
        /// <returns>false when at least one non-blank entry couldn't be parsed, so the caller can surface it.</returns>
        public static bool TryParseRunTimes(string? csv, out List<TimeSpan> times)
        {
            // Stays true for null, empty or all-blank input, since SplitCsv yields nothing to fail
            // on.
            bool allValid = true;
            // The SortedSet de-duplicates and orders as it goes: "9:00,04:30,09:00" gives [04:30,
            // 09:00].
            SortedSet<TimeSpan> parsed = new SortedSet<TimeSpan>();

            foreach (string time in SplitCsv(csv))
            {
                if (TryParseRunTime(time, out TimeSpan value))
                    parsed.Add(value);
                else
                    allValid = false;
            }

            // Valid entries are kept even when another failed, so the caller can use them and
            // still warn.
            times = parsed.ToList();
            return allValid;
        }

        /// <summary>
        /// Parses one time of day. Accepts 24-hour clock forms, with or without seconds, in either a one- or
        /// two-digit hour — "04:30", "4:30", "23:59:30". Anything 12-hour or carrying a day part is rejected
        /// rather than being guessed at.
        /// </summary>
        public static bool TryParseRunTime(string? text, out TimeSpan time)
        {
            // Only the fraction form needs a two-digit hour, which is the one FormatRunTime
            // writes; "4:30:15.5" is rejected.
            string[] formats =
            {
                @"hh\:mm", @"h\:mm", @"hh\:mm\:ss", @"h\:mm\:ss", @"hh\:mm\:ss\.FFFFFFF"
            };

            // A blank entry fails here too; TryParseRunTimes never passes one, since SplitCsv
            // drops them.
            if (TimeSpan.TryParseExact((text ?? string.Empty).Trim(), formats, CultureInfo.InvariantCulture, out time)
                && time >= TimeSpan.Zero && time < TimeSpan.FromDays(1))
                return true;

            // TryParseExact may have set time before the range check failed, so reset it to keep
            // the false case at zero.
            time = default;
            return false;
        }

        /// <summary>Formats a time of day in the canonical form <see cref="TryParseRunTime"/> reads back.</summary>
        public static string FormatRunTime(TimeSpan time)
        {
            // Sub-second values need the fraction form or they would be truncated and not read
            // back equal.
            if (time.Ticks % TimeSpan.TicksPerSecond != 0)
                return time.ToString(@"hh\:mm\:ss\.FFFFFFF");
            // Seconds are written only when non-zero: 04:30:00 becomes "04:30", 04:30:15 becomes
            // "04:30:15".
            return time.Seconds != 0 ? time.ToString(@"hh\:mm\:ss") : time.ToString(@"hh\:mm");
        }

        /// <summary>The canonical comma-separated times-of-day string — de-duplicated, sorted, each in <see cref="FormatRunTime"/>'s form — that Daily, Weekly and Monthly runs store in <c>RunTimes</c>.</summary>
        public static string FormatRunTimes(IEnumerable<TimeSpan> times) =>
            string.Join(",", times.Distinct().OrderBy(t => t).Select(FormatRunTime));

        /// <summary>
        /// Entries are trimmed and blanks dropped, so "Mon, ,Tue," yields just Mon and Tue.
        /// </summary>
        private static IEnumerable<string> SplitCsv(string? csv) =>
            (csv ?? string.Empty).Split(',').Select(t => t.Trim()).Where(t => t.Length > 0);
    }
}
