using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using CaptainsDeck.App.Diagnostics;
using CaptainsDeck.App.Theming;
using CaptainsDeck.Core.Sorting;

namespace CaptainsDeck.App.Controls;

/// <summary>
/// The column header for the Details view: titles, sort-spec indicator, drag grips and a
/// right-click menu. Split out because both implementations want it and neither should
/// grow another responsibility.
/// </summary>
public sealed class ListHeader
{
  /// <summary>
  /// Pixels either side of a boundary that still count as being on it.
  /// </summary>
  const double Grip = 6;
  /// <summary>
  /// The name column never shrinks below this. A name column 200 wide can give up at most 120.
  /// </summary>
  const double MinName = 80;

  /// <summary>
  /// The right edge of every column but the last, measured from the header's left.
  /// </summary>
  public IEnumerable<double> ColumnBoundaries()
  {
    // Running sum. For widths 24, 200 and 80, this yields 24 and 224; the last column has no
    // right-hand boundary.
    double total = 0;
    foreach (var col in Root.ColumnDefinitions.Take(Root.ColumnDefinitions.Count - 1))
      yield return (total += col.ActualWidth);
  }

  readonly List<TextBlock> _cells = [];
  IReadOnlyList<ColumnSpec> _cols = Array.Empty<ColumnSpec>();

  public CursorGrid Root { get; } = new();

  public string Scope { get; set; } = "";

  /// <summary>
  /// Widths are stored per scope, so with no scope nothing can be resized.
  /// </summary>
  public bool CanResize => Scope.Length > 0;

  /// <summary>The edge currently being dragged, as the index of the column on its left, or -1.</summary>
  int _dragL = -1;

  double[] _startW = Array.Empty<double>();
  double _dragStartX;

  public event Action<int, double>? ResizeLive;
  public event Action<ColumnKind>? FitRequested;
  public event Action<SortColumn>? SortRequested;

  public ListHeader()
  {
    Root.PointerMoved += (_, e) =>
    {
      double x = e.GetCurrentPoint(Root).Position.X;
      if (_dragL >= 0 && _theme is not null)
      {
        DragTo(x - _dragStartX);
        return;
      }
      int edge = EdgeAt(x);
      Root.SetCursor(edge < 0 ? (InputSystemCursorShape?)null : InputSystemCursorShape.SizeWestEast);
      Highlight(edge);
    };
    Root.PointerExited += (_, _) =>
    {
      // While dragging, the pointer is captured, so the cursor and highlight stay until release.
      if (_dragL < 0)
      {
        Root.SetCursor(null);
        Highlight(-1);
      }
    };
    Root.PointerPressed += (_, e) =>
    {
      var p = e.GetCurrentPoint(Root);
      if (!p.Properties.IsLeftButtonPressed) return;
      int edge = EdgeAt(p.Position.X);
      if (edge < 0) return;
      StartDrag(edge);
      _dragStartX = p.Position.X;
      // This press also lands on a header cell, whose Tapped would sort; the flag swallows that
      // one tap.
      _suppressTap = true;
      Root.CapturePointer(e.Pointer);
      AppLog.Info($"column drag: edge after {_cols[edge].Kind} ({_startL:0} | {_cols[edge + 1].Kind} {_startR:0}) at x {p.Position.X:0}");
      e.Handled = true;
    };
    Root.PointerReleased += (_, e) =>
    {
      if (_dragL < 0) return;
      _dragL = -1;
      Root.ReleasePointerCapture(e.Pointer);
      // Cleared on a later dispatcher turn, so a Tapped raised by this same release still finds
      // the flag set.
      Root.DispatcherQueue.TryEnqueue(() => _suppressTap = false);
      // No theme means Build never ran, so there are no widths to persist.
      if (_theme is null) return;
      var changed = Changed();
      AppLog.Info("column drag: " + string.Join(", ", changed.Select(c => $"{c.Item1}={c.Item2:0}")));
      ColumnSpec.SetWidths(Scope, _theme, changed);
      Highlight(-1);
      e.Handled = true;
    };
    // Losing capture ends the drag without saving widths.
    Root.PointerCaptureLost += (_, _) => _dragL = -1;
    Root.DoubleTapped += (_, e) =>
    {
      int edge = EdgeAt(e.GetPosition(Root).X);
      if (edge < 0) return;
      e.Handled = true;
      // A name column is not sizable, so double-clicking its right edge fits the column to its
      // right instead.
      FitRequested?.Invoke(_cols[Sizable(edge) ? edge : edge + 1].Kind);
    };
    Root.RightTapped += OnRightTapped;
  }

