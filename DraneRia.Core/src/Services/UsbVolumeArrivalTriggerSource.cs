using System;
using System.Management;

namespace DraneRia.Core.Services {
    /// <summary>
    /// Raises <see cref="Fired"/> with trigger type <c>OnUsbConnect</c> when a volume
    /// arrives, via the WMI query <see cref="WqlQuery"/>.
    ///
    /// The dispatch path only needs the trigger type; <see cref="LastDriveName"/> is
    /// captured purely for diagnostics.
    /// </summary>
    public sealed class UsbVolumeArrivalTriggerSource : IEventTriggerSource, IDisposable {
        // Filtered to EventType 2 (device arrival): an unfiltered Win32_VolumeChangeEvent
        // subscription also fires on configuration changes, removal and docking.
        public const string WqlQuery = "SELECT * FROM Win32_VolumeChangeEvent WHERE EventType = 2";

        private readonly object _gate = new object();
        private ManagementEventWatcher _watcher;
        private bool _disposed;

        public string TriggerType => "OnUsbConnect";

        public event EventHandler Fired;

        /// <summary>
        /// The most recently arrived volume's <c>DriveName</c> (e.g. <c>"E:\"</c>),
        /// for diagnostics only.
        /// </summary>
        public string LastDriveName { get; private set; }

        /// <summary>True while the WMI subscription is alive. Exposed for tests and
        /// diagnostics, not for any dispatch decision.</summary>
        public bool IsListening {
            get { lock (_gate) return _watcher != null; }
        }

        /// <summary>
        /// Subscribes to <see cref="WqlQuery"/>. Idempotent, and a no-op once disposed.
        /// Throws if WMI is unavailable on this machine — the coordinator catches that
        /// and disables only this source.
        /// </summary>
        public void Start() {
            lock (_gate) {
                // Repeat Start calls keep the existing watcher instead of opening a second WMI
                // subscription.
                if (_disposed || _watcher != null) {
                    return;
                }
                ManagementEventWatcher watcher = new ManagementEventWatcher(new WqlEventQuery(WqlQuery));
                // Hook before Start(): events arrive on a WMI-owned thread as soon as the
                // watcher is running.
                watcher.EventArrived += OnEventArrived;
                try {
                    // Start throws when WMI cannot be reached; the watcher is torn down before
                    // rethrowing so nothing is left half-subscribed.
                    watcher.Start();
                } catch {
                    watcher.EventArrived -= OnEventArrived;
                    watcher.Dispose();
                    throw;
                }
                // Assigned only after a successful start, so IsListening never reports a watcher
                // that is not running.
                _watcher = watcher;
            }
        }

        /// <summary>
        /// Captures <c>DriveName</c> (diagnostics only) and fires <see cref="Fired"/>
        /// — unless this source is already disposed.
        /// </summary>
        private void OnEventArrived(object sender, EventArrivedEventArgs e) {
            try {
                // Property lookup can throw ManagementException when the event lacks DriveName;
                // that must not stop the firing.
                LastDriveName = e.NewEvent?["DriveName"] as string;
            } catch (ManagementException) {
                LastDriveName = null;
            }
            // Checked without the lock; an event already past this line while Dispose runs may
            // still reach the cleared Fired, which the null-conditional tolerates.
            if (!_disposed) {
                Fired?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Stops and disposes the WMI watcher and clears <see cref="Fired"/>, so an
        /// in-flight event on WMI's delivery thread cannot fire after this returns.
        /// </summary>
        public void Dispose() {
            lock (_gate) {
                if (_disposed) {
                    return;
                }
                _disposed = true;
                if (_watcher != null) {
                    // Stopped before unhooking so delivery ends before the handler is removed.
                    _watcher.Stop();
                    _watcher.EventArrived -= OnEventArrived;
                    _watcher.Dispose();
                    _watcher = null;
                }
                Fired = null;
            }
        }
    }
}
