using CaptainsDeck.Core.Models;
using CaptainsDeck.Core.Sorting;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace CaptainsDeck.Core.Panes;

/// <summary>
/// One pane's dataset: the raw snapshot and the sorted/filtered view shown to the user,
/// the cursor, the marked selection and the incremental filter. The model only permutes
/// references — it never copies <see cref="FileItem"/> instances.
/// </summary>
public sealed class FileListModel
{
    private FileItem[] _all = Array.Empty<FileItem>();
    private FileItem[] _items = Array.Empty<FileItem>();
    /// <summary>
    /// Reference equality: two instances describing the same file are separate marks. SetPrepared
    /// remaps marks by path.
    /// </summary>
    private readonly HashSet<FileItem> _marked = new(ReferenceEqualityComparer.Instance);
    private Regex? _filterRegex;
    private HashSet<FileItem>? _visualBase;
    private int _visualAnchor = -1;

    public event Action<ListChange>? Changed;

    /// <summary>The default ordering of newly created models.</summary>
    public static SortSpec InitialSort { get; set; } = SortSpec.Default;

    /// <summary>The visible (sorted + filtered) entries.</summary>
    public IReadOnlyList<FileItem> Items => _items;

    /// <summary><see cref="Items"/> as the raw array — for hot loops (rendering).</summary>
    public FileItem[] ItemsArray => _items;
    public int Count => _items.Length;
    public int CursorIndex { get; private set; }
    public FileItem? CursorItem => _items.Length == 0 ? null : _items[CursorIndex];
    public SortSpec Sort { get; private set; } = InitialSort;

    /// <summary>The adjacency layout of <see cref="Items"/> — rebuilt on every pass.</summary>
    public GroupLayout Layout { get; private set; } = GroupLayout.None;

    private void Regroup() =>
        // Grouping runs only when the sort defines a group key.
        Layout = Sort.Group == GroupBy.None || _items.Length == 0
            ? GroupLayout.None
            : new GroupLayout(new Grouper(Sort.Group, DateTime.Now).Build(_items));
    public bool ShowHidden { get; private set; }
    /// <summary>Current filter pattern; empty = no filter.</summary>
    public string Filter { get; private set; } = "";
    public bool IsVisualMode => _visualAnchor >= 0;
    public bool IsFiltered => Filter.Length > 0;
    public int UnfilteredCount => _all.Length;
    /// <summary>Duration of the last filter pass, ms.</summary>
    public double LastFilterMs { get; private set; }

    public int MarkedCount => _marked.Count;
    public long MarkedBytes { get; private set; }
    public IReadOnlyCollection<FileItem> Marked => _marked;

    /// <summary>Time of the last sort, ms.</summary>
    public double LastSortMs { get; private set; }
    /// <summary>Raised when an explicitly chosen sort has been applied.</summary>
    public event Action<SortSpec>? SortChangedByUser;

    /// <summary>
    /// The count check skips hashing when nothing is marked.
    /// </summary>
    public bool IsMarked(FileItem item) => _marked.Count != 0 && _marked.Contains(item);

    /// <summary>
    /// Filters and sorts <paramref name="raw"/> — no side effects, safe off the UI thread.
    /// Used to prepare a location change while the old listing is still on screen.
    /// </summary>
    public static FileItem[] Prepare(IReadOnlyList<FileItem> raw, SortSpec sort, bool showHidden, out double sortMs)
    {
        var visible = new List<FileItem>(raw.Count);
        foreach (var it in raw)
            if (showHidden || !it.IsHidden) visible.Add(it);
        var arr = visible.ToArray();
        var sw = Stopwatch.StartNew();
        // This touches only its arguments and locals, so it can run off the UI thread.
        Array.Sort(arr, sort.CreateComparer());
        sortMs = sw.Elapsed.TotalMilliseconds;
        return arr;
    }

