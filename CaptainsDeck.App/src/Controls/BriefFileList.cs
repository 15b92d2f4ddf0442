/*
 * Shows a file list in column-major order: items run down each column and then on to the next, and
 * the view scrolls one whole column at a time. Layout derives the row count, column count and
 * column width from the control's actual size and the theme's row height. It then grows and
 * positions a pool of reusable cells and dividers on a canvas, brings the cursor into view and
 * repaints. Render maps cell i to item _firstColumn * _rows + i and styles it from the theme;
 * nothing is painted until ApplyTheme supplies one. Pointer handlers use IndexAt to map canvas
 * points back to item indices, and model Changed events re-clamp the scroll position and repaint.
 */
using CaptainsDeck.App.Theming;
using CaptainsDeck.Core.Models;
using CaptainsDeck.Core.Panes;
using CaptainsDeck.Core.Sorting;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;

namespace CaptainsDeck.App.Controls;

/// <summary>
/// Brief file list: icon + name only, items fill top-to-bottom through a column layout,
/// scrolling horizontally through columns.
/// </summary>
public sealed class BriefFileList : UserControl, IFileListView
{
    private FileListModel? _model;
    private ThemeBrushes? _theme;
    private readonly Grid _root = new();
    private readonly Canvas _canvas = new();
    /// <summary>
    /// The pool only grows; cells beyond rows * cols are collapsed, not removed. Cell i sits in
    /// column i / _rows and row i % _rows.
    /// </summary>
    private readonly List<(Border Row, TextBlock Icon, TextBlock Name)> _cells = [];
    private readonly List<Rectangle> _dividers = [];
    private int _rows = 1;
    private int _cols = 1;
    /// <summary>
    /// Index of the leftmost visible column, so the first visible item is _firstColumn * _rows.
    /// </summary>
    private int _firstColumn;
    private double _colW = 190;
    private double _rowH = 22;
    private bool _isActive = true;
    private const double MinColumnWidth = 190;

    public string ImplName => "Brief";
    public FrameworkElement Element => this;
    public int RowsPerColumn => _rows;
    public event Action<FileItem>? ItemInvoked;
    /// <summary>
    /// The accessors discard handlers, so subscribing here has no effect.
    /// </summary>
    public event Action<SortColumn>? SortRequested { add { } remove { } }
    public event Action? PointerActivated;
    public event Action<Point, int>? MenuRequested;

    public bool IsActive
    {
        get => _isActive;
        set
        {
            _isActive = value;
            // Cursor styling differs between active and inactive, so the cells are repainted on
            // every change.
            Render();
        }
    }

    public int VisibleRowCount => _rows * _cols;
    public int FirstVisibleIndex => _firstColumn * _rows;
    /// <summary>
    /// With 100 items, 10 rows, 3 columns and _firstColumn 9 this is min(99, 119) = 99; an empty or
    /// missing model gives -1.
    /// </summary>
    public int LastVisibleIndex => Math.Min((_model?.Count ?? 0) - 1, (_firstColumn + _cols) * _rows - 1);
    public double ScrollOffset => _firstColumn * _colW;
    public double MaxScrollOffset => Math.Max(0, TotalColumns - _cols) * _colW;
    /// <summary>
    /// Ceiling division: 25 items in 10 rows need 3 columns; an empty list still counts as one
    /// column so the clamps stay non-negative.
    /// </summary>
    private int TotalColumns => _model is null || _model.Count == 0
        ? 1
        : (_model.Count + _rows - 1) / _rows;

    public BriefFileList()
    {
        _root.Children.Add(_canvas);
        Content = _root;
        IsTabStop = true;
        // A resize changes how many rows and columns fit, so the whole grid is rebuilt.
        _root.SizeChanged += (_, _) => Layout();
        _root.Tapped += (_, e) =>
        {
            PointerActivated?.Invoke();
            var index = IndexAt(e.GetPosition(_canvas));
            if (index >= 0)
            {
                _model?.SetCursor(index, false);
            }

            // Focus is taken after the cursor moves so keyboard input goes to this list.
            Focus(FocusState.Pointer);
        };
        _root.DoubleTapped += (_, e) =>
        {
            var index = IndexAt(e.GetPosition(_canvas));
            if (index >= 0 && _model is not null)
            {
                // IndexAt has already bounded the index by the model's Count.
                ItemInvoked?.Invoke(_model.ItemsArray[index]);
            }
        };
        _root.RightTapped += (_, e) =>
        {
            PointerActivated?.Invoke();
            // The menu point is relative to the control, while the hit test uses canvas
            // coordinates.
            var point = e.GetPosition(this);
            var index = IndexAt(e.GetPosition(_canvas));
            if (index >= 0)
            {
                _model?.SetCursor(index, false);
            }

            MenuRequested?.Invoke(point, index);
            e.Handled = true;
        };
        _root.PointerWheelChanged += (_, e) =>
        {
            var delta = e.GetCurrentPoint(this).Properties.MouseWheelDelta;
            // Only the wheel direction counts: each event scrolls one column, and wheel-up moves
            // left.
            ScrollColumns(delta > 0 ? -1 : 1);
            e.Handled = true;
        };
        _root.Background = new SolidColorBrush(Colors.Transparent);
    }

