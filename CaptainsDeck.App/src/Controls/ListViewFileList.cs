/*
 * Shows a FileListModel as a column header above a WinUI ListView, filling each row by hand: every
 * row container holds an empty Grid, and Fill puts one TextBlock per theme column into it. The
 * model owns the cursor. ListView selection is pushed into the model, and model changes are pushed
 * back with _suppress set so that the echo is ignored. Rows stay blank until ApplyTheme has run,
 * because container filling returns early while _theme is null. The scroll queries read a
 * ScrollViewer found in the list's visual tree and turn pixels into rows using the theme's row
 * height.
 */
using CaptainsDeck.App.Theming;
using CaptainsDeck.Core.Models;
using CaptainsDeck.Core.Panes;
using CaptainsDeck.Core.Sorting;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using Windows.Foundation;

namespace CaptainsDeck.App.Controls;

/// <summary>
/// File list view built on ListView.
/// </summary>
public sealed class ListViewFileList : UserControl, IFileListView
{
    private readonly Grid _root = new();
    private readonly ListHeader _header = new();
    private readonly ListView _list = new();
    private FileListModel? _model;
    private ThemeBrushes? _theme;
    private ScrollViewer? _sv;
    /// <summary>
    /// Set while this control writes SelectedIndex itself, so the SelectionChanged handler does not
    /// feed that change back into the model cursor.
    /// </summary>
    private bool _suppress;
    private IReadOnlyList<ColumnSpec> _cols = [];
    /// <summary>
    /// Row height in pixels. It is 24 until ApplyTheme rounds the theme's value, and every
    /// pixel-to-row conversion divides by it.
    /// </summary>
    private double _rowH = 24;

    public string ImplName => "ListView";
    public FrameworkElement Element => this;

    public event Action<FileItem>? ItemInvoked;
    public event Action<SortColumn>? SortRequested;

    /// <summary>
    /// The add and remove accessors store nothing, so handlers attached here are never invoked.
    /// </summary>
    public event Action<Point, int>? MenuRequested { add { } remove { } }
    public Point CursorMenuAnchor() => new(24, 48);
    public event Action? PointerActivated;

    /// <summary>
    /// Re-fills the realized rows, because Fill draws cursor colouring only while the view is
    /// active.
    /// </summary>
    public bool IsActive { get => _isActive; set { _isActive = value; RefreshRealized(); } }
    private bool _isActive = true;

    public ListViewFileList()
    {
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _root.Children.Add(_header.Root);
        _header.SortRequested += c => SortRequested?.Invoke(c);

        _list.SelectionMode = ListViewSelectionMode.Single;
        _list.IsItemClickEnabled = false;
        _list.ShowsScrollingPlaceholders = false;
        _list.IsTabStop = true;
        _list.ContainerContentChanging += OnContainerContentChanging;
        _list.SelectionChanged += (_, _) =>
        {
            // Skips -1 (nothing selected) and skips selection changes made by Reload or
            // OnModelChanged.
            if (_suppress || _model is null || _list.SelectedIndex < 0) return;
            _model.SetCursor(_list.SelectedIndex);
        };
        // Opens whatever the model cursor points at, which the first tap has already moved there
        // through SelectionChanged.
        _list.DoubleTapped += (_, _) => { if (_model?.CursorItem is { } it) ItemInvoked?.Invoke(it); };
        // Registered with handledEventsToo, so presses the ListView handles
        // itself are still reported.
        _list.AddHandler(UIElement.PointerPressedEvent,
            new PointerEventHandler((_, _) => PointerActivated?.Invoke()), true);
        // The ScrollViewer exists only after the template is applied. The ??= keeps one that
        // ScrollByPixels may already have found.
        _list.Loaded += (_, _) => _sv ??= FindDescendant<ScrollViewer>(_list);

        Grid.SetRow(_list, 1);
        _root.Children.Add(_list);
        Content = _root;
    }

    public void Attach(FileListModel model)
    {
        // The old model is unsubscribed before the swap. Attaching the same model twice therefore
        // still leaves a single handler.
        if (_model is not null) _model.Changed -= OnModelChanged;
        _model = model;
        if (_model is not null) _model.Changed += OnModelChanged;
        Reload();
    }

