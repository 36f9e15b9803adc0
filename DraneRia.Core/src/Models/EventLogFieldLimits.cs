namespace DraneRia.Core.Models;

/// <summary>Shortens stored texts for display, with the same notice EventLogFieldCapper writes.</summary>
public static class EventLogFieldLimits
{
    /// <summary>The stored cap of EventLog.EventDetails.</summary>
    public const int EventDetailsMaxLength = 4000;

    private const string TruncatedNotice = "... (truncated)";

    /// <summary>Null stays null; text within maxLength is returned as it is.</summary>
    public static string? CapForDisplay(string? text, int maxLength = EventDetailsMaxLength)
    {
        if (text == null || text.Length <= maxLength)
            return text;

        int keep = Math.Max(0, maxLength - TruncatedNotice.Length - Environment.NewLine.Length);
        return text.Substring(0, keep) + Environment.NewLine + TruncatedNotice;
    }
}
