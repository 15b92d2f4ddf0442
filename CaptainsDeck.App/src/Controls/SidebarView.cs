using System.Diagnostics;
using System.Linq;
using CaptainsDeck.App.Diagnostics;
using CaptainsDeck.App.Input;
using CaptainsDeck.App.Interop;
using CaptainsDeck.App.Theming;
using CaptainsDeck.Core.Models;
using CaptainsDeck.Core.Settings;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.System;

namespace CaptainsDeck.App.Controls;

/// <summary>The sidebar: places, cloud folders, connections, drives, bookmarks, saved searches and
/// recent folders as plain rows, with a grip on the right edge to resize it.</summary>
public sealed class SidebarView : Grid
{
    public const string RecycleBinPath = "::{645FF040-5081-101B-9F08-00AA002F954E}";
    public const string SavedSearchPrefix = "savedsearch:";

    private readonly StackPanel _stack = new() { Padding = new Thickness(0, 6, 0, 10) };
    private readonly ScrollViewer _scroll = new() { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
    private readonly SplitterBar _grip = new(vertical: true) { Width = 5, HorizontalAlignment = HorizontalAlignment.Right, Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent) };
    private ThemeBrushes? _theme;
    private Func<AppSettings>? _settings;
    private string? _currentPath;
    private readonly List<(Border row, string path)> _rows = [];
    private List<DriveState>? _drives;
    private bool _probing;
    private readonly Border _outer = new();
    private readonly Border _inner = new();
    private List<(string, string)>? _cloud;
    private bool _cloudPending;

    public SidebarView()
    {
        _scroll.Content = _stack;
        _scroll.LostFocus += (_, _) =>
        {
            // Leaving focus ends keyboard mode quietly. The index is checked because a rebuild may
            // have shortened the rows.
            if (_kb < 0) return;
            var was = _kb;
            _kb = -1;
            if (was < _rows.Count) Paint(_rows[was].row, _rows[was].path, false);
        };
        _inner.Child = _scroll;
        _outer.Child = _inner;

        // Right-click the pane to choose its sections.
        var sections = new MenuFlyout();
        sections.Opening += (_, _) =>
        {
            // Items are rebuilt on each opening so the checks follow the current settings. With no
            // settings the menu opens empty.
            sections.Items.Clear();
            var s = _settings?.Invoke();
            if (s == null) return;
            sections.Items.Add(new MenuFlyoutItem { Text = "Show in sidebar", IsEnabled = false });
            foreach (var name in Sections)
            {
                var item = new ToggleMenuFlyoutItem { Text = name, IsChecked = On(s, name) };
                // By the time Click runs, IsChecked already holds the new state.
                item.Click += (_, _) => SetSection(name, item.IsChecked);
                sections.Items.Add(item);
            }
        };
        _scroll.ContextFlyout = sections;
        Children.Add(_outer);
        Children.Add(_grip);

        var dragging = false;
        double startX = 0, startW = 0;
        _grip.PointerPressed += (s, e) =>
        {
            dragging = true;
            startX = e.GetCurrentPoint(null).Position.X;
            startW = Width;
            // Capture keeps moves arriving once the pointer leaves the narrow grip.
            _grip.CapturePointer(e.Pointer);
            e.Handled = true;
        };
        _grip.PointerMoved += (s, e) =>
        {
            if (!dragging) return;
            // The width stays between 140 and 480 while dragging.
            Width = Math.Clamp(startW + e.GetCurrentPoint(null).Position.X - startX, 140, 480);
        };
        _grip.PointerReleased += (s, e) =>
        {
            if (!dragging) return;
            dragging = false;
            _grip.ReleasePointerCapture(e.Pointer);
            // The new width is reported once, on release, not on every move.
            WidthChanged?.Invoke(Width);
        };

        // Drives are polled while the pane is loaded and visible.
        _driveTimer.Tick += (_, _) =>
        {
            // Ticks while the pane is collapsed skip the probe.
            if (Visibility == Visibility.Visible) ProbeDrives();
        };
        Loaded += (_, _) =>
        {
            _driveTimer.Start();
            ProbeDrives();
        };
        Unloaded += (_, _) => _driveTimer.Stop();
    }

    public event Action<string, bool>? Navigate;
    public event Action<double>? WidthChanged;

    public void Attach(Func<AppSettings> settings)
    {
        _settings = settings;
        Rebuild();
    }

