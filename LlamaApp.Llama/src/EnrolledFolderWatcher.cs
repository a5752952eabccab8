using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LlamaApp.Common;

namespace LlamaApp.Llama;

/// <summary>
/// Watches the top folders for file and folder additions, removals, and renames, debouncing bursts
/// into one <c>onChanged</c> call - so a model being copied into a folder shows up in the GUI by itself.
/// Creates no files of its own, so the watch can't feed back on itself.
/// </summary>
public sealed class EnrolledFolderWatcher : IDisposable
{
    private readonly Func<Task> _onChanged;
    private readonly TimeSpan _quiet;
    private readonly TimeSpan _maxLatency;

    private readonly object _gate = new();
    private readonly List<FileSystemWatcher> _watchers = new();
    /// <summary>
    /// Both sets are reached only under _gate; event callbacks for Error come on watcher threads.
    /// </summary>
    private readonly HashSet<string> _unhealthy = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _watched = new(StringComparer.OrdinalIgnoreCase);
    private System.Threading.Timer? _debounce;
    private DateTime _firstDirtyUtc;
    private bool _dirty;
    private bool _disposed;

    /// <param name="folders">The top folders to watch (each one's whole tree).</param>
    /// <param name="onChanged">Called once per settled burst of file-system changes.</param>
    /// <param name="quiet">Quiet period: no change for this long ends a burst.</param>
    /// <param name="maxLatency">Maximum wait after the first change of a burst (a steady trickle must not disarm the debounce).</param>
    public EnrolledFolderWatcher(
        IEnumerable<string> folders,
        Func<Task> onChanged,
        TimeSpan? quiet = null,
        TimeSpan? maxLatency = null)
    {
        _onChanged = onChanged;
        _quiet = quiet ?? TimeSpan.FromSeconds(2);
        _maxLatency = maxLatency ?? TimeSpan.FromSeconds(10);
        Rebuild(folders);
    }

    /// <summary>Folders that are missing or whose watcher could not be created or failed.</summary>
    public IReadOnlyCollection<string> UnhealthyFolders
    {
        get { lock (_gate) { return _unhealthy.ToArray(); } }
    }

    /// <summary>
    /// Top folders currently covered by a live watcher; missing folders and folders whose watcher
    /// failed are left out.
    /// </summary>
    public IReadOnlyCollection<string> WatchedFolders
    {
        get { lock (_gate) { return _watched.ToArray(); } }
    }

    /// <summary>Replaces the watched folder set.</summary>
    public void UpdateFolders(IEnumerable<string> folders) => Rebuild(folders);