    private void Reload()
    {
        // Assigning ItemsSource and SelectedIndex raises SelectionChanged, which must not move the
        // model cursor. The Count check avoids selecting into an empty list.
        _suppress = true;
        _list.ItemsSource = _model?.ItemsArray;
        if (_model is not null)
        {
            _header.ShowSort(_model.Sort);
            if (_model.Count > 0)
            {
                _list.SelectedIndex = _model.CursorIndex;
                _list.ScrollIntoView(_model.CursorItem);
            }
        }
        _suppress = false;
    }

    private void OnModelChanged(ListChange c)
    {
        if (_model is null) return;
        switch (c.Kind)
        {
            case ListChangeKind.Reset:
            case ListChangeKind.Items:
                Reload();
                break;
            case ListChangeKind.Cursor:
            case ListChangeKind.Selection:
                _suppress = true;
                // Assigns only on a real difference, so no redundant selection change is raised.
                if (_list.SelectedIndex != _model.CursorIndex)
                    _list.SelectedIndex = _model.CursorIndex;
                _suppress = false;
                if (_model.CursorItem is not null) _list.ScrollIntoView(_model.CursorItem);
                if (c.Kind == ListChangeKind.Selection)
                    RefreshRealized();
                else
                {
                    // Only the rows that lost and gained the cursor need recolouring; Selection
                    // recolours every realized row.
                    Refresh(c.OldCursor);
                    Refresh(c.NewCursor);
                }
                break;
        }
    }

    public void ApplyTheme(ThemeBrushes theme)
    {
        _theme = theme;
        _cols = ColumnSpec.For(theme);
        _rowH = Math.Round(theme.RowHeight);
        _header.Build(theme, _cols);
        _list.Background = theme.Background;
        _list.RequestedTheme = theme.BaseTheme;

        // Every row container is pinned to the theme's row height, with no
        // padding or margin of its own.
        var rowStyle = new Style(typeof(ListViewItem));
        // Setting both MinHeight and Height fixes each row at _rowH, which the visible-index
        // arithmetic relies on.
        rowStyle.Setters.Add(new Setter(MinHeightProperty, _rowH));
        rowStyle.Setters.Add(new Setter(HeightProperty, _rowH));
        rowStyle.Setters.Add(new Setter(PaddingProperty, new Thickness(0)));
        rowStyle.Setters.Add(new Setter(MarginProperty, new Thickness(0)));
        // Square corners; the panel draws the frame around the list.
        rowStyle.Setters.Add(new Setter(CornerRadiusProperty, new CornerRadius(0)));
        // Without these WinUI centres the slots in the space beyond our rows
        // (blank gap over the bottom hint row).
        rowStyle.Setters.Add(new Setter(HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        rowStyle.Setters.Add(new Setter(VerticalContentAlignmentProperty, VerticalAlignment.Stretch));
        _list.ItemContainerStyle = rowStyle;

        // The selected container's background follows the theme's cursor
        // bar, and the selection indicator is switched off.
        _list.Resources["ListViewItemBackgroundSelected"] = theme.CursorBar;
        _list.Resources["ListViewItemBackgroundSelectedPointerOver"] = theme.CursorBar;
        _list.Resources["ListViewItemBackgroundSelectedPressed"] = theme.CursorBar;
        _list.Resources["ListViewItemSelectionIndicatorVisualEnabled"] = false;

        // The template is just an empty Grid, and Fill builds its columns in code.
        _list.ItemTemplate = (DataTemplate)XamlReader.Load(
            "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><Grid /></DataTemplate>");
        Reload();
    }

    private void OnContainerContentChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        // Recycled containers and calls made before a theme and model exist are left alone and are
        // not marked Handled.
        if (args.InRecycleQueue || _theme is null || _model is null) return;
        if (args.ItemContainer.ContentTemplateRoot is Grid g)
            Fill(g, (FileItem)args.Item, args.ItemIndex);
        args.Handled = true;
    }

    private void Fill(Grid g, FileItem item, int index)
    {
        var t = _theme!;
        // New containers arrive with an empty Grid, with 0 children against, say, 5 columns, so
        // the Grid is built once. A Grid whose child count already matches is reused, and only its
        // text and colour change.
        if (g.Children.Count != _cols.Count)
        {
            g.Children.Clear();
            g.ColumnDefinitions.Clear();
            for (int c = 0; c < _cols.Count; c++)
            {
                var col = _cols[c];
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = col.Width });
                var tb = new TextBlock
                {
                    FontFamily = col.Kind == ColumnKind.Icon ? ThemeBrushes.IconFont : t.Font,
                    FontSize = col.Kind == ColumnKind.Icon ? 14 : t.FontSize,
                    TextAlignment = col.Align,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(6, 0, 6, 0),
                };
                Grid.SetColumn(tb, c);
                g.Children.Add(tb);
            }
        }

