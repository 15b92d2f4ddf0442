using System.Diagnostics;
using CaptainsDeck.Core.Models;
using CaptainsDeck.Core.Sorting;
using CaptainsDeck.Core.Vfs;

namespace CaptainsDeck.Core.Panes;

/// <summary>
/// One tab of a pane: a location, the provider that lists it, the list model showing it, and the
/// back/forward history. Listing runs off the calling thread; the model is updated on it.
/// </summary>
public sealed class PaneTab
{
    private static int s_nextId;

    private readonly ProviderRegistry _registry;
    private readonly Stack<string> _back = new();
    private readonly Stack<string> _forward = new();
    private IReadOnlyList<FileItem> _raw = [];
    private Dictionary<string, long>? _folderSizes;
    private CancellationTokenSource? _listing;
    private bool _showHidden;

    /// <summary>The sort remembered for a folder, or null to keep the tab's current one.</summary>
    public static Func<string, SortSpec?>? SortForFolder { get; set; }

    /// <summary>The hidden-files state remembered for a folder, or null to keep the tab's current one.</summary>
    public static Func<string, bool?>? HiddenForFolder { get; set; }

    /// <summary>Told when the user sorts a folder, so the sort can be remembered for it.</summary>
    public static Action<string, SortSpec>? FolderSorted { get; set; }

    public PaneTab(ProviderRegistry registry, bool showHidden = false)
    {
        _registry = registry;
        _showHidden = showHidden;
        // Every applied sort is the user's (navigation applies a sort without this event).
        Model.SortChangedByUser += sort => { if (Path.Length > 0) FolderSorted?.Invoke(Path, sort); };
    }

    /// <summary>Tells tabs apart for closing, unique for the process.</summary>
    public int Id { get; } = Interlocked.Increment(ref s_nextId);

    /// <summary>The location shown, or last tried when <see cref="LastError"/> is set.</summary>
    public string Path { get; private set; } = "";

    /// <summary>The provider of <see cref="Path"/>; set by the first navigation, which every new tab gets at once.</summary>
    public IZenithProvider Provider { get; private set; } = null!;

    public FileListModel Model { get; } = new();

    /// <summary>Why the last listing failed; null after a good one.</summary>
    public string? LastError { get; private set; }

    /// <summary>How long the provider took to list the location last time, in ms.</summary>
    public double LastListMs { get; private set; }

    public string Title => Provider is null ? Path : Provider.GetDisplayName(Path);

    /// <summary>Opens <paramref name="path"/>, putting the cursor on <paramref name="select"/> when it is there.</summary>
    public async Task NavigateAsync(string path, string? select = null)
    {
        string from = Path;
        bool moved = !string.Equals(path, from, StringComparison.Ordinal);
        // Only a real move goes into the history, and a failed one too, so Back leaves the error.
        if (await LoadAsync(path, select, -1, moved) && moved && from.Length > 0) { _back.Push(from); _forward.Clear(); }
    }

    /// <summary>
    /// Lists the location again. The cursor stays on <paramref name="select"/> (or the entry it was on);
    /// when that entry is gone it goes to <paramref name="cursor"/>, the index where it was.
    /// </summary>
    public Task RefreshAsync(string? select = null, int cursor = -1)
        => Path.Length == 0 ? Task.CompletedTask : LoadAsync(Path, select ?? Model.CursorItem?.Name, cursor, false);

    /// <summary>Opens the parent folder with the cursor on the folder just left.</summary>
    public Task GoUpAsync()
        => Provider?.GetParent(Path) is { } parent ? NavigateAsync(parent, ChildName(Path)) : Task.CompletedTask;

    public async Task GoBackAsync()
    {
        if (_back.Count == 0) return;
        string from = Path, to = _back.Pop();
        if (await LoadAsync(to, ChildName(from), -1, true)) _forward.Push(from);
    }

    public async Task GoForwardAsync()
    {
        if (_forward.Count == 0) return;
        string from = Path, to = _forward.Pop();
        if (await LoadAsync(to, ChildName(from), -1, true)) _back.Push(from);
    }