    /// <summary>Applies a prepared listing (<see cref="Prepare"/>) — the quick UI-thread part.</summary>
    public void SetPrepared(FileItem[] items, SortSpec sort, bool showHidden, double sortMs, string? focusName = null)
    {
        // The cursor is restored by name, case-insensitively, because a refresh brings new
        // instances that reference lookup would miss.
        var keepCursor = focusName ?? CursorItem?.Name;
        // Marks are reference-based: after a rebuild (refresh) they are mapped by path,
        // and those no longer present simply disappear.
        var markedPaths = _marked.Count == 0 ? null
            : _marked.Select(m => m.FullPath).ToHashSet(StringComparer.OrdinalIgnoreCase);

        _all = items;
        _items = ApplyFilter(_all);
        Sort = sort;
        Regroup();
        ShowHidden = showHidden;
        LastSortMs = sortMs;
        // The visual range is index-based, and the indices no longer hold after a rebuild.
        ExitVisualModeSilently();
        _marked.Clear();
        MarkedBytes = 0;
        // Only entries visible after the filter get their marks back, so the marks stay a subset
        // of the visible entries.
        if (markedPaths != null)
            foreach (var it in _items)
                if (markedPaths.Contains(it.FullPath)) AddMark(it);
        CursorIndex = 0;
        if (keepCursor != null)
        {
            int i = Array.FindIndex(_items, it => string.Equals(it.Name, keepCursor, StringComparison.OrdinalIgnoreCase));
            if (i >= 0) CursorIndex = i;
        }
        Changed?.Invoke(new ListChange(ListChangeKind.Reset));
    }

    /// <summary>
    /// Sets new raw data by the current sorting (call on a directory change or after
    /// filling a lazy listing). Resets the cursor to the start of the list — unless
    /// <paramref name="focusName"/> (or the current cursor entry's name) remains a valid
    /// entry: then the cursor goes there. Synchronous version; on the UI thread
    /// prefer <see cref="Prepare"/> + <see cref="SetPrepared"/>.
    /// </summary>
    public void SetItems(IReadOnlyList<FileItem> raw, string? focusName = null)
    {
        var arr = Prepare(raw, Sort, ShowHidden, out var ms);
        SetPrepared(arr, Sort, ShowHidden, ms, focusName);
    }

    /// <summary>
    /// Re-sorts by <paramref name="sort"/>, keeping the cursor entry, the marks and the
    /// filter; visual mode ends.
    /// </summary>
    /// <remarks>
    /// Synchronous version for tests and small datasets; the live application goes
    /// through <see cref="SetSortAsync"/>.
    /// </remarks>
    public void SetSort(SortSpec sort)
    {
        var arr = (FileItem[])_all.Clone();
        var sw = Stopwatch.StartNew();
        Array.Sort(arr, sort.CreateComparer());
        ApplySorted(arr, sort, sw.Elapsed.TotalMilliseconds);
    }

    /// <summary>
    /// Sorting off the main thread: clone and sort happen in <see cref="Task.Run{TResult}(Func{TResult})"/>.
    /// The reference array is replaced at completion — the renderer still sees a valid snapshot.
    /// </summary>
    public async Task SetSortAsync(SortSpec sort)
    {
        // The source is captured before the await, so the check after it can see whether the
        // listing was replaced meanwhile.
        var source = _all;
        // SetSort also ends in ApplySorted, so SortChangedByUser fires on both paths.
        if (source.Length < 5_000) { SetSort(sort); return; }   // a quick sort — synchronously
        var (arr, ms) = await Task.Run(() =>
        {
            // Sorting a clone leaves the array the renderer may hold through ItemsArray untouched
            // until the swap.
            var copy = (FileItem[])source.Clone();
            var sw = Stopwatch.StartNew();
            Array.Sort(copy, sort.CreateComparer());
            return (copy, sw.Elapsed.TotalMilliseconds);
        });
        // Only a replaced _all makes this result stale. If two SetSortAsync calls overlap, both
        // capture the same source, so whichever finishes first replaces _all and the later one is
        // dropped.
        if (source != _all) return;      // the list changed meanwhile (descent/refresh) — drop it
        ApplySorted(arr, sort, ms);
    }

    private void ApplySorted(FileItem[] arr, SortSpec sort, double ms)
    {
        // Keep the cursor on the same entry (by reference).
        var keepCursor = CursorItem;
        LastSortMs = ms;
        _all = arr;
        _items = ApplyFilter(_all);
        Sort = sort;
        Regroup();
        ExitVisualModeSilently();        // the visual range is index-based — like SetPrepared
        CursorIndex = keepCursor == null
            ? 0
            : Math.Max(0, Array.IndexOf(_items, keepCursor));
        Changed?.Invoke(new ListChange(ListChangeKind.Reset));
        // An explicit sort action (both applying paths) is the user's choice — notify listeners.
        SortChangedByUser?.Invoke(sort);
    }

