using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DraneRia.Core.Services {
    /// <summary>
    /// Owns the lifecycle of the event trigger sources and turns their notifications
    /// into <see cref="EventTriggerService"/> calls.
    ///
    /// Dispatch always hops onto a ThreadPool thread instead of invoking
    /// <see cref="EventTriggerService.FireAsync"/> inline. <see cref="NetworkAvailableTriggerSource"/>
    /// and <see cref="UsbVolumeArrivalTriggerSource"/> fire on arbitrary OS threads,
    /// and a firing must never run job execution on the thread that raised it.
    ///
    /// Each source's <see cref="IEventTriggerSource.Start"/> is called in its own
    /// try/catch: a source that fails to start (for example, WMI unavailable)
    /// disables only itself, and the other sources still start.
    /// </summary>
    public sealed class EventTriggerCoordinator : IDisposable {
        private readonly EventTriggerService _eventTriggerService;
        private readonly IReadOnlyList<IEventTriggerSource> _sources;
        private readonly FileLogger _fileLogger;
        private bool _disposed;

        public EventTriggerCoordinator(
            EventTriggerService eventTriggerService,
            IEnumerable<IEventTriggerSource> sources,
            FileLogger fileLogger = null) {
            _eventTriggerService = eventTriggerService;
            // The list is copied once, so a caller mutating its own collection later cannot change
            // which sources are started or disposed.
            _sources = sources.ToList();
            _fileLogger = fileLogger;
        }

        /// <summary>
        /// Subscribes to and starts every owned source. A source whose
        /// <see cref="IEventTriggerSource.Start"/> throws is skipped on its own —
        /// it never prevents the others from starting. Returns the sources that
        /// failed to start.
        /// </summary>
        public IReadOnlyList<IEventTriggerSource> Start() {
            var failed = new List<IEventTriggerSource>();
            foreach (IEventTriggerSource source in _sources) {
                // Subscribed before Start so a source that fires during its own Start is not
                // missed; the catch below undoes it for a source that fails.
                source.Fired += OnSourceFired;
                try {
                    source.Start();
                    _fileLogger?.Log($"Event trigger source for {source.TriggerType} started.");
                } catch (Exception ex) {
                    // A failed source stays in the list and is still disposed later, but no longer
                    // delivers firings.
                    source.Fired -= OnSourceFired;
                    failed.Add(source);
                    _fileLogger?.Log($"Event trigger source for {source.TriggerType} could not start — jobs with this trigger will not fire this session. {ex.GetType().Name}: {ex.Message}");
                }
            }
            // Empty when every source started; the caller decides whether a partial start is worth
            // reporting.
            return failed;
        }

        /// <summary>
        /// Fires every Active job whose <see cref="Models.Job.TriggerType"/> is
        /// <c>OnAppStart</c>.
        /// </summary>
        public Task<int> FireAppStartAsync() {
            return FireAsync("OnAppStart");
        }

        private void OnSourceFired(object sender, EventArgs e) {
            // Only a sender that is a source carries a trigger type, so any other sender is
            // ignored.
            if (sender is IEventTriggerSource source) {
                // Fire-and-forget: the raising thread returns at once and failures are logged
                // inside FireAsync rather than observed here.
                _ = FireAsync(source.TriggerType);
            }
        }

        private Task<int> FireAsync(string triggerType) {
            // A firing that races with Dispose reports 0 jobs instead of starting work on a
            // torn-down coordinator.
            if (_disposed) {
                return Task.FromResult(0);
            }
            // Failures are logged here, once per firing. .ConfigureAwait(false) on a
            // ThreadPool thread is deliberate: nothing downstream needs a UI context.
            return Task.Run(async () => {
                try {
                    return await _eventTriggerService.FireAsync(triggerType).ConfigureAwait(false);
                } catch (Exception ex) {
                    _fileLogger?.Log($"Event trigger {triggerType} failed — {ex}");
                    return 0;
                }
            });
        }

        /// <summary>
        /// Unsubscribes from and disposes every owned source, so no further callback
        /// reaches this coordinator once this returns.
        /// </summary>
        public void Dispose() {
            if (_disposed) {
                return;
            }
            // Set before sources are disposed, so a callback arriving mid-dispose finds the flag
            // and does nothing.
            _disposed = true;
            foreach (IEventTriggerSource source in _sources) {
                // Unhooked before Dispose, so even a source that throws while disposing can no
                // longer call back.
                source.Fired -= OnSourceFired;
                try {
                    source.Dispose();
                } catch (Exception ex) {
                    // One source failing to dispose does not stop the rest from being disposed.
                    _fileLogger?.Log($"Event trigger source for {source.TriggerType} failed to dispose cleanly — {ex.Message}");
                }
            }
        }
    }
}
