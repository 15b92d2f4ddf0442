using CaptainsDeck.App.Theming;
using CaptainsDeck.Core.Models;
using CaptainsDeck.Core.Panes;
using CaptainsDeck.Core.Sorting;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Windows.Foundation;

namespace CaptainsDeck.App.Controls;

/// <summary>
/// The icon view: the folder as tiles (a large glyph over the name), wrapping left to right,
/// built on GridView. The cursor is the selected tile.
/// </summary>
public sealed class IconFileList : UserControl, IFileListView
{
    private const double TileW = 104, TileH = 92;

    private readonly GridView _grid = new()
    {
        SelectionMode = ListViewSelectionMode.Single,
        IsItemClickEnabled = false,
        IsTabStop = true,
    };
    private FileListModel? _model;
    private ThemeBrushes? _theme;
    private ScrollViewer? _sv;
    private bool _suppress;          // set while the view follows the model, so it isn't written back
    private bool _isActive = true;

    public IconFileList()
    {
        _grid.ItemTemplate = (DataTemplate)XamlReader.Load(
            "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><StackPanel /></DataTemplate>");
        _grid.ContainerContentChanging += (_, args) =>
        {
            if (args.InRecycleQueue || _theme is null || _model is null) return;
            if (args.ItemContainer.ContentTemplateRoot is StackPanel p) Fill(p, (FileItem)args.Item, args.ItemIndex);
            args.Handled = true;
        };
        _grid.SelectionChanged += (_, _) =>
        {
            if (_suppress || _model is null || _grid.SelectedIndex < 0) return;
            _model.SetCursor(_grid.SelectedIndex);
        };
        _grid.DoubleTapped += (_, _) => { if (_model?.CursorItem is { } it) ItemInvoked?.Invoke(it); };
        _grid.AddHandler(PointerPressedEvent, new PointerEventHandler((_, _) => PointerActivated?.Invoke()), true);
        _grid.RightTapped += (_, e) =>
        {
            // The tile under the pointer takes the cursor first, as in the other views.
            int index = (e.OriginalSource as FrameworkElement)?.DataContext is FileItem f && _model is not null
                ? Array.IndexOf(_model.ItemsArray, f) : -1;
            if (index >= 0) _model!.SetCursor(index);
            MenuRequested?.Invoke(e.GetPosition(this), index);
            e.Handled = true;
        };
        _grid.Loaded += (_, _) => _sv ??= FindScrollViewer(_grid);
        Content = _grid;
    }

    public string ImplName => "Icons";
    public FrameworkElement Element => this;

    public event Action<FileItem>? ItemInvoked;
    /// <summary>Tiles have no column headers, so this is never raised.</summary>
    public event Action<SortColumn>? SortRequested { add { } remove { } }
    public event Action? PointerActivated;
    public event Action<Point, int>? MenuRequested;

    public bool IsActive { get => _isActive; set { _isActive = value; RefreshRealized(); } }

    private int PerRow => Math.Max(1, (int)(_grid.ActualWidth / TileW));
    public int Columns => PerRow;
    public int VisibleRowCount => Math.Max(1, (int)((_sv?.ViewportHeight ?? _grid.ActualHeight) / TileH)) * PerRow;
    public int FirstVisibleIndex => (int)Math.Ceiling((_sv?.VerticalOffset ?? 0) / TileH - 0.01) * PerRow;
    public int LastVisibleIndex => Math.Min((_model?.Count ?? 0) - 1, FirstVisibleIndex + VisibleRowCount - 1);
    public double ScrollOffset => _sv?.VerticalOffset ?? 0;
    public double MaxScrollOffset => _sv?.ScrollableHeight ?? 0;

    public void Attach(FileListModel model)
    {
        if (_model is not null) _model.Changed -= OnModelChanged;
        _model = model;
        if (_model is not null) _model.Changed += OnModelChanged;
        Reload();
    }