    /// <summary>
    /// Replaces entries by name with fresh instances (e.g. when a lazy listing is
    /// completed): order and cursor stay, while the marks and the visual base follow the
    /// new instances. Returns the number of replacements in the source array.
    /// </summary>
    public int ReplaceItems(IReadOnlyDictionary<string, FileItem> byName)
    {
        int replaced = 0;
        for (int pass = 0; pass < 2; pass++)
        {
            var arr = pass == 0 ? _all : _items;
            // With no filter both arrays are one, and a second pass would walk the same entries
            // again.
            if (pass == 1 && _items == _all) break;
            for (int i = 0; i < arr.Length; i++)
            {
                var it = arr[i];
                // The parent entry is never replaced. An identical instance is skipped, so it is
                // neither counted nor remapped.
                if (it.IsParentEntry || !byName.TryGetValue(it.Name, out var fresh) || ReferenceEquals(it, fresh)) continue;
                if (_marked.Remove(it)) { _marked.Add(fresh); if (!it.IsDirectory) MarkedBytes += fresh.Size - it.Size; }
                if (_visualBase != null && _visualBase.Remove(it)) _visualBase.Add(fresh);
                arr[i] = fresh;
                // Only the source array is counted, so an entry present in both arrays counts
                // once.
                if (pass == 0) replaced++;
            }
        }
        if (_items != _all)
            for (int i = 0; i < _items.Length; i++)
                if (!_items[i].IsParentEntry && byName.TryGetValue(_items[i].Name, out var f)) _items[i] = f;
        if (replaced > 0) Changed?.Invoke(new ListChange(ListChangeKind.Items));
        return replaced;
    }

    /// <summary>Sets the filter and re-filters (empty = filter off).</summary>
    public void SetFilter(string? text)
    {
        text ??= "";
        if (text == Filter) return;
        var keepCursor = CursorItem;
        Filter = text;
        _filterRegex = BuildRegex(text);
        _items = ApplyFilter(_all);
        Regroup();
        ExitVisualModeSilently();
        // Marks hidden by the filter are dropped: the marked set stays a subset of what is visible.
        if (_marked.Count > 0)
        {
            var visible = new HashSet<FileItem>(_items, ReferenceEqualityComparer.Instance);
            // ToList takes a snapshot first, because RemoveMark changes _marked while it would
            // still be enumerated, and a HashSet throws on that.
            foreach (var m in _marked.Where(m => !visible.Contains(m)).ToList())
                RemoveMark(m);
        }
        int i = keepCursor == null ? -1 : Array.IndexOf(_items, keepCursor);
        // If the cursor entry was filtered out, the cursor goes to the first non-parent entry. If
        // there is none, -1 is clamped to 0 below.
        if (i < 0) i = Array.FindIndex(_items, it => !it.IsParentEntry);
        CursorIndex = Math.Max(0, i);
        Changed?.Invoke(new ListChange(ListChangeKind.Reset));
    }

    public void ResetFilter() { Filter = ""; _filterRegex = null; }

    private FileItem[] ApplyFilter(FileItem[] all)
    {
        // With no filter, _items and _all are the same array. ReplaceItems relies on that
        // reference equality.
        if (Filter.Length == 0) return all;
        var sw = Stopwatch.StartNew();
        var list = new List<FileItem>();
        foreach (var it in all)
            if (it.IsParentEntry || Matches(it)) list.Add(it);
        LastFilterMs = sw.Elapsed.TotalMilliseconds;
        return list.ToArray();
    }

    private bool Matches(FileItem it)
    {
        // Without wildcards the filter is a case-insensitive substring match.
        if (_filterRegex == null) return it.Name.Contains(Filter, StringComparison.OrdinalIgnoreCase);
        return _filterRegex.IsMatch(it.Name);
    }