    public void ApplyTheme(ThemeBrushes t)
    {
        _theme = t;
        // Retro theme: a frame around the whole pane.
        Background = t.IsRetro ? t.Background : t.StatusBackground;
        var retro = t.IsRetro;
        // Half a row high is used as the top margin, so a RowHeight of 22 gives 11.
        var pad = Math.Round(t.RowHeight / 2);
        _outer.BorderBrush = _inner.BorderBrush = t.Border;
        _outer.BorderThickness = new Thickness(retro ? 1 : 0);
        _inner.BorderThickness = new Thickness(retro && t.Def.PaneFrameLineCount >= 2 ? 1 : 0);
        // A line count of two or more draws a second frame line, with 2 of padding between the
        // lines.
        _outer.Padding = new Thickness(retro && t.Def.PaneFrameLineCount >= 2 ? 2 : 0);
        _outer.Margin = retro ? new Thickness(2, pad, 0, 2) : new Thickness(0);
        Rebuild();
    }

    public void SetCurrentPath(string? path)
    {
        _currentPath = path;
        // A repaint, not a rebuild.
        foreach (var (row, p) in _rows) Paint(row, p, false);
    }

    // ---- The sidebar's keyboard mode
    // Up/Down move, Enter/Right go, Left/Tab/Escape leave. A key it does not use ends the mode
    // and falls through when it comes with Ctrl or Alt or is a function key.

    public event Action? KeyboardDone;
    public bool HasKeyboardFocus => _kb >= 0;
    public int RowCount => _rows.Count;
    /// <summary>
    /// Headers appear as "#" plus their text and rows as their path, for example "#Drives | C:\".
    /// </summary>
    public string Describe() => string.Join(" | ", _stack.Children.OfType<FrameworkElement>().Select(DescribeElement));
    private static string DescribeElement(FrameworkElement e) => e switch { TextBlock t => "#" + t.Text, Border b => b.Tag as string ?? "", _ => "" };
    /// <summary>Raised with a saved search's name when it is removed from its context menu.</summary>
    public event Action<string>? RemoveSearchRequested;
    public event Action? SectionsChanged;

    private static bool On(AppSettings s, string section)
        => !s.SidebarHidden.Contains(section, StringComparer.OrdinalIgnoreCase);

    /// <summary>Show or hide one section. A name that does not read as a section is stored as given.</summary>
    public void SetSection(string section, bool show)
    {
        var s = _settings?.Invoke();
        if (s == null) return;
        // Every case variant of the name is removed first, so repeated toggles never leave
        // duplicates.
        s.SidebarHidden.RemoveAll(x => string.Equals(x, section, StringComparison.OrdinalIgnoreCase));
        if (!show) s.SidebarHidden.Add(section);
        Rebuild();
        SectionsChanged?.Invoke();
    }

