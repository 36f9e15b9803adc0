using DraneRia.Core.Models;

namespace DraneRia.Core.Services
{
    // Small pure formatting helpers the Event Log screen shares.
    public static class EventLogFormatting
    {
        // "Successful" rows with nothing recorded in ActionRequired show
        // "None"; other rows without a value stay empty.
        public static string ResolveActionRequired(EventLogEntry entry)
        {
            // Whitespace-only text counts as empty.
            if (!string.IsNullOrWhiteSpace(entry.ActionRequired))
                return entry.ActionRequired!;

            return entry.EventType == "Successful" ? "None" : string.Empty;
        }
    }
}
