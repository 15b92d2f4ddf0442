using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using CaptainsDeck.App.Controls;
using CaptainsDeck.App.Diagnostics;
using CaptainsDeck.App.Theming;
using CaptainsDeck.Core.Panes;
using CaptainsDeck.Core.Themes;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;

namespace CaptainsDeck.App;

/// <summary>The window's chrome (title row, menu bar, badges, placement), the licence's hold on
/// themes, update checks, and small services the controllers call.</summary>
public sealed partial class MainWindow
{
    // ---- title row -----------------------------------------------------------------------------

    public void SetTitle(string title)
    {
        Title = title;
        _titleText.Text = title;
    }

    /// <summary>The title row: menu bar, the title (where the window is dragged), the update and
    /// licence badges, and room for Windows' own caption buttons.</summary>
    private void BuildTitleBar()
    {
        ExtendsContentIntoTitleBar = true;
        TitleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        TitleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        TitleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        TitleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        TitleRow.ColumnDefinitions.Add(_captionInset);

        _menu.Visibility = _settings.Current.MenuBarVisible ? Visibility.Visible : Visibility.Collapsed;
        TitleRow.Children.Add(_menu);
        _titleText.VerticalAlignment = VerticalAlignment.Center;
        _titleText.Margin = new Thickness(12, 0, 12, 0);
        _titleText.FontSize = 12;
        _titleText.TextTrimming = TextTrimming.CharacterEllipsis;
        _dragRegion.Child = _titleText;
        Grid.SetColumn(_dragRegion, 1);
        TitleRow.Children.Add(_dragRegion);
        Grid.SetColumn(_updateBadge, 2);
        TitleRow.Children.Add(_updateBadge);
        Grid.SetColumn(_licenseBadge, 3);
        TitleRow.Children.Add(_licenseBadge);
        SetTitleBar(_dragRegion);

        _updateBadge.Click += (_, _) => RestartToUpdate();
        _licenseBadge.Click += (_, _) => _ = _license.ShowAsync();
    }

    private void ApplyLicenseBadge()
    {
        var text = _license.Badge;
        _licenseBadge.Content = text;
        _licenseBadge.Visibility = text is null ? Visibility.Collapsed : Visibility.Visible;
        var t = _themes.Current;
        _licenseBadge.Background = new SolidColorBrush(Colors.Transparent);
        _licenseBadge.BorderBrush = t.ActiveTab;
        _licenseBadge.Foreground = t.StatusForeground;
    }

    private void ApplyUpdateBadge()
    {
        var version = _updates.AvailableVersion ?? _previewUpdate;
        _updateBadge.Content = "Update " + version + " · restart";
        _updateBadge.Visibility = version is null ? Visibility.Collapsed : Visibility.Visible;
        var t = _themes.Current;
        _updateBadge.Background = t.ActiveTab;
        _updateBadge.Foreground = ThemeBrushes.Readable(t.Background, t.ActiveTab);
    }

    /// <summary>Puts the window where it was last time, if that place is still on a screen.</summary>
    private void PlaceWindow()
    {
        var st = _settings.Current;
        if (st.WindowBounds is [var x, var y, var w, var h] && w >= 400 && h >= 300)
        {
            var rect = new RectInt32(x, y, w, h);
            // A display unplugged since then would leave the window out of reach.
            if (DisplayArea.GetFromRect(rect, DisplayAreaFallback.None) != null) AppWindow.MoveAndResize(rect);
        }
        if (st.WindowMaximized && AppWindow.Presenter is OverlappedPresenter p) p.Maximize();
    }

    // ---- menu bar ------------------------------------------------------------------------------

    public AppMenuBar Menu => _menu;

    /// <summary>F9: opens a menu of the bar; false when the bar is hidden or a dialog is up.</summary>
    public bool OpenMenu(int index) => _menu.Open(index, true);

    public void SetMenuBar(bool visible)
    {
        _settings.Current.MenuBarVisible = visible;
        _settings.SaveSoon();
        _menu.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    public void ToggleMenuBar() => SetMenuBar(!_settings.Current.MenuBarVisible);

    /// <summary>A dialog (or a key capture) holds the keyboard, so menus stay shut.</summary>
    public bool IsModalOpen => _dialogs.IsOpen || _capture != null;

    public bool SyncBrowsing => _syncBrowsing;

    public Task ShowAboutAsync() => (_settingsUi ??= new Settings.SettingsController(this)).AboutAsync();

    public void OpenWebPage(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            _active.ShowHint("Couldn't open the browser: " + e.Message);
        }
    }

