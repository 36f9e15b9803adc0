using System;
using System.Collections.Generic;
using System.Linq;
using DraneRia.Core.Models;

namespace DraneRia.Core.Services.DataGuardian;

/// <summary>
/// Per-folder anomaly detector for one watched folder of a job.
/// Detects honeypot tampering, extension-change bursts, mass modification and
/// entropy spikes.
/// </summary>
public sealed class DataGuardianFolderMonitor
{
    /// <summary>
    /// Detection windows are sliding: entries older than a window are pruned, so a count is the
    /// number of distinct paths touched within it.
    /// </summary>
    public readonly static TimeSpan ExtensionBurstWindow = TimeSpan.FromSeconds(60);
    public readonly static TimeSpan MassModificationWindow = TimeSpan.FromSeconds(60);
    public readonly static TimeSpan RecentlyCreatedWindow = TimeSpan.FromMinutes(5);

    /// <summary>
    /// The folder's own modification rate must also reach this multiple of its learned
    /// baseline before a mass-modification burst is reported. Otherwise a busy-but-routine
    /// authoring folder (CAD renderers, editors holding lockfiles, formats written weekly)
    /// would fire on every revision save. An established baseline and the
    /// <c>MassModificationThreshold</c> must both be exceeded.
    /// </summary>
    public const double BaselineSpikeMultiplier = 3.0;

    /// <summary>
    /// Exponential smoothing weight per minute: new = 0.8 * old + 0.2 * observed. With a baseline
    /// of 10 and a minute of 40 changes, the baseline becomes 16.
    /// </summary>
    private const double BaselineSmoothing = 0.2;
    /// <summary>
    /// Caps every per-path map so an event storm cannot grow memory without bound. Once full, new
    /// paths are dropped (or the entropy map is cleared).
    /// </summary>
    private const int MaxTrackedPaths = 50000;
    private const int SamplePathsPerSignal = 25;

    private readonly Func<DataGuardianSettings> _settings;
    private readonly Func<string, bool> _isHoneypotPath;
    private readonly Func<string, bool> _isHoneypotIntact;
    private readonly Func<DateTime> _utcNow;
    private readonly object _gate = new object();

    private readonly Dictionary<string, DateTime> _extensionChanges = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTime> _modified = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTime> _recentlyCreated = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, double> _lastEntropy = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

    private DateTime? _lastExtensionSignalUtc;
    private DateTime? _lastMassSignalUtc;
    private DateTime? _lastPruneUtc;

    // Minute-bucket baseline of this folder's normal modification rate.
    private DateTime _minuteStartUtc;
    private int _minuteCount;
    private double _baselinePerMinute;

    /// <summary>
    /// The constructor reads the clock once to start the first baseline minute, so utcNow must be
    /// usable before construction finishes.
    /// </summary>
    public DataGuardianFolderMonitor(int jobId, string folderPath,
        Func<DataGuardianSettings> settings,
        Func<string, bool> isHoneypotPath, Func<string, bool> isHoneypotIntact, Func<DateTime> utcNow)
    {
        JobId = jobId;
        FolderPath = folderPath;
        _settings = settings;
        _isHoneypotPath = isHoneypotPath;
        _isHoneypotIntact = isHoneypotIntact;
        _utcNow = utcNow;
        _minuteStartUtc = utcNow();
    }

    public int JobId { get; }
    public string FolderPath { get; }

    /// <summary>The folder's learned normal modification rate (changes per minute).</summary>
    public double BaselinePerMinute
    {
        get { lock (_gate) return _baselinePerMinute; }
    }

