using System;

namespace DraneRia.Core.Models;

/// <summary>
/// Named constants for Job.RecoveryTestFrequency's three allowed values — stored as stable database
/// strings, never an enum/integer.
/// </summary>
public static class RecoveryTestFrequencies
{
    public const string Off = "Off";
    public const string Weekly = "Weekly";
    public const string Monthly = "Monthly";

    /// <summary>
    /// Returns the elapsed-time gap this setting means, or null for Off (no recovery test is ever
    /// due); any other value is treated as weekly. Monthly uses a fixed 30-day interval, not a
    /// calendar-month-snapping one.
    /// </summary>
    public static TimeSpan? ToInterval(string? value)
    {
        // Matching is exact and case-sensitive: only "Off" disables tests, and null, "weekly" or
        // any unknown string falls to the seven-day default.
        return value switch
        {
            Off => null,
            Monthly => TimeSpan.FromDays(30),
            _ => TimeSpan.FromDays(7),
        };
    }
}
