using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace DraneRia.Core.Services;

/// <summary>
/// Process-wide registry of shared <see cref="FileSystemWatcher"/>s, one per normalized
/// watched folder path.
/// </summary>
/// <remarks>
/// <para>
/// One OS watch that every consumer subscribes to via leases shares watch
/// creation/destruction (and the fault recovery that goes with it) across all consumers
/// of the same folder, instead of each consumer registering its own native watch.
/// </para>
/// <para>
/// Lease semantics (centralized so consumers can't forget): each consumer gets its own
/// <see cref="FolderWatchLease"/> and releases it at end-of-life. Leases forward the
/// shared events separately (each consumer keeps its own state), and the last release
/// disposes the OS watcher. Releasing a lease is idempotent.
/// </para>
/// <para>
/// Fault recovery: a fatal <see cref="FileSystemWatcher.Error"/> (anything other than a
/// recoverable <see cref="InternalBufferOverflowException"/>) marks the shared watch
/// faulted; the next lease acquisition for that path replaces it with a fresh watcher.
/// A faulted watch also reports <see cref="FolderWatchLease.Faulted"/> so leasing
/// consumers can degrade to plain polling.
/// </para>
/// </remarks>
public sealed class SharedFolderWatcherRegistry : IDisposable
{
    private readonly object _gate = new();
    /// <summary>
    /// Keys are compared case-insensitively, so "C:\Data" and "c:\data\" share one watch after
    /// normalization.
    /// </summary>
    private readonly Dictionary<string, SharedFolderWatch> _watches = new(StringComparer.OrdinalIgnoreCase);
    private bool _disposed;

    /// <summary>Number of distinct watched paths currently held open.</summary>
    public int ActiveWatchCount
    {
        get
        {
            lock (_gate)
            {
                return _watches.Count;
            }
        }
    }

    /// <summary>Canonical registry key for a watched folder path (trimmed, trailing separators removed).</summary>
    public static string NormalizeKey(string path) =>
        path.Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>
    /// Acquires a lease on the shared watch for <paramref name="path"/>, creating the
    /// underlying watcher on first acquisition and replacing a faulted one. Throws what
    /// <see cref="FileSystemWatcher"/>'s constructor/enable throws (missing folder, no
    /// watch rights) so fallback consumers keep their graceful poll-only paths.
    /// </summary>
    public FolderWatchLease Acquire(string path)
    {
        var key = NormalizeKey(path);
        lock (_gate)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(SharedFolderWatcherRegistry));

            // A faulted watch is restarted in place, so existing leases stay attached to the same
            // SharedFolderWatch object.
            if (_watches.TryGetValue(key, out var watch))
            {
                if (watch.Faulted)
                    watch.Restart();
            }
            else
            {
                // The un-normalized path is stored on the watch; Release normalizes it again to
                // find the same key.
                watch = new SharedFolderWatch(path);
                // If the constructor throws, nothing is added to the dictionary, so a failed
                // acquisition leaves no entry behind.
                _watches[key] = watch;
            }

            return watch.AddLease(this);
        }
    }

    // Called by FolderWatchLease.Dispose; disposes and drops the shared watch when its
    // last lease is released.
    internal void Release(SharedFolderWatch watch, FolderWatchLease lease)
    {
        lock (_gate)
        {
            // Removing the entry and disposing under the gate stops a concurrent Acquire from
            // leasing a watch that is being torn down.
            if (watch.RemoveLease(lease) == 0)
            {
                _watches.Remove(NormalizeKey(watch.Path));
                watch.Dispose();
            }
        }
    }

    public void Dispose()
    {
        List<SharedFolderWatch> toDispose;
        lock (_gate)
        {
            if (_disposed)
                return;
            // Setting the flag under the gate makes any later Acquire throw, while Release of
            // remaining leases still works.
            _disposed = true;
            toDispose = new List<SharedFolderWatch>(_watches.Values);
            _watches.Clear();
        }
        // Outside the lock: dispose only quiets the OS watcher; remaining lease holders
        // simply stop receiving events.
        foreach (var watch in toDispose)
            watch.Dispose();
    }
}

/// <summary>
/// One shared native watch over a directory tree (the process-wide instance behind a
/// <see cref="SharedFolderWatcherRegistry"/> path entry). Exposes the underlying watcher's
/// event set so lease holders get what a private watcher would have: a typed
/// <c>Changed</c>/<c>Created</c>/<c>Deleted</c>/<c>Renamed</c>/<c>Error</c> surface,
/// delivered through <see cref="FolderWatchLease"/>.
/// </summary>
public sealed class SharedFolderWatch
{
    /// <summary>
    /// Modest 64 KB native buffer — larger than the default 8 KB so the watcher overflows
    /// (and raises <c>Error</c>) far less often.
    /// </summary>
    public const int WatcherBufferSize = 65536;

