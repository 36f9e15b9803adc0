using System;
using System.Diagnostics;
using System.Threading;

namespace DraneRia.Core.Services
{
    public sealed class DebounceTimer : IDisposable
    {
        private readonly Action _onElapsed;
        private readonly Timer _timer;
        private readonly Stopwatch _clock = Stopwatch.StartNew();

        // All access to this object's mutable state (_lastSignalAt, _pending, _disposed) is serialized
        // through _gate — a System.Threading.Timer's callback can run on a different thread-pool
        // thread than the one calling Signal().
        private readonly object _gate = new object();
        private TimeSpan _lastSignalAt;
        private bool _pending;
        private bool _disposed;

        public DebounceTimer(TimeSpan quietPeriod, Action onElapsed)
        {
            // The timer is created disarmed, with Infinite due time and period, and is armed by
            // Signal().
            if (quietPeriod <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(quietPeriod), "The quiet period must be positive.");
            QuietPeriod = quietPeriod;
            _onElapsed = onElapsed;
            // The timer is started lazily, on the first Signal(), rather than armed at construction
            // with no signal to base it on.
            _timer = new Timer(_ => OnTimer(), state: null, Timeout.Infinite, Timeout.Infinite);
        }

        public TimeSpan QuietPeriod { get; }
        
        /// <summary>
        ///     True between a Signal() and the moment this instance fires <c>_onElapsed</c>.
        /// </summary>
        public bool IsPending
        {
            get { lock (_gate) return _pending; }
        }

        public bool IsDisposed
        {
            get { lock (_gate) return _disposed; }
        }

        /// <summary>
        /// Each call re-arms the timer for a full quiet period, so a steady stream of signals
        /// postpones the callback until the signals stop. Calls after Dispose are ignored.
        /// </summary>
        public void Signal()
        {
            lock (_gate)
            {
                if (_disposed) return;
                _lastSignalAt = _clock.Elapsed;
                _pending = true;
                _timer.Change(QuietPeriod, Timeout.InfiniteTimeSpan);
            }
        }

        private void OnTimer()
        {
            lock (_gate)
            {
                if (_disposed || !_pending) return;
                // Uses the monotonic Stopwatch rather than the wall clock, so clock adjustments
                // cannot shorten or stretch the quiet period.
                var elapsedSinceSignal = _clock.Elapsed - _lastSignalAt;
                if (elapsedSinceSignal < QuietPeriod)
                {
                    // A Signal() arrived after this timer was armed — measure the full quiet period
                    // again from that newer moment instead of firing early.
                    _timer.Change(QuietPeriod - elapsedSinceSignal, Timeout.InfiniteTimeSpan);
                    return;
                }

                // Cleared before invoking, not after — so a fresh Signal() arriving mid-callback
                // (while _onElapsed is still running) is kept rather than wiped out by a clear placed
                // after the callback returns; it gets its own callback once the quiet period has passed.
                _pending = false;
            }
            // Invoked outside the lock, so the callback may call Signal() or Dispose() without
            // deadlocking. It can still run once after Dispose if that races with this line.
            _onElapsed();
        }

        public void Dispose()
        {
            lock (_gate)
            {
                if (_disposed) return;
                _disposed = true;
                // A Signal() after this point must not bring an abandoned instance back to life.
                _pending = false;
                _timer.Dispose();
            }
        }
    }
}