  /// <summary>
  /// Which boundary the cursor is over, as the index of the column on its LEFT, or -1.
  /// Only boundaries <em>between two columns the user actually sees</em> are grabbable.
  /// </summary>
  int EdgeAt(double x)
  {
    if (!CanResize) return -1;
    double edge = 0;
    for (int i = 0; i < Root.ColumnDefinitions.Count - 1 && i < _cols.Count - 1; i++)
    {
      edge += Root.ColumnDefinitions[i].ActualWidth;
      // The first boundary within Grip wins. It is grabbable only if the column on its right is
      // sizable and the one on its left is sizable or a name column.
      if (Math.Abs(x - edge) <= Grip)
        return Sizable(i + 1) && (Sizable(i) || IsName(i)) ? i : -1;
    }
    return -1;
  }

  /// <summary>
  /// Only pixel-sized columns can be dragged; star or auto widths have no fixed value to trade.
  /// </summary>
  bool Sizable(int c) =>
    c >= 0 && c < _cols.Count && _cols[c].Width.IsAbsolute
    && _cols[c].Kind is not (ColumnKind.Icon or ColumnKind.Git);

  bool IsName(int c) =>
    c >= 0 && c < _cols.Count && _cols[c].Kind is ColumnKind.Name or ColumnKind.Extension;

  public void Build(ThemeBrushes t, IReadOnlyList<ColumnSpec> cols)
  {
    _cols = cols;
    _theme = t;
    Root.Children.Clear();
    Root.ColumnDefinitions.Clear();
    _cells.Clear();
    Root.Background = t.TableHeaderBackground;
    Root.Height = Math.Round(t.RowHeight + (t.IsRetro ? 0 : 4));

    for (int i = 0; i < cols.Count; i++)
    {
      var c = cols[i];
      Root.ColumnDefinitions.Add(new ColumnDefinition { Width = c.Width });
      var tb = new TextBlock
      {
        Text = c.Title,
        FontFamily = t.Font,
        FontSize = t.FontSize,
        FontWeight = t.IsRetro ? FontWeights.Normal : FontWeights.SemiBold,
        Foreground = t.TableHeaderText,
        VerticalAlignment = VerticalAlignment.Center,
        // Right-aligned columns put their title at the right end, like their numbers.
        HorizontalAlignment = t.IsRetro ? HorizontalAlignment.Center
          : c.Align == TextAlignment.Right ? HorizontalAlignment.Right
          : HorizontalAlignment.Left,
        Margin = new Thickness(6, 0, 6, 0),
        TextTrimming = TextTrimming.CharacterEllipsis,
        // Clicks reach the Border, which is the sort target.
        IsHitTestVisible = false,
      };
      // A transparent background, rather than none, makes the whole cell hit-testable for taps.
      var host = new Border { Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent), Child = tb };
      Grid.SetColumn(host, i);
      if (c.Sort is { } sort)
        host.Tapped += (_, _) =>
        {
          if (_suppressTap) { _suppressTap = false; return; }
          SortRequested?.Invoke(sort);
        };
      Root.Children.Add(host);
      _cells.Add(tb);
    }