    public void ApplyTheme(ThemeBrushes theme)
    {
        _theme = theme;
        _grid.Background = theme.Background;
        _grid.RequestedTheme = theme.BaseTheme;
        _grid.Resources["GridViewItemBackgroundSelected"] = theme.CursorBar;
        _grid.Resources["GridViewItemBackgroundSelectedPointerOver"] = theme.CursorBar;
        var tile = new Style(typeof(GridViewItem));
        tile.Setters.Add(new Setter(WidthProperty, TileW));
        tile.Setters.Add(new Setter(HeightProperty, TileH));
        tile.Setters.Add(new Setter(MarginProperty, new Thickness(0)));
        _grid.ItemContainerStyle = tile;
        Reload();
    }

    private void Reload()
    {
        _suppress = true;
        _grid.ItemsSource = _model?.ItemsArray;
        if (_model is { Count: > 0 })
        {
            _grid.SelectedIndex = _model.CursorIndex;
            _grid.ScrollIntoView(_model.CursorItem);
        }
        _suppress = false;
    }

    private void OnModelChanged(ListChange c)
    {
        if (_model is null) return;
        if (c.Kind is ListChangeKind.Reset or ListChangeKind.Items) { Reload(); return; }
        _suppress = true;
        if (_grid.SelectedIndex != _model.CursorIndex) _grid.SelectedIndex = _model.CursorIndex;
        _suppress = false;
        if (_model.CursorItem is { } cur) _grid.ScrollIntoView(cur);
        // Marks change colours anywhere on screen.
        RefreshRealized();
    }

    private void Fill(StackPanel p, FileItem item, int index)
    {
        var t = _theme!;
        if (p.Children.Count == 0)
        {
            p.Padding = new Thickness(4);
            p.Children.Add(new TextBlock { FontFamily = ThemeBrushes.IconFont, FontSize = 34, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 4) });
            p.Children.Add(new TextBlock
            {
                FontFamily = t.Font, FontSize = Math.Min(t.FontSize, 13), TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap, MaxLines = 2, TextTrimming = TextTrimming.CharacterEllipsis,
            });
        }
        p.DataContext = item;
        bool marked = _model!.IsMarked(item);
        var fg = marked ? t.Marked : index == _model.CursorIndex && _isActive ? t.CursorText : t.ForItem(item);
        var glyph = (TextBlock)p.Children[0];
        glyph.Text = item.IsParentEntry ? ColumnSpec.UpGlyph : item.IsDirectory ? ColumnSpec.FolderGlyph : ColumnSpec.FileGlyph;
        glyph.Foreground = fg;
        var name = (TextBlock)p.Children[1];
        name.Text = item.Name;
        name.Foreground = fg;
    }

    private void RefreshRealized()
    {
        if (_model is null || _grid.ItemsPanelRoot is null) return;
        foreach (var child in _grid.ItemsPanelRoot.Children)
            if (child is GridViewItem { ContentTemplateRoot: StackPanel p } container)
            {
                int index = _grid.IndexFromContainer(container);
                if (index >= 0 && index < _model.Count) Fill(p, _model.ItemsArray[index], index);
            }
    }

    public void ScrollCursorTo(ScrollAnchor anchor)
    {
        if (_model?.CursorItem is { } item)
            _grid.ScrollIntoView(item, anchor == ScrollAnchor.Top ? ScrollIntoViewAlignment.Leading : ScrollIntoViewAlignment.Default);
    }

    public void ScrollLines(int lines) => ScrollByPixels(lines * TileH);

    public void ScrollByPixels(double pixels)
    {
        _sv ??= FindScrollViewer(_grid);
        _sv?.ChangeView(null, _sv.VerticalOffset + pixels, null, disableAnimation: true);
    }

    public void FocusList() => _grid.Focus(FocusState.Programmatic);

    public Point CursorMenuAnchor()
    {
        if (_model?.CursorItem is { } item && _grid.ContainerFromItem(item) is FrameworkElement tile)
            return tile.TransformToVisual(this).TransformPoint(new Point(TileW / 2, TileH / 2));
        return new Point(24, 24);
    }

    private static ScrollViewer? FindScrollViewer(DependencyObject root)
    {
        for (int i = 0; i < Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var c = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, i);
            if (c is ScrollViewer sv) return sv;
            if (FindScrollViewer(c) is { } found) return found;
        }
        return null;
    }
}
