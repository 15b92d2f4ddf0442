using System.Runtime.InteropServices;
using CaptainsDeck.App.Controls;
using CaptainsDeck.App.Diagnostics;
using CaptainsDeck.App.Operations;
using CaptainsDeck.App.Terminal;
using CaptainsDeck.App.Theming;
using CaptainsDeck.Core;
using CaptainsDeck.Core.Panes;
using CaptainsDeck.Core.Settings;
using CaptainsDeck.Core.Sorting;
using CaptainsDeck.Providers.Archives;
using CaptainsDeck.Providers.Local;
using CaptainsDeck.Providers.Remote;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.UI.ViewManagement;
using WinRT.Interop;

namespace CaptainsDeck.App;

public sealed partial class MainWindow : Window
{
    /// <summary>ribbon: switch the active pane's view mode</summary>
    public void SetViewMode(int mode)
    {
        // Only mode 1 is remembered. Picking list, column or multi-column view drops this folder
        // from IconFolders.
        var iconOn = mode == 1;
        _active.SetViewMode(mode);
        _active.ShowHint(mode switch { 1 => "Icon view", 2 => "Column view", 3 => "Multi-column view", _ => "List view" });
        // remember the choice per folder
        if (_settings.Current.RememberFolderSort)
        {
            var tab = _active.ActiveTab;
            // Addresses containing "://" are never recorded.
            if (tab != null && !tab.Path.Contains("://", StringComparison.Ordinal))
            {
                // Trimming makes "C:\Work\" and "C:\Work" one key; a drive root "C:\" is stored as
                // "C:".
                var key = tab.Path.TrimEnd('\\');
                if (iconOn) _settings.Current.IconFolders.Add(key);
                else _settings.Current.IconFolders.Remove(key);
                _settings.SaveSoon();
            }
        }
    }

    /// <summary>The texts of the function-key bar's extra items, joined with " | ".</summary>
    public string DescribeStatusItems()
    {
        // Children that aren't a Border are skipped; a Border without a TextBlock child adds null,
        // which string.Join writes as an empty segment.
        return string.Join(" | ", _fkeys.Extras.Children.OfType<Border>()
            .Select(b => (b.Child as TextBlock)?.Text));
    }

    /// <summary>
    /// Created on first use and reused afterwards.
    /// </summary>
    public CaptainsDeck.App.Operations.PluginsController PluginsUi =>
        _pluginsUi ?? (_pluginsUi = new CaptainsDeck.App.Operations.PluginsController(this));
    public CaptainsDeck.App.Updates.UpdateService Updates => _updates;

    /// <summary>start work after the window is on screen</summary>
    private async Task StartAsync()
    {
        AppLog.Info($"version {_updates.CurrentVersion} installed={_updates.IsInstalled} feed={_updates.Feed}");
        if (_updates.IsInstalled) SetTitle("Captain's Deck " + _updates.CurrentVersion);
        if (_settings.Current.CheckForUpdates) _ = UpdateLoopAsync();
        if (_license.IsPro) _ = _plugins.StartAsync();
        _ = Task.Run(CleanTempFolders); // off the UI thread

        // restore session tabs, else the explicit CLI path
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var st = _settings.Current;
        bool restore = st.RestoreSession;
        // With restore off, an empty list and index 0 leave only the CLI path or the start folder.
        // The left pane falls back to the user profile, the right one to "C:\".
        await RestoreTabsAsync(_left, _options.LeftPath,
            restore ? st.LeftTabs : new(),
            restore ? st.LeftActiveTab : 0,
            ResolveStartDir(st.LeftStartFolder ?? "", profile));
        await RestoreTabsAsync(_right, _options.RightPath,
            restore ? st.RightTabs : new(),
            restore ? st.RightActiveTab : 0,
            ResolveStartDir(st.RightStartFolder ?? "", "C:\\"));

        // the column/multi-column view choice carries over too
        if (restore)
        {
            // Only 1–3 are applied; 0 (list view) and out-of-range stored values leave the pane as
            // it opened.
            if (st.LeftViewMode is >= 1 and <= 3) _left.SetViewMode(st.LeftViewMode);
            if (st.RightViewMode is >= 1 and <= 3) _right.SetViewMode(st.RightViewMode);
        }
        // Runs after both panes have their tabs, so the active pane has a tab to focus.
        SetActivePane(restore && st.RightPaneActive ? _right : _left);

        // the terminal was open — keep that, but give the keyboard to the list
        if (restore && st.TerminalOpen && _license.IsPro)
        {
            ShowTerminal();
            _terminal?.CancelPendingFocus();      // a pending terminal focus would steal it back
            _active.List.FocusList();
        }
        _startupDone = true;
        // a restored remote tab may need its connection back
        ReconnectIfNeededAsync(_active);
        // tour or startup tip once the first load is done; skipped under the agent harness
        if (Environment.GetEnvironmentVariable("CD_AGENT_DIR") == null)
            _ = Task.Delay(1500).ContinueWith(_ => DispatcherQueue.SafeEnqueue(() =>
            {   // after the initial load, so a dialog already open isn't covered by it
                // ContinueWith runs on the thread pool; SafeEnqueue brings this back to the UI
                // thread. If a dialog is open, neither tour nor tip is shown from here this run.
                if (_dialogs.IsOpen) return;
                if (!_settings.Current.TourShown) Tour.Start();
                else Tips.ShowStartupTip();
            }));

        if (_options.Perf || _settings.Current.PerfOverlay) ToggleOverlay();
        IsStarted = true;
        // Set after IsStarted, so failures before this point aren't routed to the hint.
        UiSafe.Report = ReportProblem;   // UiSafe.Invoke failures show a hint — set once startup has worked
        if (_options.Bench) await new BenchRunner(this, _options).RunAsync();
    }