    public void Attach(FileListModel model)
    {
        // The previous model is unhooked first; otherwise its changes would keep repainting this
        // view.
        if (_model is not null) { _model.Changed -= OnChanged; }
        _model = model;
        if (_model is not null) { _model.Changed += OnChanged; }
        _firstColumn = 0;
        Layout();
    }

    public void ApplyTheme(ThemeBrushes theme)
    {
        _theme = theme;
        Background = theme.Background;
        // Rounding keeps row tops on whole pixels, because Layout multiplies this value by the row
        // index.
        _rowH = Math.Round(theme.RowHeight);
        // Cells that already exist are restyled here, and cells created later in Layout copy the
        // same settings.
        foreach (var (_, iconText, nameText) in _cells)
        {
            nameText.FontFamily = theme.Font;
            nameText.FontSize = theme.FontSize;
            iconText.Visibility = theme.IsRetro ? Visibility.Collapsed : Visibility.Visible;
        }
        // A new row height changes how many rows fit, so a repaint alone would not be enough.
        Layout();
    }

    private void OnChanged(ListChange c)
    {
        if (c.Kind == ListChangeKind.Reset)
        {
            // After a reset the view returns to the start, and KeepCursorVisible then moves it as
            // far as needed to show the cursor.
            _firstColumn = 0;
        }

        KeepCursorVisible();
        Render();
    }

    private void Layout()
    {
        // Before the first measure the actual size is 0; flooring it to 1 keeps the division
        // results at 1 row and 1 column.
        var width = Math.Max(1, _root.ActualWidth);
        var height = Math.Max(1, _root.ActualHeight);
        // Example: height 230 with a row height of 22 gives 10 rows; width 600 gives 3 columns of
        // 200 each.
        _rows = Math.Max(1, (int)Math.Floor(height / _rowH));
        _cols = Math.Max(1, (int)Math.Floor(width / MinColumnWidth));
        _colW = Math.Floor(width / _cols);

        var needed = _rows * _cols;
        while (_cells.Count < needed)
        {
            var icon = new TextBlock
            {
                FontFamily = ThemeBrushes.IconFont,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                Width = 20,
                Margin = new Thickness(4, 0, 0, 0),
            };
            var name = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap,
                Margin = new Thickness(4, 0, 6, 0),
            };
            if (_theme is not null)
            {
                name.FontFamily = _theme.Font;
                name.FontSize = _theme.FontSize;
                icon.Visibility = _theme.IsRetro ? Visibility.Collapsed : Visibility.Visible;
            }
            var line = new StackPanel { Orientation = Orientation.Horizontal };
            line.Children.Add(icon);
            line.Children.Add(name);
            var row = new Border { Child = line, IsHitTestVisible = false };
            _cells.Add((row, icon, name));
            _canvas.Children.Add(row);
        }

        for (var i = 0; i < _cells.Count; i++)
        {
            var (row, _, name) = _cells[i];
            if (i >= needed)
            {
                row.Visibility = Visibility.Collapsed;
                continue;
            }

            var column = i / _rows;
            var rowIndex = i % _rows;
            row.Width = _colW;
            row.Height = _rowH;
            // 34 is the icon's width of 20 plus the 4, 4 and 6 pixel margins of the icon and name.
            name.MaxWidth = Math.Max(10, _colW - 34);
            Canvas.SetLeft(row, column * _colW);
            Canvas.SetTop(row, rowIndex * _rowH);
        }

        while (_dividers.Count < _cols - 1)
        {
            var divider = new Rectangle { Width = 1, IsHitTestVisible = false };
            _dividers.Add(divider);
            // Inserting at index 0 draws the dividers beneath the cells.
            _canvas.Children.Insert(0, divider);
        }
        for (var i = 0; i < _dividers.Count; i++)
        {
            var divider = _dividers[i];
            divider.Visibility = i < _cols - 1 ? Visibility.Visible : Visibility.Collapsed;
            divider.Height = height;
            divider.Fill = _theme?.Border;
            // Each divider sits on the last pixel of column i, inside that column's right edge.
            Canvas.SetLeft(divider, (i + 1) * _colW - 1);
        }

