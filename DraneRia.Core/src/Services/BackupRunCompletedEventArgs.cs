/*
 * Carries a finished backup run's job, result, completion time and optional event id to event
 * handlers; all values are set once in the constructor and are read-only afterwards.
 */
using DraneRia.Core.Models;
using DraneRia.Core.Services.BackupProviders;

namespace DraneRia.Core.Services;

public sealed class BackupRunCompletedEventArgs : EventArgs
{
    public BackupRunCompletedEventArgs(Job job, BackupResult result, DateTime completedAt, int? eventId)
    {
        Job = job;
        Result = result;
        CompletedAt = completedAt;
        EventId = eventId;
    }

    public Job Job { get; }
    public BackupResult Result { get; }
    public DateTime CompletedAt { get; }
    public int? EventId { get; }
}