    /// <summary>
    /// Called for every watcher event under this folder (paths are full file system paths).
    /// Returns the signals the event produced (usually none).
    /// </summary>
    public IReadOnlyList<DataGuardianSignal> OnFileEvent(GuardFileEventKind kind, string fullPath,
        string? oldFullPath, bool isDirectory, out bool needsEntropySample)
    {
        needsEntropySample = false;
        var signals = new List<DataGuardianSignal>();
        var settings = _settings();

        // ---- Honeypot tripwire -------------------------------------------------
        var honeypotRef = _isHoneypotPath(fullPath) ? fullPath
            : (oldFullPath != null && _isHoneypotPath(oldFullPath)) ? oldFullPath
            : null;
        if (honeypotRef != null)
        {
            var honeypotSignal = HoneypotSignal(kind, honeypotRef, fullPath, oldFullPath);
            if (honeypotSignal != null) signals.Add(honeypotSignal);
            return signals;   // decoys never feed the normal detectors
        }

        lock (_gate)
        {
            var now = _utcNow();
            // Pruning runs before the event is tracked, so the burst checks below count only
            // entries inside their windows.
            Prune(now);
            // The baseline rolls before this event is counted, so the event lands in the current
            // minute and not in one already folded in.
            RollBaseline(now);

            switch (kind)
            {
                case GuardFileEventKind.Created:
                    // Recording the creation keeps later edits and renames of this file out of the
                    // mass-modification count for five minutes.
                    Track(_recentlyCreated, fullPath, now);
                    // A new file whose name carries an appended unfamiliar extension counts the
                    // same as a rename to one, for tools that write a copy instead of renaming.
                    if (!isDirectory && FileExtensionCatalog.HasAppendedUnfamiliarExtension(System.IO.Path.GetFileName(fullPath)))
                        Track(_extensionChanges, fullPath, now);
                    needsEntropySample = !isDirectory;
                    break;

                case GuardFileEventKind.Changed:
                    if (!isDirectory)
                    {
                        CountModification(fullPath, now);
                        needsEntropySample = true;
                    }
                    break;

                case GuardFileEventKind.Deleted:
                    CountModification(fullPath, now);
                    // A deleted file's entropy history is dropped so a later file at the same path
                    // is judged on its own.
                    _lastEntropy.Remove(fullPath);
                    break;

                case GuardFileEventKind.Renamed:
                    // The old path is the one whose existing file changed; a new path alone could
                    // be a file just created.
                    CountModification(oldFullPath ?? fullPath, now);
                    if (oldFullPath != null && _lastEntropy.TryGetValue(oldFullPath, out var oldEntropy))
                    {
                        _lastEntropy.Remove(oldFullPath);
                        // The entropy history follows the file to its new name, so an
                        // encrypt-then-rename still compares against the pre-encryption value.
                        _lastEntropy[fullPath] = oldEntropy;
                    }
                    if (!isDirectory && IsExtensionChangeToUnfamiliar(oldFullPath, fullPath))
                        Track(_extensionChanges, fullPath, now);
                    break;
            }

            var burst = CheckExtensionBurst(settings, now);
            if (burst != null) signals.Add(burst);

            var mass = CheckMassModification(settings, now);
            if (mass != null) signals.Add(mass);
        }

        return signals;
    }

    /// <summary>Feeds a content entropy sample; returns an entropy-spike signal when the sample stands on its own.</summary>
    public DataGuardianSignal? OnEntropySample(string fullPath, double? entropy)
    {
        // Null means no sample could be taken. Decoys are handled by the tripwire and never feed
        // entropy history.
        if (entropy == null || _isHoneypotPath(fullPath)) return null;
        var threshold = _settings().EntropyThreshold;

        lock (_gate)
        {
            var hadPrevious = _lastEntropy.TryGetValue(fullPath, out var previous);
            // Clearing the whole map at the cap loses all history, and those files are then judged
            // by extension only.
            if (_lastEntropy.Count >= MaxTrackedPaths) _lastEntropy.Clear();
            _lastEntropy[fullPath] = entropy.Value;

            // The sample is stored before this check, so a low reading still becomes the
            // "previous" value for the next sample.
            if (entropy.Value < threshold) return null;

            // An encrypted version of an already-known file jumps from textual/office
            // entropy to near-random - unmistakable on its own. Files without history are
            // judged by extension instead: only formats that are typically low-entropy count.
            var standAlone = hadPrevious
                ? previous < threshold
                : FileExtensionCatalog.IsTypicallyLowEntropy(System.IO.Path.GetExtension(fullPath));
            if (!standAlone) return null;

            var before = hadPrevious ? $"{previous:0.00}" : $"typical for a {System.IO.Path.GetExtension(fullPath)} file";
            return new DataGuardianSignal("EntropySpike",
                $"A file's content jumped to near-random entropy ({entropy.Value:0.00} bits/byte; threshold {threshold:0.0#}; before: {before}) — characteristic of encryption. File: {fullPath}",
                new[] { fullPath });
        }
    }