        KeepCursorVisible();
        Render();
    }

    private void KeepCursorVisible()
    {
        if (_model is null || _model.Count == 0)
        {
            _firstColumn = 0;
            return;
        }

        // The view scrolls only as far as needed. With 10 rows, 3 columns and the cursor at 57,
        // column 5 is past columns 0–2, so _firstColumn becomes 3.
        var cursorColumn = _model.CursorIndex / _rows;
        if (cursorColumn < _firstColumn)
        {
            _firstColumn = cursorColumn;
        }

        if (cursorColumn >= _firstColumn + _cols)
        {
            _firstColumn = cursorColumn - _cols + 1;
        }

        // The clamp keeps the last page full, so the view never scrolls past TotalColumns - _cols.
        _firstColumn = Math.Clamp(_firstColumn, 0, Math.Max(0, TotalColumns - _cols));
    }

    private void Render()
    {
        var theme = _theme;
        if (theme is null)
        {
            return;
        }

        var needed = _rows * _cols;
        // With no model the item array is empty, so every cell collapses and the _model! below is
        // never reached.
        var items = _model?.ItemsArray ?? [];
        var cursor = _model?.CursorIndex ?? -1;
        for (var i = 0; i < Math.Min(needed, _cells.Count); i++)
        {
            var (row, icon, name) = _cells[i];
            var itemIndex = _firstColumn * _rows + i;
            if (itemIndex >= items.Length)
            {
                row.Visibility = Visibility.Collapsed;
                continue;
            }

            row.Visibility = Visibility.Visible;
            var item = items[itemIndex];
            var marked = _model!.IsMarked(item);
            var onCursor = itemIndex == cursor;
            name.Text = item.IsParentEntry ? ".." : item.Name;
            icon.Text = item.IsParentEntry ? ColumnSpec.UpGlyph : item.IsDirectory ? ColumnSpec.FolderGlyph : ColumnSpec.FileGlyph;

            // Marked items keep the marked brush even under the cursor bar; other items switch to
            // the cursor text colour.
            SolidColorBrush itemBrush = marked ? theme.Marked : theme.ForItem(item);
            if (onCursor && _isActive)
            {
                row.Background = theme.CursorBar;
                itemBrush = marked ? theme.Marked : theme.CursorText;
            }
            else if (onCursor)
            {
                row.Background = null;
                row.BorderBrush = theme.CursorBar;
            }
            else
            {
                row.Background = null;
            }

            // Only an inactive list outlines the cursor. The zero thickness hides any border brush
            // left over from an earlier paint.
            row.BorderThickness = onCursor && !_isActive
                ? new Thickness(1)
                : new Thickness(0);
            icon.Foreground = name.Foreground = itemBrush;
            name.FontWeight = marked ? FontWeights.SemiBold : FontWeights.Normal;
        }
    }

    private int IndexAt(Point p)
    {
        if (_model is null)
        {
            return -1;
        }

        // This reverses Render's mapping. With 10 rows and _firstColumn 3, a click in visible
        // column 1, row 4 gives (3 + 1) * 10 + 4 = 44.
        var column = (int)(p.X / _colW);
        var row = (int)(p.Y / _rowH);
        if (column < 0 || column >= _cols || row < 0 || row >= _rows)
        {
            return -1;
        }

        var index = (_firstColumn + column) * _rows + row;
        return index >= _model.Count ? -1 : index;
    }

    private void ScrollColumns(int by)
    {
        // The same clamp as in KeepCursorVisible, so scrolling cannot show columns past the last
        // page.
        _firstColumn = Math.Clamp(_firstColumn + by, 0, Math.Max(0, TotalColumns - _cols));
        Render();
    }

    public void ScrollCursorTo(ScrollAnchor anchor)
    {
        // Moves only as far as needed to bring the cursor's column into view.
        KeepCursorVisible();
        Render();
    }

    /// <summary>
    /// Only the sign matters: any positive or negative count moves exactly one column.
    /// </summary>
    public void ScrollLines(int lines) => ScrollColumns(Math.Sign(lines));
    /// <summary>
    /// Pixels are rounded to whole columns; 250 pixels with a column width of 200 scrolls by 1.
    /// </summary>
    public void ScrollByPixels(double pixels) => ScrollColumns((int)Math.Round(pixels / _colW));
    public void FocusList() => Focus(FocusState.Programmatic);
    public Point CursorMenuAnchor()
    {
        // The cursor's position relative to the first visible item. With 10 rows, _firstColumn 3
        // and cursor 57 this is 27, which gives column 2 and row 7.
        var index = (_model?.CursorIndex ?? 0) - _firstColumn * _rows;
        // The anchor is 24 pixels past the column's left edge, just beyond the icon, and at the
        // bottom of the cursor's row.
        return new Point(index / _rows * _colW + 24, (index % _rows + 1) * _rowH);
    }
}
