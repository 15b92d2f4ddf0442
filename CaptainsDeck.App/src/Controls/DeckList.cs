using System;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Input;
using Windows.Foundation;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CaptainsDeck.App.Theming;
using CaptainsDeck.Core.Git;
using CaptainsDeck.Core.Models;
using CaptainsDeck.Core.Panes;
using CaptainsDeck.Core.Sorting;

namespace CaptainsDeck.App.Controls;

/// <summary>
/// A file list view: table geometry from theme columns, sort header row and vertical scrollbar.
/// It renders as many row visuals as fit the viewport and re-binds them to different items as you
/// scroll, so arbitrarily long directory listings never materialise more than a screenful of
/// visuals. Rows are layout rows (group headings occupy a row of their own in grouped layouts);
/// every row-scrolling path converts between rows and item indices.
/// </summary>
[System.Diagnostics.CodeAnalysis.SuppressMessage("Performance", "CA1001:Types that own disposable fields should be disposable",
    Justification = "Single-window app; owned animation/timer objects live for the whole process lifetime.")]
public sealed class DeckList : UserControl, IFileListView
{
    private long _barMax;

    /// <summary>Largest folder size to scale the per-row size bars against (0 disables).</summary>
    public long SizeBarMax
    {
        get => _barMax;
        set
        {
            if (_barMax == value)
            {
                return;
            }
            _barMax = value;
            // Every row must re-bind for bars to rescale, so all are invalidated before redrawing.
            InvalidateAll();
            UpdateRows();
        }
    }

    /// <summary>Sets or hides a row's size bar to match its item.</summary>
    private void UpdateBar(Row r, FileItem item)
    {
        int sizeCol = -1;
        if (_barMax > 0)
        {
            for (int i = 0; i < _cols.Count; i++)
            {
                if (_cols[i].Kind == ColumnKind.Size || _cols[i].Kind == ColumnKind.McSize)
                {
                    sizeCol = i;
                    break;
                }
            }
        }

        // No bar for the parent entry, for folders whose size is not known, or for zero or
        // negative sizes. A bar is also hidden when no size column survived fitting.
        if (sizeCol < 0 || item.IsParentEntry || item.IsDirectory && !item.HasFolderSize || item.Size <= 0)
        {
            if (r.Bar != null)
            {
                r.Bar.Visibility = Visibility.Collapsed;
            }
            return;
        }

        // The bar is created once per row on first need and kept across re-binds; later items only
        // hide or show it.
        if (r.Bar == null)
        {
            r.Bar = new Rectangle
            {
                Height = 3,
                VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(6, 0, 6, 2),
                RenderTransformOrigin = new Point(0, 0.5),
                RenderTransform = new Microsoft.UI.Xaml.Media.ScaleTransform(),
                IsHitTestVisible = false,
                Opacity = 0.7,
            };
            r.Root.Children.Add(r.Bar);
        }
        // The bar scales from its left edge (origin 0, 0.5). ScaleX is size over SizeBarMax,
        // clamped to 0.01 to 1. For example, 5 MB against 100 MB gives 0.05, and tiny files still
        // show a 1% sliver.
        Grid.SetColumn(r.Bar, sizeCol);
        r.Bar.Fill = _theme.ActiveBorder;
        ((Microsoft.UI.Xaml.Media.ScaleTransform)r.Bar.RenderTransform).ScaleX =
            Math.Clamp((double)item.Size / _barMax, 0.01, 1);
        r.Bar.Visibility = Visibility.Visible;
    }

    private readonly Grid _root;
    private readonly ListHeader _header;
    private readonly Canvas _body;                  // positioned rows, clipped to the viewport
    private readonly Canvas _rows;                  // translated by the scroll offset
    private readonly Canvas _separators;            // vertical column rules (themes that draw them)
    private readonly TranslateTransform _tx;
    private readonly RectangleGeometry _clip;
    private readonly ScrollBar _vbar;

    private readonly List<Row> _pool = [];
    private FileListModel? _model;
    private ThemeBrushes? _theme;
    private IReadOnlyList<ColumnSpec> _cols = [];      // columns that fit the current width
    private IReadOnlyList<ColumnSpec> _allCols = [];   // every column the theme offers
    private double _rowH;
    private double _viewportH;
    private double _width;
    private double _offset;
    private double _target;
    private bool _animating;
    private bool _suppressBar;
    private bool _isActive;
    private int _pressIndex = -1;
    private Point _pressPoint;
    private readonly DispatcherQueueTimer _holdTimer;
    private int _rightIndex = -1;                 // right-button hold-selection state
    private int _rightLast = -1;
    private bool _rightMark;
    private bool _rightPainted;
    private bool _rightMenuNext;
    private Point _rightMenuPoint;
    private readonly System.Collections.Generic.List<Heading> _headings = [];
    private readonly Rectangle _dropMark = new() { StrokeThickness = 2, IsHitTestVisible = false };
    private string _accessibleName = "";

    /// <summary>
    /// Builds the header, the clipped row canvas with its scroll transform, the column rules and the
    /// scrollbar, and wires the pointer, wheel, drag-and-drop and size handlers below.
    /// </summary>
    public DeckList()
    {
        _header = new ListHeader();
        _header.SortRequested += OnSortRequested;
        _header.ResizeLive += ResizeColumnLive;
        _header.FitRequested += FitColumn;
        _header.Root.SizeChanged += OnHeaderSizeChanged;

        _tx = new TranslateTransform();
        _rows = new Canvas { RenderTransform = _tx };
        _clip = new RectangleGeometry();
        // A background makes the empty part of the body hit-testable; ApplyTheme sets the theme's.
        _body = new Canvas { Clip = _clip, AllowDrop = true, Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent) };
        _body.Children.Add(_rows);
        _body.SizeChanged += OnBodySizeChanged;
        _body.PointerPressed += OnPointerPressed;
        _body.PointerMoved += OnPointerMoved;
        _body.PointerReleased += OnPointerReleased;
        _body.PointerCaptureLost += OnPointerCaptureLost;
        _body.PointerWheelChanged += OnWheel;
        _body.DoubleTapped += OnDoubleTapped;
        _body.RightTapped += OnRightTapped;
        _body.DragEnter += OnDragEnter;
        _body.DragOver += OnDragOver;
        _body.DragLeave += OnDragLeave;
        _body.Drop += OnDrop;

        _separators = new Canvas { IsHitTestVisible = false };
        _vbar = new ScrollBar { Orientation = Orientation.Vertical, IndicatorMode = ScrollingIndicatorMode.MouseIndicator };
        _vbar.ValueChanged += OnScrollBarValueChanged;

        _root = new Grid();
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _root.Children.Add(_header.Root);
        Grid.SetRow(_body, 1);
        _root.Children.Add(_body);
        // The rules run through the header and the rows alike.
        Grid.SetRowSpan(_separators, 2);
        _root.Children.Add(_separators);
        Grid.SetRow(_vbar, 1);
        Grid.SetColumn(_vbar, 1);
        _root.Children.Add(_vbar);
        _root.SizeChanged += OnRootSizeChanged;
        LayoutUpdated += OnLayoutUpdated;

