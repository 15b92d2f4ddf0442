/*
 * Builds the main window's layout and keeps parts of it in step with settings and the active pane.
 * BuildLayout stacks the pane grid, the terminal splitter, the terminal and the function-key bar
 * in RootGrid, then places overlays, viewers, dialogs and CRT layers on top, wiring control events
 * to settings writes (SaveSoon) and to navigation. The preview shows only when it is switched on,
 * the active pane has something to show and there is room; UpdatePreviewVisibility shows it at
 * once but can delay hiding it. ApplyCrt and BuildCrtLines redraw the retro scanline, glow and
 * flicker layers from settings and the theme. The remaining members are pane commands and the F3
 * viewer path, sharing _active, _settings.Current, _lastPath and _syncNavigating.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using CaptainsDeck.App.Controls;
using CaptainsDeck.App.Diagnostics;
using CaptainsDeck.App.Input;
using CaptainsDeck.App.Operations;
using CaptainsDeck.App.Settings;
using CaptainsDeck.App.Theming;
using CaptainsDeck.Core.Models;
using CaptainsDeck.Plugins;

namespace CaptainsDeck.App;

public sealed partial class MainWindow : Window
{
    private void BuildLayout()
    {
        // Rows: panes, terminal splitter, terminal, function-key bar.
        RootGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        // Auto rows take no height while their content is collapsed, so the splitter and terminal
        // use no space until they are made visible.
        RootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        RootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        RootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Columns 1 and 2 split whatever width the auto-sized sidebar and preview leave, in equal
        // halves.
        _panes.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // sidebar
        _panes.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _panes.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _panes.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // preview panel
        // Two equal star rows; which rows and columns each pane uses is set by ApplyPaneLayout.
        _panes.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _panes.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        Grid.SetColumn(_preview, 3);
        // The stored width is kept within 220 to 900 px, so a saved 1200 opens at 900 and a saved
        // 100 at 220.
        _preview.Width = Math.Clamp(_settings.Current.PreviewWidth, 220, 900);
        _preview.Fetcher = new PreviewFetcher { Locations = _ops.LocalLocationOf };
        _preview.Visibility = _settings.Current.PreviewVisible ? Visibility.Visible : Visibility.Collapsed;
        // Every width change from the preview is written back to settings, and a save is requested
        // each time.
        _preview.WidthChanged += (w) =>
        {
            _settings.Current.PreviewWidth = w;
            _settings.SaveSoon();
        };
        _panes.Children.Add(_preview);
        foreach (var p in new[] { _left, _right })
        {
            // The preview follows the cursor of whichever pane raised the event, reading the item
            // from the pane the event passes in.
            p.CursorChanged += p => _preview.Show(p.Model?.CursorItem);
        }

        // A resize re-checks PreviewHasRoom; because now defaults to false, shrinking the window
        // hides the preview only after the hide delay.
        _panes.SizeChanged += (_, _) => UpdatePreviewVisibility();

        ApplyPaneLayout();

        // Sidebar: docked, remembers its own width
        _sidebar.Width = Math.Clamp(_settings.Current.SidebarWidth, 140, 480);
        _sidebar.Visibility = _settings.Current.SidebarVisible ? Visibility.Visible : Visibility.Collapsed;
        // The sidebar reads settings through a delegate, so each read sees whatever
        // _settings.Current is at that moment.
        _sidebar.Attach(() => _settings.Current);
        _sidebar.SectionsChanged += () => _settings.SaveSoon();
        _sidebar.RemoveSearchRequested += (loc) => ToolsController.RemoveSearch(this, loc);
        // The Recycle Bin, saved searches, NFS exports and saved servers with no live session open
        // through the window's own member for places, like any folder.
        _sidebar.Navigate += async (target, openNewTab) => await OpenPlaceAsync(target, openNewTab);
        // Drive roots and the Recycle Bin get the shell's own menu, with the pane actions added.
        _sidebar.ShellMenuRequested += (anchor, pos, path) =>
            _ = _ops.ShowPlaceMenuAsync(anchor, pos, path);

        // When keyboard use in the sidebar ends, focus returns to the active pane's file list.
        _sidebar.KeyboardDone += () => FocusActiveList();
        _sidebar.RemoveBookmarkRequested += (loc) => ToolsController.RemoveBookmark(this, loc);
        // Saved passwords are kept by the connect controller, which also forgets them.
        _sidebar.HasSavedPassword = (target) => Servers.HasSavedPassword(target);
        _sidebar.ConnectionAction += (target, action) => ToolsController.ConnectionActions(this, action, target);
        _sidebar.WidthChanged += (w) =>
        {
            _settings.Current.SidebarWidth = w;
            _settings.SaveSoon();
        };
        // Disconnect also yanks any pane still showing a removed network location
        _settings.PlacesChanged += () => UiSafe.SafeEnqueue(DispatcherQueue, () =>
        {
            // Tabs is copied with ToList because CloseTab removes entries from it during the loop.
            foreach (var p in AllPanes())
                foreach (var tab in p.Tabs.ToList())
                {
                    string path = tab.Path;
                    // A UNC path counts as gone when it lies under a bookmark path and no longer
                    // exists; any other path when it starts with a network drive's DeviceId plus a
                    // backslash (e.g. "Z:\docs" with DeviceId "Z:") and no longer exists.
                    bool gone = path.StartsWith(@"\\")
                        ? _settings.Current.Bookmarks.Any(b => path.StartsWith(b.Path, StringComparison.OrdinalIgnoreCase) && !Directory.Exists(path))
                        : _settings.Current.NetworkDrives.Any(d => path.StartsWith(d.DeviceId + @"\", StringComparison.OrdinalIgnoreCase) && !Directory.Exists(path));
                    if (gone)
                    {
                        // A pane's last tab is never closed; it is sent to Home, or to This
                        // Computer when Home does not exist.
                        if (p.Tabs.Count > 1) p.CloseTab(tab.Id);
                        else _ = p.NavigateAsync(KnownLocations.FirstExisting(KnownLocations.Home, KnownLocations.ThisComputer));
                    }
                }
        });
        _panes.Children.Add(_sidebar);
        _panes.Children.Add(_left);
        _panes.Children.Add(_right);
        RootGrid.Children.Add(_panes);

        // Terminal splitter and host, above the function-key bar
        _splitter.Height = 6;
        // Splitter and terminal host start collapsed.
        _splitter.Visibility = Visibility.Collapsed;
        Grid.SetRow(_splitter, 1);
        // Drag state lives only in these locals, captured by the three pointer handlers below.
        bool dragging = false; double startY = 0, startH = 0;
        // Capturing the pointer keeps move and release events coming to the splitter after the
        // pointer leaves its 6 px strip.
        _splitter.PointerPressed += (s, e) => { dragging = true; startY = e.GetCurrentPoint(null).Position.Y; startH = _terminalHost.Height; ((UIElement)s).CapturePointer(e.Pointer); e.Handled = true; };
        _splitter.PointerMoved += (_, e) =>
        {
            if (!dragging) return;
            double y = e.GetCurrentPoint(null).Position.Y;
            // Dragging up makes the terminal taller: pressed at y=500 with height 200, then moved
            // to y=450, gives 200 + (500 - 450) = 250.
            SetTerminalHeight(startH + (startY - y));
        };
        // A save is requested once, on release, rather than on each move.
        _splitter.PointerReleased += (s, e) => { dragging = false; _settings.SaveSoon(); ((UIElement)s).ReleasePointerCaptures(); };
        RootGrid.Children.Add(_splitter);
        _terminalHost.Visibility = Visibility.Collapsed;
        Grid.SetRow(_terminalHost, 2);
        // The height saved with the last session.
        _terminalHost.Height = _terminalHeight = _settings.Current.TerminalHeight;
        RootGrid.Children.Add(_terminalHost);

        Grid.SetRow(_fkeys, 3);
        RootGrid.Children.Add(_fkeys);

        _overlayText.FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Cascadia Mono"); _overlayText.FontSize = 12;
        _overlayText.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White);
        _overlay.Child = _overlayText;
        // Alpha 216 of 255 gives a mostly opaque near-black background behind the white text.
        _overlay.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(216, 16, 16, 16));
        _overlay.Padding = new Thickness(10, 6, 10, 6); _overlay.CornerRadius = new CornerRadius(4);
        _overlay.HorizontalAlignment = HorizontalAlignment.Center; _overlay.VerticalAlignment = VerticalAlignment.Bottom;
        // Not hit-testable, so clicks pass through the overlay to the controls beneath.
        _overlay.Margin = new Thickness(0, 0, 0, 40); _overlay.IsHitTestVisible = false; _overlay.Visibility = Visibility.Collapsed;
        RootGrid.Children.Add(_overlay);

        // Update notice sits in the outer grid's second row
        _updateBar.Title = "Update ready"; _updateBar.Severity = InfoBarSeverity.Success; _updateBar.IsClosable = true;
        // The update bar starts closed and sits in OuterGrid rather than RootGrid.
        _updateBar.IsOpen = false; _updateBar.HorizontalAlignment = HorizontalAlignment.Stretch; _updateBar.Margin = new Thickness(0);
        _updateBar.CornerRadius = new CornerRadius(0);
        var restart = new Button { Content = "Restart to update" };
        restart.Click += (_, _) => RestartToUpdate();
        _updateBar.ActionButton = restart;
        Grid.SetRow(_updateBar, 1);
        OuterGrid.Children.Add(_updateBar);

        // Background operations indicator
        RootGrid.Children.Add(_activity);
        _activity.Clicked += token => _ops.ShowJob(token);
        _activity.CancelRequested += token => _ops.CancelJob(token);
        // The diff and the viewer span rows 0 to 2, covering the panes and terminal but leaving
        // the function-key bar row visible.
        Grid.SetRowSpan(_diff, 3);
        RootGrid.Children.Add(_diff);
        _diff.Saved += () => Toast("Saved");
        _diff.CloseRequested += () =>
        {
            _diff.Visibility = Visibility.Collapsed;
            FocusActiveList();
            // What asked for the diff (the Git panel) takes over again, once, as after the viewer.
            var after = AfterViewerClosed; AfterViewerClosed = null;
            after?.Invoke();
        };
        Grid.SetRowSpan(_viewer, 3);
        RootGrid.Children.Add(_viewer);
        _viewer.CloseRequested += CloseViewer;
        _viewer.StepRequested += step => _ = StepViewerAsync(step);
        RootGrid.Children.Add(_plugins.Toast);
        // Children added later draw above earlier ones, so the dialogs cover the viewers, and the
        // three CRT layers, added last, sit over everything in all four rows.
        Grid.SetRowSpan(_dialogs, 4);
        RootGrid.Children.Add(_dialogs);
        // CRT effect layers cover the whole window; see ApplyCrt.
        Grid.SetRowSpan(_crtGlow, 4);
        RootGrid.Children.Add(_crtGlow);
        Grid.SetRowSpan(_crt, 4);
        RootGrid.Children.Add(_crt);
        Grid.SetRowSpan(_crtFlicker, 4);
        RootGrid.Children.Add(_crtFlicker);

        // The CRT lines track the window size; rebuild only when RootGrid's size changes.
        RootGrid.SizeChanged += (_, _) => { if (_themes.Current is { IsRetro: true } t) ApplyCrt(t); };
    }

    /// <summary>
    /// Each of the three effects is visible only when both its own setting is on and the theme is
    /// retro.
    /// </summary>
    private void ApplyCrt(ThemeBrushes t)
    {
        var s = _settings.Current;
        bool crt = s.CrtEffect && t.IsRetro;
        _crt.Fill = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(
            (byte)Math.Clamp(s.CrtIntensity * 255 / 100, 8, 200), 0, 0, 0));
        _crt.Visibility = crt ? Visibility.Visible : Visibility.Collapsed;
        if (crt) BuildCrtLines();
        else _crt.Data = null; // drop the path data when it's not drawn

        bool glow = s.CrtGlow && t.IsRetro;
        var fg = t.Foreground.Color;
        // A faint wash (alpha 22) of the theme's foreground colour.
        _crtGlow.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(22, fg.R, fg.G, fg.B));
        _crtGlow.Visibility = glow ? Visibility.Visible : Visibility.Collapsed;

        bool flicker = s.CrtFlicker && t.IsRetro;
        _crtFlicker.Visibility = flicker ? Visibility.Visible : Visibility.Collapsed;
        if (flicker)
        {
            // The timer is created on first use and reused; each 50 ms tick sets a random opacity
            // from 0 up to 0.06.
            if (_flickerTimer == null)
            {
                _flickerTimer = new Microsoft.UI.Xaml.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
                _flickerTimer.Tick += (_, _) => _crtFlicker.Opacity = _flickerRandom.NextDouble() * 0.06;
            }
            _flickerTimer.Start();
        }
        else
        {
            _flickerTimer?.Stop();
            // Opacity is reset so the stopped layer stays transparent instead of keeping its last
            // random value.
            _crtFlicker.Opacity = 0;
        }
    }

    private void BuildCrtLines()
    {
        double w = RootGrid.ActualWidth, h = RootGrid.ActualHeight;
        if (w <= 0 || h <= 0) return; // rebuilt by the SizeChanged handler once layout reports a size
        var group = new Microsoft.UI.Xaml.Media.GeometryGroup { FillRule = Microsoft.UI.Xaml.Media.FillRule.Nonzero };
        // One 1 px line every 3 px starting at y = 2: for a height of 10 the lines sit at 2, 5 and
        // 8.
        for (double y = 2; y < h; y += 3)
            group.Children.Add(new Microsoft.UI.Xaml.Media.RectangleGeometry { Rect = new Windows.Foundation.Rect(0, y, w, 1) });
        _crt.Data = group;
    }

    public void SetActivePane(PaneView pane)
    {
        // Re-activating the pane that already holds focus moves nothing.
        bool noop = _active == pane && pane.IsActivePane;
        _active = pane;
        // Both flags are rewritten on every call, so exactly one pane ends up marked active.
        _left.IsActivePane = pane == _left;
        _right.IsActivePane = pane == _right;
        if (!noop)
        {
            // Any pending terminal focus request is dropped before the list takes focus, so it
            // cannot move focus to the terminal afterwards.
            _terminal?.CancelPendingFocus();
            pane.List.FocusList();
        }
        if (!noop)
            SwapTerminalForTab();
        _sidebar.SetCurrentPath(pane.ActiveTab?.Path);
        // now is false here, so switching to a pane with nothing to preview hides the preview only
        // after the delay.
        UpdatePreviewVisibility(false);
        _preview.Show(pane.Model?.CursorItem);
    }

    public void TogglePreview()
    {
        bool on = !_settings.Current.PreviewVisible;
        _settings.Current.PreviewVisible = on;
        _settings.SaveSoon();
        UpdatePreviewVisibility(true);
        // The hint appears only when the preview was just switched on but still is not visible;
        // when there is room, the reason must be that there is nothing to show.
        if (on && _preview.Visibility != Visibility.Visible)
            _active.ShowHint(PreviewHasRoom()
                ? "Preview is on; it shows when there is a file or folder to preview"
                : "Preview is on; it shows when the window is wide enough", true);
    }

    private bool PreviewHasSomething()
    {
        var model = _active.Model;
        if (model == null || _active.HasProblem) return false;
        FileItem[] items = model.ItemsArray;
        // A listing holding only the ".." entry counts as empty: [".."] gives false, ["..",
        // "a.txt"] gives true.
        return items.Length > 1 || items.Length == 1 && !items[0].IsParentEntry;
    }

    /// <summary>True when each pane keeps at least 520 px beside the sidebar and the preview.</summary>
    private bool PreviewHasRoom()
    {
        double total = _panes.ActualWidth;
        // Before layout has reported a width, room is assumed.
        if (total <= 0) return true;
        double sidebar = _sidebar.Visibility == Visibility.Visible ? _sidebar.ActualWidth : 0;
        // Uses the preview's set Width, so a collapsed preview still counts: total 1600, sidebar
        // 200, preview 300 gives (1600 - 200 - 300) / 2 = 550, which is enough.
        return (total - sidebar - _preview.Width) / 2 >= 520;
    }

    /// <summary>Shows the preview right away; hides it after a short delay unless <paramref name="now"/> is set or the preview is switched off.</summary>
    private void UpdatePreviewVisibility(bool now = false)
    {
        bool wanted = _settings.Current.PreviewVisible && PreviewHasSomething() && PreviewHasRoom();
        bool shown = _preview.Visibility == Visibility.Visible;
        if (wanted)
        {
            // A pending delayed hide is cancelled whenever showing is wanted.
            _previewHideTimer?.Stop();
            if (!shown)
            {
                _preview.Visibility = Visibility.Visible;
                _preview.Show(_active.Model?.CursorItem);
            }
            return;
        }
        if (!shown) return;
        // No delay when the caller asks for it or the preview was switched off; only other losses,
        // such as an empty folder or a narrow window, wait.
        if (now || !_settings.Current.PreviewVisible)
        {
            _previewHideTimer?.Stop();
            _preview.Visibility = Visibility.Collapsed;
            _preview.Clear();
            return;
        }
        if (_previewHideTimer == null)
        {
            _previewHideTimer = DispatcherQueue.CreateTimer();
            _previewHideTimer.Interval = TimeSpan.FromMilliseconds(450);
            _previewHideTimer.IsRepeating = false;
            _previewHideTimer.Tick += (_, _) =>
            {
                // The tick re-checks all three conditions, so if they hold again within 450 ms
                // nothing is hidden.
                if (_settings.Current.PreviewVisible && PreviewHasSomething() && PreviewHasRoom()) return;
                _preview.Visibility = Visibility.Collapsed;
                _preview.Clear();
            };
        }
        // Stop then Start restarts the countdown, so repeated calls keep pushing the hide back.
        _previewHideTimer.Stop();
        _previewHideTimer.Start();
    }

    public PreviewPane Preview => _preview;

    public void ToggleSidebar()
    {
        // The new state comes from the sidebar's current visibility, not from the stored setting.
        bool v = _sidebar.Visibility != Visibility.Visible;
        _sidebar.Visibility = v ? Visibility.Visible : Visibility.Collapsed;
        _settings.Current.SidebarVisible = v;
        _settings.SaveSoon();
    }
    public SidebarView Sidebar => _sidebar;

    /// <summary>Swap the two panes: each takes the other's current folder.</summary>
    public async Task SwapPanesAsync()
    {
        string? l = _left.ActiveTab?.Path, r = _right.ActiveTab?.Path;
        // Both paths are read before either pane moves, so the second navigation still uses the
        // left pane's original folder.
        if (l == null || r == null) return;
        await _left.NavigateAsync(r);
        await _right.NavigateAsync(l);
    }

    /// <summary>Put the active pane's folder into the other pane too.</summary>
    public async Task SameFolderInOtherPaneAsync()
    {
        string? p = _active.ActiveTab?.Path;
        if (p == null) return;
        await InactivePane.NavigateAsync(p);
        _active.ShowHint("Same folder in the other pane", true);
    }

    /// <summary>Open the active pane's current folder in the left or right pane.
    /// If the cursor is on a subfolder, that folder is used instead.</summary>
    public async Task OpenInPaneAsync(bool right)
    {
        var target = right ? _right : _left;
        var item = _active.Model?.CursorItem;
        // A real subfolder under the cursor wins; the ".." entry or a file falls back to the
        // pane's current folder.
        string? path = item is { IsDirectory: true, IsParentEntry: false } ? item.FullPath : _active.ActiveTab?.Path;
        if (path == null) return;
        // Already there → nothing to navigate
        if (target == _active && path == _active.ActiveTab?.Path) return;
        await target.NavigateAsync(path);
    }

    /// <summary>
    /// These controllers are created on first access with this window and then reused.
    /// </summary>
    public ThemeEditor ThemeEditor => _themeEditor ??= new ThemeEditor(this);

    public TourController Tour => _tour ??= new TourController(this);
    public Microsoft.UI.Xaml.Controls.Panel TourHost => RootGrid;

    /// <summary>The function-key bar.</summary>
    public FunctionKeyBar FunctionKeys => _fkeys;
    public TipsController Tips => _tips ??= new TipsController(this);

    public ShortcutsController Shortcuts => _shortcuts ??= new ShortcutsController(this);

    public ToolsController Tools => _tools ??= new ToolsController(this);
    public ConnectController Servers => _connect ??= new ConnectController(this);
    public RecycleBinController RecycleBin => _recycleBin ??= new RecycleBinController(this);
    public CompareController Compare => _compare ??= new CompareController(this);
    public WorkspacesController Workspaces => _workspaces ??= new WorkspacesController(this);

    public async Task ToggleFlatViewAsync()
    {
        var tab = _active.ActiveTab;
        if (tab == null) return;
        // Already in a flat view: the command toggles back to that view's root folder.
        if (tab.Path.StartsWith(Providers.Flat.FlatProvider.Scheme, StringComparison.OrdinalIgnoreCase))
        {
            await _active.NavigateAsync(Providers.Flat.FlatProvider.RootOf(tab.Path));
            return;
        }
        string? local = tab.Provider.GetLocalPath(tab.Path);
        // Only folders that map to an existing local directory can be flattened.
        if (local == null || !Directory.Exists(local))
        {
            _active.ShowHint("Flat view works in local folders", false);
            return;
        }
        await _active.NavigateAsync(Providers.Flat.FlatProvider.PathFor(local));
        // A count of MaxItems is taken as the listing having hit its cap.
        if (_active.Model is { Count: >= Providers.Flat.FlatProvider.MaxItems })
            _active.ShowHint($"Showing the first {Providers.Flat.FlatProvider.MaxItems:#,0} files", false);
    }

    public void ToggleSyncBrowsing()
    {
        _syncBrowsing = !_syncBrowsing;
        foreach (var p in new[] { _left, _right })
            if (p.ActiveTab != null) _lastPath[p] = p.ActiveTab.Path;
        _active.ShowHint(_syncBrowsing ? "Sync browsing on: the other pane follows" : "Sync browsing off", true);
    }

    /// <summary>The active pane entered or left a folder; mirror that step in the other
    /// pane: its child of the same name when there is one, or one level up.</summary>
    private void SyncBrowse(PaneView pane)
    {
        string? now = pane.ActiveTab?.Path;
        _lastPath.TryGetValue(pane, out string? before);
        if (now != null) _lastPath[pane] = now;
        // _syncNavigating stops the other pane's mirrored navigation from being mirrored back;
        // only steps by the active pane with a known previous path are followed.
        if (!_syncBrowsing || _syncNavigating || pane != _active || before == null || now == null) return;
        var other = InactivePane;
        string? otherNow = other.ActiveTab?.Path;
        // Paths containing "://" are not mirrored.
        if (otherNow == null || now.Contains("://", StringComparison.Ordinal) || otherNow.Contains("://", StringComparison.Ordinal)) return;
        string? target = null;
        // Entering a child: before C:\a, now C:\a\b, other pane at D:\x goes to D:\x\b if it
        // exists. Going up: before C:\a\b, now C:\a, other pane at D:\x\y goes to D:\x.
        if (string.Equals(Path.GetDirectoryName(now.TrimEnd('\\')), before.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
        {
            string child = Path.Combine(otherNow, Path.GetFileName(now.TrimEnd('\\')));
            if (Directory.Exists(child)) target = child;
        }
        else if (string.Equals(Path.GetDirectoryName(before.TrimEnd('\\')), now.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            target = Path.GetDirectoryName(otherNow.TrimEnd('\\')); // left one step up
        if (target == null) return;
        // The flag stays set until the navigation task completes; ContinueWith runs whether or not
        // it succeeded, and the reset is queued to the UI thread.
        _syncNavigating = true;
        other.NavigateAsync(target).ContinueWith(_ => UiSafe.SafeEnqueue(DispatcherQueue, () =>
        {
            _syncNavigating = false;
            // The other pane's new path is recorded so its next sync step has a correct previous
            // path.
            if (other.ActiveTab != null) _lastPath[other] = other.ActiveTab.Path;
        }));
    }

    public Dropstack Dropstack => _dropstack ??= new Dropstack(this);
    public QuickOpen QuickOpen => _quickOpen ??= new QuickOpen(this);

    /// <summary>Shows the Settings tab.</summary>
    public Task ShowSettingsAsync(string? page = null) => (_settingsUi ??= new SettingsController(this)).ShowAsync(page);

    public CommandPalette Palette => _palette ??= new CommandPalette(this);
    public ViewerView Viewer => _viewer;

    /// <summary>F3: view the file under the cursor. Archived and remote files are fetched to a local copy first.</summary>
    public async Task ViewAsync()
    {
        var pane = _active;
        var item = pane.Model?.CursorItem;
        // Nothing happens with no cursor item or on the ".." entry.
        if (item == null || item.IsParentEntry) return;
        if (item.IsDirectory) { pane.ShowHint("F3 views files; Enter opens folders", false); return; }
        await OpenInViewerAsync(pane, item);
    }

    /// <summary>Extracts as needed, then shows the file. Returns false when there is nothing to show it.</summary>
    private async Task<bool> OpenInViewerAsync(PaneView pane, FileItem item)
    {
        string? local = null;
        // Files inside an archive are extracted to a local copy first.
        if (Providers.Archives.Archives.ArchiveOf(item.FullPath) != null)
        {
            local = await _ops.ExtractForViewingAsync(item.FullPath);
        }
        else
        {
            // JS panes and remote files have no backing file: fetch a local copy first.
            if (pane.ActiveTab?.Provider is JsProvider js)
                local = await _ops.FetchForViewingAsync(js, item);
            else if (pane.ActiveTab?.Provider is Providers.Remote.RemoteProvider
                     || (pane.ActiveTab?.Provider is Providers.Search.SearchProvider && item.FullPath.Contains("://", StringComparison.Ordinal)))
                local = await _ops.DownloadForViewingAsync(item);
            else if (pane.ActiveTab?.Provider.GetLocalPath(item.FullPath) == null)
            {
                pane.ShowHint("This file can't be viewed here", false);
                return false;
            }
            else
            {
                // Files with a local path are opened as the original item, without copying.
                await _viewer.OpenAsync(item);
                return true;
            }
        }
        // A failed extract, fetch or download shows nothing and reports false.
        if (local == null) return false;
        var fi = new FileInfo(local);
        // The copy is wrapped in a new item that keeps the original name but takes its path, size
        // and time from the local file.
        await _viewer.OpenAsync(new FileItem(item.Name, local, false, fi.Length, fi.LastWriteTimeUtc, FileAttributes.Normal, false));
        return true;
    }

    /// <summary>Next or previous file within the active pane's folder, skipping folders and "..".</summary>
    private async Task StepViewerAsync(int delta)
    {
        var model = _active.Model;
        if (model == null) return;
        // Walks from the cursor in the direction of delta without wrapping: delta 1 from index 3
        // checks 4, 5 and so on up to the last item; if no file is found the cursor stays where it
        // was.
        for (int i = model.CursorIndex + delta; i >= 0 && i < model.Count; i += delta)
        {
            var it = model.ItemsArray[i];
            if (it.IsDirectory || it.IsParentEntry) continue;
            // The cursor moves before the file opens, so the pane follows what the viewer shows.
            model.SetCursor(i, false);
            await OpenInViewerAsync(_active, it);
            return;
        }
    }

    /// <summary>
    /// One-shot callback, cleared and run when the diff view closes.
    /// </summary>
    public Action? AfterViewerClosed { get; set; }
}