    private readonly List<FolderWatchLease> _leases = new();
    private FileSystemWatcher _watcher;
    /// <summary>
    /// Set only by the Disposed event of the current watcher, so disposing a replaced watcher does
    /// not mark this watch as gone.
    /// </summary>
    private volatile bool _watcherDisposed;
    private volatile bool _faulted;
    private bool _disposed;

    internal SharedFolderWatch(string path)
    {
        Path = path;
        _watcher = CreateWatcher();
    }

    /// <summary>The watched folder path (as passed at acquisition).</summary>
    public string Path { get; }

    /// <summary>How many leases are currently held over this watch (test/diagnostics hook).</summary>
    public int LeaseCount
    {
        get
        {
            lock (_leases)
            {
                return _leases.Count;
            }
        }
    }

    /// <summary>True once the shared watcher object has been disposed (fault or teardown).</summary>
    public bool IsDisposed => _watcherDisposed;

    /// <summary>
    /// True while this watch has not been disposed and the shared watcher has faulted
    /// (fatal <c>Error</c>) or stopped raising events. Events can then be lost entirely,
    /// so every lease reports this and leasing consumers must degrade to plain polling
    /// until a later acquisition replaces the watch.
    /// </summary>
    public bool Faulted => !_disposed && (_faulted || (!_watcherDisposed && !_watcher.EnableRaisingEvents));

    // Raw passthrough surface; lease holders never subscribe to these directly (that would
    // re-couple their lifetime to the shared watcher) — events only leave this class
    // through a FolderWatchLease while that lease is alive.
    internal event FileSystemEventHandler Changed;
    internal event FileSystemEventHandler Created;
    internal event FileSystemEventHandler Deleted;
    internal event RenamedEventHandler Renamed;
    internal event ErrorEventHandler Error;

    internal FolderWatchLease AddLease(SharedFolderWatcherRegistry registry)
    {
        var lease = new FolderWatchLease(registry, this);
        lock (_leases)
        {
            _leases.Add(lease);
        }
        return lease;
    }

    // Returns the remaining lease count (0 = caller should dispose this watch).
    internal int RemoveLease(FolderWatchLease lease)
    {
        lock (_leases)
        {
            _leases.Remove(lease);
            return _leases.Count;
        }
    }

    // Called by the registry under its gate when a faulted watch gets a new acquisition:
    // swap in a fresh watcher; the faulted object is disposed and never reused.
    internal void Restart()
    {
        // The new watcher is created before the old one is torn down; if creation throws, the
        // faulted watcher and its flag stay as they were.
        var fresh = CreateWatcher(); // throws if the folder is still missing/unwatchable
        var old = _watcher;
        _watcher = fresh;
        _faulted = false;
        // The old watcher's Disposed handler is detached first, so its disposal cannot flip
        // _watcherDisposed for the fresh watcher.
        DisposeWatcher(old, markDisposed: false);
    }

    private FileSystemWatcher CreateWatcher()
    {
        var watcher = new FileSystemWatcher(Path)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
            InternalBufferSize = WatcherBufferSize
        };
        watcher.Disposed += OnWatcherDisposed;
        watcher.Changed += OnChanged;
        watcher.Created += OnCreated;
        watcher.Deleted += OnDeleted;
        watcher.Renamed += OnRenamed;
        watcher.Error += OnError;
        try
        {
            // Enabling is where a missing folder or lack of rights usually surfaces; the
            // half-built watcher is disposed before the exception goes to Acquire.
            watcher.EnableRaisingEvents = true;
        }
        catch
        {
            DisposeWatcher(watcher, markDisposed: false);
            throw;
        }
        _watcherDisposed = false;
        return watcher;
    }

    private void OnWatcherDisposed(object sender, EventArgs e)
    {
        // Only the current watcher counts; a Disposed event from a watcher already swapped out by
        // Restart is ignored.
        if (ReferenceEquals(sender, _watcher))
            _watcherDisposed = true;
    }

    private void OnChanged(object sender, FileSystemEventArgs e) => Changed?.Invoke(this, e);
    private void OnCreated(object sender, FileSystemEventArgs e) => Created?.Invoke(this, e);
    private void OnDeleted(object sender, FileSystemEventArgs e) => Deleted?.Invoke(this, e);
    private void OnRenamed(object sender, RenamedEventArgs e) => Renamed?.Invoke(this, e);

    private void OnError(object sender, ErrorEventArgs e)
    {
        // An internal-buffer overflow is recoverable churn; anything else is a watcher
        // fault — mark it faulted so leasing consumers degrade to plain polling and the
        // next acquisition replaces the watcher. The Error event itself is still
        // forwarded to lease holders either way.
        if (e.GetException() is not InternalBufferOverflowException)
            _faulted = true;
        Error?.Invoke(this, e);
    }

    private void DisposeWatcher(FileSystemWatcher watcher, bool markDisposed)
    {
        try
        {
            // Raising is stopped before the handlers are detached, to limit events arriving during
            // teardown.
            watcher.EnableRaisingEvents = false;
        }
        catch (Exception ex) when (ex is ObjectDisposedException or IOException or InvalidOperationException)
        {
            // Already gone — nothing to quiet.
        }

        watcher.Changed -= OnChanged;
        watcher.Created -= OnCreated;
        watcher.Deleted -= OnDeleted;
        watcher.Renamed -= OnRenamed;
        watcher.Error -= OnError;
        // On final teardown the Disposed handler is kept so that disposing the watcher sets
        // IsDisposed.
        if (!markDisposed)
            watcher.Disposed -= OnWatcherDisposed;
        watcher.Dispose();
    }

    internal void Dispose()
    {
        // Guards against a second teardown, for example from both Release and the registry's
        // Dispose.
        if (_disposed)
            return;
        _disposed = true;
        DisposeWatcher(_watcher, markDisposed: true);
    }
}