        // How long a right button held still on a row waits before the menu shows.
        _holdTimer = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread().CreateTimer();
        _holdTimer.Interval = TimeSpan.FromMilliseconds(550);
        _holdTimer.IsRepeating = false;
        _holdTimer.Tick += OnHoldTimerTick;

        IsTabStop = true;
        Content = _root;
    }

    /// <summary>Per-item Git status lookup supplied by the pane; null hides the column.</summary>
    private System.Func<FileItem, GitMark>? _gitLookup;

    private GroupLayout Layout => _model?.Layout ?? GroupLayout.None;

    private int RowCount => _model is null ? 0 : Layout.RowCount(_model.Count);

    private double TopOf(int index) => Layout.RowOfItem(index) * _rowH;

    /// <summary>Drops optional columns, least important first, until the name column keeps a usable width.</summary>
    private IReadOnlyList<ColumnSpec> FitColumns()
    {
        if (_width <= 0 || _theme is null)
        {
            // Before the first layout the width is unknown, so every column is kept.
            return _allCols;
        }
        // Minimum name width. For example, CharWidth 8 gives max(110, 128) = 128 px for retro
        // themes and max(260, 256) = 260 otherwise.
        double nameMin = _theme.IsRetro ? Math.Max(110, _theme.CharWidth * 16) : Math.Max(260, _theme.CharWidth * 32);
        if (Compact)
        {
            nameMin = Math.Max(110, _theme.CharWidth * 14);
        }
        List<ColumnSpec> cols = [.. _allCols];
        // Only absolute widths count. Star-sized columns such as the name share whatever space is
        // left.
        double Fixed() => cols.Where(c => c.Width.IsAbsolute).Sum(c => c.Width.Value);
        // When name and extension are split, Extension is never dropped. Otherwise it goes early,
        // right after Created.
        ColumnKind[] dropOrder = _theme.Def.SplitNameAndExtension
            ? [ColumnKind.Attributes, ColumnKind.Created, ColumnKind.Time, ColumnKind.McTime, ColumnKind.Modified,
                ColumnKind.Date, ColumnKind.Git, ColumnKind.Size, ColumnKind.McSize]
            : [ColumnKind.Attributes, ColumnKind.Created, ColumnKind.Extension, ColumnKind.Time, ColumnKind.McTime,
                ColumnKind.Modified, ColumnKind.Date, ColumnKind.Git, ColumnKind.Size, ColumnKind.McSize];
        foreach (ColumnKind kind in dropOrder)
        {
            // For example, with 600 px available, 420 px of fixed columns and a 260 px name
            // minimum, 680 > 600, so Attributes goes first, then the next kind, until it fits.
            if (Fixed() + nameMin <= _width)
            {
                break;
            }
            cols.RemoveAll(c => c.Kind == kind);
        }
        return cols;
    }

    /// <summary>Rebuilds header and rows when a width change alters which columns fit.</summary>
    private void RefitColumns()
    {
        if (_theme is null)
        {
            return;
        }
        IReadOnlyList<ColumnSpec> cols = FitColumns();
        // Only the set of kinds is compared, so a resize that keeps the same columns costs no
        // rebuild.
        if (cols.Select(c => c.Kind).SequenceEqual(_cols.Select(c => c.Kind)))
        {
            return;
        }
        _cols = cols;
        _header.Build(_theme, _cols);
        if (_model is not null)
        {
            _header.ShowSort(_model.Sort);
        }
        RebuildPool();
        UpdateSeparators();
    }

    /// <summary>Compact lists keep only the icon, name, size and Git columns and use the process-wide width table.</summary>
    public bool Compact { get; init; }

    /// <summary>Implementation variant name, so a pane can report which list it is rendering.</summary>
    public string ImplName => "DeckList";

    public FrameworkElement Element => this;

    public event Action<FileItem>? ItemInvoked;
    public event Action<SortColumn>? SortRequested;
    public event Action? PointerActivated;
    public event Action<Point, int>? MenuRequested;

    /// <summary>Bottom-left of the cursor row, where a contextual menu belongs.</summary>
    public Point CursorMenuAnchor()
    {
        int index = _model?.CursorIndex ?? 0;
        // Clamped to the viewport so a cursor scrolled out of view still anchors the menu inside
        // the list. The y value is never less than one row down.
        double y = Math.Clamp(TopOf(index) + _rowH - _offset, _rowH, Math.Max(_rowH, _viewportH));
        return _body.TransformToVisual(this).TransformPoint(new Point(Math.Min(48, _width / 4), y));
    }

    public event Action<Microsoft.UI.Input.PointerPoint, int>? DragRequested;
    public event Action<DragEventArgs>? FilesDragEnter;
    public event Action<DragEventArgs, FileItem?>? FilesDragOver;
    public event Action<DragEventArgs>? FilesDragLeave;
    public event Action<DragEventArgs, FileItem?>? FilesDropped;
    public UIElement DragSurface => _body;

    /// <summary>
    /// Right-button selection of the classic file managers: a right click toggles the mark of the
    /// row under the pointer, a right-button drag marks (or unmarks) every row it passes over, and
    /// holding the button still on the row shows the context menu. Off by default.
    /// </summary>
    public static bool RightClickSelects { get; set; }

    /// <summary>Ends a right-button hold-selection; when applying, an undragged click still marks
    /// its own row.</summary>
    private void EndRightSelect(bool apply)
    {
        _holdTimer.Stop();
        // A click released without dragging toggles its own row here. Drags have already applied
        // their marks step by step.
        if (apply && _rightIndex >= 0 && !_rightPainted)
        {
            _model?.SetMark(_rightIndex, _rightMark);
        }
        _rightIndex = _rightLast = -1;
        _rightPainted = false;
    }

    private void OnPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        _pressIndex = -1;
        if (_rightIndex >= 0)
        {
            EndRightSelect(true);
            // The selection state is cleared before capture is released, because losing capture
            // calls EndRightSelect(false) again.
            _body.ReleasePointerCapture(e.Pointer);
        }
    }

    /// <summary>Whether the owning pane says this list has input focus (it shows the live cursor then).</summary>
    public bool IsActive
    {
        get => _isActive;
        set
        {
            if (_isActive == value)
            {
                return;
            }
            _isActive = value;
            // The cursor row alone changes appearance, so only its slot is dirtied.
            MarkCursorRowsDirty(_model?.CursorIndex ?? -1, -1);
            UpdateRows();
        }
    }

    /// <summary>
    /// At least 1, even when the viewport is shorter than a row.
    /// </summary>
    public int VisibleRowCount => Math.Max(1, (int)Math.Floor(_viewportH / _rowH));

    /// <summary>First and last visible item indices. Identical to their pre-grouping values when
    /// no group headings are present.</summary>
    public int FirstVisibleIndex => Math.Min(MaxIndex, Layout.FirstItemFromRow((int)Math.Ceiling(_offset / _rowH - 0.01)));
    /// <summary>
    /// Only fully visible rows count. For example, offset 0, a 100 px viewport and 20 px rows give
    /// floor(5.01) - 1 = row 4. The 0.01-row tolerance here, and in the first index above, keeps
    /// floating error on an exactly aligned edge from dropping a whole row.
    /// </summary>
    public int LastVisibleIndex => Math.Max(0, Math.Min(MaxIndex, Layout.LastItemToRow((int)Math.Floor((_offset + _viewportH) / _rowH + 0.01) - 1)));
    public double ScrollOffset => _offset;
    public double MaxScrollOffset => Math.Max(0, RowCount * _rowH - _viewportH);
    private int MaxIndex => Math.Max(0, (_model?.Count ?? 1) - 1);

    public void FocusList() => Focus(FocusState.Programmatic);

    public string AccessibleName
    {
        get => _accessibleName;
        set
        {
            _accessibleName = value;
            AutomationProperties.SetName(this, value);
        }
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new DeckListPeer(this);

    private sealed class DeckListPeer(DeckList owner) : FrameworkElementAutomationPeer(owner)
    {
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.List;
        protected override string GetClassNameCore() => "DeckList";
        protected override string GetNameCore() => owner.AccessibleName;
        protected override string GetHelpTextCore() => owner.DescribeCursor();
        protected override bool IsKeyboardFocusableCore() => true;
    }

    /// <summary>The accessible description of the cursor entry, spoken when the cursor moves.</summary>
    public string DescribeCursor()
    {
        if (_model is null || _model.Count == 0)
        {
            return "empty folder";
        }
        int index = _model.CursorIndex;
        FileItem item = _model.ItemsArray[index];
        string what = item.IsParentEntry ? "parent folder"
            : item.IsDirectory ? item.Name + ", folder"
            : $"{item.Name}, {item.SizeText}, {item.ModifiedText}";
        if (!item.IsParentEntry && _model.IsMarked(item))
        {
            what += ", marked";
        }
        int group = Layout.GroupOfItem(index);
        if (group >= 0)
        {
            what += ", in " + Layout.Groups[group].Title;
        }
        // Position is one-based for speech. For example, index 0 of 12 is read as "1 of 12".
        return $"{what}, {index + 1} of {_model.Count}";
    }

    private void Announce(string text)
    {
        // Only a focused list speaks.
        if (FocusState == FocusState.Unfocused || !AutomationPeer.ListenerExists(AutomationEvents.LiveRegionChanged))
        {
            return;
        }
        AutomationPeer? peer = FrameworkElementAutomationPeer.FromElement(this)
            ?? FrameworkElementAutomationPeer.CreatePeerForElement(this);
        // ImportantMostRecent lets a new cursor announcement replace a queued one during fast
        // moves.
        peer?.RaiseNotificationEvent(
            AutomationNotificationKind.Other,
            AutomationNotificationProcessing.ImportantMostRecent,
            text,
            "CaptainsDeck.Cursor");
    }

    public void Attach(FileListModel? model)
    {
        // Detach from the previous model so its changes stop redrawing this list.
        if (_model is not null)
        {
            _model.Changed -= OnModelChanged;
        }
        _model = model;
        if (_model is not null)
        {
            _model.Changed += OnModelChanged;
        }
        // A new model always starts at the top before the cursor is brought into view.
        _offset = 0;
        StopAnimation();
        InvalidateAll();
        if (_model is not null)
        {
            _header.ShowSort(_model.Sort);
        }
        UpdateScrollBar();
        EnsureVisible(_model?.CursorIndex ?? 0);
        UpdateRows();
    }

    private void OnModelChanged(ListChange c)
    {
        if (_model is null)
        {
            return;
        }
        switch (c.Kind)
        {
            case ListChangeKind.Reset:
                StopAnimation();
                InvalidateAll();
                _header.ShowSort(_model.Sort);
                UpdateScrollBar();
                // A reset that leaves the cursor on a fully visible row keeps the viewport where it is.
                double cursorTop = TopOf(_model.CursorIndex);
                if (cursorTop >= _offset && cursorTop + _rowH <= _offset + _viewportH)
                {
                    // The offset is re-applied to clamp it into the new row count and redraw.
                    SetOffset(_offset);
                }
                else if (_model.CursorIndex == 0)
                {
                    SetOffset(0);
                }
                else
                {
                    // Otherwise the cursor is centred. For example, top 400, viewport 200 and 20
                    // px rows give offset 310.
                    ScrollCursorTo(ScrollAnchor.Center);
                }
                Announce($"{AccessibleName}, {_model.Count} items. {DescribeCursor()}");
                break;
            case ListChangeKind.Cursor:
                MarkCursorRowsDirty(c.OldCursor, c.NewCursor);
                if (!EnsureVisible(_model.CursorIndex))
                {
                    UpdateRows();
                }
                Announce(DescribeCursor());
                break;
            case ListChangeKind.Items:
                foreach (Row r in _pool)
                {
                    // Items may be new objects at the same indices, so cached texts are dropped as
                    // well.
                    r.Dirty = true;
                    r.Item = null;
                }
                UpdateRows();
                break;
            case ListChangeKind.Selection:
                // Any visible row may have changed mark, so all re-bind.
                foreach (Row r in _pool)
                {
                    r.Dirty = true;
                }
                if (!EnsureVisible(_model.CursorIndex))
                {
                    UpdateRows();
                }
                Announce($"{_model.MarkedCount} marked");
                break;
        }
    }

    /// <summary>
    /// Reapplies the theme: rebuilds the column set, header, row pool, scrollbar and separators.
    /// </summary>
    public void ApplyTheme(ThemeBrushes theme)
    {
        _theme = theme;
        // The scope must be set before the specs are built, since their widths come from that
        // scope's table.
        _header.Scope = Compact ? "" : WidthScope;
        _allCols = ColumnSpec.For(theme, git: _gitLookup is not null, scope: _header.Scope);
        if (Compact)
        {
            _allCols = [.. _allCols.Where(c => c.Kind is ColumnKind.Icon or ColumnKind.Name or ColumnKind.BaseName
                or ColumnKind.Size or ColumnKind.McSize or ColumnKind.Git
                || c.Kind == ColumnKind.Extension && theme.Def.SplitNameAndExtension)];
        }
        // A whole-pixel row height keeps every row top (row × height) on a whole pixel.
        _rowH = Math.Round(theme.RowHeight);
        _cols = FitColumns();
        _header.Build(theme, _cols);
        if (_model is not null)
        {
            _header.ShowSort(_model.Sort);
        }

        _body.Background = theme.Background;
        _vbar.Visibility = theme.IsRetro ? Visibility.Collapsed : Visibility.Visible;

        RebuildPool();
        UpdateScrollBar();
        UpdateSeparators();
        SetOffset(_offset);   // clamp into the (possibly smaller) new range
    }

    /// <summary>Enables (or disables, with null) the Git column alongside the theme's columns.</summary>
    public void SetGit(Func<FileItem, GitMark>? lookup)
    {
        // True only when the Git column appears or disappears.
        bool changed = _gitLookup is not null != (lookup is not null);
        _gitLookup = lookup;
        if (_theme is not null && changed)
        {
            ApplyTheme(_theme);   // column set differs: full rebuild
        }
        else
        {
            // Same column set: only the lookup changed, so cached badges and Git marks are
            // re-read.
            foreach (Row r in _pool)
            {
                r.Item = null;
                r.Dirty = true;
            }
            UpdateRows();
        }
    }

    /// <summary>Describes the first few rows' Git status (test diagnostics).</summary>
    public string DescribeGit(int max = 12)
    {
        if (_model is null || _gitLookup is null)
        {
            return "no git";
        }
        return string.Join(" ", _model.ItemsArray.Take(Math.Min(max, _model.Count))
            .Select(i => $"{i.Name}={GitMarks.Badge(_gitLookup(i))}"));
    }

    private void RebuildPool()
    {
        _rows.Children.Clear();
        _pool.Clear();
        _headings.Clear();
        EnsurePool();
    }

    /// <summary>One pooled heading visual: translucent fill, bold caption and a bottom rule.</summary>
    private Heading CreateHeading()
    {
        ThemeBrushes theme = _theme!;
        TextBlock text = new()
        {
            FontFamily = theme.Font,
            FontSize = theme.FontSize,
            FontWeight = theme.IsRetro
                ? Microsoft.UI.Text.FontWeights.Normal
                : Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = theme.TableHeaderText,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(8, 0, 8, 0),
            IsTextSelectionEnabled = false,
        };
        Grid root = new()
        {
            Height = _rowH,
            Width = _width,
            IsHitTestVisible = false,
            Background = theme.TableHeaderBackground,
            Children =
            {
                text,
                new Rectangle
                {
                    Height = 1,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Fill = theme.Border,
                    Opacity = 0.6,
                },
            },
        };
        _rows.Children.Add(root);
        Heading heading = new() { Root = root, Text = text };
        _headings.Add(heading);
        return heading;
    }

    /// <summary>Binds every visible heading to its group and fills surplus pooled ones with blanks.</summary>
    private void UpdateHeadings(int firstRow, int lastRow)
    {
        GroupLayout layout = Layout;
        int visible = 0;
        if (!layout.IsEmpty && _theme is not null)
        {
            // The search starts from the first heading at or after the top row, and stops once a
            // heading lies below the window.
            for (int g = layout.FirstHeadingFromRow(firstRow); g < layout.Groups.Count; g++)
            {
                int row = layout.RowOfHeading(g);
                if (row > lastRow)
                {
                    break;
                }
                // The heading pool only grows here. It is reset only by RebuildPool.
                Heading heading = visible < _headings.Count ? _headings[visible] : CreateHeading();
                visible++;
                ItemGroup group = layout.Groups[g];
                string title = _theme.IsRetro ? $"─ {group.Title} ({group.Count:#,0}) ─" : $"{group.Title}  ·  {group.Count:#,0}";
                if (heading.Title != title)
                {
                    heading.Title = title;
                    heading.Text.Text = title;
                }
                double top = row * _rowH;
                if (heading.Group != g || Canvas.GetTop(heading.Root) != top)
                {
                    Canvas.SetTop(heading.Root, top);
                }
                heading.Group = g;
                if (heading.Root.Visibility != Visibility.Visible)
                {
                    heading.Root.Visibility = Visibility.Visible;
                }
            }
        }
        // Surplus headings are collapsed and lose their group. This forces a fresh Canvas.Top when
        // they are reused.
        for (int i = visible; i < _headings.Count; i++)
        {
            if (_headings[i].Root.Visibility != Visibility.Collapsed)
            {
                _headings[i].Root.Visibility = Visibility.Collapsed;
                _headings[i].Group = -1;
            }
        }
    }

    /// <summary>Names the item a click at the middle of each visible row would hit, or "-" where it
    /// hits none (test diagnostics).</summary>
    public string DescribeHits()
    {
        if (_model is null)
        {
            return "no model";
        }
        List<string> hits = [];
        for (double y = _rowH / 2; y < _viewportH; y += _rowH)
        {
            int index = IndexAt(y);
            hits.Add(index < 0 ? "-" : _model.ItemsArray[index].Name);
        }
        return "clicks: " + string.Join(" | ", hits);
    }

    public string DescribeRows(int max = 40)
    {
        if (_model is null)
        {
            return "no model";
        }
        GroupLayout layout = Layout;
        StringBuilder sb = new();
        int rows = RowCount;
        for (int row = 0; row < rows && row < max; row++)
        {
            int item = layout.ItemAtRow(row, out int heading);
            sb.Append(item < 0 ? $"[{layout.Groups[heading].Title} {layout.Groups[heading].Count}]"
                : (item == _model.CursorIndex ? ">" : " ") + _model.ItemsArray[item].Name).Append(" | ");
        }
        return $"{rows} rows, {layout.Groups.Count} headings, {_headings.Count(h => h.Root.Visibility == Visibility.Visible)} heading visuals: {sb}";
    }

    private void EnsurePool()
    {
        // No theme yet: nothing to build rows with.
        if (_theme is null)
        {
            return;
        }
        // One row more than the viewport holds, because a viewport scrolled part-way shows a
        // sliver of an extra row. For example, a 100 px viewport with 20 px rows wants 6 rows.
        int wanted = Math.Max(1, (int)Math.Ceiling(_viewportH / _rowH) + 1);
        if (_pool.Count == wanted)
        {
            return;
        }
        while (_pool.Count < wanted)
        {
            _pool.Add(CreateRow());
        }
        while (_pool.Count > wanted)
        {
            Row r = _pool[^1];
            _rows.Children.Remove(r.Root);
            _pool.RemoveAt(_pool.Count - 1);
        }
        // A new pool size changes the slot each item maps to, so every row must re-bind and
        // re-position.
        InvalidateAll();
    }

    private Row CreateRow()
    {
        ThemeBrushes theme = _theme!;
        Grid root = new() { Height = _rowH, Width = _width, IsHitTestVisible = false };
        TextBlock[] cells = new TextBlock[_cols.Count];
        for (int i = 0; i < _cols.Count; i++)
        {
            ColumnSpec col = _cols[i];
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = col.Width });
            TextBlock text = new()
            {
                FontFamily = col.Kind == ColumnKind.Icon ? ThemeBrushes.IconFont : theme.Font,
                FontSize = col.Kind == ColumnKind.Icon ? 14 : theme.FontSize,
                TextAlignment = col.Align,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = col.Kind is ColumnKind.Name or ColumnKind.BaseName
                    ? TextTrimming.CharacterEllipsis : TextTrimming.Clip,
                Margin = new Thickness(6, 0, 6, 0),
                IsTextSelectionEnabled = false,
            };
            Grid.SetColumn(text, i);
            root.Children.Add(text);
            cells[i] = text;
        }
        _rows.Children.Add(root);
        return new Row { Root = root, Cells = cells };
    }

    private int GitColumnIndex()
    {
        for (int i = 0; i < _cols.Count; i++)
        {
            if (_cols[i].Kind == ColumnKind.Git)
            {
                return i;
            }
        }
        return -1;
    }

    private void InvalidateAll()
    {
        foreach (Row r in _pool)
        {
            r.Index = -1;
            r.Dirty = true;
        }
    }

    private void MarkCursorRowsDirty(int oldCursor, int newCursor)
    {
        if (_pool.Count == 0)
        {
            return;
        }
        if (oldCursor >= 0)
        {
            // The slot may hold a different item now, so it is only dirtied when it really shows
            // this index.
            Row r = _pool[oldCursor % _pool.Count];
            if (r.Index == oldCursor)
            {
                r.Dirty = true;
            }
        }
        if (newCursor >= 0)
        {
            Row r = _pool[newCursor % _pool.Count];
            if (r.Index == newCursor)
            {
                r.Dirty = true;
            }
        }
    }

    private void UpdateRows()
    {
        EnsurePool();
        // The whole row canvas shifts by the offset. Rows keep absolute tops and only move when
        // re-bound to another index.
        _tx.Y = -_offset;
        if (_model is null || _theme is null || _pool.Count == 0)
        {
            foreach (Row r in _pool)
            {
                SetVisible(r, false);
            }
            return;
        }

        int count = _model.Count;
        GroupLayout layout = Layout;
        // The visible row window; with no headings rows and items coincide exactly.
        int firstRow = Math.Max(0, (int)(_offset / _rowH));
        // The row window spans exactly one pool's worth of rows. With headings, fewer items than
        // rows fall in it, so the slot mapping stays collision-free.
        int lastRow = firstRow + _pool.Count - 1;
        int firstIndex = layout.IsEmpty ? firstRow : layout.FirstItemFromRow(firstRow);
        // lastRow is capped to the last existing row before converting, so a window running past
        // the end never asks the layout for a row it lacks.
        int lastIndex = Math.Min(count - 1, layout.IsEmpty ? lastRow : layout.LastItemToRow(Math.Min(lastRow, layout.RowCount(count) - 1)));
        for (int i = firstIndex; i <= lastIndex; i++)
        {
            // Item i always uses pool slot i % pool size. The visible window covers at most that
            // many consecutive items, so no two visible items share a slot. For example, with 6
            // slots, items 7 to 12 use slots 1, 2, 3, 4, 5, 0.
            Row r = _pool[i % _pool.Count];
            if (r.Index != i || r.Dirty)
            {
                Bind(r, i);
            }
            SetVisible(r, true);
        }
        // Slots outside the window are hidden and get Index -1. This makes their next Bind set
        // Canvas.Top again.
        foreach (Row r in _pool)
        {
            if (r.Index < firstIndex || r.Index > lastIndex)
            {
                SetVisible(r, false);
                r.Index = -1;
            }
        }
        // This still runs when grouping is off but heading visuals remain, so leftover headings
        // get collapsed.
        if (!layout.IsEmpty || _headings.Count > 0)
        {
            UpdateHeadings(firstRow, lastRow);
        }
    }

    private static void SetVisible(Row r, bool visible)
    {
        if (r.Visible != visible)
        {
            r.Visible = visible;
            r.Root.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void Bind(Row r, int index)
    {
        ThemeBrushes theme = _theme!;
        FileListModel model = _model!;
        FileItem item = model.ItemsArray[index];
        // The top is only written when the index changes. InvalidateAll's Index -1 is what forces
        // re-positioning after layout changes.
        if (r.Index != index)
        {
            Canvas.SetTop(r.Root, TopOf(index));
        }
        r.Index = index;
        r.Dirty = false;
        // Cell texts and the Git mark are cached per item reference. Setting Item to null forces
        // them to be read again.
        if (!ReferenceEquals(r.Item, item))
        {
            r.Item = item;
            for (int i = 0; i < _cols.Count; i++)
            {
                r.Cells[i].Text = _cols[i].Kind == ColumnKind.Git
                    ? (_gitLookup is not null && !item.IsParentEntry ? GitMarks.Badge(_gitLookup(item)).ToString() : "")
                    : _cols[i].TextFor(item, theme.IsRetro);
            }
            r.Git = _gitLookup is not null && !item.IsParentEntry ? _gitLookup(item) : GitMark.None;
        }

        bool isCursor = index == model.CursorIndex;
        bool isMarked = model.IsMarked(item);
        Brush? background;
        Brush foreground;
        if (isCursor && _isActive)
        {
            background = theme.CursorBar;
            foreground = isMarked ? theme.Marked : theme.CursorText;
        }
        else
        {
            // Striping follows the item index parity, not the layout row, so headings do not shift
            // the stripe pattern.
            background = (isCursor && !theme.IsRetro) ? theme.Border
                : (theme.AlternateRow is not null && (index & 1) == 1) ? theme.AlternateRow : null;
            foreground = isMarked ? theme.Marked : (theme.GitBrush(r.Git, true) ?? theme.ForItem(item));
        }
        if (!ReferenceEquals(r.Background, background))
        {
            r.Background = background;
            r.Root.Background = background;
        }
        if (!ReferenceEquals(r.Foreground, foreground))
        {
            r.Foreground = foreground;
            foreach (TextBlock cell in r.Cells)
            {
                cell.Foreground = foreground;
            }
            // The loop above also repainted the Git cell, so any cached Git brush no longer
            // applies.
            r.GitCellBrush = null;
        }
        // On the active cursor row, the Git cell takes the row foreground like every other cell.
        if (r.Git != GitMark.None && !(isCursor && _isActive))
        {
            SolidColorBrush? g = theme.GitBrush(r.Git, false);
            int gitColumn = GitColumnIndex();
            if (g is not null && gitColumn >= 0 && !ReferenceEquals(r.GitCellBrush, g))
            {
                r.Cells[gitColumn].Foreground = g;
                r.GitCellBrush = g;
            }
        }
        else if (r.GitCellBrush is not null)
        {
            int gitColumn = GitColumnIndex();
            if (gitColumn >= 0)
            {
                r.Cells[gitColumn].Foreground = foreground;
            }
            r.GitCellBrush = null;
        }
        // Also runs when a bar exists and SizeBarMax was set to 0, so that old bar gets hidden.
        if (_barMax > 0 || r.Bar is not null)
        {
            UpdateBar(r, item);
        }
    }

    private void SetOffset(double value)
    {
        // The range is 0 to MaxScrollOffset, which is 0 whenever all rows fit.
        _offset = Math.Clamp(value, 0, MaxScrollOffset);
        // Setting Value raises ValueChanged. The flag keeps OnScrollBarValueChanged from stopping
        // an animation or setting the offset a second time.
        _suppressBar = true;
        _vbar.Value = _offset;
        _suppressBar = false;
        UpdateRows();
    }

    private void UpdateScrollBar()
    {
        _vbar.Maximum = MaxScrollOffset;
        _vbar.ViewportSize = Math.Max(1, _viewportH);
        // Paging keeps one row of overlap. For example, a 200 px viewport with 20 px rows pages by
        // 180.
        _vbar.LargeChange = Math.Max(1, _viewportH - _rowH);
        _vbar.SmallChange = _rowH;
    }

    /// <summary>Scrolls the minimum needed to make an item's row (and a heading right above it) visible.</summary>
    private bool EnsureVisible(int index)
    {
        // Before the first layout there is no viewport to scroll into.
        if (_viewportH <= 0)
        {
            return false;
        }
        double top = TopOf(index);
        // The first item of a group also brings its heading row into view.
        double from = Layout.IsGroupStart(index) ? top - _rowH : top;
        if (from < _offset)
        {
            StopAnimation();
            SetOffset(from);
            return true;
        }
        if (top + _rowH > _offset + _viewportH)
        {
            StopAnimation();
            // Aligns the item to the bottom on a whole-row offset so the top row is not cut. For
            // example, item row 30 with 10 visible rows gives offset 21 rows.
            SetOffset(Math.Max(0, Layout.RowOfItem(index) + 1 - VisibleRowCount) * _rowH);
            return true;
        }
        // True means SetOffset already redrew. Callers only call UpdateRows themselves on false.
        return false;
    }

    public void ScrollCursorTo(ScrollAnchor anchor)
    {
        if (_model is null)
        {
            return;
        }
        double top = TopOf(_model.CursorIndex);
        StopAnimation();
        SetOffset(anchor switch
        {
            ScrollAnchor.Top => top,
            ScrollAnchor.Bottom => top + _rowH - _viewportH,
            _ => top - (_viewportH - _rowH) / 2,
        });
    }

    /// <summary>Wheel/page scrolling: whole rows, cursor pinned to the nearest visible row.</summary>
    public void ScrollLines(int lines)
    {
        if (_model is null)
        {
            return;
        }
        StopAnimation();
        // Snaps to whole rows. For example, offset 47 with 20 px rows and +3 lines gives
        // round(5.35) = 5 rows, so 100 px.
        SetOffset(Math.Round(_offset / _rowH + lines) * _rowH);
        int first = FirstVisibleIndex;
        int last = LastVisibleIndex;
        // The cursor is pulled into the visible item range. It only moves when it would otherwise
        // be off screen.
        int cursor = Math.Clamp(_model.CursorIndex, first, last);
        if (cursor != _model.CursorIndex)
        {
            _model.SetCursor(cursor, false);
        }
    }

    public void ScrollByPixels(double pixels)
    {
        StopAnimation();
        SetOffset(_offset + pixels);
    }

    /// <summary>
    /// Wheel handling: each notch moves a target three rows further and the view eases towards it.
    /// </summary>
    private void OnWheel(object sender, PointerRoutedEventArgs e)
    {
        Microsoft.UI.Input.PointerPointProperties props = e.GetCurrentPoint(_body).Properties;
        if (props.IsHorizontalMouseWheel)
        {
            return;
        }
        // A standard notch of 120 moves three rows. Wheel-up deltas are positive and scroll
        // towards offset 0.
        double delta = -props.MouseWheelDelta / 120.0 * 3 * _rowH;
        // While easing, notches add to the pending target, not to the current offset, so fast
        // spins accumulate.
        _target = Math.Clamp((_animating ? _target : _offset) + delta, 0, MaxScrollOffset);
        if (!_animating)
        {
            _animating = true;
            CompositionTarget.Rendering += OnAnimationFrame;
        }
        e.Handled = true;
    }

    private void OnAnimationFrame(object? sender, object e)
    {
        double remaining = _target - _offset;
        // Within half a pixel the view snaps exactly onto the target and unsubscribes from the
        // frame callback.
        if (Math.Abs(remaining) < 0.5)
        {
            SetOffset(_target);
            StopAnimation();
            return;
        }
        // Each frame covers 35% of the remaining distance. For example, 60 px left moves 21, then
        // about 13.7, and so on.
        SetOffset(_offset + remaining * 0.35);
    }

    private void StopAnimation()
    {
        if (_animating)
        {
            _animating = false;
            CompositionTarget.Rendering -= OnAnimationFrame;
        }
    }

    private int IndexAt(double y)
    {
        if (_model is null || y + _offset < 0)
        {
            return -1;
        }
        // y is in body (viewport) pixels. The scroll offset turns it into a layout row.
        int row = (int)((y + _offset) / _rowH);
        int item = Layout.ItemAtRow(row, out _);   // -1 on heading rows
        // Heading rows and rows past the last item both report -1.
        return item < 0 || item >= _model.Count ? -1 : item;
    }

    private void OnPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        Focus(FocusState.Pointer);
        PointerActivated?.Invoke();
        Microsoft.UI.Input.PointerPoint pt = e.GetCurrentPoint(_body);
        // OnDoubleTapped compares the item under the second press with the one under the first:
        // _pressRow holds the current press, _prevPressRow the previous one.
        if (pt.Properties.IsLeftButtonPressed)
        {
            // Only left presses are recorded, so a right click between two left clicks does not
            // count as part of the pair.
            _prevPressRow = _pressRow;
            _pressRow = IndexAt(pt.Position.Y);
        }
        // Right-click moves the cursor to the row under the pointer; the context menu follows
        // from the RightTapped handler or the hold timer.
        if (pt.Properties.IsRightButtonPressed && _model is not null)
        {
            int rightIndex = IndexAt(pt.Position.Y);
            if (rightIndex >= 0)
            {
                _model.SetCursor(rightIndex, false);
            }
            e.Handled = true;
            // Hold-selection needs the mode on, no Ctrl, and a real entry under the pointer. Every
            // other right press leaves the menu to RightTapped.
            if (RightClickSelects && !e.KeyModifiers.HasFlag(Windows.System.VirtualKeyModifiers.Control)
                && rightIndex >= 0 && !_model.ItemsArray[rightIndex].IsParentEntry)
            {
                // Hold: mark (or unmark) the rows swept over; holding still shows the menu.
                _rightIndex = _rightLast = rightIndex;
                // The whole sweep applies one state: the opposite of the origin row's current
                // mark.
                _rightMark = !_model.IsMarked(_model.ItemsArray[rightIndex]);
                _rightPainted = false;
                // Taken relative to the control, since MenuRequested positions use that space.
                _rightMenuPoint = e.GetCurrentPoint(this).Position;
                // Capture keeps move and release events arriving when the pointer leaves the body,
                // which the edge scrolling relies on.
                _body.CapturePointer(e.Pointer);
                _holdTimer.Start();
            }
            else
            {
                // Tells OnRightTapped that this press did not start a hold-selection, so the menu
                // must show there.
                _rightMenuNext = true;
            }
            return;
        }
        if (!pt.Properties.IsLeftButtonPressed || _model is null)
        {
            return;
        }
        int index = IndexAt(pt.Position.Y);
        if (index < 0)
        {
            return;
        }
        _pressIndex = index;
        _pressPoint = pt.Position;
        Windows.System.VirtualKeyModifiers mods = e.KeyModifiers;
        if (mods.HasFlag(Windows.System.VirtualKeyModifiers.Control))
        {
            _model.SetCursor(index, false);
            _model.ToggleMarkAtCursor(false);
        }
        else if (mods.HasFlag(Windows.System.VirtualKeyModifiers.Shift))
        {
            _model.SetCursor(index, true);
        }
        else
        {
            _model.SetCursor(index, false);
        }
        e.Handled = true;
    }

    /// <summary>Extends a right-button hold-selection (scrolling at the edges), or starts a drag once
    /// the left button has moved far enough.</summary>
    private void OnPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (_rightIndex >= 0 && _model is not null)
        {
            Microsoft.UI.Input.PointerPoint rp = e.GetCurrentPoint(_body);
            if (!rp.Properties.IsRightButtonPressed)
            {
                EndRightSelect(false);
                return;
            }
            double ry = rp.Position.Y;
            // Above or below the body, every move scrolls one row. The y value is clamped back
            // inside so it still hits a row.
            if (ry < 0)
            {
                ScrollByPixels(-_rowH);
                ry = 0;
            }
            else if (ry > _body.ActualHeight)
            {
                ScrollByPixels(_rowH);
                ry = _body.ActualHeight - 1;
            }
            int hovered = IndexAt(ry);
            // Heading rows and the row already reached do nothing. The next real row fills any gap
            // anyway.
            if (hovered < 0 || hovered == _rightLast)
            {
                return;
            }
            _holdTimer.Stop();
            if (!_rightPainted)
            {
                // The first drag step paints the origin row too, whichever direction it went.
                _model.SetMark(_rightIndex, _rightMark);
                _rightPainted = true;
            }
            int dir = hovered > _rightLast ? 1 : -1;
            // Marks every item between the last row reached and this one, so a fast sweep that
            // skips rows between move events still marks them all.
            for (int i = _rightLast + dir; dir > 0 ? i <= hovered : i >= hovered; i += dir)
            {
                _model.SetMark(i, _rightMark);
            }
            _rightLast = hovered;
            _model.SetCursor(hovered, false);
            return;
        }

        // Only a left press on an item arms a drag.
        if (_pressIndex < 0)
        {
            return;
        }
        Microsoft.UI.Input.PointerPoint pt = e.GetCurrentPoint(_body);
        if (!pt.Properties.IsLeftButtonPressed)
        {
            _pressIndex = -1;
            return;
        }
        double dx = pt.Position.X - _pressPoint.X;
        double dy = pt.Position.Y - _pressPoint.Y;
        // The drag starts once the pointer moves 6 px from the press point (6 squared = 36).
        if (dx * dx + dy * dy < 36)
        {
            return;
        }
        int dragged = _pressIndex;
        _pressIndex = -1;
        DragRequested?.Invoke(pt, dragged);
    }

    /// <summary>Item under a y coordinate in viewport pixels, or null (for drag and drop).</summary>
    private FileItem? ItemAt(double y)
    {
        int index = IndexAt(y);
        return index < 0 ? null : _model!.ItemsArray[index];
    }

    /// <summary>Row outline marking a would-be drop folder; -1 clears.</summary>
    public void DropHighlight(int index)
    {
        // RebuildPool clears the row canvas, so the outline is re-added whenever it has gone.
        if (!_rows.Children.Contains(_dropMark))
        {
            _rows.Children.Add(_dropMark);   // after the rows paint, so it stays on top
        }
        if (index < 0 || _theme is null)
        {
            _dropMark.Visibility = Visibility.Collapsed;
            return;
        }
        _dropMark.Stroke = _theme.Marked;
        _dropMark.Width = _width;
        _dropMark.Height = _rowH;
        Canvas.SetTop(_dropMark, TopOf(index));
        _dropMark.Visibility = Visibility.Visible;
    }

    /// <summary>Item index of an item in the current model (-1 when absent), for drag and drop.</summary>
    public int IndexOf(FileItem item) => _model is null ? -1 : Array.IndexOf(_model.ItemsArray, item);

    /// <summary>Double-press confirmation state: which rows the presses in this pair hit.</summary>
    private int _pressRow = -1, _prevPressRow = -1;

    private void OnDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        if (_model is null)
        {
            return;
        }
        int index = IndexAt(e.GetPosition(_body).Y);
        // Both presses of the pair must have hit the same item the double tap lands on. Otherwise
        // a double click that straddles two rows, or follows a scroll, would open the wrong entry.
        if (index >= 0 && _pressRow == index && _prevPressRow == index)
        {
            ItemInvoked?.Invoke(_model.ItemsArray[index]);
        }
    }

    /// <summary>Applies a column width to the header and every pooled row while dragging.</summary>
    private void ResizeColumnLive(int col, double width)
    {
        if (col < 0 || col >= _cols.Count)
        {
            return;
        }
        _header.Root.ColumnDefinitions[col].Width = new GridLength(width);
        foreach (Row r in _pool)
        {
            // Guards against a pooled row built with fewer columns than the header has.
            if (col < r.Root.ColumnDefinitions.Count)
            {
                r.Root.ColumnDefinitions[col].Width = new GridLength(width);
            }
        }
        UpdateSeparators();
    }

    /// <summary>Which width table the header writes to: a pane's own scope, or empty for the
    /// process-wide table (compact lists always use that one).</summary>
    public string WidthScope { get; set; } = "";

    internal string HeaderScope => _header.Scope;

    /// <summary>Fits the named column to its contents, as a header divider double-click does.</summary>
    internal void FitColumnForAgent(ColumnKind kind) => FitColumn(kind);

    /// <summary>Synthesizes a header divider drag straight onto the resize shield for a named column; returns its fresh width.</summary>
    internal string SimulateDrag(string title, double dx) => _header.SimulateDrag(title, dx);

    /// <summary>Describes each column's current pixel width plus the vertical separator line positions (test diagnostics).</summary>
    internal string DescribeColumnWidths() =>
        string.Join(" ", _cols.Select((c, i) => $"{c.Kind}={(i < _header.Root.ColumnDefinitions.Count ? _header.Root.ColumnDefinitions[i].ActualWidth : 0):0.#}")) +
        " | lines at " + string.Join(",", _separators.Children.OfType<FrameworkElement>().Select(l => Canvas.GetLeft(l).ToString("0.#")));

    /// <summary>
    /// Sizes a column to its widest text, measured over the 24 longest distinct cell texts of the
    /// first 20000 entries and the header title with its sort arrow, and stores the width in the
    /// header's scope.
    /// </summary>
    private void FitColumn(ColumnKind kind)
    {
        if (_theme is null || _model is null)
        {
            return;
        }
        ColumnSpec? spec = _cols.FirstOrDefault(c => c.Kind == kind);
        if (spec is null)
        {
            return;
        }
        // Measure the texts the cells show, not the raw values.
        bool retro = _theme.IsRetro;
        // Character count stands in for pixel width, so only the 24 longest distinct texts are
        // measured. The title includes an arrow to leave room for the sort mark.
        List<string> samples = [.. _model.ItemsArray.Take(20000).Select(i => spec.TextFor(i, retro))
            .Append($"{spec.Title} ▲").Where(s => s.Length > 0).Distinct()
            .OrderByDescending(s => s.Length).Take(24)];
        if (samples.Count == 0)
        {
            return;
        }
        double width = 0;
        TextBlock probe = new() { FontFamily = _theme.Font, FontSize = _theme.FontSize };
        foreach (string sample in samples)
        {
            probe.Text = sample;
            probe.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
            width = Math.Max(width, probe.DesiredSize.Width);
        }
        // 14 px covers the cells' 6 px margins on each side, with 2 px to spare.
        ColumnSpec.SetWidth(_header.Scope, _theme, kind, width + 14);
    }

    /// <summary>
    /// Vertical rules between columns (themes setting ShowsColumnSeparators), positioned from the
    /// header's column boundaries and rebuilt only when height, scale, colour or boundaries change.
    /// </summary>
    private string _separatorKey = "";

    private void UpdateSeparators()
    {
        // Themes without separators clear any left over.
        if (_theme is null || !_theme.Def.ShowsColumnSeparators)
        {
            if (_separators.Children.Count > 0)
            {
                _separators.Children.Clear();
            }
            _separatorKey = "";
            return;
        }
        double height = _root.ActualHeight;
        double scale = XamlRoot?.RasterizationScale ?? 1;
        // Snap to device pixels so each rule stays one crisp line under DPI scaling.
        List<double> xs = [.. _header.ColumnBoundaries().Where(x => x > 0).Select(x => Math.Round(x * scale) / scale)];
        // Called on every LayoutUpdated. The key lets unchanged geometry skip the rebuild.
        string key = $"{height:0}|{scale}|{_theme.Border.Color}|" + string.Join(",", xs);
        if (key == _separatorKey)
        {
            return;
        }
        _separatorKey = key;
        _separators.Children.Clear();
        if (xs.Count == 0 || height <= 0)
        {
            // With nothing drawn, the key is cleared so the next call tries again once height or
            // boundaries exist.
            _separatorKey = "";
            return;
        }
        foreach (double x in xs)
        {
            // At least one device pixel wide. For example, scale 1.25 gives 0.8 DIP, while scale 2
            // gives 1 DIP.
            Rectangle line = new() { Width = Math.Max(1, Math.Round(scale)) / scale, Height = height, Fill = _theme.Border };
            Canvas.SetLeft(line, x);
            _separators.Children.Add(line);
        }
    }

    private void OnSortRequested(SortColumn column)
    {
        SortRequested?.Invoke(column);
    }

    private void OnScrollBarValueChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (_suppressBar)
        {
            return;
        }
        StopAnimation();
        SetOffset(e.NewValue);
    }

    private void OnBodySizeChanged(object sender, SizeChangedEventArgs e)
    {
        _viewportH = e.NewSize.Height;
        _width = e.NewSize.Width;
        _clip.Rect = new Rect(0, 0, _width, _viewportH);
        // Refitting runs after the new width is stored, so a rebuilt pool gets rows of the new
        // width. The loops below resize rows that were kept.
        RefitColumns();
        foreach (Row r in _pool)
        {
            r.Root.Width = _width;
        }
        foreach (Heading h in _headings)
        {
            h.Root.Width = _width;
        }
        UpdateScrollBar();
        // Re-clamps the offset to the new viewport. UpdateRows also grows or shrinks the pool to
        // match.
        SetOffset(_offset);
    }

    private void OnHeaderSizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateSeparators();
    }

    private void OnLayoutUpdated(object? sender, object e)
    {
        UpdateSeparators();
    }

    private void OnRootSizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateSeparators();
    }

    private void OnPointerCaptureLost(object sender, PointerRoutedEventArgs e)
    {
        EndRightSelect(false);
    }

    /// <summary>A right button held still on its row shows the context menu instead of marking.</summary>
    private void OnHoldTimerTick(DispatcherQueueTimer sender, object e)
    {
        // Ignored once dragging has painted marks, or after the selection ended.
        if (_rightIndex < 0 || _rightPainted)
        {
            return;
        }
        int index = _rightIndex;
        Point point = _rightMenuPoint;
        // The selection ends without applying, so holding still opens the menu and leaves the mark
        // unchanged.
        EndRightSelect(false);
        MenuRequested?.Invoke(point, index);
    }

    private void OnRightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        e.Handled = true;
        // Mouse right taps with the mode on and a hold-selection started are swallowed. Their menu
        // comes only from the hold timer, and a click or drag marks instead.
        if (RightClickSelects && !_rightMenuNext && e.PointerDeviceType == PointerDeviceType.Mouse)
        {
            return;
        }
        _rightMenuNext = false;
        MenuRequested?.Invoke(e.GetPosition(this), IndexAt(e.GetPosition(_body).Y));
    }

    private void OnDragEnter(object sender, DragEventArgs e)
    {
        FilesDragEnter?.Invoke(e);
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        FilesDragOver?.Invoke(e, ItemAt(e.GetPosition(_body).Y));
    }

    private void OnDragLeave(object sender, DragEventArgs e)
    {
        DropHighlight(-1);
        FilesDragLeave?.Invoke(e);
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        DropHighlight(-1);
        FilesDropped?.Invoke(e, ItemAt(e.GetPosition(_body).Y));
    }

    /// <summary>One pooled row visual and the state it was last bound with.</summary>
    private sealed class Row
    {
        public required Grid Root;
        public required TextBlock[] Cells;
        public FileItem? Item;
        public Brush? Foreground;
        public Brush? Background;
        public GitMark Git;
        public Brush? GitCellBrush;
        public Rectangle? Bar;
        public int Index = -1;
        public bool Dirty = true;
        public bool Visible = true;
    }

    /// <summary>One pooled group heading visual.</summary>
    private sealed class Heading
    {
        public required Grid Root;
        public required TextBlock Text;
        public int Group = -1;
        public string Title = "";
    }
}
