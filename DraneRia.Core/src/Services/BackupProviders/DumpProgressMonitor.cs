/*
 * Polls a dump's output file once a second while the dump runs and reports its size as a percent
 * of the estimated source size. The percent is capped at 95 so a running dump never shows
 * complete. The loop ends only when the token is cancelled, and that cancellation is swallowed.
 */
using System.Threading;

namespace DraneRia.Core.Services.BackupProviders;

public static class DumpProgressMonitor
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

    private const int MaxPercentWhileRunning = 95;

    public static int? CalculatePercent(long currentOutputSizeBytes, long estimatedSourceSizeBytes)
    {
        if (estimatedSourceSizeBytes <= 0)
            return null;

        // 400 of 1000 bytes gives 40. 2000 of 1000 gives 200, which is capped at 95.
        return Math.Min(Math.Max((int)(currentOutputSizeBytes * 100 / estimatedSourceSizeBytes), 0), MaxPercentWhileRunning);
    }

    public static async Task RunAsync(
        string outputFilePath,
        long estimatedSourceSizeBytes,
        IProgress<int>? progress,
        CancellationToken cancellationToken
    )
    {
        if (progress is null)
            return;

        if (estimatedSourceSizeBytes <= 0)
        {
            // Without an estimate, the monitor reports -1 once and stops, the same value the loop
            // uses when no percent can be computed.
            progress.Report(-1);
            return;
        }

        try
        {
            while (true)
            {
                var currentSize = SafeGetFileSize(outputFilePath);
                // The report comes before the delay, so the first value arrives at once.
                progress.Report(CalculatePercent(currentSize, estimatedSourceSizeBytes) ?? -1);

                await Task.Delay(PollInterval, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private static long SafeGetFileSize(string path)
    {
        try
        {
            // A file that is missing, or that cannot be read because of an I/O or access error,
            // counts as zero bytes.
            return File.Exists(path) ? new FileInfo(path).Length : 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }
}