    public bool IsStarted { get; private set; }

    /// <summary>A handler's exception shouldn't cost more than the thing it was doing — warn on the
    /// active pane and keep the app running.</summary>
    public void ReportProblem(Exception ex)
    {
        try
        {
            // First line only, capped at 120 characters. A 200-character line shows as 120
            // characters plus "…".
            var msg = ex.Message.Split('\n')[0].Trim();
            if (msg.Length > 120) msg = msg[..120] + "…";
            _active.ShowHint("That didn't work: " + msg + " (details in the log)",
                false, TimeSpan.FromSeconds(8));
        }
        catch (Exception) { /* reporting must never throw from the error path */ }
    }

    /// <summary>Sweep leftover temp folders older than half a day. Read-only files in them are
    /// unlocked first so the folder can be deleted.</summary>
    private static void CleanTempFolders()
    {
        try
        {
            var root = new DirectoryInfo(Path.Combine(Path.GetTempPath(), "CaptainsDeck"));
            if (!root.Exists) return;
            foreach (var d in root.EnumerateDirectories())
            {
                // Age comes from the folder's own last write time. A folder touched within the
                // last 12 hours stays, and each folder has its own try, so one locked folder
                // doesn't stop the sweep.
                if (DateTime.UtcNow - d.LastWriteTimeUtc <= TimeSpan.FromHours(12)) continue;
                try
                {
                    // Reparse points are skipped and not descended into, so only entries under
                    // this folder lose their read-only flag.
                    foreach (var f in d.EnumerateFiles("*", new EnumerationOptions
                    { RecurseSubdirectories = true, IgnoreInaccessible = true,
                        AttributesToSkip = FileAttributes.ReparsePoint }))
                        if ((f.Attributes & FileAttributes.ReadOnly) != 0)
                            f.Attributes &= ~FileAttributes.ReadOnly;
                    d.Delete(true);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Restores one pane. An explicit start path opens after the session tabs, as an extra tab. If
    /// it fails, it is closed when session tabs exist; otherwise its tab is sent to the fallback
    /// folder.
    /// </summary>
    private static async Task RestoreTabsAsync(PaneView pane, string? explicitPath,
        List<string> saved, int active, string fallback)
    {
        if (explicitPath != null)
        {
            // The recursive call passes null, so it takes the saved-tabs branch below.
            if (saved.Count > 0) await RestoreTabsAsync(pane, null, saved, active, fallback);
            try
            {
                await pane.NewTabAsync(explicitPath);
                var tab = pane.ActiveTab;
                if (tab != null && tab.LastError == null) return;
                if (saved.Count > 0) { pane.CloseTab(); return; }   // keep the session tabs, drop the failed one
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                AppLog.Info("start folder " + explicitPath + ": " + ex.Message);
                if (saved.Count > 0) return;            // restored tabs already showing — don't add a fallback tab
            }
            // With no session tabs, the failed tab is reused for the fallback rather than left
            // showing an error; a new tab is opened only when none exists.
            if (pane.ActiveTab != null) await pane.ActiveTab.NavigateAsync(fallback);
            else await pane.NewTabAsync(fallback);
            return;
        }

        // drop tabs whose path has gone missing since last run (remote tabs always come back)
        var paths = saved.Where(p => IsServerPath(p) || p.StartsWith("::", StringComparison.Ordinal)
            || p.StartsWith(CaptainsDeck.Providers.Synthetic.SyntheticProvider.Scheme, StringComparison.OrdinalIgnoreCase)
            || Archives.ArchiveOf(p) is { } arc && File.Exists(arc)
            || !p.Contains("://", StringComparison.Ordinal) && Directory.Exists(p)).ToList();
        if (paths.Count == 0) paths.Add(fallback);
        foreach (var p in paths)
        {
            // The flag is raised only while each tab opens and comes down even when opening
            // throws; the exception still leaves this method.
            s_restoring = true;
            try { await pane.NewTabAsync(p); }
            finally { s_restoring = false; }
            // an archive tab that failed to open: show the archive in its folder instead
            var t = pane.ActiveTab;
            // The archive's folder opens with the archive's file name passed along.
            if (t?.LastError != null && Archives.ArchiveOf(p) is { } archive)
                await t.NavigateAsync(Path.GetDirectoryName(archive), Path.GetFileName(archive));
        }
        // Math.Clamp needs a non-negative maximum, which the fallback added above guarantees. The
        // saved index points into the saved list, not the filtered one, so after dropped tabs it
        // can land on a different tab. For example, 5 saved tabs with 2 surviving and active 4
        // gives index 1.
        pane.SelectTab(Math.Clamp(active, 0, paths.Count - 1));
    }

    private void SaveSession()
    {
        var st = _settings.Current;
        st.LeftTabs = _left.Tabs.Select(t => t.Path).ToList();
        st.RightTabs = _right.Tabs.Select(t => t.Path).ToList();
        st.LeftActiveTab = _left.ActiveTabIndex;
        st.RightActiveTab = _right.ActiveTabIndex;
        st.RightPaneActive = _active == _right;
        st.LeftViewMode = _left.ViewMode;
        st.RightViewMode = _right.ViewMode;
        st.TerminalHeight = _terminalHeight;
        st.TerminalOpen = IsTerminalVisible;
        try
        {
            // only a restored (neither maximized nor minimized) window's bounds are saved
            if (AppWindow.Presenter is OverlappedPresenter op)
            {
                // Only the maximized flag is kept when maximized. Bounds update only in the
                // restored state, so a maximized or minimized window keeps the last restored
                // bounds.
                st.WindowMaximized = op.State == OverlappedPresenterState.Maximized;
                if (op.State == OverlappedPresenterState.Restored)
                    st.WindowBounds = new[] { AppWindow.Position.X, AppWindow.Position.Y,
                        AppWindow.Size.Width, AppWindow.Size.Height };
            }
        }
        catch (Exception) { }
        // Written at once, unlike the deferred SaveSoon used elsewhere.
        _settings.SaveNow();
    }

    /// <summary>Edit ▸ Show Hidden Files. With remember-per-folder on, the choice is kept per folder
    /// (a choice equal to the global default is dropped) and applied to every tab on that folder;
    /// otherwise the plain show-hidden toggle runs.</summary>
    public async Task ToggleHiddenAsync()
    {
        var tab = _active.ActiveTab;
        if (tab == null) return;
        var show = !tab.Model.ShowHidden;
        if (!_settings.Current.RememberFolderSort || tab.Path.Contains("://", StringComparison.Ordinal))
        { await SetShowHiddenAsync(show); return; }
        var key = tab.Path.TrimEnd('\\');
        // back onto the default means "no exception" — keeps the settings file tidy
        var dict = _settings.Current.FolderHidden;
        // A folder matching the global default has no entry, so changing the default later also
        // changes it.
        if (show == _settings.Current.ShowHidden) dict.Remove(key);
        else dict[key] = show;
        // Caps the map at 1000 entries by removing the first keys the dictionary enumerates; 1003
        // entries lose 3.
        if (dict.Count > 1000)
            foreach (var k in dict.Keys.Take(dict.Count - 1000).ToList()) dict.Remove(k);
        // Matching below ignores case and a trailing backslash, and only tabs whose state differs
        // reload.
        _settings.SaveSoon();
        // every tab on the same folder, either pane
        foreach (var pane in new[] { _left, _right })
            foreach (var t in pane.Tabs.Where(t => string.Equals(t.Path.TrimEnd('\\'), key,
                         StringComparison.OrdinalIgnoreCase)).ToList())
                if (t.Model.ShowHidden != show) await t.SetShowHiddenAsync(show);
        _active.ShowHint((show ? "Hidden files shown" : "Hidden files hidden") + " in this folder");
    }

    /// <summary>Follow the system's light/dark choice while one of the modern themes is on</summary>
    public void MatchSystemTheme()
    {
        if (!_settings.Current.FollowSystemTheme) return;
        var id = _themes.Current.Def.Id;
        // Any other theme is left alone even with FollowSystemTheme on.
        if (id != "modern" && id != "modern-light") return;   // not a modern theme
        var wanted = SystemModernTheme();
        if (_themes.Current.Def.Id == wanted) return;
        // The flag is up only during the switch and is cleared even if Select throws.
        _matchingSystem = true;
        try { _themes.Select(wanted, false); } finally { _matchingSystem = false; }
    }

    private string SystemModernTheme()
    {
        var bg = _uiSettings.GetColorValue(UIColorType.Background);
        // Byte channels add up as int, so there is no overflow; the sum runs from 0 to 765. White
        // gives 765 (light), mid grey 128×3 = 384 (light), and 127×3 = 381 (dark).
        return bg.R + bg.G + bg.B >= 384 ? "modern-light" : "modern";
    }

    private static SortSpec? ParseSort(string? v) => SortSpec.Parse(v);
    /// <summary>
    /// Date descending grouped by kind reads "date, descending, grouped by kind"; other columns use
    /// their lower-cased enum name.
    /// </summary>
    private static string SortName(SortSpec s) => s.Column switch
    {
        SortColumn.Modified => "date", SortColumn.Created => "date created",
        SortColumn.Accessed => "date last opened", var c => c.ToString().ToLowerInvariant()
    } + (s.Descending ? ", descending" : "")
      + (s.Group == CaptainsDeck.Core.Sorting.GroupBy.None ? "" : ", grouped by " + GroupName(s.Group));
    private static string GroupName(GroupBy g) => g switch
    { CaptainsDeck.Core.Sorting.GroupBy.Kind => "kind", CaptainsDeck.Core.Sorting.GroupBy.Date => "date modified",
      CaptainsDeck.Core.Sorting.GroupBy.Size => "size", _ => "nothing" };

    public void GroupBy(GroupBy group)
    {
        var m = _active.Model;
        if (m == null) return;
        // Choosing the current grouping only shows a hint; the sort isn't reapplied.
        if (m.Sort.Group == group) { _active.ShowHint(group == CaptainsDeck.Core.Sorting.GroupBy.None ? "Not grouped" : "Already grouped by " + GroupName(group)); return; }
        m.SetSortAsync(m.Sort with { Group = group });
        // In view modes 1 and 3 the grouping applies, but headings appear only in the list view.
        var inList = group != CaptainsDeck.Core.Sorting.GroupBy.None && _active.ViewMode is 1 or 3;   // icon view has no headings
        _active.ShowHint(group == CaptainsDeck.Core.Sorting.GroupBy.None ? "Grouping off" : "Grouped by " + GroupName(group) + (inList ? " (headings show in the list view)" : ""));
    }

    public void SortBy(SortColumn column)
    {
        var m = _active.Model;
        if (m != null) m.SetSortAsync(m.Sort.Toggle(column));
    }

    public void SortDirection(bool descending)
    {
        var m = _active.Model;
        if (m == null) return;
        // The hint shows even when the direction was already set.
        if (m.Sort.Descending != descending) m.SetSortAsync(m.Sort with { Descending = descending });
        _active.ShowHint(descending ? "Descending" : "Ascending");
    }

    public void UseViewAsDefault()
    {
        var m = _active.Model;
        if (m == null) return;
        _settings.Current.DefaultSort = m.Sort.Format();
        _settings.Current.ShowHidden = m.ShowHidden;
        // New lists pick this up at once; per-folder sorts already stored are untouched.
        FileListModel.InitialSort = m.Sort;
        _settings.SaveSoon();
        _active.ShowHint("Default view: sorted by " + SortName(m.Sort) + ", hidden files " + (m.ShowHidden ? "shown" : "not shown"));
    }

    public async Task RestoreDefaultViewAsync()
    {
        var tab = _active.ActiveTab;
        if (tab == null || _active.Model == null) return;
        var m = _active.Model;
        // A missing or unparsable default falls back to SortSpec.Default.
        var def = ParseSort(_settings.Current.DefaultSort) ?? SortSpec.Default;
        if (m.Sort != def) await m.SetSortAsync(def);
        if (m.ShowHidden != _settings.Current.ShowHidden) await tab.SetShowHiddenAsync(_settings.Current.ShowHidden);
        if (_active.IconView) _active.SetIconView(false);
        var key = tab.Path.TrimEnd('\\');
        // Clears every per-folder memory for this folder, so it follows the defaults from now on.
        _settings.Current.FolderSorts.Remove(key);
        _settings.Current.FolderHidden.Remove(key);
        _settings.Current.IconFolders.Remove(key);
        _settings.SaveSoon();
        _active.ShowHint("Default view here: sorted by " + SortName(def));
    }

    /// <summary>ribbon: open an external terminal in the active folder</summary>
    public void OpenExternalTerminal()
    {
        // Null both when there's no tab and when the folder has no local path.
        var local = _active.ActiveTab?.Provider.GetLocalPath(_active.ActiveTab.Path);
        if (local == null) { _active.ShowHint("An external terminal opens in folders on this computer", false); return; }
        // A non-null result is a message, shown in a dialog.
        var error = CaptainsDeck.App.Operations.ExternalApps.Start(ExternalApps.TerminalCommand(_settings.Current.ExternalTerminal, local), local);
        if (error != null) _ = _dialogs.ShowAsync(new DialogSpec("External terminal", error + "\n\nSettings → External Tools → Terminal chooses another one.")
            { Buttons = new[] { "OK" }, Danger = true });
    }

    /// <summary>main-menu View submenu and the settings dialog flip this — switching it off
    /// must remove the effect immediately</summary>
    public void SetCrt(bool on)
    {
        _settings.Current.CrtEffect = on;
        _settings.SaveSoon();
        ApplyCrt(_themes.Current);
    }

    /// <summary>Settings' 'Use a 640×480 DOS-style resolution' switch; the theme is reapplied
    /// right away.</summary>
    public void SetDosResolution(bool on)
    {
        _settings.Current.DosResolution = on;
        ThemeBrushes.DosResolution = on;
        _themes.Reapply();
        _settings.SaveSoon();
    }

    /// <summary>Settings ▸ General ▸ List style ▸ 'Items font': take the setting over and
    /// reapply the current theme.</summary>
    public void ApplyListFont()
    {
        ThemeBrushes.ListFontOverride = _settings.Current.ListFont;
        _themes.Reapply();
    }

    public void SetStackedPanes(bool stacked)
    {
        _settings.Current.StackedPanes = stacked;
        _settings.SaveSoon();
        ApplyPaneLayout();
        // refit the preview to the new layout
        UpdatePreviewVisibility(true);
    }

    private void ApplyPaneLayout()
    {
        var stacked = _settings.Current.StackedPanes;
        // Side by side, each pane spans both rows in its own column. Stacked, each pane takes one
        // row across columns 1 and 2.
        Grid.SetRowSpan(_sidebar, 2);    // the sidebar is beside both panes in either mode
        Grid.SetRowSpan(_preview, 2);
        Grid.SetRow(_left, 0); Grid.SetRowSpan(_left, stacked ? 1 : 2);
        Grid.SetColumn(_left, 1); Grid.SetColumnSpan(_left, stacked ? 2 : 1);
        Grid.SetRow(_right, stacked ? 1 : 0); Grid.SetRowSpan(_right, stacked ? 1 : 2);
        Grid.SetColumn(_right, stacked ? 1 : 2); Grid.SetColumnSpan(_right, stacked ? 2 : 1);
    }

    /// <summary>a sidebar entry changed (rename, recolour, toggle)</summary>
    public void RebuildSidebar() => _sidebar.Rebuild();

    public bool OverlayOn => _overlayOn;

    /// <summary>Go to the root of the drive the active folder is on</summary>
    public async Task GoToDriveRootAsync()
    {
        var local = _active.ActiveTab?.Provider.GetLocalPath(_active.ActiveTab.Path);
        var root = local == null ? null : Path.GetPathRoot(local);
        if (string.IsNullOrEmpty(root)) { _active.ShowHint("This folder isn't on a drive of this computer", false); return; }
        await _active.NavigateAsync(root);
    }

    private bool IsSwitchedOff(string keys)
    {
        // A key counts as switched off only if removed and not rebound in CustomKeys.
        var st = _settings.Current;
        return st.RemovedKeys.Count > 0 && st.RemovedKeys.Contains(keys, StringComparer.OrdinalIgnoreCase)
            && !st.CustomKeys.ContainsKey(keys);
    }

    /// <summary>View ▸ Zoom In/Out (+/-) and Normal size (0): size of the text on top of each
    /// theme's own type sizes — 70% … 200%</summary>
    public void ZoomText(int stepPercent)
    {
        // Step 0 resets to 100; otherwise the result is clamped to 70–200, so 195 + 10 gives 200.
        var st = _settings.Current;
        st.TextScalePercent = stepPercent == 0 ? 100
            : Math.Clamp(st.TextScalePercent + stepPercent, 70, 200);
        ThemeBrushes.TextScale = st.TextScalePercent / 100.0;
        _themes.Reapply();     // every ApplyRoot-time size picks the new scale up
        _settings.SaveSoon();
        _active.ShowHint($"Text size {st.TextScalePercent} %");
    }

    /// <summary>Settings ▸ General: the border that says which pane is active</summary>
    private void LoadActiveBorder()
    {
        var st = _settings.Current;
        var frame = st.ActiveBorderFrame;
        // Width is kept within 0–8. A colour is used only if it is valid hex, and is stored
        // without '#'.
        ThemeBrushes.ActiveBorderWidth = Math.Clamp(st.ActiveBorderWidth, 0, 8);
        ThemeBrushes.ActiveBorderFrame = frame;
        ThemeBrushes.ActiveBorderHex = ThemeBrushes.IsHex(st.ActiveBorderColor)
            ? st.ActiveBorderColor.TrimStart('#') : null;   // null: the theme's own
    }

    public void ApplyActiveBorder()
    {
        LoadActiveBorder();
        _themes.Reapply();
        _settings.SaveSoon();
    }

    /// <summary>Settings → General → List style → spacing.</summary>
    public void SetRowSpacing(int px)
    {
        // Kept within −6 to 20 px.
        _settings.Current.RowSpacing = Math.Clamp(px, -6, 20);
        ThemeBrushes.RowSpacing = _settings.Current.RowSpacing;
        _themes.Reapply();
        _settings.SaveSoon();
    }

    /// <summary>View ▸ Terminal zoom; 0 goes back to the default size.</summary>
    public void ZoomTerminal(int step)
    {
        var defaultSize = _terminal?.DefaultFontSize ?? 14;
        var size = _settings.Current.TerminalFontSize;
        // A stored size of 0 means the terminal default, or 14 when no terminal exists. With that
        // default, +2 gives 16, and 39 + 2 clamps to 40.
        var now = size > 0 ? size : defaultSize;
        _settings.Current.TerminalFontSize = step == 0 ? 0 : Math.Clamp(now + step, 8, 40);
        _settings.SaveSoon();
        foreach (var term in AllTerminals)
            term.Refresh();
    }

    /// <summary>Refit every terminal, e.g. after the window moved to a display with a different
    /// scale.</summary>
    public void RefreshTerminal() { foreach (var term in AllTerminals) term.Refresh(); }

    public void FocusSidebar()
    {
        if (_sidebar.Visibility != Visibility.Visible) ToggleSidebar();
        _sidebar.FocusKeyboard();
    }

    internal async Task OpenConnectionInNewTabAsync(string address)
    {
        // A remote active tab isn't copied; the new tab starts in the user profile.
        var src = _active.ActiveTab?.Path;
        if (src != null && !src.Contains("://", StringComparison.Ordinal))
            await _active.NewTabAsync(src);      // same folder, new tab …
        else await _active.NewTabAsync(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        await OpenPlaceAsync(address, false);    // … then connect in it
    }

    /// <summary>Opens "C:\path", "sftp://user@host:22/path", a saved search, or the Recycle Bin
    /// ("::{645FF040-5081-101B-9F08-00AA002F954E}")</summary>
    public async Task OpenPlaceAsync(string path, bool newTab)
    {
        // Compared exactly, case included.
        if (path == SidebarView.RecycleBinPath) { await RecycleBin.ShowAsync(); return; }
        if (path.StartsWith("nfs://", StringComparison.OrdinalIgnoreCase)) { await Servers.OpenAddressAsync(path); return; }
        if (path.StartsWith(SidebarView.SavedSearchPrefix, StringComparison.Ordinal))
        {
            // The name after the prefix must match exactly; no match does nothing.
            var saved = _settings.Current.SavedSearches.FirstOrDefault(x => x.Name == path[SidebarView.SavedSearchPrefix.Length..]);
            if (saved != null) await Find.RunSavedAsync(saved);
            return;
        }
        // a remote address with no live session: connect first, then open its folder
        if (path.Contains("://", StringComparison.Ordinal) && Array.IndexOf(RemoteEndpoint.Schemes,
                path[..path.IndexOf("://", StringComparison.Ordinal)].ToLowerInvariant()) >= 0
            && RemoteEndpoint.TryParse(path, out var ep, out _)
            && RemoteSessions.Get(ep.Authority) == null)
        { await Servers.OpenAddressAsync(path); await Servers.OpenPairedFolderAsync(path); return; }
        // A known remote scheme with no live session for its authority connects above instead.
        // With a session, or for other addresses, it opens here.
        if (newTab) await _active.NewTabAsync(path); else await _active.NavigateAsync(path);
        _active.List.FocusList();
    }

    /// <summary>a second launch arrived: bring this window back to the front and open the folder
    /// it carried, if any</summary>
    public async Task OnActivatedAgainAsync(AppOptions o)
    {
        try
        {
            AppLog.Info("activated again: " + (o.LeftPath ?? "(no folder)"));
            var hwnd = WindowNative.GetWindowHandle(this);
            if (IsIconic(hwnd)) ShowWindow(hwnd, 9);     // SW_RESTORE — a running instance may be minimized
            base.Activate();
            SetForegroundWindow(hwnd);    // and actually lift it over whatever has the focus
            if (o.LeftPath is { } p)
            {
                // a dialog that stayed open would swallow the navigation below
                while (_dialogs.IsOpen) await Task.Delay(300);
                // Reached only once no dialog is open; the wait above polls every 300 ms with no
                // time limit.
                await _active.NewTabAsync(p);
                if (_active.ActiveTab?.LastError != null) _active.ShowHint("Couldn't open " + p, false);
                _active.List.FocusList();
            }
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // errors from handling the handoff must not kill the running instance
            AppLog.Info("activation: " + e.Message);
        }
    }

    /// <summary>a remote connection changed availability: every tab on <paramref name="authority"/>
    /// re-lists — no menu press needed</summary>
    public async Task RefreshTabsOnAsync(string authority)
    {
        // A tab matches only the authority itself or the authority followed by "/", so an
        // authority that is a prefix of a longer one doesn't match. Tabs are copied first so
        // changes during the awaits don't break the loop.
        foreach (var pane in new[] { _left, _right })
            foreach (var t in pane.Tabs.ToList())
                if (t.Path.StartsWith(authority + "/", StringComparison.OrdinalIgnoreCase)
                    || t.Path.Equals(authority, StringComparison.OrdinalIgnoreCase))
                    await t.RefreshAsync(null, -1);
    }

    /// <summary>every tab on both panes re-reads its folder</summary>
    public async Task RefreshAllAsync()
    {
        // Tabs are copied first so changes during the awaits don't break the loop.
        foreach (var pane in new[] { _left, _right })
            foreach (var t in pane.Tabs.ToList())
                await t.RefreshAsync();
    }
}