    private static Regex? BuildRegex(string text)
    {
        if (text.IndexOfAny(new[] { '*', '?' }) < 0) return null;
        // Regex.Escape turns * and ? into \* and \?, which become .* and . here. The anchors make
        // the whole name match, so "*.txt" gives ^.*\.txt$.
        return new Regex("^" + Regex.Escape(text).Replace("\\*", ".*").Replace("\\?", ".") + "$",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Incremental search: first <b>anchored at the beginning</b>, in a ring from
    /// <paramref name="start"/>, then, if nothing is found, a substring search in a ring
    /// from the same position. The parent entry is skipped.
    /// </summary>
    public int FindTypeAhead(string prefix, int start)
    {
        if (prefix.Length == 0 || _items.Length == 0) return -1;
        // The comparisons are ordinal, so a match needs FoldedName folded the same way as this
        // upper-invariant prefix.
        var p = prefix.ToUpperInvariant();
        int n = _items.Length;
        // Normalizes start into 0..n-1: with n=10, start=-3 gives 7 and start=23 gives 3.
        start = ((start % n) + n) % n;
        // Two phases: prefix matches first, then substring matches,
        // so "ECA" → ECA.EXE, not VECA.BAT.
        for (int phase = 0; phase < 2; phase++)
            for (int k = 0; k < n; k++)
            {
                var it = _items[(start + k) % n];
                if (it.IsParentEntry) continue;
                bool match = phase == 0
                    ? it.FoldedName.StartsWith(p, StringComparison.Ordinal)
                    : it.FoldedName.Contains(p, StringComparison.Ordinal);
                if (match) return (start + k) % n;
            }
        return -1;
    }

    /// <summary>Moves the cursor by <paramref name="delta"/> entries; <paramref name="mark"/> — toggles the marks of the entries passed over.</summary>
    public void MoveCursor(int delta, bool mark = false) => SetCursor(CursorIndex + delta, mark);
    public void MoveToStart() => SetCursor(0);
    /// <summary>
    /// On an empty list SetCursor returns early, so -1 is never stored.
    /// </summary>
    public void MoveToEnd() => SetCursor(_items.Length - 1);

    public void SetCursor(int index, bool mark = false)
    {
        if (_items.Length == 0) return;
        index = Math.Clamp(index, 0, _items.Length - 1);
        int old = CursorIndex;
        if (index == old) return;
        bool selChanged = false;
        if (mark)
        {
            // Mark with crossing: the entries the cursor passed over change selection
            int step = index > old ? 1 : -1;
            // The destination itself is not toggled: moving from 2 to 5 toggles entries 2, 3 and
            // 4. AddMark skips the parent entry, so it never becomes marked this way.
            for (int i = old; i != index; i += step) ToggleMarkInternal(_items[i]);
            selChanged = true;
        }
        CursorIndex = index;
        if (IsVisualMode) { UpdateVisualRange(old, index); selChanged = true; }
        Changed?.Invoke(new ListChange(selChanged ? ListChangeKind.Selection : ListChangeKind.Cursor, old, index));
    }

    public void ToggleMarkAtCursor(bool advance)
    {
        var cur = CursorItem;
        if (cur == null) return;
        int before = CursorIndex;
        ToggleMarkInternal(cur);
        // Advancing stops at the last entry.
        if (advance && CursorIndex < _items.Length - 1) CursorIndex++;
        Changed?.Invoke(new ListChange(ListChangeKind.Selection, before, CursorIndex));
    }

    public void SetMark(int index, bool mark)
    {
        if (index < 0 || index >= _items.Length) return;
        var it = _items[index];
        if (it.IsParentEntry || IsMarked(it) == mark) return;
        ExitVisualModeSilently();
        if (mark) AddMark(it); else RemoveMark(it);
        Changed?.Invoke(new ListChange(ListChangeKind.Selection, CursorIndex, CursorIndex));
    }

    public void MarkAll() { ExitVisualModeSilently(); _marked.Clear(); MarkedBytes = 0; foreach (var it in _items) AddMark(it); Changed?.Invoke(new ListChange(ListChangeKind.Selection)); }

    /// <summary>Marks the items matching <paramref name="predicate"/> and <b>clears the rest of the marks</b>. Returns the count marked.</summary>
    public int MarkWhere(Func<FileItem, bool> predicate)
    {
        ExitVisualModeSilently();
        _marked.Clear(); MarkedBytes = 0;
        int n = 0;
        foreach (var it in _items)
            if (!it.IsParentEntry && predicate(it)) { AddMark(it); n++; }
        Changed?.Invoke(new ListChange(ListChangeKind.Selection));
        return n;
    }

    /// <summary>Items matching <paramref name="predicate"/> either enter or leave the marks (per <paramref name="mark"/>); other marks stay. Only visible records. Returns the count changed.</summary>
    public int MarkMatching(Func<FileItem, bool> predicate, bool mark)
    {
        ExitVisualModeSilently();
        int n = 0;
        foreach (var it in _items)
            if (!it.IsParentEntry && _marked.Contains(it) != mark && predicate(it))
            {
                if (mark) AddMark(it); else RemoveMark(it);
                n++;
            }
        if (n > 0) Changed?.Invoke(new ListChange(ListChangeKind.Selection));
        return n;
    }

    public void ClearMarks() { ExitVisualModeSilently(); _marked.Clear(); MarkedBytes = 0; Changed?.Invoke(new ListChange(ListChangeKind.Selection)); }

    public void InvertMarks()
    {
        ExitVisualModeSilently();
        foreach (var it in _items) ToggleMarkInternal(it);
        Changed?.Invoke(new ListChange(ListChangeKind.Selection));
    }

    /// <summary>The working selection of operations: the marks if any, otherwise the cursor entry (but not the parent entry).</summary>
    public IReadOnlyList<FileItem> GetOperationTargets()
    {
        if (_marked.Count > 0)
            return _items.Where(_marked.Contains).ToArray();
        return CursorItem is { IsParentEntry: false } c ? new[] { c } : Array.Empty<FileItem>();
    }

    public void ToggleVisualMode()
    {
        if (IsVisualMode) ExitVisualMode();
        else if (_items.Length > 0)
        {
            // A snapshot of the marks on entry. Entries left behind when the range shrinks revert
            // to it.
            _visualBase = new HashSet<FileItem>(_marked, ReferenceEqualityComparer.Instance);
            _visualAnchor = CursorIndex;
            AddMark(_items[CursorIndex]);
            Changed?.Invoke(new ListChange(ListChangeKind.Selection));
        }
    }

    public void ExitVisualMode()
    {
        if (!IsVisualMode) return;
        ExitVisualModeSilently();
        Changed?.Invoke(new ListChange(ListChangeKind.Selection));
    }

    private void ExitVisualModeSilently() { _visualAnchor = -1; _visualBase = null; }

    // Entries between the anchor and the cursor are marked; other entries in the touched range revert to the base marks
    private void UpdateVisualRange(int oldCursor, int newCursor)
    {
        int lo = Math.Min(oldCursor, newCursor), hi = Math.Max(oldCursor, newCursor);
        // Moving from 6 to 4 with anchor 3 gives lo=4, hi=6 and pivot 3..4. Entry 4 stays marked,
        // and 5 and 6 fall back to their marks in the base.
        int pivotLo = Math.Min(_visualAnchor, newCursor), pivotHi = Math.Max(_visualAnchor, newCursor);
        for (int i = lo; i <= hi; i++)
        {
            var it = _items[i];
            // _visualBase is non-null whenever the anchor is set, because ToggleVisualMode sets
            // both and ExitVisualModeSilently clears both.
            bool should = (i >= pivotLo && i <= pivotHi) || _visualBase!.Contains(it);
            bool isMarked = _marked.Contains(it);
            if (should && !isMarked) AddMark(it);
            else if (!should && isMarked) RemoveMark(it);
        }
    }

    private void ToggleMarkInternal(FileItem item)
    {
        // Directories never count toward MarkedBytes, matching AddMark and RemoveMark.
        if (_marked.Remove(item)) { if (!item.IsDirectory) MarkedBytes -= item.Size; }
        else AddMark(item);
    }

    private void AddMark(FileItem item)
    {
        if (item.IsParentEntry) return;
        if (_marked.Add(item) && !item.IsDirectory) MarkedBytes += item.Size;
    }

    private void RemoveMark(FileItem item)
    {
        if (_marked.Remove(item) && !item.IsDirectory) MarkedBytes -= item.Size;
    }
}