        // The marked colour wins over cursor text. With an inactive view, the cursor row falls
        // back to ForItem. The cursor background comes from the selected-state brushes, not from
        // here.
        bool cursor = index == _model!.CursorIndex && _isActive;
        bool marked = _model.IsMarked(item);
        var fg = cursor ? (marked ? t.Marked : t.CursorText)
                        : (marked ? t.Marked : t.ForItem(item));
        for (int c = 0; c < _cols.Count; c++)
        {
            var tb = (TextBlock)g.Children[c];
            tb.Text = _cols[c].TextFor(item, t.IsRetro);
            tb.Foreground = fg;
        }
    }

    /// <summary>
    /// Ignores out-of-range indices, such as an OldCursor of -1, and ignores rows that are not
    /// realized, for which ContainerFromIndex yields no container.
    /// </summary>
    private void Refresh(int index)
    {
        if (index < 0 || _model is null || index >= _model.Count) return;
        if (_list.ContainerFromIndex(index) is ListViewItem item &&
            item.ContentTemplateRoot is Grid g)
            Fill(g, _model.ItemsArray[index], index);
    }

    /// <summary>Re-fills every realized row container.</summary>
    private void RefreshRealized()
    {
        if (_model is null || _list.ItemsPanelRoot is null) return;
        foreach (UIElement child in _list.ItemsPanelRoot.Children)
            if (child is ListViewItem { ContentTemplateRoot: Grid g } item)
            {
                // The range check guards against containers that no longer map to a valid item.
                int index = _list.IndexFromContainer(item);
                if (index >= 0 && index < _model.Count)
                    Fill(g, _model.ItemsArray[index], index);
            }
    }

    public void ScrollCursorTo(ScrollAnchor anchor)
    {
        if (_model?.CursorItem is not { } item) return;
        // Top maps to Leading. Every other anchor uses Default, which scrolls only as far as
        // needed to bring the item into view.
        _list.ScrollIntoView(item,
            anchor == ScrollAnchor.Top ? ScrollIntoViewAlignment.Leading : ScrollIntoViewAlignment.Default);
    }

    // Viewport fractions, for turning pixel deltas into row counts. ScrollViewer
    // is found lazily and cached.
    private double ViewportH => _sv?.ViewportHeight ?? _list.ActualHeight;
    /// <summary>
    /// A 500 px viewport with 24 px rows gives floor(20.83) = 20. The result is at least 1 even
    /// before layout.
    /// </summary>
    public int VisibleRowCount => Math.Max(1, (int)Math.Floor(ViewportH / _rowH));

    // Row-quantised with a small tolerance, so fractional scroll offsets
    // don't drop the last fully visible row.
    public int FirstVisibleIndex => (int)Math.Ceiling((_sv?.VerticalOffset ?? 0) / _rowH - 0.01);
    /// <summary>
    /// An offset of 48 with a 500 px viewport gives floor(22.84) - 1 = 21. The result never drops
    /// below 0.
    /// </summary>
    public int LastVisibleIndex =>
        Math.Max(0, (int)Math.Floor(((_sv?.VerticalOffset ?? 0) + ViewportH) / _rowH + 0.01) - 1);

    public double ScrollOffset => _sv?.VerticalOffset ?? 0;
    public double MaxScrollOffset => _sv?.ScrollableHeight ?? 0;

    public void FocusList() => _list.Focus(FocusState.Programmatic);

    public void ScrollLines(int lines) => ScrollByPixels(lines * _rowH);

    public void ScrollByPixels(double pixels)
    {
        if (_sv is null) _sv = FindDescendant<ScrollViewer>(_list);
        // Positive pixels scroll down. With animation disabled the new offset takes effect without
        // a transition.
        _sv?.ChangeView(null, _sv.VerticalOffset + pixels, null, disableAnimation: true);
    }

    /// <summary>
    /// Searches depth-first and tests each child before descending into it, without testing root
    /// itself. Returns null when nothing matches, for example before the template is applied.
    /// </summary>
    private static T? FindDescendant<T>(DependencyObject root) where T : DependencyObject
    {
        int n = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < n; i++)
        {
            var c = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, i);
            if (c is T t) return t;
            if (FindDescendant<T>(c) is { } found) return found;
        }
        return null;
    }
}