    // _dividers is indexed by edge, so edges that cannot be grabbed get a null placeholder. _hot
    // resets because the old rectangles are gone.
    _dividers.Clear();
    _hot = -1;
    // A thin divider wherever a draggable boundary sits. Retro's runs full height, the
    // others' are inset top and bottom.
    for (int i = 0; i < cols.Count - 1; i++)
      if (!CanResize || !Sizable(i + 1) || !(Sizable(i) || IsName(i)))
        _dividers.Add(null!);
      else
      {
        // Right-aligned in column i, the rectangle sits exactly on boundary i.
        var r = new Rectangle
        {
          Width = 1, HorizontalAlignment = HorizontalAlignment.Right, IsHitTestVisible = false,
          Margin = t.IsRetro ? new Thickness(0) : new Thickness(0, 5, 0, 5),
          Fill = DividerBrush(t, false)
        };
        Grid.SetColumn(r, i);
        Root.Children.Add(r);
        _dividers.Add(r);
      }
  }

  /// <summary>
  /// A column's divider is the <em>background's own</em> text colour at low opacity, so it
  /// always reads as a raised edge over whatever the background is; hot swaps in the
  /// system accent.
  /// </summary>
  static Brush DividerBrush(ThemeBrushes t, bool hot)
  {
    if (hot)
      return Application.Current.Resources.TryGetValue("SystemAccentColor", out var a) && a is Windows.UI.Color c
        ? new SolidColorBrush(c) : t.TableHeaderText;
    var tx = t.TableHeaderText.Color;
    return new SolidColorBrush(Windows.UI.Color.FromArgb(t.IsRetro ? (byte)160 : (byte)0x55, tx.R, tx.G, tx.B));
  }

  int _hot = -1;
  readonly List<Rectangle> _dividers = [];

  void Highlight(int edge)
  {
    // Repeated moves over the same edge change nothing.
    if (edge == _hot || _theme is null) return;
    if (_hot is >= 0 and var h && h < _dividers.Count && _dividers[h] is { } p)
    {
      p.Fill = DividerBrush(_theme, false);
      p.Width = 1;
    }
    _hot = edge;
    if (_hot is >= 0 and var e && e < _dividers.Count && _dividers[e] is { } n)
    {
      n.Fill = DividerBrush(_theme, true);
      n.Width = 2;
    }
  }

  public void ShowSort(SortSpec spec)
  {
    for (int i = 0; i < _cols.Count && i < _cells.Count; i++)
    {
      var c = _cols[i];
      bool on = c.Sort == spec.Column;
      _cells[i].Text = on ? c.Title + (spec.Descending ? " ▼" : " ▲") : c.Title;
    }
  }

  void OnRightTapped(object sender, RightTappedRoutedEventArgs e)
  {
    if (_theme is null) return;
    var m = new MenuFlyout();
    // The column under the pointer first, so "move it" acts on it.
    double x = e.GetPosition(Root).X, edge = 0;
    ColumnKind? at = null;
    for (int i = 0; i < Root.ColumnDefinitions.Count && i < _cols.Count; i++)
    {
      edge += Root.ColumnDefinitions[i].ActualWidth;
      if (x < edge) { at = _cols[i].Kind; break; }
    }
    if (at is { } k && k is not (ColumnKind.Icon or ColumnKind.Git))
    {
      // The menu keeps the theme it was built with, even if Build runs again while it is open.
      var t = _theme;
      string name = _cols.First(c => c.Kind == k).Title;
      var left = new MenuFlyoutItem { Text = $"Move \"{name}\" left" };
      left.Click += (_, _) => ColumnSpec.Move(t, k, -1);
      var right = new MenuFlyoutItem { Text = $"Move \"{name}\" right" };
      right.Click += (_, _) => ColumnSpec.Move(t, k, +1);
      m.Items.Add(left);
      m.Items.Add(right);
      m.Items.Add(new MenuFlyoutSeparator());
    }
    foreach (var c in ColumnSpec.Available(_theme))
      // Name and Extension get no toggle.
      if (c.Kind is not (ColumnKind.Name or ColumnKind.Extension)
        && (c.Kind != ColumnKind.Extension || !_theme.Def.SplitNameAndExtension))
      {
        string name = c.Kind == ColumnKind.Icon ? "Icon"
          : c.Kind == ColumnKind.Attributes ? "Attributes" : c.Title;
        var item = new ToggleMenuFlyoutItem { Text = name, IsChecked = !ColumnSpec.Hidden.Contains(c.Kind) };
        var kind = c.Kind;
        // Click fires after the toggle, so IsChecked already holds the new state.
        item.Click += (_, _) => ColumnSpec.SetHidden(kind, !item.IsChecked);
        m.Items.Add(item);
      }
    // Reset is offered only when this scope has stored widths to discard.
    if (CanResize && ColumnSpec.HasCustomWidths(Scope, _theme))
    {
      var t = _theme;
      m.Items.Add(new MenuFlyoutSeparator());
      var reset = new MenuFlyoutItem { Text = "Reset column widths (this pane)" };
      reset.Click += (_, _) => ColumnSpec.ResetWidths(Scope, t);
      m.Items.Add(reset);
    }
    m.ShowAt(Root, e.GetPosition(Root));
    e.Handled = true;
  }

  bool _suppressTap;

  /// <summary>
  /// Drags a boundary. The dragged column trades width with the last sizable column, so
  /// their total never changes. Above a divider the pointer becomes the platform's
  /// east-west resize cursor.
  /// </summary>
  void StartDrag(int l)
  {
    _dragL = l;
    // Widths are snapshotted at press. Each move is computed from this start, not from the
    // previous step, so snapping never accumulates.
    _startW = Root.ColumnDefinitions.Select(c => c.ActualWidth).ToArray();
    _startL = _startW[l];
    _startR = _startW[l + 1];
    int n = Enumerable.Range(0, _cols.Count).FirstOrDefault(IsName, -1);
    _nameRoom = n >= 0 ? Math.Max(0, _startW[n] - MinName) : 0;
  }

  double _startL, _startR, _nameRoom;

  /// <summary>What the drag would set right now, for the diagnostic line.</summary>
  List<(ColumnKind, double)> Changed()
  {
    // Only pixel-sized columns that moved more than half a pixel from the snapshot count.
    var v = new List<(ColumnKind, double)>();
    for (int i = 0; i < _cols.Count && i < _startW.Length; i++)
      if (Sizable(i) && Root.ColumnDefinitions[i].Width.IsAbsolute
        && Math.Abs(Root.ColumnDefinitions[i].Width.Value - _startW[i]) > 0.5)
        v.Add((_cols[i].Kind, Root.ColumnDefinitions[i].Width.Value));
    return v;
  }

  void DragTo(double dx)
  {
    var t = _theme!;
    int l = _dragL;
    int r = LastSizable();
    // No sizable column lies right of the edge, so there is nothing to trade with.
    if (r <= l) return;
    // The smallest width snapping allows.
    double min = ColumnSpec.Snap(t, 0);
    // A sized column trades width with the last sizable one; a name column instead
    // grows or shrinks by what the last sizable column gives up or takes back.
    if (Sizable(l))
    {
      // Both columns stay at least min. With starts of 100 and 150 and a min of 20, wl lies in
      // 20..230, and the right column gets 250 − wl.
      double wl = ColumnSpec.Snap(t, Math.Clamp(_startW[l] + dx, min, _startW[l] + _startW[r] - min));
      double add = wl - _startW[l];
      Show(l, wl);
      Show(r, _startW[r] - add);
    }
    else
    {
      // A name: the sized column hands it width, or takes it back when the drag returns.
      double wr = ColumnSpec.Snap(t, Math.Clamp(_startW[r] - dx, min, _startW[r] + _nameRoom));
      // The right column stays between min and its start plus _nameRoom, so the name column never
      // drops below MinName. Dragging right shrinks this column.
      Show(r, wr);
    }
  }

  int LastSizable()
  {
    for (int i = _cols.Count - 1; i >= 0; i--) if (Sizable(i)) return i;
    return -1;
  }

  void Show(int col, double width)
  {
    // Skip widths already shown, so small pointer moves raise no redundant ResizeLive.
    if (Math.Abs(Root.ColumnDefinitions[col].Width.Value - width) <= 0.1 && Root.ColumnDefinitions[col].Width.IsAbsolute) return;
    ResizeLive?.Invoke(col, width);
  }

  /// <summary>Test entry point, in a test assembly that can't see this internal view.</summary>
  internal string SimulateDrag(string title, double dx)
  {
    var c = _cols.ToList().FindIndex(s => string.Equals(s.Title, title, StringComparison.OrdinalIgnoreCase));
    if (c < 0) return "no column " + title;
    // The right edge of column c, where a user would grab it.
    double x = Enumerable.Range(0, c + 1).Sum(i => Root.ColumnDefinitions[i].ActualWidth);
    if (EdgeAt(x) != c) return "that edge can't be dragged";
    StartDrag(c);
    // Four quarter steps, as pointer moves would arrive, ending at the full dx.
    for (int i = 1; i <= 4; i++) DragTo(dx * i / 4);
    // Ends the drag directly, since no pointer release follows.
    _dragL = -1;
    ColumnSpec.SetWidths(Scope, _theme!, Changed());
    return "dragged";
  }

  ThemeBrushes? _theme;
}
