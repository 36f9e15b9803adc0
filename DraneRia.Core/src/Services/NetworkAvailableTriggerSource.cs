using System;
using System.Net.NetworkInformation;

namespace DraneRia.Core.Services {
    /// <summary>
    /// Raises <see cref="Fired"/> with trigger type <c>OnNetworkAvailable</c> when the
    /// OS reports a connectivity change to <i>available</i>. The only place that
    /// touches <see cref="NetworkChange.NetworkAvailabilityChanged"/>.
    ///
    /// Detection only: <see cref="EventTriggerService"/> decides what to do with the
    /// event, and the coordinator owns dispatch threading and the <see cref="Fired"/>
    /// wire-up. The reaction to a change is exposed as
    /// <see cref="HandleAvailabilityChanged"/>, so it can be driven without a real
    /// network change.
    /// </summary>
    public sealed class NetworkAvailableTriggerSource : IEventTriggerSource, IDisposable {
        private readonly object _gate = new object();
        private bool _subscribed;
        private bool _disposed;

        public string TriggerType => "OnNetworkAvailable";

        public event EventHandler Fired;

        /// <summary>
        /// Subscribes to <see cref="NetworkChange.NetworkAvailabilityChanged"/>.
        /// Idempotent, and a no-op once disposed.
        /// </summary>
        public void Start() {
            lock (_gate) {
                // Guards against double subscription, which would make each availability change
                // fire twice.
                if (_disposed || _subscribed) {
                    return;
                }
                NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
                // Recorded under the lock so Dispose knows whether there is a static subscription
                // to remove.
                _subscribed = true;
            }
        }

        /// <summary>
        /// Honors only a transition to "available": fires <see cref="Fired"/> on
        /// <c>true</c>, ignores <c>false</c>, and does nothing once disposed.
        /// </summary>
        public void HandleAvailabilityChanged(bool isAvailable) {
            // Reads _disposed without the lock; Dispose also clears Fired, so a late call after
            // disposal has no handler to reach.
            if (isAvailable && !_disposed) {
                Fired?.Invoke(this, EventArgs.Empty);
            }
        }

        private void OnNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e) {
            HandleAvailabilityChanged(e.IsAvailable);
        }

        /// <summary>
        /// Unsubscribes and clears <see cref="Fired"/>, so no further callback fires
        /// once this returns.
        /// </summary>
        public void Dispose() {
            lock (_gate) {
                if (_disposed) {
                    return;
                }
                _disposed = true;
                if (_subscribed) {
                    // NetworkChange is static; without this the source would stay referenced and
                    // keep firing for the life of the process.
                    NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
                    _subscribed = false;
                }
                // Drops every subscriber, not only the coordinator.
                Fired = null;
            }
        }
    }
}