    /// <summary>Sorts the listing; the sort is remembered for this folder like any user sort.</summary>
    public Task SetSortAsync(SortSpec sort) => Model.SetSortAsync(sort);

    /// <summary>Shows or hides hidden entries, from the listing already read.</summary>
    public async Task SetShowHiddenAsync(bool show)
    {
        _showHidden = show;
        var raw = _raw;
        var sort = Model.Sort;
        var (items, ms) = await Task.Run(() => (FileListModel.Prepare(raw, sort, show, out double m), m));
        if (raw == _raw) Model.SetPrepared(items, sort, show, ms);
    }

    /// <summary>Measured folder sizes by name; the next listing of this folder shows them.</summary>
    public void SetFolderSizes(Dictionary<string, long> sizes) => _folderSizes = sizes;

    /// <summary>Lists <paramref name="path"/> into the model; false when a newer load overtook this one.</summary>
    private async Task<bool> LoadAsync(string path, string? select, int cursor, bool newPlace)
    {
        // A newer load makes this one's result stale; its listing is cancelled.
        _listing?.Cancel();
        var cts = _listing = new CancellationTokenSource();
        if (newPlace) _folderSizes = null;
        var sort = newPlace ? SortForFolder?.Invoke(path) ?? Model.Sort : Model.Sort;
        bool showHidden = newPlace ? HiddenForFolder?.Invoke(path) ?? _showHidden : _showHidden;
        var sizes = _folderSizes;

        IZenithProvider? provider = null;
        string? error = null;
        IReadOnlyList<FileItem> raw = [];
        FileItem[] items = [];
        double listMs = 0, sortMs = 0;
        try
        {
            provider = _registry.Resolve(path);
            (raw, items, listMs, sortMs) = await Task.Run(() =>
            {
                var sw = Stopwatch.StartNew();
                var listed = provider.List(path, cts.Token);
                double ms = sw.Elapsed.TotalMilliseconds;
                var rows = new List<FileItem>(listed.Count + 1);
                if (provider.GetParent(path) is { } parent) rows.Add(FileItem.ParentEntry(parent));
                foreach (var it in listed)
                    rows.Add(it.IsDirectory && sizes != null && sizes.TryGetValue(it.Name, out long size) ? WithSize(it, size) : it);
                var prepared = FileListModel.Prepare(rows, sort, showHidden, out double s);
                return ((IReadOnlyList<FileItem>)rows, prepared, ms, s);
            }, cts.Token);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested) { return false; }
        catch (Exception ex) when (ex is not OutOfMemoryException) { error = ex.Message; }
        if (cts != _listing) return false;

        Path = path;
        if (provider != null) Provider = provider;
        LastError = error;
        _showHidden = showHidden;
        if (error != null)
        {
            // What is shown no longer belongs to the tab's location; only the way up stays.
            raw = provider?.GetParent(path) is { } up ? [FileItem.ParentEntry(up)] : [];
            items = [.. raw];
        }
        else LastListMs = listMs;
        _raw = raw;
        Model.SetPrepared(items, sort, showHidden, sortMs, select);
        // The entry asked for is gone: the cursor stays near where it was instead of jumping to the top.
        if (cursor >= 0 && select != null && !string.Equals(Model.CursorItem?.Name, select, StringComparison.OrdinalIgnoreCase))
            Model.SetCursor(cursor);
        return true;
    }

    private static FileItem WithSize(FileItem it, long size)
        => new(it.Name, it.FullPath, it.IsDirectory, size, it.ModifiedUtc, it.Attributes, it.IsHidden)
        {
            CreatedUtc = it.CreatedUtc,
            AccessedUtc = it.AccessedUtc,
            HasFolderSize = true,
        };

    /// <summary>The name a folder has in its parent's listing.</summary>
    private static string? ChildName(string path)
    {
        string trimmed = path.TrimEnd('\\', '/');
        string name = System.IO.Path.GetFileName(trimmed);
        return name.Length > 0 ? name : null;
    }
}
