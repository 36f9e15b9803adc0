/*
 * Runs an action and retries it after an IOException, UnauthorizedAccessException or
 * Win32Exception, waiting the next delay from RetryDelays between tries; any other exception
 * propagates at once.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;

namespace DraneRia.Core.Services;

/// <summary>
/// Retries a transient filesystem operation a bounded number of times with
/// exponential backoff (1, 2, 4, 8 and 16 seconds).
/// `delayAsync` is injectable so tests can run without real delays.
/// </summary>
public static class RetryHelper
{
    private static readonly TimeSpan[] RetryDelays =
    {
        TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(4),
        TimeSpan.FromSeconds(8),
        TimeSpan.FromSeconds(16)
    };

    public static async Task<(bool Success, string LastError)> RunAsync(Action action, Func<TimeSpan, Task> delayAsync = null)
    {
        // The Action overload wraps the call in a Func that returns null and drops that value from
        // its result.
        var (ok, _, err) = await RunAsync<object>(() => { action(); return null; }, delayAsync);
        return (ok, err);
    }

    public static async Task<(bool Success, T Value, string LastError)> RunAsync<T>(Func<T> action, Func<TimeSpan, Task> delayAsync = null)
    {
        delayAsync ??= Task.Delay;
        var attempt = 0;
        while (true)
        {
            try
            {
                return (true, action(), null);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception)
            {
                // attempt counts the retries already waited for, so with five delays the action
                // runs at most six times; six straight IOExceptions wait 1+2+4+8+16 = 31 s and
                // then return the last message.
                if (attempt >= RetryDelays.Length)
                    return (false, default, ex.Message);

                await delayAsync(RetryDelays[attempt]);
                attempt++;
            }
        }
    }
}
