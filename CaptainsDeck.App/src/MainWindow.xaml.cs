/*
 * Runs two flows of the main window and holds its state. Holding F1 shows key badges over each
 * focus area, while a short tap still acts as a plain F1. Quit and restart-to-update both ask
 * before stopping running operations. A press of F1 starts a 60 ms polling timer. The timer either
 * dispatches a normal F1 on release or, after 350 ms held, draws badges on a reusable overlay
 * canvas until release. RestartToUpdate calls QuitAsync in dry-run mode to ask without closing,
 * registers the update, then closes with _quitAnyway set so no second prompt appears.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using Windows.UI;
using CaptainsDeck.App.Controls;
using CaptainsDeck.App.Terminal;
using CaptainsDeck.Core.Vfs;
using CaptainsDeck.App.Plugins;
using CaptainsDeck.App.Settings;
using CaptainsDeck.App.Theming;
using CaptainsDeck.App.Licensing;
using CaptainsDeck.App.Input;
using CaptainsDeck.App.Diagnostics;
using CaptainsDeck.App.Operations;
using CaptainsDeck.App.Updates;
using CaptainsDeck.Core.Panes;
using System.Text;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Automation;
using Windows.UI.ViewManagement;
using System.Runtime.InteropServices;

namespace CaptainsDeck.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// SidebarKeys compares this title, ignoring case, with the values of the user's custom key
    /// bindings, so any key bound to it is listed on the sidebar badge; editing the text drops
    /// those bindings from the badge.
    /// </summary>
    private const string SidebarCommandTitle = "Sidebar: move with ↑↓ / j k, Enter opens, Esc back";
    /// <summary>
    /// Null until the first ShowFocusBadges(true), then kept and reused; hiding only empties and
    /// collapses it.
    /// </summary>
    private Canvas? _badgeLayer;
    private DispatcherTimer? _f1Timer;
    /// <summary>
    /// UTC time of the first F1 press; each tick measures elapsed time from it against the 350 ms
    /// threshold.
    /// </summary>
    private DateTime _f1Pressed;
    private bool _badgesShown;

    private readonly PaneView _left;
    private readonly PaneView _right;
    /// <summary>
    /// Once true, QuitAsync closes at once without asking, even with jobs still active.
    /// </summary>
    private bool _quitAnyway;
    /// <summary>
    /// True while the quit dialog is open, so a second request returns false instead of stacking
    /// another dialog.
    /// </summary>
    private bool _quitAsking;
    public bool FocusBadgesShown => _badgesShown;

    private bool OnF1Down(bool repeat)
    {
        // Repeats and presses that arrive while the timer still runs are swallowed, and every path
        // returns true, so the tick alone chooses between a plain F1 and the badges.
        if (repeat || _f1Timer is { IsEnabled: true }) return true;
        _f1Pressed = DateTime.UtcNow;
        _f1Timer ??= CreateF1Timer();
        _f1Timer.Start();
        return true;
    }

    private DispatcherTimer CreateF1Timer()
    {
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(60) };
        t.Tick += (_, _) =>
        {
            // Example: F1 released by the first tick at 60 ms gives a plain F1; still held at the
            // tick near 360 ms shows badges, and the timer keeps polling until release hides them.
            var held = Down(VirtualKey.F1);
            var elapsed = (DateTime.UtcNow - _f1Pressed).TotalMilliseconds;
            if (!_badgesShown)
            {
                // A release before the threshold stops polling and replays F1 with no modifiers.
                if (!held) { t.Stop(); DispatchKey(VirtualKey.F1, new KeyMods(false, false, false), true); return; }
                if (elapsed >= 350) ShowFocusBadges(true);
            }
            else if (!held) { t.Stop(); ShowFocusBadges(false); }
        };
        return t;
    }

    /// <summary>Shows a badge naming the key for whatever has focus.</summary>
    public void ShowFocusBadges(bool show)
    {
        // Hiding keeps the canvas, so the next show skips rebuilding the layer.
        if (!show)
        {
            _badgesShown = false;
            _badgeLayer?.Children.Clear();
            if (_badgeLayer != null) _badgeLayer.Visibility = Visibility.Collapsed;
            return;
        }
        if (_badgeLayer == null)
        {
            // The overlay never takes clicks, so input still reaches the panes beneath it.
            _badgeLayer = new Canvas { IsHitTestVisible = false };
            // Spans every row, and Math.Max keeps the span at least 1 when RootGrid has no row
            // definitions.
            Grid.SetRowSpan(_badgeLayer, Math.Max(1, RootGrid.RowDefinitions.Count));
            Canvas.SetZIndex(_badgeLayer, 1000);
            RootGrid.Children.Add(_badgeLayer);
        }
        // Badges are rebuilt on each show, so their positions follow the current layout.
        _badgeLayer.Children.Clear();
        _badgeLayer.Visibility = Visibility.Visible;
        _badgesShown = true;

        // The pane without focus gets the Tab badge.
        var other = _active == _left ? _right : _left;
        Badge(_active, "Keyboard is here", "active pane");
        Badge(other, "Tab", "other pane");
        if (_sidebar.Visibility == Visibility.Visible)
            Badge(_sidebar, SidebarKeys(), "sidebar");
        // The terminal and the key bar both claim the same key: the badge has to
        // name where focus actually is.
        if (IsTerminalVisible)
            Badge(_terminalHost, "Ctrl+`", "terminal");
        else
            Badge(_fkeys, "Ctrl+`", "open the terminal");
    }

    /// <summary>
    /// Example: with "Ctrl+Alt+S" bound to the sidebar title this returns "Ctrl+Shift+H ·
    /// Ctrl+Alt+S"; extra keys follow dictionary order.
    /// </summary>
    private string SidebarKeys()
    {
        // Ctrl+Shift+H, ahead of anything the user has rebound.
        var extra = _settings.Current.CustomKeys
            .Where(kv => kv.Value.Equals(SidebarCommandTitle, StringComparison.OrdinalIgnoreCase))
            .Select(kv => kv.Key);
        return string.Join(" · ", new[] { "Ctrl+Shift+H" }.Concat(extra));
    }

    private void Badge(FrameworkElement area, string keys, string what)
    {
        // Areas with no laid-out size, such as collapsed ones, get no badge.
        if (area.ActualWidth <= 0 || area.ActualHeight <= 0 || _badgeLayer == null) return;
        var t = _themes.Current;
        var badge = new Border
        {
            Background = t.ActiveBorder,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 6, 12, 7),
            Child = new StackPanel { Children =
            {
                new TextBlock { Text = keys, FontSize = 18, FontWeight = FontWeights.SemiBold,
                    Foreground = t.Background, HorizontalAlignment = HorizontalAlignment.Center },
                new TextBlock { Text = what, FontSize = 12,
                    Foreground = t.Background, Opacity = 0.85, HorizontalAlignment = HorizontalAlignment.Center }
            }}
        };
        // DescribeFocusBadges reads this accessible name back, so the name and the visible text
        // stay in step.
        AutomationProperties.SetName(badge, what + ": " + keys);
        // Measuring with unlimited space yields the badge's natural DesiredSize before it is
        // placed.
        badge.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
        var origin = area.TransformToVisual(RootGrid).TransformPoint(new Windows.Foundation.Point(0, 0));
        // Centred horizontally: an area at x=100, 400 wide, with a 120-wide badge gives left = 100
        // + 140 = 240.
        double left = origin.X + (area.ActualWidth - badge.DesiredSize.Width) / 2;
        // The key bar's badge sits 12 px above the bar; every other badge is centred vertically on
        // its area.
        double top = area == _fkeys
            ? origin.Y - badge.DesiredSize.Height - 12
            : origin.Y + (area.ActualHeight - badge.DesiredSize.Height) / 2;
        // Keeps the badge at least 4 px above the window's bottom edge; the setters below stop it
        // from going past the left or top edge.
        top = Math.Min(top, RootGrid.ActualHeight - badge.DesiredSize.Height - 4);
        Canvas.SetLeft(badge, Math.Max(0, left));
        Canvas.SetTop(badge, Math.Max(0, top));
        _badgeLayer.Children.Add(badge);
    }

    /// <summary>
    /// Example: "active pane: Keyboard is here | other pane: Tab" while shown.
    /// </summary>
    public string DescribeFocusBadges() =>
        _badgeLayer == null || !_badgesShown ? "badges hidden"
        : string.Join(" | ", _badgeLayer.Children.OfType<Border>()
            .Select(b => AutomationProperties.GetName(b)));
    public DiffView Diff => _diff;
    public ActivityPanel Activity => _activity;

    /// <summary>
    /// The bool result is discarded; QuitAsync closes the window itself when not in dry-run mode.
    /// </summary>
    public async void RequestQuit() => await QuitAsync();

    /// <summary>
    /// "Restart to update" has two jobs, and they must not fight: it applies the
    /// update, which only does its work once this process has exited, and it
    /// asks before abandoning anything still running.
    ///
    /// The ordering here is deliberate in one place: the question comes before the
    /// restart is scheduled.
    /// </summary>
    internal async void RestartToUpdate()
    {
        // Closed first, and reopened below if the user keeps the jobs running.
        _updateBar.IsOpen = false;
        var busy = _ops.ActiveJobs > 0;
        if (busy)
        {
            // Dry run asks without closing; true means the jobs were cancelled or none remained.
            busy = !await QuitAsync(dryRun: true);
        }
        if (busy)
        {
            // They decided to stay for now: the notice has to come back, or the
            // one thing that was asked for at startup is never asked again.
            _updateBar.IsOpen = true;
            return;
        }
        // Register before the window comes down, so the update lands at the kill
        // wherever the exit comes from: this button, Alt+F4, or the taskbar.
        if (!_updates.ApplyAfterExit()) return;
        // Set so the close that follows, and any later QuitAsync, does not ask again.
        _quitAnyway = true;
        Close();
    }

    // false when they decided to keep the jobs running.
#pragma warning disable CS8632
    private async Task<bool> QuitAsync(bool dryRun = false)
    {
        // Snapshot used for both the dialog wording and the log line.
        var active = _ops.ActiveJobs;
        // With nothing running, or quitting already confirmed, there is no dialog, and only a
        // non-dry run closes.
        if (_quitAnyway || active == 0) { if (!dryRun) Close(); return true; }
        // A call made while the dialog is up counts as "stay".
        if (_quitAsking) return false;
        _quitAsking = true;
        try
        {
            // Default and cancel are both button 0, so Enter or Escape keeps the jobs; 3 jobs read
            // "3 operations are still running…".
            var r = await _dialogs.ShowAsync(new DialogSpec("Quit",
                active == 1
                    ? "An operation is still running.\nQuitting stops it where it is."
                    : $"{active} operations are still running or waiting their turn.\nQuitting stops them where they are.")
            {
                Buttons = ["Keep running", "Quit and stop"],
                DefaultButton = 0, CancelButton = 0,
                Danger = true,
            });
            // Any answer other than "Quit and stop", including a dismissed dialog, keeps the jobs.
            if (r.Button != 1) return false;

            AppLog.Info($"quit: stopping {active} operation(s)");
            // Awaits cancellation; the next log records how many jobs still report active
            // afterwards.
            await _ops.CancelAllJobsAsync();
            AppLog.Info($"quit: {_ops.ActiveJobs} still going");
            _quitAnyway = true;
            // In dry run the caller closes, after its own steps.
            if (!dryRun) Close();
            return true;
        }
        finally { _quitAsking = false; }
    }
#pragma warning restore CS8632

    public LicenseController License => _license;

    /// <summary>
    /// Null while the terminal is hidden, even though _terminal still holds a view.
    /// </summary>
    public TerminalView? CurrentTerminal => IsTerminalVisible ? _terminal : null;

    private readonly AppMenuBar _menu;

    private readonly Microsoft.UI.Dispatching.DispatcherQueueTimer _overlayTimer;
    private TerminalView _terminal;
    private TerminalView _sharedTerminal;
    /// <summary>
    /// Per-tab terminals, plus the shared one when it exists.
    /// </summary>
    private IEnumerable<TerminalView> AllTerminals =>
        _tabTerminals.Values.Concat(_sharedTerminal == null ? [] : [_sharedTerminal]);
    private PaneView _active;
    private bool _overlayOn;
    private PluginsController _pluginsUi;
    private static volatile bool s_restoring;
    private string _previewUpdate;
    public const string PrivacyUrl = "https://www.product-home.example/privacy.html";
    public const string TermsUrl = "https://www.product-home.example/terms.html";
    // The CRT layers sit over the whole window and never take clicks; ApplyCrt fills and shows them.
    private readonly Microsoft.UI.Xaml.Shapes.Path _crt = new() { IsHitTestVisible = false, Visibility = Visibility.Collapsed };
    private readonly Border _crtGlow = new() { IsHitTestVisible = false, Visibility = Visibility.Collapsed };
    private readonly Border _crtFlicker = new()
    {
        IsHitTestVisible = false, Visibility = Visibility.Collapsed, Opacity = 0,
        Background = new SolidColorBrush(Microsoft.UI.Colors.Black),
    };
    private DispatcherTimer _flickerTimer;
    private readonly Random _flickerRandom = new();
    private Microsoft.UI.Dispatching.DispatcherQueueTimer _previewHideTimer;
    private ThemeEditor _themeEditor;
    private TourController _tour;
    private TipsController _tips;
    private ShortcutsController _shortcuts;
    private ToolsController _tools;
    private ConnectController _connect;
    private RecycleBinController _recycleBin;
    private CompareController _compare;
    private WorkspacesController _workspaces;
    private bool _syncBrowsing;
    private bool _syncNavigating;
    private readonly Dictionary<PaneView, string> _lastPath = new();
    private Dropstack _dropstack;
    private QuickOpen _quickOpen;
    private SettingsController _settingsUi;
    private CommandPalette _palette;
    private CaptainsDeck.App.Git.GitController _git;
    private bool _reconnecting;
    private bool _startupDone;
    /// <summary>
    /// Paths are compared ignoring case, so entries differing only in case count once.
    /// </summary>
    private readonly HashSet<string> _reconnectDeclined = new(StringComparer.OrdinalIgnoreCase);
    private bool _suppressNextChar;
    private string _chordPrefix;
    private DispatcherTimer _chordTimer;
    private TaskCompletionSource<(VirtualKey, KeyMods)?> _capture;
    private int _overlayTicks;

    /// <summary>
    /// Win32 imports from user32; window handles are passed as nint.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hwnd, int cmd);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool GetGUIThreadInfo(uint thread, ref GuiThreadInfo info);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);

    /// <summary>
    /// GetClassName fills the caller's buffer up to max characters and returns the count copied, or
    /// 0 on failure.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint hwnd, StringBuilder name, int max);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();
}