    // -------------------------------------------------------------------------

    private DataGuardianSignal? HoneypotSignal(GuardFileEventKind kind, string honeypotPath,
        string fullPath, string? oldFullPath)
    {
        switch (kind)
        {
            case GuardFileEventKind.Created:
                // Honeypots are (re)placed by Dorrarel itself; creating decoys is not an alert.
                return null;

            case GuardFileEventKind.Changed:
                // A decoy rewritten with its own original content (a scanner's content
                // sniffing, or an editor that re-saves unchanged content) is not
                // tampering and must not raise an alert.
                if (_isHoneypotIntact(honeypotPath)) return null;
                return new DataGuardianSignal("HoneypotTriggered",
                    "A decoy (honeypot) file was modified — nothing legitimate edits these files. File: " + honeypotPath,
                    new[] { honeypotPath });

            case GuardFileEventKind.Deleted:
                return new DataGuardianSignal("HoneypotTriggered",
                    "A decoy (honeypot) file was deleted — nothing legitimate removes these files. File: " + honeypotPath,
                    new[] { honeypotPath });

            default:
                return new DataGuardianSignal("HoneypotTriggered",
                    "A decoy (honeypot) file was renamed (" +
                    System.IO.Path.GetFileName(oldFullPath ?? honeypotPath) + " → " + System.IO.Path.GetFileName(fullPath) +
                    ") — nothing legitimate renames these files.",
                    oldFullPath != null ? new[] { oldFullPath, fullPath } : new[] { fullPath });
        }
    }

    private static bool IsExtensionChangeToUnfamiliar(string? oldFullPath, string newFullPath)
    {
        var newExt = System.IO.Path.GetExtension(newFullPath);
        var oldExt = oldFullPath != null ? System.IO.Path.GetExtension(oldFullPath) : string.Empty;
        // Extensions compare case-insensitively: renaming ".DOC" to ".doc" is not an extension
        // change.
        if (string.Equals(oldExt, newExt, StringComparison.OrdinalIgnoreCase)) return false;   // rename without extension change
        return FileExtensionCatalog.IsUnfamiliar(newExt);
    }

    /// <summary>
    /// Counts an event against "existing files were modified, renamed or deleted" which
    /// is the mass-modification / ransomware signature. Recently created files are not
    /// counted.
    /// </summary>
    private void CountModification(string path, DateTime now)
    {
        // Files created within the recent-created window are never counted, even when later
        // deleted or renamed.
        if (_recentlyCreated.ContainsKey(path)) return;   // created and immediately edited
        // Only the first touch of a path in the window adds to the baseline minute, so repeated
        // saves of one file count once.
        if (!_modified.ContainsKey(path)) _minuteCount++;
        Track(_modified, path, now);
    }

    private DataGuardianSignal? CheckExtensionBurst(DataGuardianSettings settings, DateTime now)
    {
        if (_extensionChanges.Count < settings.ExtensionBurstThreshold) return null;
        // At most one burst signal per window. The tracked changes are not cleared, so a sustained
        // burst reports again each window.
        if (_lastExtensionSignalUtc is { } last && now - last < ExtensionBurstWindow) return null;
        _lastExtensionSignalUtc = now;

        // The oldest paths are sampled first, to show where the burst began.
        var paths = _extensionChanges.OrderBy(p => p.Value).Select(p => p.Key).Take(SamplePathsPerSignal).ToList();
        var sampleExtensions = string.Join(", ", paths.Select(System.IO.Path.GetExtension).Distinct(StringComparer.OrdinalIgnoreCase).Take(5));
        return new DataGuardianSignal("ExtensionBurst",
            $"{_extensionChanges.Count} files were renamed to unfamiliar extensions ({sampleExtensions}) within {ExtensionBurstWindow.TotalSeconds:0} seconds (threshold {settings.ExtensionBurstThreshold}).",
            paths);
    }