/// <summary>
/// A consumer's handle on a shared path watch (see <see cref="SharedFolderWatcherRegistry"/>).
/// Acquire once, keep using it for the component's life, and dispose it at end-of-life.
/// </summary>
public sealed class FolderWatchLease : IDisposable
{
    private readonly SharedFolderWatcherRegistry _registry;
    private readonly SharedFolderWatch _watch;
    private int _released;

    internal FolderWatchLease(SharedFolderWatcherRegistry registry, SharedFolderWatch watch)
    {
        _registry = registry;
        _watch = watch;
        _watch.Changed += ForwardChanged;
        _watch.Created += ForwardCreated;
        _watch.Deleted += ForwardDeleted;
        _watch.Renamed += ForwardRenamed;
        _watch.Error += ForwardError;
    }

    public event FileSystemEventHandler Changed;
    public event FileSystemEventHandler Created;
    public event FileSystemEventHandler Deleted;
    public event RenamedEventHandler Renamed;
    public event ErrorEventHandler Error;

    /// <summary>The watched folder path (as passed at acquisition).</summary>
    public string Path => _watch.Path;

    /// <summary>True once <see cref="Dispose"/> has released this lease.</summary>
    public bool IsReleased => Volatile.Read(ref _released) == 1;

    /// <summary>
    /// True while the shared native watch is faulted (any lease holder, including
    /// this one, can observe it — the watch object is shared). Consumers must treat this
    /// as "no reliable events" and degrade to plain polling until they re-acquire.
    /// </summary>
    public bool Faulted => _watch.Faulted;

    /// <summary>True once the shared native watch has been disposed (fault or registry teardown).</summary>
    public bool WatcherDisposed => _watch.IsDisposed;

    /// <summary>How many OTHER leases are currently held over the shared watch (test/diagnostics hook).</summary>
    public int OtherLeaseCount => Math.Max(0, _watch.LeaseCount - (IsReleased ? 0 : 1));

    // A released lease must not receive events: the consumer has moved on (and likely
    // unsubscribed) but other lease holders may keep the shared watcher alive.
    private void ForwardChanged(object sender, FileSystemEventArgs e) { if (!IsReleased) Changed?.Invoke(this, e); }
    private void ForwardCreated(object sender, FileSystemEventArgs e) { if (!IsReleased) Created?.Invoke(this, e); }
    private void ForwardDeleted(object sender, FileSystemEventArgs e) { if (!IsReleased) Deleted?.Invoke(this, e); }
    private void ForwardRenamed(object sender, RenamedEventArgs e) { if (!IsReleased) Renamed?.Invoke(this, e); }
    private void ForwardError(object sender, ErrorEventArgs e) { if (!IsReleased) Error?.Invoke(this, e); }

    /// <summary>
    /// Releases this lease (idempotent). Drops its event subscriptions and shared-watch
    /// reference; the shared watcher disposes when the last lease is released. Must be
    /// called at end-of-life so the shared watcher can be released.
    /// </summary>
    public void Dispose()
    {
        // Exchange makes Dispose run its body once even when called concurrently; later calls do
        // nothing.
        if (Interlocked.Exchange(ref _released, 1) == 1)
            return;
        _watch.Changed -= ForwardChanged;
        _watch.Created -= ForwardCreated;
        _watch.Deleted -= ForwardDeleted;
        _watch.Renamed -= ForwardRenamed;
        _watch.Error -= ForwardError;
        // Clearing the public events drops the consumer's handlers, so a released lease keeps no
        // subscriber objects alive.
        Changed = null;
        Created = null;
        Deleted = null;
        Renamed = null;
        Error = null;
        // Release is the last step, so the shared watch is disposed only after this lease has
        // detached its handlers.
        _registry.Release(_watch, this);
    }
}