    // ---- licence ------------------------------------------------------------------------------

    /// <summary>The modern built-in themes are free; the framed (retro) ones and your own need Pro.</summary>
    private bool ThemeAllowed(ThemeDefinition t) =>
        _license.IsPro || _themes.IsBuiltIn(t.Id) && t.PaneFrameLineCount == 0;

    private void OnLicenseChanged()
    {
        PaneView.GitMarksEnabled = _license.IsPro;
        ApplyLicenseBadge();
        // A theme the licence no longer covers gives way to the free default.
        if (!ThemeAllowed(_themes.Current.Def)) _themes.Select(null, false);
    }

    // ---- panes and focus -----------------------------------------------------------------------

    public IEnumerable<PaneView> AllPanes() => [_left, _right];

    /// <summary>Show hidden files everywhere (Ctrl+. without per-folder memory, and the setting).
    /// Folders with a remembered choice of their own keep it.</summary>
    public async Task SetShowHiddenAsync(bool show)
    {
        _settings.Current.ShowHidden = show;
        _settings.SaveSoon();
        PaneView.ShowHiddenDefault = show;
        foreach (var pane in AllPanes())
            foreach (var tab in pane.Tabs.ToList())
            {
                bool wanted = PaneTab.HiddenForFolder?.Invoke(tab.Path) ?? show;
                if (tab.Model.ShowHidden != wanted) await tab.SetShowHiddenAsync(wanted);
            }
        _active.ShowHint(show ? "Hidden files shown" : "Hidden files hidden");
    }

    /// <summary>A short message for the user, in the active pane's status line.</summary>
    public void Toast(string text) => _active.ShowHint(text);

    /// <summary>Where the keyboard is, for the logs and the agent: the focused XAML element and
    /// the native window Windows says has focus.</summary>
    public string DescribeFocus()
    {
        var focused = Content?.XamlRoot is { } root ? FocusManager.GetFocusedElement(root) : null;
        string xaml = focused switch
        {
            null => "none",
            FrameworkElement { Name.Length: > 0 } fe => fe.GetType().Name + " " + fe.Name,
            _ => focused.GetType().Name,
        };
        var fg = GetForegroundWindow();
        uint thread = GetWindowThreadProcessId(fg, out uint pid);
        var info = new GuiThreadInfo { cbSize = Marshal.SizeOf<GuiThreadInfo>() };
        string native = "?";
        if (GetGUIThreadInfo(thread, ref info) && info.hwndFocus != 0)
        {
            var name = new StringBuilder(256);
            GetClassName(info.hwndFocus, name, name.Capacity);
            native = name.ToString();
        }
        return $"xaml={xaml} native={native} foreground={(pid == Environment.ProcessId ? "this app" : "pid " + pid)}";
    }

    // ---- updates -------------------------------------------------------------------------------

    /// <summary>Checks the feed after <paramref name="delay"/> and downloads a newer release, then
    /// offers the restart. A manual check (Ctrl+Alt+U) also says when there is nothing new or the
    /// check failed. Returns the version found.</summary>
    public async Task<string?> CheckForUpdatesAsync(TimeSpan delay = default, bool manual = false)
    {
        if (delay > TimeSpan.Zero) await Task.Delay(delay);
        string? version;
        try { version = await _updates.CheckAsync(); }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            AppLog.Info("update check: " + e.Message);
            if (manual) _active.ShowHint("Couldn't check for updates: " + e.Message, true);
            return null;
        }
        if (version != null) ShowUpdateNotice(version);
        else if (manual)
            _active.ShowHint(_updates.IsInstalled
                ? "Captain's Deck " + _updates.CurrentVersion + " is the newest version"
                : "Updates come with the installed app; this copy runs from a folder");
        return version;
    }

    /// <summary>Shows the update notice for a made-up version, so it can be seen without a release.</summary>
    public void PreviewUpdateNotice(string version)
    {
        _previewUpdate = version;
        ShowUpdateNotice(version);
    }

    private void ShowUpdateNotice(string version)
    {
        _updateBar.Message = $"Captain's Deck {version} is downloaded. It is installed when the app restarts.";
        _updateBar.IsOpen = true;
        ApplyUpdateBadge();
    }
}
