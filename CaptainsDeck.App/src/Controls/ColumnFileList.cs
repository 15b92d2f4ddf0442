/*
 * Shows a folder as a row of columns: a few narrow lists of ancestor folders, the main file list,
 * and a right pane that follows the cursor. The control's width decides how many ancestor lists
 * fit, from one to four. A model change of kind Reset re-lists only the ancestor lists whose
 * folder moved, and every change restarts a short timer that refreshes the right pane. FillAsync
 * reads folders on a worker thread, and _leftFors and _rightFor let it drop a result whose list
 * has since been pointed at another folder.
 */
using System.IO.Enumeration;
using CaptainsDeck.App.Theming;
using CaptainsDeck.Core.Models;
using CaptainsDeck.Core.Panes;
using CaptainsDeck.Core.Sorting;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

namespace CaptainsDeck.App.Controls;

/// <summary>
/// Brief mode: thin parent-context lists ←, big current file list, and a right pane
/// that follows the cursor — folder preview or file info.
/// </summary>
public sealed class ColumnFileList : UserControl, IFileListView
{
    /// <summary>
    /// Width budgeted per ancestor level when working out how many fit; the columns themselves are
    /// star-sized, so no list gets exactly this width.
    /// </summary>
    private const double LevelWidth = 230;

    /// <summary>
    /// The 1-unit spacing leaves gaps between columns through which the root's background shows as
    /// divider lines.
    /// </summary>
    private readonly Grid _root = new() { ColumnSpacing = 1 };
    private readonly DeckList _main = new() { Compact = true };
    private readonly MiniList _right = new();
    /// <summary>
    /// _lefts and _leftFors stay index-aligned: index 0 is the outermost ancestor and the last
    /// entry sits next to the main list.
    /// </summary>
    private readonly List<MiniList> _lefts = new();
    private readonly List<string?> _leftFors = new();          // folder each left list currently shows
    private readonly TextBlock _fileInfo = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12), FontSize = 12 };
    private readonly Border _rightHost = new();
    private readonly DispatcherQueueTimer _rightTimer;
    private FileListModel? _model;
    private ThemeBrushes? _theme;
    /// <summary>
    /// Path the right pane was last asked to show; it skips reloading for an unchanged cursor and
    /// lets FillAsync drop outdated results.
    /// </summary>
    private string? _rightFor;
    private int _seq;

    public ColumnFileList()
    {
        _rightHost.Child = _right;
        _root.Children.Add(_main);
        _root.Children.Add(_rightHost);
        Content = _root;
        SetLevels(1);
        _root.SizeChanged += (_, e) =>
        {
            // Two levels are reserved for the main list and the right pane. For example, width
            // 1000 gives floor(4.35) - 2 = 2 lists, width 500 gives 0, clamped to 1, and width
            // 2000 gives 6, clamped to 4.
            int n = Math.Clamp((int)Math.Floor(e.NewSize.Width / LevelWidth) - 2, 1, 4);
            // The count changes only when the width crosses a level boundary; the Reset then fills
            // the new lists and refreshes the others.
            if (n != _lefts.Count) { SetLevels(n); OnChanged(new ListChange(ListChangeKind.Reset, -1, -1)); }
        };

        _right.Picked += i => ItemInvoked?.Invoke(i);
        _main.ItemInvoked += i => ItemInvoked?.Invoke(i);
        _main.SortRequested += c => SortRequested?.Invoke(c);
        _main.PointerActivated += () => PointerActivated?.Invoke();
        // The point arrives in the main list's coordinates and is converted to this control's
        // coordinates before being raised.
        _main.MenuRequested += (p, i) => MenuRequested?.Invoke(
            _main.TransformToVisual(this).TransformPoint(p), i);

        // The timer debounces the right pane. OnChanged stops and restarts it on every change, so
        // fast cursor movement loads only the item the cursor stops on, 120 ms later.
        _rightTimer = DispatcherQueue.GetForCurrentThread().CreateTimer();
        _rightTimer.Interval = TimeSpan.FromMilliseconds(120);
        _rightTimer.IsRepeating = false;
        // The task is discarded; UpdateRightAsync and FillAsync handle their own failures and
        // stale results.
        _rightTimer.Tick += (_, _) => _ = UpdateRightAsync();
    }

    public string ImplName => "Columns";
    public FrameworkElement Element => this;
    public event Action<FileItem>? ItemInvoked;
    public event Action<SortColumn>? SortRequested;
    public event Action? PointerActivated;
    public event Action<Windows.Foundation.Point, int>? MenuRequested;
    public DeckList Main => _main;
    public bool IsActive { get => _main.IsActive; set => _main.IsActive = value; }
    public int VisibleRowCount => _main.VisibleRowCount;
    public int FirstVisibleIndex => _main.FirstVisibleIndex;
    public int LastVisibleIndex => _main.LastVisibleIndex;
    public double ScrollOffset => _main.ScrollOffset;
    public double MaxScrollOffset => _main.MaxScrollOffset;

    public void ScrollCursorTo(ScrollAnchor anchor) => _main.ScrollCursorTo(anchor);
    public void ScrollLines(int lines) => _main.ScrollLines(lines);
    public void ScrollByPixels(double pixels) => _main.ScrollByPixels(pixels);
    public void FocusList() => _main.FocusList();
    public Windows.Foundation.Point CursorMenuAnchor() =>
        _main.TransformToVisual(this).TransformPoint(_main.CursorMenuAnchor());

    // ---------------- columns ----------------

    private void SetLevels(int n)
    {
        // New lists go in at index 0, so growing adds ancestors further out while the innermost
        // list keeps its place beside the main list.
        while (_lefts.Count < n)
        {
            var l = new MiniList { /* mouse-only picker */ };
            l.Picked += i => ItemInvoked?.Invoke(i);
            if (_theme is not null) l.ApplyTheme(_theme);
            _lefts.Insert(0, l);
            _leftFors.Insert(0, null);
            _root.Children.Add(l);
        }
        // Shrinking also removes from index 0, dropping the outermost ancestors first.
        while (_lefts.Count > n)
        {
            _root.Children.Remove(_lefts[0]);
            _lefts.RemoveAt(0);
            _leftFors.RemoveAt(0);
        }

        // Columns are rebuilt from scratch. With n = 2, the ancestor lists take columns 0 and 1 at
        // 0.9 star each, the main list takes column 2 at 1.6 star, and the right pane takes column
        // 3 at 1.1 star.
        _root.ColumnDefinitions.Clear();
        for (int i = 0; i < n; i++)
        {
            _root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.9, GridUnitType.Star) });
            Grid.SetColumn(_lefts[i], i);
        }
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.6, GridUnitType.Star) });
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.1, GridUnitType.Star) });
        Grid.SetColumn(_main, n);
        Grid.SetColumn(_rightHost, n + 1);

        // Force re-listing for the new widths.
        for (int i = 0; i < _leftFors.Count; i++) _leftFors[i] = null;
    }

    // ---------------- model ----------------

    public void Attach(FileListModel model)
    {
        // The old model is unsubscribed, so a model swapped out no longer drives this view.
        if (_model is not null) _model.Changed -= OnChanged;
        _model = model;
        if (_model is not null) _model.Changed += OnChanged;
        _main.Attach(model);
        // Clearing the remembered folders makes the Reset below treat every list as out of date.
        _rightFor = null;
        for (int i = 0; i < _leftFors.Count; i++) _leftFors[i] = null;
        OnChanged(new ListChange(ListChangeKind.Reset, -1, -1));
    }

    public void ApplyTheme(ThemeBrushes theme)
    {
        // The theme is kept so that lists created later by SetLevels start themed.
        _theme = theme;
        _root.Background = theme.Border;   // gap lines
        _main.ApplyTheme(theme);
        foreach (var l in _lefts) l.ApplyTheme(theme);
        _right.ApplyTheme(theme);
        _rightHost.Background = theme.Background;
        _fileInfo.Foreground = theme.Foreground;
        _fileInfo.FontFamily = theme.Font;
    }

    // ---------------- parent chain ----------------

    private string? CurrentFolder()
    {
        if (_model is null) return null;
        // The folder is taken from the directory of the first real entry, so an empty folder
        // yields null and clears the ancestor lists. Entries whose path is not fully qualified or
        // contains "://" also give null. For example, C:\a\b\x.txt gives C:\a\b.
        foreach (var it in _model.ItemsArray)
            if (!it.IsParentEntry)
                return Path.IsPathFullyQualified(it.FullPath) && !it.FullPath.Contains("://", StringComparison.Ordinal)
                    ? Path.GetDirectoryName(it.FullPath) : null;
        return null;
    }

    private void OnChanged(ListChange c)
    {
        if (_model is null) return;

        if (c.Kind == ListChangeKind.Reset)
        {
            string? cur = CurrentFolder();
            // _lefts is sorted outer→inner; walk from innermost outward.
            for (int k = _lefts.Count - 1; k >= 0; k--)
            {
                // Each step moves one level up. With cur C:\a\b and two lists, list 1 shows C:\a
                // focused on C:\a\b, and list 0 shows C:\ focused on C:\a. Above the root,
                // GetDirectoryName returns null and the list is emptied.
                string? parent = cur is null ? null : Path.GetDirectoryName(cur);
                // A list is re-enumerated only when its folder differs, ignoring case. Otherwise
                // only the highlighted row is moved, which needs no disk access.
                if (!string.Equals(parent, _leftFors[k], StringComparison.OrdinalIgnoreCase))
                {
                    _leftFors[k] = parent;
                    var list = _lefts[k];
                    string? folder = parent, focus = parent is null ? null : cur;
                    // Fills run concurrently without being awaited; FillAsync itself discards
                    // results whose target folder has changed meanwhile.
                    _ = FillAsync(list, folder, focus, ++_seq);
                }
                else if (cur is not null && parent is not null)
                {
                    _lefts[k].Highlight(cur);
                }
                cur = parent;
            }
        }

        // Every change, not only Reset, restarts the debounce, since cursor moves come through
        // here too.
        _rightTimer.Stop();
        _rightTimer.Start();
    }

    // ---------------- right pane ----------------

    private async Task UpdateRightAsync()
    {
        FileItem? it = _model?.CursorItem;
        // The cursor's parent entry, a missing cursor item, and paths that are not plain local
        // paths all empty the pane instead of listing anything.
        if (it is null || it.IsParentEntry || !Path.IsPathFullyQualified(it.FullPath) || it.FullPath.Contains("://", StringComparison.Ordinal))
        {
            _rightFor = null;
            _right.SetItems(Array.Empty<FileItem>(), null);
            _rightHost.Child = _right;
            return;
        }

        // Re-selecting the same path does nothing, so restarts of the timer without a cursor move
        // cost no enumeration.
        if (string.Equals(_rightFor, it.FullPath, StringComparison.OrdinalIgnoreCase)) return;
        // This is set before the await so that FillAsync's check against _rightFor accepts this
        // fill and rejects any earlier one still running.
        _rightFor = it.FullPath;

        if (it.IsDirectory)
        {
            _rightHost.Child = _right;
            await FillAsync(_right, it.FullPath, null, ++_seq);
        }
        else
        {
            // A file gets a text summary instead of a listing; the list control is swapped out of
            // the host for it.
            _fileInfo.Text = $"{it.Name}\n\n{it.SizeBytesText} bytes ({Formatting.FormatSize(it.Size)})\n" +
                             $"Modified {it.ModifiedUtc.ToLocalTime():yyyy-MM-dd HH:mm}\n\n" +
                             "F3 view · Ctrl+Q preview panel";
            _rightHost.Child = _fileInfo;
        }
    }

    private async Task FillAsync(MiniList list, string? folder, string? focus, int seq)
    {
        // A null folder, such as the level above a root, clears the list.
        if (folder is null)
        {
            list.SetItems(Array.Empty<FileItem>(), null);
            return;
        }

        // ShowHidden is read here, before the worker thread starts, so the background work does
        // not touch the model.
        bool hidden = _model?.ShowHidden ?? false;
        FileItem[] items;
        try
        {
            items = await Task.Run(() =>
            {
                var opt = new EnumerationOptions
                {
                    IgnoreInaccessible = true,
                    AttributesToSkip = hidden ? FileAttributes.None : (FileAttributes.Hidden | FileAttributes.System),
                };
                // Unreadable entries are skipped, hidden and system entries are skipped unless
                // ShowHidden is on, and at most 20000 entries are read.
                var raw = new FileSystemEnumerable<FileItem>(folder,
                    (ref FileSystemEntry e) => new FileItem(e.FileName.ToString(), e.ToFullPath(), e.IsDirectory,
                        e.IsDirectory ? 0 : e.Length, e.LastWriteTimeUtc.UtcDateTime, e.Attributes, false), opt)
                    .Take(20000).ToList();
                // Listings are always sorted with the default sort, whatever sort the main list
                // uses.
                return FileListModel.Prepare(raw, SortSpec.Default, hidden, out _);
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // A folder that vanished, can't be opened or has an invalid path shows as an empty
            // list rather than failing.
            items = Array.Empty<FileItem>();
        }

        // After the await, the result is dropped if this list now targets a different folder. This
        // keeps a slow, older enumeration from overwriting a newer one.
        int idx = _lefts.IndexOf(list);
        if (idx >= 0 && !string.Equals(_leftFors[idx], folder, StringComparison.OrdinalIgnoreCase)) return;
        if (list == _right && !string.Equals(_rightFor, folder, StringComparison.OrdinalIgnoreCase)) return;

        // Walking up the chain: keep the folder we stepped through even if filtered out below (a symlink, reparse point…).
        var shown = items.Where(i => !i.IsParentEntry).ToList();
        // The folder just stepped through must appear so it can be highlighted. If the skip rules
        // or the 20000-entry cap left it out, and it still exists, it is added from DirectoryInfo.
        if (focus is not null && !shown.Any(i => string.Equals(i.FullPath, focus, StringComparison.OrdinalIgnoreCase))
            && Directory.Exists(focus))
        {
            var di = new DirectoryInfo(focus);
            shown.Add(new FileItem(di.Name, di.FullName, true, 0, di.LastWriteTimeUtc, di.Attributes, false));
            // The list is prepared again so the added entry lands in sorted position; parent
            // entries are filtered out again.
            shown = FileListModel.Prepare(shown, SortSpec.Default, true, out _).Where(i => !i.IsParentEntry).ToList();
        }

        list.SetItems(shown.ToArray(), focus);
    }

    private sealed class MiniList : UserControl
    {
        /// <summary>
        /// There is no selection mode; the highlighted row is painted by Fill from _highlighted
        /// instead.
        /// </summary>
        private readonly ListView _list = new() { SelectionMode = ListViewSelectionMode.None };
        private FileItem[] _items = Array.Empty<FileItem>();
        private int _highlighted = -1;
        private ThemeBrushes? _theme;
        public event Action<FileItem>? Picked;
        public MiniList()
        {
            _list.IsItemClickEnabled = true;
            _list.IsTabStop = false;               // ← → must never travel here
            _list.ShowsScrollingPlaceholders = false;
            _list.ItemClick += (_, e) => { if (e.ClickedItem is FileItem f) Picked?.Invoke(f); };
            // Rows are drawn by hand here, and Handled stops the default rendering. Until a theme
            // is set, rows stay blank.
            _list.ContainerContentChanging += (_, a) =>
            {
                if (a.InRecycleQueue || _theme is null) return;
                if (a.ItemContainer.ContentTemplateRoot is Grid g) Fill(g, (FileItem)a.Item, a.ItemIndex);
                a.Handled = true;
            };
            Content = _list;
        }

        public void ApplyTheme(ThemeBrushes t)
        {
            _theme = t;
            _list.Background = t.Background;
            _list.RequestedTheme = t.BaseTheme;
            var style = new Microsoft.UI.Xaml.Style(typeof(ListViewItem));
            // Row height is rounded to keep rows on whole units; MinHeight is set too so the
            // default minimum does not override it.
            style.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, Math.Round(t.RowHeight)));
            style.Setters.Add(new Setter(FrameworkElement.HeightProperty, Math.Round(t.RowHeight)));
            style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
            style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
            _list.ItemContainerStyle = style;
            // The template is an empty Grid; Fill adds its children the first time a container is
            // used.
            _list.ItemTemplate = (DataTemplate)Microsoft.UI.Xaml.Markup.XamlReader.Load(
                "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><Grid /></DataTemplate>");
            // Re-binding the source makes existing rows redraw with the new brushes.
            _list.ItemsSource = _items;
        }

        public void SetItems(FileItem[] items, string? focus)
        {
            _items = items;
            // _highlighted stays -1 when focus is null or not in the list, so no row is highlighted.
            _highlighted = focus is null ? -1 : Array.FindIndex(items, i => string.Equals(i.FullPath, focus, StringComparison.OrdinalIgnoreCase));
            _list.ItemsSource = items;
            // Only a row that was found is scrolled into view; with -1 the scroll position is left
            // as it is.
            if (_highlighted >= 0) _list.ScrollIntoView(items[_highlighted]);
        }

        public void Highlight(string path)
        {
            _highlighted = Array.FindIndex(_items, i => string.Equals(i.FullPath, path, StringComparison.OrdinalIgnoreCase));
            // Fill runs only when a container's content changes, so the source is detached and
            // reattached to redraw every row with the new _highlighted.
            _list.ItemsSource = null;
            _list.ItemsSource = _items;
            if (_highlighted >= 0) _list.ScrollIntoView(_items[_highlighted]);
        }

        private void Fill(Grid g, FileItem item, int index)
        {
            var t = _theme!;
            // Recycled containers keep their children, so the icon and name blocks are built only
            // once per container.
            if (g.Children.Count == 0)
            {
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var icon = new TextBlock
                {
                    FontFamily = ThemeBrushes.IconFont, FontSize = 13,
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0),
                };
                var name = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(4, 0, 6, 0),
                };
                Grid.SetColumn(name, 1);
                g.Children.Add(icon);
                g.Children.Add(name);
            }

            var iconText = (TextBlock)g.Children[0];
            var nameText = (TextBlock)g.Children[1];
            bool highlighted = index == _highlighted;
            iconText.Text = item.IsDirectory ? ColumnSpec.FolderGlyph : ColumnSpec.FileGlyph;
            nameText.Text = item.Name;
            nameText.FontFamily = t.Font;
            nameText.FontSize = t.FontSize;
            // The highlighted row uses the cursor colours; other rows take the theme's colour for
            // the item.
            var fg = highlighted ? t.CursorText : t.ForItem(item);
            nameText.Foreground = fg;
            iconText.Foreground = fg;
            g.Background = highlighted ? t.CursorBar : null;
            // Rows other than the highlighted one are dimmed to 85% so the path being followed
            // stands out.
            g.Opacity = highlighted ? 1.0 : 0.85;
        }
    }
}