    private DataGuardianSignal? CheckMassModification(DataGuardianSettings settings, DateTime now)
    {
        var count = _modified.Count;
        var spikeFloor = BaselineSpikeMultiplier * _baselinePerMinute;
        // Both floors must be reached. With a baseline of 12 per minute and a threshold of 20, 36
        // distinct files are needed.
        if (count < settings.MassModificationThreshold || count < spikeFloor) return null;
        if (_lastMassSignalUtc is { } last && now - last < MassModificationWindow) return null;
        _lastMassSignalUtc = now;

        // Unlike the extension burst, the most recent paths are sampled here.
        var paths = _modified.OrderByDescending(p => p.Value).Select(p => p.Key).Take(SamplePathsPerSignal).ToList();
        return new DataGuardianSignal("MassModification",
            $"{count} existing files were modified, renamed or deleted within {MassModificationWindow.TotalSeconds:0} seconds (threshold {settings.MassModificationThreshold}; this folder's usual rate is about {_baselinePerMinute:0.#} per minute).",
            paths);
    }

    /// <summary>
    /// Folds the minutes that elapsed since the last observation into the baseline, so a
    /// newly quiet folder decays its learned rate instead of keeping a stale maximum.
    /// </summary>
    private void RollBaseline(DateTime now)
    {
        // Only whole minutes are folded; the remainder stays in the current bucket because the
        // start advances by whole minutes.
        var elapsedMinutes = (int)Math.Floor((now - _minuteStartUtc).TotalMinutes);
        if (elapsedMinutes <= 0) return;
        // Folding stops at 60 minutes, since each empty minute multiplies the baseline by 0.8 and
        // 60 of them leave about 1.5e-6 of it.
        for (var i = 0; i < Math.Min(elapsedMinutes, 60); i++)
        {
            // The stored count belongs to the first elapsed minute; every minute after it saw no
            // events.
            var observed = i == 0 ? _minuteCount : 0;   // later minutes were empty
            _baselinePerMinute = (1 - BaselineSmoothing) * _baselinePerMinute
                + BaselineSmoothing * observed;
        }
        _minuteCount = 0;
        _minuteStartUtc = _minuteStartUtc.AddMinutes(elapsedMinutes);
    }

    private void Prune(DateTime now)
    {
        // A prune is a full pass over the maps. Under a storm (thousands of events
        // per second) re-pruning on every event would make each one cost a
        // whole-map scan; once a quarter-second is plenty since detection is
        // minute-granular.
        if (_lastPruneUtc is { } last && now >= last && now - last < TimeSpan.FromMilliseconds(250)) return;
        _lastPruneUtc = now;
        PruneOlderThan(_extensionChanges, now - ExtensionBurstWindow);
        PruneOlderThan(_modified, now - MassModificationWindow);
        PruneOlderThan(_recentlyCreated, now - RecentlyCreatedWindow);
    }

    private static void PruneOlderThan(Dictionary<string, DateTime> map, DateTime cutoff)
    {
        if (map.Count == 0) return;
        var stale = map.Where(p => p.Value < cutoff).Select(p => p.Key).ToList();
        foreach (var key in stale) map.Remove(key);
    }

    private static void Track(Dictionary<string, DateTime> map, string path, DateTime now)
    {
        // A path already tracked can still refresh its time when the map is full.
        if (map.Count >= MaxTrackedPaths && !map.ContainsKey(path)) return;   // bounded maps
        map[path] = now;
    }
}