    public void Rebuild()
    {
        // Nothing is built until both a theme and settings are present. Attach and ApplyTheme each
        // call this, so their order does not matter.
        if (_theme == null || _settings == null) return;
        _stack.Children.Clear();
        _rows.Clear();
        // Rebuild drops every row. The keyboard cursor is put back at the same index, clamped to
        // the new count. If no rows remain, _kb ends at -1 without raising KeyboardDone.
        var keptKb = _kb;
        var s = _settings();
        // Cloud sync roots are found off the UI thread once; the section appears when they are known.
        if (_cloud == null && !_cloudPending)
        {
            // The pending flag is never cleared, so detection runs once per view. An empty result
            // is stored too and is not retried, and only a non-empty result triggers a rebuild.
            _cloudPending = true;
            var dq = DispatcherQueue;
            Task.Run(() => { var found = CloudFolders.Detect(); UiSafe.SafeEnqueue(dq, () => { _cloud = found; if (found.Count > 0) Rebuild(); }); });
        }
        // Record the signature of what is about to be drawn, so ProbeDrives compares a new probe
        // against the rows on screen. Before the first probe this is empty, and ProbeDrives
        // rebuilds on its null check instead.
        _driveSignature = _drives == null ? "" : DriveSignature(_drives);
        foreach (var name in Ordered(s))
            switch (name)
            {
                case "Places":
                    if (!On(s, "Places")) break;
                    Header("Places");
                    var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    AddRow("\uE80F", "Home", home, null);
                    AddKnown("\uE7F8", "Desktop", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
                    AddKnown("\uE8A5", "Documents", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
                    AddKnown("\uE896", "Downloads", Path.Combine(home, "Downloads"));
                    AddKnown("\uEB9F", "Pictures", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
                    // The bin's item count and size are asked off the UI thread; the row shows them once known.
                    if (_bin == null) RefreshRecycleBin();
                    // A count above zero shows the full-bin glyph and the size. An unknown or zero
                    // count shows the empty glyph and no detail.
                    AddRow(_bin is ({ } count, _) && count > 0 ? "\uE74D" : "\uE107", "Recycle Bin", RecycleBinPath, _bin is ({ } n, var size) && n > 0 ? Formatting.FormatSize(size) : null);
                    break;
                case "Cloud":
                    if (_cloud is not { Count: > 0 } || !On(s, "Cloud")) break;
                    Header("Cloud");
                    foreach (var (label, path) in _cloud)
                        AddRow("\uE753", label, path, null);
                    break;
                case "Connections":
                    if (s.SavedConnections.Count == 0 || !On(s, "Connections")) break;
                    Header("Connections");
                    foreach (var c in s.SavedConnections.Where(c => string.IsNullOrWhiteSpace(c.Group)))
                        AddConnection(c);
                    // Ungrouped connections come first. Groups match on trimmed text, ignoring
                    // case, and take the key as the first member spells it.
                    foreach (var g in s.SavedConnections.Where(c => !string.IsNullOrWhiteSpace(c.Group))
                                                        .GroupBy(c => c.Group.Trim(), StringComparer.OrdinalIgnoreCase))
                    {
                        SubHeader(g.Key);
                        foreach (var c in g) AddConnection(c);
                    }
                    break;
                case "Drives":
                    if (!On(s, "Drives")) break;
                    Header("Drives");
                    {
                        // Until the first probe answers, drives are listed from DriveInfo names
                        // alone, with Unknown type and not ready. The UI thread never waits on a
                        // slow drive, and such rows show just the bare root.
                        var drives = _drives ?? SafeDrives().Select(d => new DriveState(d.Name, DriveType.Unknown, false, null, 0, 0)).ToList();
                        if (_drives == null) ProbeDrives();
                        foreach (var d in drives)
                        {
                            // A ready drive shows its label and root, with the free space as the row's detail.
                            var root = d.Name.TrimEnd('\\');
                            var detail = "";
                            double used = -1;
                            if (d.Ready)
                            {
                                var label = string.IsNullOrEmpty(d.Label) ? DefaultLabel(d.Type) : d.Label;
                                // Retro puts the root first, as "C: Local Disk"; otherwise it
                                // reads "Local Disk (C:)".
                                root = _theme?.IsRetro == true ? d.Name.TrimEnd('\\') + " " + label : label + " (" + d.Name.TrimEnd('\\') + ")";
                                detail = Formatting.FormatSize(d.Free) + " free";
                                // For example, 100 GiB free of 400 GiB gives used 0.75. A total of
                                // zero leaves -1, which means no bar.
                                if (d.Total > 0) used = 1 - (double)d.Free / d.Total;
                            }
                            else if (d.Type != DriveType.Unknown)
                            {
                                root = _theme?.IsRetro == true ? d.Name.TrimEnd('\\') + " " + DefaultLabel(d.Type) : DefaultLabel(d.Type) + " (" + d.Name.TrimEnd('\\') + ")";
                            }
                            // Each kind of drive has its own glyph.
                            var icon = d.Type switch { DriveType.Removable => "\uE88E", DriveType.Network => "\uE8CE", DriveType.CDRom => "\uE958", _ => "\uEDA2" };
                            AddRow(icon, root, d.Name, detail, used);
                        }
                    }
                    break;
                case "Bookmarks":
                    if (s.Bookmarks.Count == 0 || !On(s, "Bookmarks")) break;
                    Header("Bookmarks");
                    // The first nine carry their Ctrl+digit shortcut.
                    for (var i = 0; i < s.Bookmarks.Count; i++)
                    {
                        var b = s.Bookmarks[i];
                        // Bookmarks one to nine show Ctrl+1 to Ctrl+9; later ones show no detail.
                        AddRow("\uE734", b.Name, b.Path, i < 9 ? "Ctrl+" + (i + 1) : null, bookmark: true);
                    }
                    break;
                case "Searches":
                    if (s.SavedSearches.Count == 0 || !On(s, "Searches")) break;
                    Header("Searches");
                    foreach (var q in s.SavedSearches)
                        AddRow("\uE721", q.Name, SavedSearchPrefix + q.Name, null);
                    break;
                case "Recent":
                    // At most eight recent folders that are neither bookmarked nor remote addresses.
                    var recent = s.RecentFolders.Where(p => !s.IsBookmarked(p) && !p.Contains("://", StringComparison.Ordinal)).Take(8).ToList();
                    if (recent.Count == 0 || !On(s, "Recent")) break;
                    Header("Recent");
                    foreach (var p in recent)
                        AddRow("\uE81C", AppSettings.DefaultBookmarkName(p), p, null);
                    break;
            }
        // _kb is reset first so SetKb does not treat the old index as a row of the new list.
        if (keptKb >= 0) { _kb = -1; SetKb(keptKb); }
    }

    /// <summary>The sections in the order the settings list them; unknown names are skipped, and
    /// sections the order does not mention follow in their default order.</summary>
    public static IReadOnlyList<string> Ordered(AppSettings s)
    {
        var list = new List<string>();
        foreach (var name in s.SidebarOrder)
        {
            var known = Array.Find(Sections, x => x.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (known != null && !list.Contains(known)) list.Add(known);
        }
        foreach (var known in Sections)
            if (!list.Contains(known)) list.Add(known);  // a section the order predates still shows
        return list;
    }

    private void AddKnown(string glyph, string name, string path)
    {
        // A missing or empty folder gets no row; Home is always added.
        if (!string.IsNullOrEmpty(path) && Directory.Exists(path)) AddRow(glyph, name, path, null);
    }

    private void AddConnection(SavedConnection c)
        => AddRow("\uE968", c.Name, c.Address, null, connection: true, color: SavedConnection.HexOf(c.Color),
                  tip: string.IsNullOrWhiteSpace(c.Note) ? null : c.Note.Trim());

    private static IEnumerable<DriveInfo> SafeDrives()
    { try { return DriveInfo.GetDrives(); } catch (IOException) { return Array.Empty<DriveInfo>(); } }

    /// <summary>Compare the free space in GiB, not exact bytes, so small changes do not rebuild
    /// the rows on every poll.</summary>
    private static string DriveSignature(IEnumerable<DriveState> drives)
        => string.Join(",", drives.Select(d => d.Name + (d.Ready ? d.Free / 1073741824L : -1L).ToString()));

    /// <summary>The drive's size/label/type off the UI thread, then the rows are redrawn if anything changed.</summary>
    private async void ProbeDrives()
    {
        // Only one probe runs at a time. The timer, Loaded and Rebuild can all call in, and a call
        // during a probe is dropped rather than queued.
        if (_probing) return;
        _probing = true;
        try
        {
            var sw = Stopwatch.StartNew();
            var found = await Task.Run(ReadDrives);
            if (sw.ElapsedMilliseconds > 2000) AppLog.Info($"sidebar: the drives took {sw.ElapsedMilliseconds} ms to answer");
            bool changed = _drives == null || DriveSignature(found) != _driveSignature;
            _drives = found;
            if (changed) Rebuild();
        }
        catch (Exception e) when (e is not OutOfMemoryException) { AppLog.Info("sidebar drives: " + e.Message); }
        finally { _probing = false; }
    }

    private static List<DriveState> ReadDrives()
    {
        var list = new List<DriveState>();
        foreach (var d in SafeDrives())
        {
            // The type is read outside the try block, so a failure after it still keeps the
            // drive's kind for its glyph and default label.
            var type = DriveType.Unknown;
            try
            {
                type = d.DriveType;
                if (!d.IsReady) { list.Add(new DriveState(d.Name, type, false, null, 0, 0)); continue; }
                list.Add(new DriveState(d.Name, type, true, d.VolumeLabel, d.AvailableFreeSpace, d.TotalSize));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { list.Add(new DriveState(d.Name, type, false, null, 0, 0)); }
        }
        return list;
    }

    private static string DefaultLabel(DriveType t) => t switch
    { DriveType.Removable => "USB Drive", DriveType.Network => "Network Drive", DriveType.CDRom => "DVD Drive", _ => "Local Disk" };

    // ---- rows --------------------------------------------------------------------

    private void Header(string text)
    {
        var t = _theme!;
        _stack.Children.Add(new TextBlock
        {
            Text = t.IsRetro ? text.ToUpperInvariant() : text,
            FontFamily = t.Font, FontSize = t.IsRetro ? t.FontSize : t.FontSize - 1,
            FontWeight = t.IsRetro ? FontWeights.Normal : FontWeights.SemiBold,
            Foreground = t.TableHeaderText,
            Opacity = t.IsRetro ? 1 : 0.75,
            Margin = new Thickness(12, _stack.Children.Count == 0 ? 2 : 12, 8, 4)
        });
    }
    private void SubHeader(string text)
    {
        var t = _theme!;
        _stack.Children.Add(new TextBlock
        {
            Text = text, FontFamily = t.Font, FontSize = t.IsRetro ? t.FontSize : t.FontSize - 1.5,
            FontStyle = t.IsRetro ? Windows.UI.Text.FontStyle.Normal : Windows.UI.Text.FontStyle.Italic,
            Foreground = t.TableHeaderText, Opacity = t.IsRetro ? 1 : 0.75,
            TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(t.IsRetro ? 12 : 20, 6, 8, 2)
        });
    }

    private void AddRow(string glyph, string label, string path, string? detail, double used = -1, bool bookmark = false, bool connection = false, string? color = null, string? tip = null)
    {
        var t = _theme!;
        var g = new Grid { ColumnSpacing = 8 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Icons take the theme's colour in Paint unless the row brings its own.
        var icon = new FontIcon { Glyph = glyph, FontSize = 14, FontFamily = ThemeBrushes.IconFont, Tag = "fg" };
        if (t.IsRetro) icon.Visibility = Visibility.Collapsed;
        // A saved connection's own colour tints its icon; Paint leaves such an icon alone.
        if (!string.IsNullOrEmpty(color) && color.Length == 6 && uint.TryParse(color, System.Globalization.NumberStyles.HexNumber, null, out var rgb))
        {
            icon.Tag = "own";
            icon.Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
            // Retro hides icons, so the colour shows as a small bullet instead.
            if (t.IsRetro)
            {
                icon.Visibility = Visibility.Visible;
                icon.Glyph = "\uE91F";
                icon.FontSize = 9;
            }
        }
        var labelText = new TextBlock { Text = label, FontFamily = t.Font, FontSize = t.FontSize, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, Tag = "fg" };
        Grid.SetColumn(labelText, 1);
        g.Children.Add(icon);
        g.Children.Add(labelText);

        if (!string.IsNullOrEmpty(detail))
        {
            // The detail (free space, shortcut, size) sits muted at the right.
            var detailText = new TextBlock { Text = detail, FontFamily = t.Font, FontSize = t.IsRetro ? t.FontSize : t.FontSize - 2, Opacity = 0.65, VerticalAlignment = VerticalAlignment.Center, Tag = "fg" };
            Grid.SetColumn(detailText, 2);
            g.Children.Add(detailText);
        }

        var inner = new StackPanel();
        inner.Children.Add(g);
        if (used >= 0 && !t.IsRetro)
        {
            // A bar at the drive's used fraction.
            var barEl = new Grid { Height = 3, Margin = new Thickness(22, 3, 0, 0), CornerRadius = new CornerRadius(1.5) };
            // The used fraction is split into star columns. Used 0.75 gives 0.75* and 0.25*, so
            // the fill, in column 0, covers three quarters of the track.
            var uw = Math.Clamp(used, 0, 1);
            barEl.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(uw, GridUnitType.Star) });
            barEl.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1 - uw, GridUnitType.Star) });
            var track = new Border { Background = t.Border, Opacity = .6 };
            Grid.SetColumnSpan(track, 2);
            barEl.Children.Add(track);
            // The used part in the accent colour, red past 90%.
            barEl.Children.Add(new Border { Background = used > 0.9 ? new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 224, 80, 64)) : AccentBrush(t), CornerRadius = new CornerRadius(1.5) });
            inner.Children.Add(barEl);
        }
        var row = new Border { Child = inner, Padding = new Thickness(12, t.IsRetro ? 0 : 4, 10, t.IsRetro ? 0 : 4), Margin = new Thickness(t.IsRetro ? 0 : 4, 0, t.IsRetro ? 0 : 4, 0), CornerRadius = new CornerRadius(t.IsRetro ? 0 : 4), Tag = path };
        ToolTipService.SetToolTip(row, tip == null ? path : path + "\n" + tip);
        row.PointerEntered += (_, __) => Paint(row, path, true);
        row.PointerExited += (_, __) => Paint(row, path, false);
        row.PointerPressed += (_, e) =>
        {
            var pt = e.GetCurrentPoint(row);
            var middle = pt.Properties.IsMiddleButtonPressed;
            // A middle click or a Ctrl+click opens the row in a new tab.
            if (pt.Properties.IsLeftButtonPressed || middle)
            {
                Navigate?.Invoke(path, middle || (e.KeyModifiers & Windows.System.VirtualKeyModifiers.Control) != 0);
                e.Handled = true;
            }
        };
        row.RightTapped += (_, e) =>
        {
            if (bookmark) return;
            var p = e.GetPosition(row);
            // Only a drive root such as "C:\" or the bin raises the shell menu. Other rows leave
            // the event unhandled for their own flyout.
            var isDrive = path.Length == 3 && path[1] == ':' && path[2] == '\\';
            if (!isDrive && path != RecycleBinPath) return;
            ShellMenuRequested?.Invoke(row, p, path);
            e.Handled = true;
        };
        // Right-click a saved search to remove it.
        if (path.StartsWith(SavedSearchPrefix, StringComparison.Ordinal))
        {
            var searchMenu = new MenuFlyout();
            var removeSearch = new MenuFlyoutItem { Text = "Remove saved search" };
            // The name is the path with the prefix removed.
            removeSearch.Click += (_, __) => RemoveSearchRequested?.Invoke(path[SavedSearchPrefix.Length..]);
            searchMenu.Items.Add(removeSearch);
            row.ContextFlyout = searchMenu;
        }
        // Where several menus apply, the last assignment wins: bookmark over connection over saved
        // search.
        if (connection)
        {
            // A saved connection gets its own context menu, built as it opens.
            var cm = new MenuFlyout();
            // The menu is built on each opening so "Forget saved password" follows
            // HasSavedPassword as it is now.
            cm.Opening += (_, __) =>
            {
                cm.Items.Clear();
                void AddItem(string text, string action)
                {
                    var mi = new MenuFlyoutItem { Text = text };
                    mi.Click += (_, __) => { if (action == "connect") Navigate?.Invoke(path, false); else ConnectionAction?.Invoke(path, action); };
                    cm.Items.Add(mi);
                }
                AddItem("Connect", "connect");
                AddItem("Connect in a new tab", "newtab");
                cm.Items.Add(new MenuFlyoutSeparator());
                AddItem("Edit details… (group, color, note, local folder, URL)", "edit");
                AddItem("Rename…", "rename");
                if (HasSavedPassword?.Invoke(path) == true) AddItem("Forget saved password", "forget");
                AddItem("Remove", "remove");
            };
            row.ContextFlyout = cm;
        }
        if (bookmark)
        {
            var cm = new MenuFlyout();
            var open = new MenuFlyoutItem { Text = "Open in new tab" };
            open.Click += (_, __) => Navigate?.Invoke(path, true);
            var rem = new MenuFlyoutItem { Text = "Remove bookmark" };
            rem.Click += (_, __) => RemoveBookmarkRequested?.Invoke(path);
            cm.Items.Add(open); cm.Items.Add(rem);
            row.ContextFlyout = cm;
        }
        _rows.Add((row, path));
        // Painting before the row is added to the stack relies on the logical fallback in
        // Descendants.
        Paint(row, path, false);
        _stack.Children.Add(row);
    }

    public event Action<string>? RemoveBookmarkRequested;
    /// <summary>(path, action) where action is remove / edit / rename / newtab / forget</summary>
    public event Action<string, string>? ConnectionAction;
    /// <summary>Wired by the window: is a password on file for this address? Drives the "Forget" item.</summary>
    public Func<string, bool>? HasSavedPassword { get; set; }

    /// <summary>
    /// Trailing backslashes are trimmed and case is ignored, so "C:" and "c:\" match the same drive
    /// row.
    /// </summary>
    private bool IsCurrent(string path)
        => _currentPath != null && string.Equals(_currentPath.TrimEnd('\\'), path.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

    private void Paint(Border row, string path, bool hover)
    {
        var t = _theme;
        if (t == null) return;
        var cur = IsCurrent(path);
        // The current row carries the cursor bar; hover a lighter fill (Retro: the cursor bar too).
        row.Background = (t.IsRetro
            ? ((cur || hover) ? t.CursorBar : null)
            : cur ? t.CursorBar : (hover ? t.AlternateRow ?? t.Border : null))
            ?? new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        var label = t.IsRetro && (cur || hover) ? t.CursorText : t.Foreground;
        foreach (var child in Descendants(row))
            switch (child)
            {
                case TextBlock tb: tb.Foreground = label; break;
                case FontIcon fi when fi.Tag as string != "own": fi.Foreground = t.IsRetro ? label : t.Directory; break;
            }
    }

    public static readonly string[] Sections = ["Places", "Cloud", "Connections", "Drives", "Bookmarks", "Searches", "Recent"];

    /// <summary>The drive's live state — compared as a whole, so a free-space change counts.</summary>
    private sealed record DriveState(string Name, DriveType Type, bool Ready, string? Label, long Free, long Total);

    private static Microsoft.UI.Xaml.Media.Brush AccentBrush(ThemeBrushes t)
        => Application.Current.Resources.TryGetValue("SystemAccentColor", out var a) && a is Windows.UI.Color c
            ? new SolidColorBrush(c) : t.ActiveTab;

    /// <summary>
    /// Rows are painted before they join the stack, when the visual tree has no children yet. This
    /// walk then falls back to a Border's Child and a Panel's Children, so Paint still reaches the
    /// label and icon.
    /// </summary>
    private static IEnumerable<DependencyObject> Descendants(DependencyObject root)
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        if (count == 0 && root is Border { Child: { } only }) { yield return only; foreach (var d in Descendants(only)) yield return d; yield break; }
        if (count == 0 && root is Panel panel) { foreach (UIElement x in panel.Children) { yield return x; foreach (var d in Descendants(x)) yield return d; } yield break; }
        for (var i = 0; i < count; i++)
        {
            var d = VisualTreeHelper.GetChild(root, i);
            yield return d;
            foreach (var x in Descendants(d)) yield return x;
        }
    }

    // ---- drive identity — so the poll only rebuilds when something you look at changed ----
    private string _driveSignature = "";
    /// <summary>
    /// A 15-second interval limits how often drives are probed.
    /// </summary>
    private readonly DispatcherTimer _driveTimer = new() { Interval = TimeSpan.FromSeconds(15) };  // a networked drive's every probe costs
    private (long Count, long Size)? _bin;   // null = not asked yet
    private bool _binPending;
    /// <summary>Ask the shell for the bin's item count and size off the UI thread; the rows are
    /// rebuilt when the answer differs from what is shown. A second call while one is still
    /// asking is ignored.</summary>
    public void RefreshRecycleBin()
    {
        if (_binPending) return;
        _binPending = true;
        var dq = DispatcherQueue;
        Task.Run(() =>
        {
            var found = RecycleBin.Query();
            UiSafe.SafeEnqueue(dq, () =>
            {
                _binPending = false;
                // Nullable.Equals compares the tuples by value, so an unchanged answer costs no
                // rebuild.
                if (!Nullable.Equals(found, _bin)) { _bin = found; Rebuild(); }
            });
        });
    }
    public event Action<FrameworkElement, Windows.Foundation.Point, string>? ShellMenuRequested;

    // ---- keyboard, continued -----------------------------------------------------------------
    private int _kb = -1;

    private void SetKb(int i)
    {
        var was = _kb;
        // Clamped, so PageUp from index 3 lands on 0 and End on an empty list gives -1.
        _kb = _rows.Count == 0 ? -1 : Math.Clamp(i, 0, _rows.Count - 1);
        if (was >= 0 && was < _rows.Count) Paint(_rows[was].row, _rows[was].path, false);
        if (_kb >= 0)
        {
            Paint(_rows[_kb].row, _rows[_kb].path, true);
            // A keyboard walk inside the pane, not a jump the eye must follow.
            _rows[_kb].row.StartBringIntoView(new BringIntoViewOptions { AnimationDesired = false });
            Announce(_kb);
        }
    }

    /// <summary>Tell the screen reader which row the cursor is on: the row's label, its section
    /// and its place in the list.</summary>
    private void Announce(int index)
    {
        // Without a listening client the label and section search is skipped.
        if (!AutomationPeer.ListenerExists(AutomationEvents.AutomationFocusChanged)) return;
        var row = _rows[index].row;
        // The first TextBlock in a row is always its label: the icon is a FontIcon and the detail
        // is added after the label.
        var label = Descendants(row).OfType<TextBlock>().FirstOrDefault()?.Text ?? _rows[index].path;
        // The section above — "Places", "Drives" and so forth — which is what a sighted user
        // reads off the header before the first row under it.
        var section = "";
        // The section is the last TextBlock before the row. SubHeader adds TextBlocks too, so a
        // grouped connection announces its group name rather than "Connections".
        foreach (var child in _stack.Children)
        {
            if (child is TextBlock t) section = t.Text;
            if (child == row) break;
        }
        var peer = FrameworkElementAutomationPeer.FromElement(_scroll) ??
                   FrameworkElementAutomationPeer.CreatePeerForElement(_scroll);
        peer?.RaiseNotificationEvent(
            AutomationNotificationKind.Other, AutomationNotificationProcessing.ImportantMostRecent,
            $"{label}, {section}, {index + 1} of {_rows.Count}", "CaptainsDeck.Sidebar");
    }
    private void EndKeyboard()
    {
        var was = _kb;
        _kb = -1;
        if (was >= 0 && was < _rows.Count) Paint(_rows[was].row, _rows[was].path, false);
        KeyboardDone?.Invoke();
    }

    /// <returns>true if it handled the key</returns>
    public bool HandleKey(VirtualKey key, KeyMods mods)
    {
        if (_kb < 0) return false;
        switch (key)
        {
            // The Ctrl guard covers both keys. Ctrl+Up falls through to the end, which leaves the
            // mode and passes the key on.
            case VirtualKey.Up or VirtualKey.K when !mods.Ctrl:
                SetKb(_kb - 1); return true;
            case VirtualKey.Down or VirtualKey.J when !mods.Ctrl:
                SetKb(_kb + 1); return true;
            case VirtualKey.Home: SetKb(0); return true;
            case VirtualKey.End: SetKb(_rows.Count - 1); return true;
            case VirtualKey.PageUp:
                SetKb(_kb - 8); return true;
            case VirtualKey.PageDown:
                SetKb(_kb + 8); return true;
            // With Alt these keys are not taken here; they end the mode and fall through like
            // other Alt keys.
            case VirtualKey.Enter or VirtualKey.Right or VirtualKey.L when !mods.Alt:
                // The path is read before EndKeyboard, which resets _kb.
                var path = _rows[_kb].path;
                EndKeyboard();
                Navigate?.Invoke(path, mods.Ctrl);   // Ctrl: in a new tab
                return true;
            // Shift+F10 / the Application key — the context menu via the keyboard: the rows
            // that have one get it where their cursor rests.
            case VirtualKey.F10 when mods.Shift: case VirtualKey.Application:
                var r = _rows[_kb];
                // The row's centre stands in for a pointer position. The key is consumed even when
                // the row has no menu.
                if (r.path == RecycleBinPath || r.path.Length == 3 && r.path[1] == ':')
                    ShellMenuRequested?.Invoke(r.row, new Windows.Foundation.Point(r.row.ActualWidth / 2, r.row.ActualHeight / 2), r.path);
                return true;
            case VirtualKey.Tab or VirtualKey.Escape or VirtualKey.Left:
                EndKeyboard(); return true;
        }
        // Keys with Ctrl or Alt and function keys are not swallowed, so they still work.
        if (mods.Ctrl || mods.Alt || key is >= VirtualKey.F1 and <= VirtualKey.F24) { EndKeyboard(); return false; }
        // Any other plain key is swallowed and the mode continues.
        return true;
    }


    /// <summary>Put focus on the sidebar: land on the current folder's row if there is one,
    /// else the top; arrows and Enter work from there.</summary>
    public void FocusKeyboard()
    {
        if (_rows.Count == 0) return;
        var k = _rows.FindIndex(r => IsCurrent(r.path));
        SetKb(k >= 0 ? k : 0);
        // The scroll viewer must be a tab stop before Focus can land on it.
        _scroll.IsTabStop = true;
        AutomationProperties.SetName(_scroll, "Sidebar");
        _scroll.Focus(FocusState.Keyboard);
    }

}
