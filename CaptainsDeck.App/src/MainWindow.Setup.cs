/*
 * Builds the main window and wires the rest of the app to it, mostly by assigning static hooks and
 * delegates on other types before any pane loads a folder. The hooks that read settings look them
 * up on each call, so later edits take effect. Others, such as column layout, text scale and
 * transfer limits, are copied once here. The license controller is created and started before the
 * gates that call its Require, so archives, extra tabs and themes are checked against the current
 * license. Pane, dialog, F-key and window events are routed to the file-operation controller, the
 * active pane's list or the session save. Work that may arrive off the UI thread is queued onto
 * the DispatcherQueue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using Windows.UI.ViewManagement;
using Microsoft.UI.Windowing;
using CaptainsDeck.App.Controls;
using CaptainsDeck.App.Diagnostics;
using CaptainsDeck.App.Input;
using CaptainsDeck.App.Interop;
using DialogResult = CaptainsDeck.App.Controls.DialogResult;
using CaptainsDeck.App.Operations;
using CaptainsDeck.App.Plugins;
using CaptainsDeck.App.Settings;
using CaptainsDeck.App.Terminal;
using CaptainsDeck.App.Theming;
using CaptainsDeck.App.Updates;
using CaptainsDeck.Core.IO;
using CaptainsDeck.Core.Models;
using CaptainsDeck.Core.Panes;
using CaptainsDeck.Core.Search;
using CaptainsDeck.Core.Sorting;
using CaptainsDeck.Core.Text;
using CaptainsDeck.Core.Vfs;
using CaptainsDeck.Core.Themes;
using CaptainsDeck.Providers;
using CaptainsDeck.Providers.Archives;
using CaptainsDeck.Providers.Remote;
using WinRT.Interop;
using CaptainsDeck.Core.Licensing;
using CaptainsDeck.App.Licensing;

namespace CaptainsDeck.App;

// The whole window: panes, sidebar, viewer, terminal dock, activity, F-key bar,
// and the keyboard dispatch.
public sealed partial class MainWindow : Window
{
    readonly ProviderRegistry _providers = ProvidersInfo.CreateDefaultRegistry();
    readonly ThemeManager _themes = new();
    readonly PerfMonitor _perf = new();
    readonly AppOptions _options;
    ListImpl _listImpl;
    Grid _panes = new();
    SidebarView _sidebar = new();
    ViewerView _viewer = new();
    PreviewPane _preview = new();
    ActivityPanel _activity = new();
    DiffView _diff = new();
    FunctionKeyBar _fkeys = new();
    // The small Update badge, hidden until needed.
    Button _updateBadge = new()
    {
        IsTabStop = false, AllowFocusOnInteraction = false,
        Visibility = Visibility.Collapsed, VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(10, 2, 10, 3),
        MinHeight = 0, MinWidth = 0, FontSize = 12,
    };
    // The small license badge, hidden until needed.
    Button _licenseBadge = new()
    {
        IsTabStop = false, AllowFocusOnInteraction = false,
        Visibility = Visibility.Collapsed, VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(10, 2, 10, 3),
        MinHeight = 0, MinWidth = 0, FontSize = 12,
    };
    // Title bar pieces (built in BuildTitleBar).
    Border _dragRegion = new() { Background = new SolidColorBrush(Colors.Transparent) };
    TextBlock _titleText = new();
    ColumnDefinition _captionInset = new() { Width = new GridLength(138) };
    SplitterBar _splitter = new(false);
    Border _terminalHost = new();
    Border _overlay = new();
    TextBlock _overlayText = new();
    readonly UpdateService _updates = new();
    InfoBar _updateBar = new();
    DialogHost _dialogs = new();
    SettingsService _settings = new(null);
    // One terminal per pane tab, keyed by reference.
    readonly Dictionary<PaneTab, TerminalView> _tabTerminals = new(ReferenceEqualityComparer.Instance);
    KeyRouter _keys;
    LicenseController _license;
    FileOpsController _ops;
    PlacesController _places;
    FindController? _find;
    PluginService _plugins;
    AgentCommands? _agent;
    // Terminal dock height, kept across show/hide.
    double _terminalHeight = 280;

    // System light / dark, refreshed when Windows reports settings changed.
    readonly UISettings _uiSettings = new();
    // Holds off the switch while the app itself is flipping the theme.
    bool _matchingSystem;

    public MainWindow(AppOptions options)
    {
        _options = options;
        // InitializeComponent must run before OuterGrid and RootGrid are used further down.
        this.InitializeComponent();
        SetTitle("Captain's Deck");
        // The runtime icon is what the title bar shows (the .exe carries the same one).
        AppWindow.SetIcon(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico"));
        PlaceWindow();
        // Any value other than "listview" (any case), including null, selects the DeckList.
        _listImpl = string.Equals(options.ListImpl, "listview", StringComparison.OrdinalIgnoreCase)
            ? ListImpl.ListView : ListImpl.Deck;
        // Both panes share one provider registry and the same list implementation chosen just
        // above.
        _left = new PaneView(_providers, _listImpl);
        _right = new PaneView(_providers, _listImpl);
        _active = _left;
        _left.Side = "Left pane";
        _right.Side = "Right pane";
        // The key router and license controller need this window, so they are created only after
        // the panes exist.
        _keys = new KeyRouter(this);
        _license = new LicenseController(this);
        _license.Start();
        _themes.IsAllowed = t => ThemeAllowed(t);
        // A theme that draws pane frame lines counts as a retro theme; any other denied theme
        // counts as a custom theme.
        _themes.Denied = t => _license.Require(t.PaneFrameLineCount > 0 ? ProFeature.RetroThemes : ProFeature.CustomThemes);
        // Passes while a session is being restored or while the pane has fewer than two tabs. For
        // example, opening a second tab passes, but a third calls Require.
        PaneView.TabGate = pane => s_restoring || pane.TabCount < 2 || _license.Require(ProFeature.UnlimitedTabs);
        // Zip archives open freely; other archive formats need the license.
        PaneView.ArchiveGate = path =>
        {
            var flat = Archives.ProviderFor(path);
            // A path with no archive provider is not gated here, so it passes as well.
            if (flat == null || flat is ZipProvider)
                return true;
            return _license.Require(ProFeature.Archives);
        };
        // Read once from the license at this point.
        PaneView.GitMarksEnabled = _license.IsPro;
        _license.Changed += OnLicenseChanged;
        _keys.Preset = _settings.Current.Keymap;
        _keys.TypeToJump = _settings.Current.TypeToJump;
        _keys.IsSwitchedOff = IsSwitchedOff;
        PaneView.ClickActivates = _settings.Current.ClickActivatesPane;
        DeckList.RightClickSelects = _settings.Current.RightClickSelects;
        ThemeBrushes.ListFontOverride = _settings.Current.ListFont;
        ThemeBrushes.DosResolution = _settings.Current.DosResolution;
        // Folder keys drop their trailing backslashes, so "C:\Work\" and "C:\Work" find the same
        // entry. An unknown folder falls back to DefaultSort, and turning remembering off gives
        // null.
        PaneTab.SortForFolder = path => _settings.Current.RememberFolderSort
            ? ParseSort(_settings.Current.FolderSorts.TryGetValue(path.TrimEnd('\\'), out var sort)
                ? sort : _settings.Current.DefaultSort)
            : null;
        FileListModel.InitialSort = ParseSort(_settings.Current.DefaultSort) ?? SortSpec.Default;
        PaneView.ArchivesAsFolders = _settings.Current.ArchivesAsFolders;
        // The stored number is clamped to the three placements 0 to 2, so a stored 5 becomes 2 and
        // a negative value becomes 0.
        FileItemComparer.Folders = (FolderPlacement)Math.Clamp(_settings.Current.FolderPlacement, 0, 2);
        RemoteNames.UploadNfc = _settings.Current.UploadNfcNames;
        // Remembered per-folder hidden-files state; remote locations use the default.
        PaneTab.HiddenForFolder = path =>
        {
            // Any path containing "://" is treated as remote and gets null. Otherwise a missing
            // entry falls back to the global ShowHidden setting.
            if (!_settings.Current.RememberFolderSort || path.Contains("://", StringComparison.Ordinal))
                return null;
            return _settings.Current.FolderHidden.TryGetValue(path.TrimEnd('\\'), out var hidden)
                ? hidden : _settings.Current.ShowHidden;
        };
        // Remember a folder's sort, keeping at most the 1000 latest entries.
        PaneTab.FolderSorted = (path, sort) =>
        {
            if (!_settings.Current.RememberFolderSort)
                return;
            var sorts = _settings.Current.FolderSorts;
            // The same trimming as the lookups above, so saving and loading use one key for a
            // folder.
            var key = path.TrimEnd('\\');
            sorts.Remove(key);
            sorts[key] = sort.Format();
            // The oldest entries in enumeration order other than the one just saved are dropped. For
            // example, 1003 entries lose their first 3 other keys. ToList copies the keys first,
            // because removing while enumerating Keys would throw.
            if (sorts.Count > 1000)
                foreach (var stale in sorts.Keys.Where(k => k != key).Take(sorts.Count - 1000).ToList())
                    sorts.Remove(stale);
            // Only a deferred save is requested, so rapid re-sorts do not each write the settings
            // file at once.
            _settings.SaveSoon();
        };
        // These read the settings at call time, so a changed shell or terminal appearance applies
        // to terminals started later.
        TerminalView.ShellOverride = () => _settings.Current.TerminalShell;
        TerminalView.Appearance = () => (_settings.Current.TerminalScheme, _settings.Current.TerminalFontSize,
            _settings.Current.TerminalCursor, _settings.Current.TerminalFont, _settings.Current.TerminalCursorBlink);
        TerminalView.ZoomRequested = d => UiSafe.SafeEnqueue(DispatcherQueue, () => ZoomTerminal(d));
        // Encrypted archives ask for a password on the UI thread; the caller waits for the answer.
        ArchiveProviderBase.PasswordPrompt = (archive, retry) =>
        {
            // Blocking the UI thread on a dialog that itself needs the UI thread could never
            // finish. So a call made on the UI thread, or one made during restore, gets null with
            // no prompt.
            if (DispatcherQueue.HasThreadAccess || s_restoring)
                return null;
            // The task is completed from the UI thread, and this option keeps continuations from
            // running inline there.
            var tcs = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (!UiSafe.SafeEnqueue(DispatcherQueue, async () =>
            {
                var answer = await _dialogs.ShowAsync(new DialogSpec(
                    "Password", (retry ? "That password didn't work. " : "") + "'" + System.IO.Path.GetFileName(archive) + "' is encrypted. Password:")
                { Input = "", Password = true, Buttons = new[] { "OK", "Cancel" }, CancelButton = 1 });
                // Button 0 is OK, and an OK with no text gives "". Cancel or any other close gives
                // null.
                tcs.TrySetResult(answer.Button == 0 ? answer.Input ?? "" : null);
            }))
                return null;
            // Blocks the calling background thread until the user answers.
            return tcs.Task.GetAwaiter().GetResult();
        };
        FileSearch.DocumentText = CaptainsDeck.Providers.Search.DocumentText.Lines;
        FileSearch.DefaultEncoding = bytes =>
        {
            // Sniffs the bytes with the system ANSI code page and the keyboard code pages as
            // candidates.
            var encoding = TextSniffer.DetectEncoding(bytes, out var guessed,
                ViewerView.SystemAnsiCodePage, ViewerView.KeyboardCodePages());
            // A detected encoding is returned only when it is not flagged as a guess; a guess
            // yields null.
            return guessed ? null : encoding;
        };
        _ops = new FileOpsController(this,_dialogs);
        _ops.SetResumeCopies(_settings.Current.ResumeCopies);
        _places = new PlacesController(this,_dialogs,_settings);
        PaneView.ShowHiddenDefault = _settings.Current.ShowHidden;
        _plugins = new PluginService(this, _providers, () => WindowNative.GetWindowHandle(this),
                                     System.IO.Path.GetDirectoryName(_settings.FilePath));
        _menu = new AppMenuBar(this);
        BuildTitleBar();
        BuildLayout();
        // Status-bar items from JS plugins show in this F-key-bar slot.
        _plugins.StatusItemChanged += (plugin, item, text) => _fkeys.SetExtra(
            plugin + "/" + item, text, _plugins.Manager.Find(plugin)?.Name,
            () => _plugins.StatusClicked(plugin, item));
        foreach (var pane in new[] { _left, _right })
        {
            // Drops, default move/copy choice and opening files from archives, locations or
            // servers are all handed to the file-operation controller.
            pane.DropHandler = async (sources, target, move) =>
            {
                await _ops.DropAsync(sources, target, move);
            };
            pane.DefaultIsMove = (sources, target) => _ops.DefaultIsMove(sources, target);
            pane.OpenFromArchive = path => _ops.ExtractForViewingAsync(path);
            pane.OpenFromLocation = (location, item) => _ops.FetchForViewingAsync(location, item);
            pane.OpenFromServer = item => _ops.DownloadForViewingAsync(item);
            pane.FileOpened += path => _plugins.FileOpened(path);
            pane.ContextMenuRequested += (p, anchor, point, item) =>
            {
                // The clicked pane becomes active first, so the menu works on the pane the user
                // right-clicked.
                SetActivePane(p);
                _ops.ShowContextMenuAsync(p, anchor, point, item);
            };
        }
        Activated += (_, e) =>
        {
            // Nothing happens on deactivation, or before the content has a XamlRoot.
            if (e.WindowActivationState == WindowActivationState.Deactivated
                || Content?.XamlRoot == null)
                return;
            // Coming back to the app re-checks the license.
            UiSafe.SafeEnqueue(DispatcherQueue, () => _ = _license.OnWindowActivatedAsync());
            UiSafe.SafeEnqueue(DispatcherQueue, () =>
            {
                // Focus returns to the active list only when nothing else holds focus and no
                // dialog is open, so an existing focus is not taken over.
                if (Content?.XamlRoot != null
                    && FocusManager.GetFocusedElement(Content.XamlRoot) == null
                    && !_dialogs.IsOpen)
                {
                    _active.List.FocusList();
                }
            });
        };
        _left.RetryRequested += p => RetryPaneAsync(p);
        _right.RetryRequested += p => RetryPaneAsync(p);
        _left.TabClosed += OnTabClosed;
        _right.TabClosed += OnTabClosed;
        _left.Activated += SetActivePane;
        _right.Activated += SetActivePane;
        _left.LocationChanged += OnLocationChanged;
        _right.LocationChanged += OnLocationChanged;
        _fkeys.KeyClicked += k =>
        {
            if (!_dialogs.IsOpen)
                DispatchKey((VirtualKey)((int)VirtualKey.F1 + k - 1), new KeyMods(false, false, false), true);
        };
        _dialogs.Closed += () =>
        {
            // Another dialog may still be open after one closes, and focus stays with it.
            if (!_dialogs.IsOpen)
                _active.List.FocusList();
        };
        _dialogs.ReleaseFocus = () => _active.List.FocusList();
        // A click on the other pane only focuses it.
        foreach (var pane in new[] { _left, _right })
            pane.ClickedWithoutActivating += clicked =>
            {
                // A click in the active pane does nothing here. Refocusing is queued, so it runs
                // after the click's own handling.
                if (clicked != _active)
                    UiSafe.SafeEnqueue(DispatcherQueue, () =>
                    {
                        if (!_dialogs.IsOpen) _active.List.FocusList();
                    });
            };
        // Column layout: hidden columns, order and custom widths from the settings.
        ColumnSpec.Hidden.Clear();
        foreach (var name in _settings.Current.HiddenColumns)
            if (Enum.TryParse<ColumnKind>(name, out var kind))
                ColumnSpec.Hidden.Add(kind);
        foreach (var name in _settings.Current.ColumnOrder)
            if (Enum.TryParse<ColumnKind>(name, out var kind))
                ColumnSpec.Order.Add(kind);
        foreach (var (key, width) in _settings.Current.ColumnWidths)
            if (key.Split(':').Length == 3)
                ColumnSpec.CustomWidths[key] = width;
        ColumnSpec.WidthsChanged += () =>
        {
            // The widths are copied into a new case-insensitive dictionary instead of sharing the
            // live one.
            _settings.Current.ColumnWidths = new Dictionary<string, double>(ColumnSpec.CustomWidths, StringComparer.OrdinalIgnoreCase);
            _settings.SaveSoon();
            _themes.Reapply();
        };
        ColumnSpec.HiddenChanged += () =>
        {
            _settings.Current.HiddenColumns = ColumnSpec.Hidden.Select(k => k.ToString()).ToList();
            _settings.Current.ColumnOrder = ColumnSpec.Order.Select(k => k.ToString()).ToList();
            _settings.SaveSoon();
            _themes.Reapply();
        };
        // The percentage is clamped to 70 to 200 and then scaled, so 250 gives 2.0 and 50 gives
        // 0.7. Row spacing is limited to -6 through 20.
        ThemeBrushes.TextScale = Math.Clamp(_settings.Current.TextScalePercent, 70, 200) / 100d;
        ThemeBrushes.RowSpacing = Math.Clamp(_settings.Current.RowSpacing, -6, 20);
        RemoteSessions.StrictHostKeys = _settings.Current.StrictHostKeys;
        RetroSounds.Enabled = _settings.Current.RetroSounds;
        TerminalSchemes.Imported = _settings.Current.ImportedTerminalSchemes;
        TransferControl.LimitBytesPerSecond = _settings.Current.TransferLimit;
        TransferControl.UploadLimitBytesPerSecond = _settings.Current.UploadLimit;
        TransferControl.DownloadLimitBytesPerSecond = _settings.Current.DownloadLimit;
        // When the progress box steps the limit, the new value is saved as the overall transfer
        // limit.
        DialogHost.ProgressBox.LimitStepped += limit =>
        {
            _settings.Current.TransferLimit = limit;
            _settings.SaveSoon();
        };
        // Clamped like folder placement: any stored value maps to one of modes 0 to 2.
        PaneView.FolderSizes = (PaneView.FolderSizeMode)Math.Clamp(_settings.Current.FolderSizeMode, 0, 2);
        RemoteSessions.FtpEncodings = _settings.Current.FtpEncodings;
        LoadActiveBorder();
        // A theme given in the options wins over the saved one. The window follows the system mode
        // only when no theme was given.
        _themes.Select(options.Theme ?? _settings.Current.Theme, true);
        if (options.Theme is null) MatchSystemTheme();
        // The system colour event is queued onto the UI thread before the theme is matched.
        _uiSettings.ColorValuesChanged += (_, _) => UiSafe.SafeEnqueue(DispatcherQueue, MatchSystemTheme);
        _themes.Changed += ApplyTheme;
        _themes.Changed += t =>
        {
            // Only the user's own choice is recorded: a fallback (a licence that no longer covers
            // the theme) or following Windows' mode leaves the saved theme alone.
            if (!_themes.Persisting) return;
            // A modern theme picked against Windows' mode while following it:
            // following stops, and the choice is kept.
            bool pickedModernWhileFollowing = !_matchingSystem && t.Def.Id != _settings.Current.Theme
                      && _settings.Current.FollowSystemTheme
                      && t.Def.Id is "modern" or "modern-light";
            // The switch stops following Windows only when the picked modern theme differs from
            // the one for Windows' current mode. For example, when SystemModernTheme gives
            // "modern" and the user picks "modern-light", following is switched off.
            if (pickedModernWhileFollowing && t.Def.Id != SystemModernTheme())
            {
                _settings.Current.FollowSystemTheme = false;
                AppLog.Info($"theme: {t.Def.Id} chosen against Windows' mode, no longer following it");
                _active.ShowHint($"{t.Def.Name} stays, also after a restart (it no longer follows Windows' light / dark mode; Settings → Appearance)",
                    true, TimeSpan.FromSeconds(6));
            }
            // The chosen theme is saved.
            _settings.Current.Theme = t.Def.Id;
            _settings.SaveSoon();
        };
        // The Changed handlers are attached after Select ran, so the current theme is applied once
        // here by hand.
        ApplyTheme(_themes.Current);
        OuterGrid.PreviewKeyDown += OnPreviewKeyDown;
        OuterGrid.CharacterReceived += OnCharacterReceived;

        // Ticks every 500 ms to refresh the overlay.
        _overlayTimer = base.DispatcherQueue.CreateTimer();
        _overlayTimer.Interval = System.TimeSpan.FromMilliseconds(500);
        _overlayTimer.Tick += (_, _) => UpdateOverlay();

        Closed += (_, _) =>
        {
            // The session is saved before the terminals shut down and plugin shutdown starts.
            SaveSession();
            foreach (var terminal in AllTerminals)
                terminal.Shutdown();
            _plugins.ShutdownAsync();
        };
        AppWindow.Closing += (_, e) =>
        {
            // A close goes ahead when no jobs are running, or when quitting has already been
            // confirmed.
            if (_quitAnyway || _ops.ActiveJobs == 0)
                return;
            // Operations still running: ask first.
            e.Cancel = true;
            // The close is cancelled, and RequestQuit asks the user.
            RequestQuit();
        };
        // Startup work waits until the root grid has loaded.
        RootGrid.Loaded += async (_, _) => await StartAsync();
        // _agent may stay null, which is why it is declared nullable.
        _agent = AgentCommands.TryStart(this);
    }

    public PaneView ActivePane => _active;
    /// <summary>
    /// Whichever pane is not the active one.
    /// </summary>
    public PaneView InactivePane => _active == _left ? _right : _left;

    /// <summary>The right or the left pane.</summary>
    public PaneView InactivePaneFor(bool right) => right ? _right : _left;
    public PerfMonitor Perf => _perf;
    public ListImpl CurrentListImpl => _listImpl;
    public ThemeManager Themes => _themes;
    public KeyRouter Keys => _keys;
    public FileOpsController Ops => _ops;
    public DialogHost Dialogs => _dialogs;
    public SettingsService Settings => _settings;
    public PlacesController Places => _places;
    public PluginService Plugins => _plugins;
    /// <summary>
    /// The find controller is created on first access and reused after that.
    /// </summary>
    public FindController Find => _find ??= new FindController(this);

    // The F-key bar shows an ADMIN mark, with the time left if any;
    // clicking it ends the administrator session.
    public void SetAdminMark(bool on, string? timeLeft = null) =>
        _fkeys.SetExtra("~admin",
            on ? timeLeft is null ? "⚠ ADMIN" : "⚠ ADMIN " + timeLeft : null,
            timeLeft is null
                ? "Administrator mode: everything runs as administrator. Click to end."
                : "Running operations as administrator. Click to end.",
            () => _ops.EndAdminAsync("Administrator session ended"));
}
