using System.Collections.Concurrent;
using CaptainsDeck.Core.Models;
using CaptainsDeck.Core.Search;
using CaptainsDeck.Providers.Archives;

namespace CaptainsDeck.Providers.Search;

/// <summary>
/// One running (or finished) search. It owns the cancellation and the results, and
/// reports back through events the UI marshals onto its own thread.
/// </summary>
public sealed class SearchJob
{
    /// <summary>
    /// _hits is guarded by _lock and _watchers by its own lock, so watchers are never called while
    /// the hits lock is held.
    /// </summary>
    private readonly List<SearchHit> _hits = new();
    private readonly object _lock = new();
    private readonly List<Action> _watchers = new();  // (all access under a lock on the list itself)
    private readonly CancellationTokenSource _cts = new();
    private DateTime _start = DateTime.UtcNow;
    private DateTime? _end;
    private long _lastNotify;

    public SearchJob(int id, SearchOptions options)
    {
        Id = id;
        Options = options;
    }

    public int Id { get; }
    public SearchOptions Options { get; }
    public bool Running { get; private set; }
    public string? Error { get; private set; }
    public string? CurrentFolder { get; private set; }
    public event Action? Finished;
    public int Count { get { lock (_lock) return _hits.Count; } }
    /// <summary>
    /// While _end is null the elapsed time keeps growing from the last Start.
    /// </summary>
    public TimeSpan Elapsed => (_end ?? DateTime.UtcNow) - _start;

    public IReadOnlyList<SearchHit> Hits
    {
        // A copy is returned so callers can enumerate it without holding the lock.
        get { lock (_lock) return _hits.ToList(); }
    }

    public SearchHit? HitFor(string path)
    {
        // The comparison ignores case, and the first of any duplicate paths wins.
        lock (_lock) return _hits.FirstOrDefault(h => string.Equals(h.Item.FullPath, path, StringComparison.OrdinalIgnoreCase));
    }

    internal void Start()
    {
        Running = true;
        _start = DateTime.UtcNow;
        _ = Task.Run(async () =>
        {
            try
            {
                // A root containing "://" is taken as a remote server. Anything else is a local
                // path.
                if (Options.Root.Contains("://", StringComparison.Ordinal))
                    await RemoteSearch.RunAsync(Options, Add, f => CurrentFolder = f, _cts.Token);
                else
                    await FileSearch.RunAsync(Options, Add, f => CurrentFolder = f, _cts.Token,
                        // An archive is searched as the folder it says it is:
                        // names, sizes and the text inside, each found file
                        // carrying the whole archive path.
                        path => Archives.Archives.ProviderFor(path)?.AllFiles(path));
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
                { Error = ex.Message; }
            finally
            {
                // State is settled before Notify and Finished, so watchers see the final count and
                // Running false.
                Running = false;
                _end = DateTime.UtcNow;
                CurrentFolder = null;
                Notify();
                Finished?.Invoke();
            }
        });
    }

    private void Add(SearchHit hit)
    {
        lock (_lock)
        {
            // At 100,000 hits the whole search is cancelled, and further hits are dropped.
            if (_hits.Count >= SearchProvider.MaxResults) { _cts.Cancel(); return; }
            _hits.Add(hit);
        }
        // Watchers are woken a few times a second while results arrive, not once a file.
        long now = Environment.TickCount64;
        // Hits that arrive within 250 ms of a notice are shown by a later notice or by the final
        // Notify.
        if (now - Interlocked.Read(ref _lastNotify) > 250) { Interlocked.Exchange(ref _lastNotify, now); Notify(); }
    }

    private void Notify()
    {
        Action[] watchers;
        // Callbacks run outside the lock, so a watcher may unwatch from inside its own callback.
        lock (_watchers) watchers = _watchers.ToArray();  // snapshot before invoking
        foreach (var w in watchers) w();
    }

    /// <summary>Each window watches its own search; closing it stops the notifications.</summary>
    internal IDisposable AddWatcher(Action onChange)
    {
        lock (_watchers) _watchers.Add(onChange);
        // The first call runs on the thread pool, never on the caller's thread.
        _ = Task.Run(onChange);  // fill the window from results already found
        return new Unwatch(this, onChange);
    }

    private sealed class Unwatch : IDisposable
    {
        public Unwatch(SearchJob job, Action onChange) { _job = job; _onChange = onChange; }
        private readonly SearchJob _job;
        private readonly Action _onChange;
        public void Dispose() { lock (_job._watchers) _job._watchers.Remove(_onChange); }
    }

    public void Cancel() => _cts.Cancel();
}
