namespace CaptainsDeck.App.Controls;

/// <summary>
/// The same file-list engine is realised by different view implementations, and you
/// choose one at runtime.
/// </summary>
public interface IFileListView
{
  /// <summary>What the settings panel shows and what gets persisted.</summary>
  string ImplName { get; }

  /// <summary>
  /// The control the pane hosts; it is recreated along with the view, which is why Attach runs
  /// again.
  /// </summary>
  Microsoft.UI.Xaml.FrameworkElement Element { get; }

  /// <summary>Bind this view to a pane's model; called whenever the view is recreated.</summary>
  void Attach(CaptainsDeck.Core.Panes.FileListModel model);

  void ApplyTheme(CaptainsDeck.App.Theming.ThemeBrushes theme);

  /// <summary>Whether this view belongs to the focused pane.</summary>
  bool IsActive { get; set; }

  /// <summary>Rows currently on screen, so paging keys land a screenful at a time instead of one row.</summary>
  int VisibleRowCount { get; }

  int FirstVisibleIndex { get; }
  int LastVisibleIndex { get; }

  /// <summary>Re-anchors or repositions the cursor <strong>on screen</strong> without moving it.</summary>
  void ScrollCursorTo(ScrollAnchor anchor);

  /// <summary>
  /// Scrolls the viewport by the given number of rows, <strong>not</strong> the cursor.
  /// </summary>
  void ScrollLines(int lines);

  /// <summary>Scrolls the viewport by the given number of pixels.</summary>
  void ScrollByPixels(double pixels);

  /// <summary>
  /// In pixels, the same unit ScrollByPixels takes; MaxScrollOffset is the largest value it can
  /// reach.
  /// </summary>
  double ScrollOffset { get; }
  double MaxScrollOffset { get; }

  void FocusList();

  event System.Action<CaptainsDeck.Core.Models.FileItem> ItemInvoked;
  event System.Action<CaptainsDeck.Core.Sorting.SortColumn> SortRequested;
  event System.Action PointerActivated;
  event System.Action<Windows.Foundation.Point, int> MenuRequested;

  Windows.Foundation.Point CursorMenuAnchor();

  /// <summary>
  /// A plain single-column list keeps these defaults; a view that lays rows out in several columns
  /// overrides both.
  /// </summary>
  int Columns => 1;
  int RowsPerColumn => 0;
}