    private void Rebuild(IEnumerable<string> folders)
    {
        lock (_gate)
        {
            foreach (FileSystemWatcher w in _watchers)
            {
                // Events are turned off before unhooking and disposing, so a late callback cannot
                // mark the new set dirty for the old folders.
                w.EnableRaisingEvents = false;
                w.Created -= OnFileEvent;
                w.Deleted -= OnFileEvent;
                w.Renamed -= OnRenamed;
                w.Dispose();
            }
            _watchers.Clear();
            _watched.Clear();
            _unhealthy.Clear();

            // Deduplication ignores case but not trailing separators or relative forms, so "X" and
            // "X\" still get two watchers.
            foreach (string folder in folders.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(folder))
                    continue;
                if (!Directory.Exists(folder))
                {
                    MarkUnhealthy(folder, null, missing: true);
                    continue;
                }
                try
                {
                    FileSystemWatcher w = new(folder)
                    {
                        IncludeSubdirectories = true,
                        // File and directory names: a folder of models moved or deleted as a whole
                        // must notify too.
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName,
                    };
                    w.Created += OnFileEvent;
                    w.Deleted += OnFileEvent;
                    w.Renamed += OnRenamed;
                    // An Error event such as a buffer overflow only marks the folder unhealthy;
                    // the watcher stays in _watchers and is not restarted until the next Rebuild.
                    w.Error += (_, args) => MarkUnhealthy(folder, args.GetException());
                    w.EnableRaisingEvents = true;
                    _watchers.Add(w);
                    _watched.Add(folder);
                }
                catch (Exception ex)
                {
                    MarkUnhealthy(folder, ex);
                }
            }
        }
    }

    /// <summary>
    /// Editor and transfer scratch names: these churn constantly and should not wake the model
    /// scanner. Only has an effect in event handlers; the watch itself still sees everything.
    /// </summary>
    internal static bool IsNoiseName(string name)
    {
        if (string.IsNullOrEmpty(name))
            return false;
        // .NET reports paths relative to the root: only the last segment is judged.
        name = Path.GetFileName(name);
        // Model files always count, even one named like "~x.gguf".
        if (name.EndsWith(".gguf", StringComparison.OrdinalIgnoreCase))
            return false;
        return name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)
            || name.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase)
            || name.Equals(".DS_Store", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith('~')
            || name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".temp", StringComparison.OrdinalIgnoreCase);
    }

    private void OnFileEvent(object sender, FileSystemEventArgs e)
    {
        // Created and Deleted only mark dirty; which file changed does not matter because the scan
        // reruns in full.
        if (!IsNoiseName(e.Name))
            MarkDirty();
    }

    private void OnRenamed(object sender, RenamedEventArgs e)
    {
        // A rename counts when either side is not a scratch name.
        if (!IsNoiseName(e.Name) || !IsNoiseName(e.OldName))
            MarkDirty();
    }

    private void MarkUnhealthy(string folder, Exception? ex, bool missing = false)
    {
        lock (_gate)
        {
            _watched.Remove(folder);
            _unhealthy.Add(folder);
        }
        // A folder deleted after it was watched can surface as an ArgumentException and is then
        // reported as not present.
        if (missing || ex is ArgumentException)
            Log.Warn("model folder not present; not watching it: " + folder);
        else
            Log.Warn(ex!, "model folder watcher failed; falling back to refresh-on-open: " + folder);
    }

    /// <summary>Coalesces a burst: restart the quiet timer per event, but never wait past <c>_maxLatency</c> from the burst's first event.</summary>
    private void MarkDirty()
    {
        lock (_gate)
        {
            if (_disposed)
                return;
            if (!_dirty)
            {
                _dirty = true;
                _firstDirtyUtc = DateTime.UtcNow;
            }
            // Example: quiet 2 s, max 10 s, first event at t=0 and another at t=9: the wait is
            // min(2, 1) = 1 s, so the flush comes at t=10 even if events keep arriving.
            TimeSpan toWait = _maxLatency - (DateTime.UtcNow - _firstDirtyUtc);
            if (toWait > _quiet)
                toWait = _quiet;
            if (toWait < TimeSpan.Zero)
                toWait = TimeSpan.Zero;
            // The timer is created once and then only re-armed; a one-shot period means each
            // Change schedules a single Flush.
            _debounce ??= new System.Threading.Timer(_ => Flush(), null,
                System.Threading.Timeout.InfiniteTimeSpan, System.Threading.Timeout.InfiniteTimeSpan);
            _debounce.Change(toWait, System.Threading.Timeout.InfiniteTimeSpan);
        }
    }

    private void Flush()
    {
        lock (_gate)
        {
            if (_disposed || !_dirty)
                return;
            // Clearing the flag under the lock lets events during the handler start a new burst,
            // instead of being lost.
            _dirty = false;
        }
        // The handler runs outside the lock and is not awaited, so a slow refresh never blocks the
        // watcher callbacks; two handlers can overlap if a burst ends while the last one is still
        // running.
        _ = FireAsync();
    }

    private async Task FireAsync()
    {
        try
        {
            await _onChanged();
        }
        catch (Exception ex)
        {
            Log.Warn(ex, "model folder change handler failed");
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
                return;
            _disposed = true;
            // Disposing the timer under _disposed makes a Flush already queued return without
            // firing.
            _debounce?.Dispose();
            _debounce = null;
            foreach (FileSystemWatcher w in _watchers)
            {
                w.EnableRaisingEvents = false;
                w.Dispose();
            }
            _watchers.Clear();
        }
    }
}
