/*
 * Manages the window's bottom terminal panel and routes keyboard input, along with server
 * reconnect prompts, theme application and location-change bookkeeping. A terminal is either one
 * shared instance or one per tab, kept in a dictionary keyed by tab. TerminalForCurrentTab creates
 * terminals lazily, and UseTerminal swaps the host's child. Pane navigation and terminal cwd
 * reports keep the pane folder and the shell folder in step in both directions when
 * TerminalSyncsPath is on. Keys reach OnPreviewKeyDown first, which hands them to an open diff or
 * viewer or to DispatchKey. A handled text key sets _suppressNextChar so OnCharacterReceived drops
 * its character; unhandled characters feed the filter or type-ahead.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using CaptainsDeck.App.Controls;
using CaptainsDeck.App.Diagnostics;
using CaptainsDeck.App.Git;
using CaptainsDeck.App.Input;
using CaptainsDeck.App.Terminal;
using CaptainsDeck.App.Theming;
using CaptainsDeck.Core.Licensing;
using CaptainsDeck.Core.Panes;
using CaptainsDeck.Core.Settings;
using CaptainsDeck.Providers;
using CaptainsDeck.Providers.Remote;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;
using Windows.System;
using WinRT.Interop;

namespace CaptainsDeck.App;

public sealed partial class MainWindow : Window
{
    private void CloseViewer()
    {
        // The callback is read and cleared before it runs, so a callback that sets a new
        // AfterViewerClosed keeps it, and each callback runs at most once.
        _viewer.Close();
        _active.List.FocusList();
        var after = AfterViewerClosed; AfterViewerClosed = null;
        after?.Invoke();
    }

    /// <summary>
    /// Created on first access and reused afterwards.
    /// </summary>
    public Git.GitController GitPanel => _git ??= new Git.GitController(this);

    public void SwitchPane()
    {
        SetActivePane(InactivePane);
    }

    private static bool IsServerPath(string p)
        => p.Contains("://", StringComparison.Ordinal) &&
           Array.IndexOf(RemoteEndpoint.Schemes, p[..p.IndexOf("://", StringComparison.Ordinal)].ToLowerInvariant()) >= 0;

    /// <summary>
    /// Offers a reconnect only for a Pro licence, after startup, on the active pane, with no dialog
    /// open and no live session for the tab's authority.
    /// </summary>
    private async Task ReconnectIfNeededAsync(PaneView pane)
    {
        if (!_license.IsPro) return;
        if (!_startupDone || _reconnecting || pane != _active) return;
        var tab = pane.ActiveTab;
        if (tab == null || !IsServerPath(tab.Path) || _dialogs.IsOpen) return;
        if (!RemoteEndpoint.TryParse(tab.Path, out var ep, out var folder)) return;
        if (RemoteSessions.Get(ep.Authority) != null) return;
        if (!_reconnectDeclined.Add(ep.Authority)) return; // already asked: don't nag again
        // Guards against a second prompt while this one is awaited; finally resets it even if
        // connecting throws.
        _reconnecting = true;
        try { await Servers.ConnectAndOpenAsync(ep, folder, quiet: false); }
        finally { _reconnecting = false; }
        if (RemoteSessions.Get(ep.Authority) != null) _reconnectDeclined.Remove(ep.Authority);
    }

    private async Task RetryPaneAsync(PaneView pane)
    {
        if (_dialogs.IsOpen || pane.ActiveTab is not { } tab) return;
        SetActivePane(pane);
        if (pane.IsDisconnected && RemoteEndpoint.TryParse(tab.Path, out var ep, out var folder))
        {
            // An explicit retry clears the declined mark so it always attempts to connect.
            _reconnectDeclined.Remove(ep.Authority);
            await Servers.ConnectAndOpenAsync(ep, folder, quiet: false);
        }
        else await tab.RefreshAsync();
    }

    private void OnLocationChanged(PaneView pane)
    {
        // Skipped while s_restoring, so restoring saved tabs raises no reconnect prompts.
        if (pane == _active && !s_restoring) _ = ReconnectIfNeededAsync(pane);
        var here = pane.ActiveTab;
        // Recents, places and plugins only hear about local folders: no "://" and the provider
        // returns a local path.
        if (here != null && !here.Path.Contains("://", StringComparison.Ordinal) &&
            here.Provider.GetLocalPath(here.Path) is not null)
        {
            _settings.Current.PushRecent(here.Path);
            _settings.NotifyPlacesChanged();
            _plugins.DirectoryOpened(here.Path);
        }
        SyncBrowse(pane);
        // Restores icon view per folder, only for local tabs outside column and brief view. The
        // lookup trims trailing backslashes, so "C:\Photos\" matches an entry "C:\Photos".
        if (_settings.Current.RememberFolderSort && pane.ActiveTab is { } tab &&
            !tab.Path.Contains("://", StringComparison.Ordinal) && !pane.ColumnView && !pane.BriefView)
            pane.SetIconView(_settings.Current.IconFolders.Contains(tab.Path.TrimEnd('\\')));
        // Everything below concerns the visible window state, so it is done only for the active
        // pane.
        if (pane != _active) return;
        _sidebar.SetCurrentPath(pane.ActiveTab?.Path);
        // Swapping first means the cwd sync below acts on the terminal that belongs to the new
        // tab.
        SwapTerminalForTab();
        SyncTerminalToPane();
        var titled = pane.ActiveTab;
        SetTitle(titled == null ? "Captain's Deck" : titled.Title + " — Captain's Deck");
    }

    public void SetListImpl(ListImpl impl)
    {
        _listImpl = impl;
        _left.UseListImplementation(impl);
        _right.UseListImplementation(impl);
        // Re-applies the active state so the newly created list in the active pane gets it.
        SetActivePane(_active);
        AppLog.Info($"list impl {impl}");
    }

    public void ToggleListImpl() => SetListImpl(_listImpl == ListImpl.Deck ? ListImpl.ListView : ListImpl.Deck);

    private void ApplyTheme(ThemeBrushes t)
    {
        ApplyCrt(t);
        OuterGrid.RequestedTheme = t.BaseTheme;
        OuterGrid.Background = t.StatusBackground;
        RootGrid.RequestedTheme = t.BaseTheme;
        TitleRow.Background = t.StatusBackground; _titleText.Foreground = t.StatusForeground; _titleText.FontFamily = t.IsRetro ? t.Font : new FontFamily("Segoe UI Variable, Segoe UI");
        _menu.ApplyTheme(t);
        ApplyLicenseBadge();
        ApplyUpdateBadge();
        _updateBar.RequestedTheme = t.BaseTheme;
        Application.Current.Resources["WindowCaptionBackground"] = t.StatusBackground;
        Application.Current.Resources["WindowCaptionBackgroundDisabled"] = t.StatusBackground;
        Application.Current.Resources["WindowCaptionForeground"] = t.StatusForeground;
        Application.Current.Resources["WindowCaptionForegroundDisabled"] = t.StatusForeground;
        RootGrid.Background = t.IsRetro ? t.Background : t.StatusBackground;
        // With spacing 1, the _panes background shows between the columns as a one-pixel line in
        // the Border brush. Retro themes use no gap and the plain background.
        _panes.ColumnSpacing = t.IsRetro ? 0 : 1;
        _panes.Background = t.IsRetro ? t.Background : t.Border;
        _splitter.Background = t.IsRetro ? t.Border : t.StatusBackground;
        _left.ApplyTheme(t); _right.ApplyTheme(t);
        _sidebar.ApplyTheme(t);
        _viewer.ApplyTheme(t); _preview.ApplyTheme(t); _activity.ApplyTheme(t); _diff.ApplyTheme(t); _fkeys.ApplyTheme(t);
        _plugins.ApplyTheme(t);
        _dialogs.ApplyTheme(t);
        foreach (var term in AllTerminals) term.ApplyTheme(t);
        // Re-run after the panes are themed so active-pane styling is applied on top of the new
        // brushes.
        SetActivePane(_active);
        // Title bar tint for system window
        var tb = AppWindow.TitleBar;
        // The system title bar is only tinted where customization is supported; otherwise it keeps
        // its default colours.
        if (tb != null && AppWindowTitleBar.IsCustomizationSupported())
        {
            tb.BackgroundColor = t.StatusBackground.Color;
            tb.ForegroundColor = t.StatusForeground.Color;
            tb.InactiveBackgroundColor = t.StatusBackground.Color;
            tb.ButtonBackgroundColor = t.StatusBackground.Color;
            tb.ButtonForegroundColor = t.StatusForeground.Color;
            tb.ButtonInactiveBackgroundColor = t.StatusBackground.Color;
        }
    }

    public bool IsTerminalVisible => _terminalHost.Visibility == Visibility.Visible;

    public void ToggleTerminal()
    {
        if (IsTerminalVisible) { HideTerminal(); return; }
        // candidate is the terminal that would be shown: the shared one, or the tab's own, which
        // may be null if not created yet.
        var candidate = !_settings.Current.TerminalPerTab || _active.ActiveTab == null
            ? _sharedTerminal
            : _tabTerminals.GetValueOrDefault(_active.ActiveTab);
        // The ssh question is asked only on sftp tabs, and only when that terminal doesn't exist
        // yet or sits idle at a prompt. A busy terminal is simply shown.
        if (_settings.Current.TerminalSshOnServerTabs && ActiveSftp() is (var ep, _) &&
            (candidate == null || candidate.IsIdleAtPrompt))
        {
            _ = AskSshOrLocalAsync(ep);
            return;
        }
        ShowTerminal();
    }

    /// <summary>First press on a server pane: ssh into it from here, or stay on a local shell. The answer can be remembered per server.</summary>
    private async Task AskSshOrLocalAsync(RemoteEndpoint ep)
    {
        var remembered = _settings.Current.TerminalOnServer;
        // Stored answers are keyed by server authority; any value other than "ssh" opens a local
        // shell.
        if (remembered.TryGetValue(ep.Authority, out var r))
        {
            if (r == "ssh") OpenSshInTerminal(); else ShowTerminal();
            return;
        }
        var res = await _dialogs.ShowAsync(new DialogSpec("Terminal", $"This pane is on {ep.Host}. Open the terminal as an ssh session to that server, or as a shell on this PC?")
        {
            Buttons = new[] { "Open SSH", "Stay local", "Cancel" },
            CancelButton = 2,
            CheckBox = "Remember for this server"
        });
        // Index 2 is Cancel, so nothing opens and nothing is remembered.
        if (res.Button == 2) return;
        if (res.Checked)
        {
            remembered[ep.Authority] = res.Button == 0 ? "ssh" : "local";
            _settings.SaveSoon();
        }
        if (res.Button == 0) OpenSshInTerminal(); else ShowTerminal();
    }

    public void ShowTerminal()
    {
        if (!_license.Require(ProFeature.Terminal)) return;
        // path is null when the tab has no local path, for example on a server.
        var path = _active.ActiveTab?.Provider.GetLocalPath(_active.ActiveTab.Path);
        var term = TerminalForCurrentTab(path, out var created);
        // A new terminal already starts in path via WorkingDirectory. Only an existing idle
        // terminal whose last cwd differs gets a cd, so a running program isn't typed into.
        if (!created && path is not null && term.IsIdleAtPrompt &&
            (term.LastCwd is null || !SamePath(term.LastCwd, path)))
        {
            term.ChangeDirectory(path);
        }
        UseTerminal(term);
        _terminalHost.Visibility = Visibility.Visible;
        _splitter.Visibility = Visibility.Visible;
        _terminal.FocusTerminal();
    }

    /// <summary>Types text into the terminal.</summary>
    public void TypeInTerminal(string text) => _terminal?.TypeText(text);

    /// <summary>Per-tab terminal state for diagnostics.</summary>
    public string DescribeTerminals() =>
        $"visible={IsTerminalVisible} perTab={_settings.Current.TerminalPerTab} tabTerminals={_tabTerminals.Count} " +
        $"shared={_sharedTerminal != null} current={(_terminal != null ? RuntimeHelpers.GetHashCode(_terminal) : 0)} cwd={_terminal?.LastCwd}";

    /// <summary>
    /// created tells the caller whether cwd was applied at creation. For an existing terminal, cwd
    /// is ignored here.
    /// </summary>
    private TerminalView TerminalForCurrentTab(string? cwd, out bool created)
    {
        created = false;
        var tab = _active.ActiveTab;
        // Per-tab mode off, or no tab: every caller shares one terminal.
        if (!_settings.Current.TerminalPerTab || tab == null)
        {
            if (_sharedTerminal == null) { _sharedTerminal = CreateTerminal(cwd); created = true; }
            return _sharedTerminal;
        }
        if (!_tabTerminals.TryGetValue(tab, out var t))
        {
            _tabTerminals[tab] = t = CreateTerminal(cwd);
            created = true;
        }
        return t;
    }

    private TerminalView CreateTerminal(string? cwd)
    {
        var term = new TerminalView { WorkingDirectory = cwd };
        term.ToggleRequested += () => { if (IsTerminalVisible) _active.List.FocusList(); };
        // Only the terminal currently shown may drive navigation; reports from terminals of
        // background tabs are ignored.
        term.CwdReported += d => { if (term == _terminal) OnTerminalCwd(d); };
        term.ApplyTheme(_themes.Current);
        return term;
    }

    private void UseTerminal(TerminalView term)
    {
        // Pending focus on the outgoing terminal is cancelled so a delayed focus call doesn't land
        // on a view that is no longer hosted.
        if (_terminal != term) _terminal?.CancelPendingFocus();
        _terminal = term;
        if (_terminalHost.Child != term) _terminalHost.Child = term;
    }

    private void SwapTerminalForTab()
    {
        // Only per-tab mode with the panel visible swaps; otherwise the current terminal stays.
        if (!_settings.Current.TerminalPerTab || !IsTerminalVisible || _active.ActiveTab == null) return;
        var path = _active.ActiveTab.Provider.GetLocalPath(_active.ActiveTab.Path);
        UseTerminal(TerminalForCurrentTab(path, out _));
    }

    private void OnTabClosed(PaneTab tab)
    {
        // Only tabs that own a terminal need cleanup; the shared terminal is untouched.
        if (!_tabTerminals.Remove(tab, out var term)) return;
        term.Shutdown();
        if (_terminal == term)
        {
            _terminal = null;
            _terminalHost.Child = null;
            // The swap is deferred and runs only if the panel is still visible and no terminal has
            // been put in place meanwhile, so the tab active by then gets its own.
            DispatcherQueue.SafeEnqueue(() =>
            {
                if (IsTerminalVisible && _terminal == null) SwapTerminalForTab();
            });
        }
    }

    /// <summary>The FTP host of the active pane's tab, or null when it's local / on sftp.</summary>
    public string? ActiveFtpHost()
    {
        var p = _active.ActiveTab?.Path;
        if (p == null || (!p.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase) && !p.StartsWith("ftps://", StringComparison.OrdinalIgnoreCase))) return null;
        return RemoteEndpoint.TryParse(p, out var ep, out _) ? ep.Host : null;
    }

    /// <summary>Endpoint + folder of the active pane's tab, or null when it's not on sftp.</summary>
    public (RemoteEndpoint ep, string folder)? ActiveSftp()
    {
        var p = _active.ActiveTab?.Path;
        if (p == null || !p.StartsWith("sftp://", StringComparison.OrdinalIgnoreCase)) return null;
        return RemoteEndpoint.TryParse(p, out var ep, out var folder) ? (ep, folder) : null;
    }

    /// <summary>Types `ssh user@host` (and a `cd` to the pane's folder) into the terminal, revealing it first.</summary>
    public void OpenSshInTerminal()
    {
        if (!_license.Require(ProFeature.Terminal)) return;
        if (ActiveSftp() is not (var ep, var folder)) return;
        // The shell flag is true when the configured shell name contains "cmd" in any case, e.g.
        // "cmd.exe". dropped reports that the folder's cd was left out.
        var cmd = SshCommandLine.Build(ep, folder, _settings.Current.TerminalShell.Contains("cmd", StringComparison.OrdinalIgnoreCase), out var dropped);
        // A null command stops here, before the terminal is shown.
        if (cmd is null) { _active.ShowHint("This server's name or user has characters ssh can't be started with safely from here", false); return; }
        ShowTerminal();
        if (dropped) _active.ShowHint("The folder's name has special characters: ssh starts in your home folder", false);
        // "\r" submits the line as if Enter were pressed.
        _terminal?.TypeText(cmd + "\r");
    }

    private void OnTerminalCwd(string cwd)
    {
        // Ignored unless path sync is on and the reported folder exists on this machine.
        if (!_settings.Current.TerminalSyncsPath || !Directory.Exists(cwd)) return;
        var activeTab = _active.ActiveTab;
        // A tab on a server is never moved to a local folder by the shell.
        if (activeTab != null && activeTab.Provider.GetLocalPath(activeTab.Path) == null) return;
        var current = _active.ActiveTab?.Provider.GetLocalPath(_active.ActiveTab.Path);
        // Stopping when paths match ends the loop: a pane move makes the shell cd, the shell
        // reports the cwd, and that report finds the pane already there.
        if (current != null && SamePath(current, cwd)) return;
        _ = _active.NavigateAsync(cwd);
    }

    private void SyncTerminalToPane()
    {
        if (_terminal == null || !IsTerminalVisible) return;
        // Only an idle prompt gets a cd typed in, so commands in progress never receive
        // keystrokes.
        if (!_settings.Current.TerminalSyncsPath || !_terminal.IsIdleAtPrompt) return;
        var path = _active.ActiveTab?.Provider.GetLocalPath(_active.ActiveTab.Path);
        if (path == null || (_terminal.LastCwd != null && SamePath(_terminal.LastCwd, path))) return;
        _terminal.ChangeDirectory(path);
    }

    /// <summary>
    /// Ignores case and trailing backslashes: "C:\Temp\" equals "c:\temp".
    /// </summary>
    private static bool SamePath(string a, string b)
        => string.Equals(a.TrimEnd('\\'), b.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

    public void SetTerminalHeight(double h)
    {
        // Keeps 80 as the minimum and leaves 150 for the rest of the window. With ActualHeight 600
        // the range is 80–450; at 200 both bounds become 80.
        _terminalHeight = Math.Clamp(h, 80, Math.Max(80, RootGrid.ActualHeight - 150));
        _terminalHost.Height = _terminalHeight;
    }

    public void HideTerminal()
    {
        _terminal?.CancelPendingFocus();
        _terminalHost.Visibility = Visibility.Collapsed;
        _splitter.Visibility = Visibility.Collapsed;
        _active.List.FocusList();
    }

    /// <summary>Open the terminal if it's closed, otherwise put keyboard focus in it.</summary>
    public void FocusTerminalOrToggle()
    {
        if (!IsTerminalVisible) { ToggleTerminal(); return; }
        _terminal?.FocusTerminal();
    }

    /// <summary>
    /// Walks visual parents up from the focused element until it reaches container or the root.
    /// </summary>
    private bool IsFocusInside(UIElement? container)
    {
        if (container == null || Content?.XamlRoot is null) return false;
        var focused = FocusManager.GetFocusedElement(Content.XamlRoot) as DependencyObject;
        while (focused != null)
        {
            if (focused == container) return true;
            focused = VisualTreeHelper.GetParent(focused);
        }
        return false;
    }

    private void OnPreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Reset on every key so a character suppressed earlier can't swallow a later one.
        _suppressNextChar = false;
        // Keys typed into the terminal are left entirely to it.
        if (IsFocusInside(_terminalHost)) return;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        _perf.MarkInput();
        var mods = new KeyMods(Down(VirtualKey.Control), Down(VirtualKey.Shift), Down(VirtualKey.Menu));
        // Open subview captures all keys.
        if (_diff.IsOpen && !_dialogs.IsOpen)
        {
            // Suppressing the character stops a handled text key from also being typed via
            // OnCharacterReceived.
            if (_diff.HandleKey(e.Key, mods)) { e.Handled = true; _suppressNextChar = KeyRouter.IsTextKey(e.Key); }
            return;
        }
        if (_viewer.IsOpen && !_dialogs.IsOpen)
        {
            if (_viewer.HandleKey(e.Key, mods)) { e.Handled = true; _suppressNextChar = KeyRouter.IsTextKey(e.Key); }
            return;
        }
        if (!_dialogs.IsOpen && FocusManager.GetFocusedElement(Content.XamlRoot) is TextBox) return; // a text box has focus: plain typing goes there
        // The filter is opening: the next plain letter goes there, not down the list.
        if (!_dialogs.IsOpen && _active.IsFilterOpening && KeyRouter.IsTextKey(e.Key) && !mods.Ctrl && !mods.Alt) return;
        // Only plain F1, with nothing modal open and F1 not bound as a custom key, is handled
        // here. WasKeyDown passes on whether this is a repeat.
        if (e.Key == VirtualKey.F1 && !mods.Ctrl && !mods.Shift && !mods.Alt && !_dialogs.IsOpen &&
            _tour?.IsOpen != true && !_menu.IsMenuOpen && !_settings.Current.CustomKeys.ContainsKey("F1"))
        {
            e.Handled = OnF1Down(e.KeyStatus.WasKeyDown);
            return;
        }
        // Log non-typing keys that reach an open dialog
        var forDialog = _dialogs.IsOpen && !KeyRouter.IsTextKey(e.Key) &&
            e.Key != VirtualKey.Back && e.Key is not (VirtualKey.Control or VirtualKey.Shift or VirtualKey.Menu) and not VirtualKey.Delete;
        if (forDialog)
        {
            var f = FocusManager.GetFocusedElement(Content.XamlRoot);
            // Password boxes are left out of the log.
            if (f is not PasswordBox) AppLog.Info($"dialog key {e.Key} focus={f?.GetType().Name ?? "none"}");
        }
        if (DispatchKey(e.Key, mods))
        {
            e.Handled = true;
            _suppressNextChar = KeyRouter.IsTextKey(e.Key);
        }
        _perf.AddHandlerTime(sw.Elapsed.TotalMilliseconds);
    }

    /// <summary>Used by tools: inject a typed character through the keyboard path.</summary>
    public void SimulateCharacter(char c)
    {
        var f = FocusManager.GetFocusedElement(Content.XamlRoot);
        // Replaces the text box's selection with c and puts the caret just after it. Elsewhere '/'
        // opens the filter and anything else goes to type-ahead, without OnCharacterReceived's
        // character checks.
        if (f is TextBox tb) { var i = tb.SelectionStart; tb.Text = tb.Text.Remove(i, tb.SelectionLength).Insert(i, c.ToString()); tb.SelectionStart = i + 1; return; }
        if (c == '/') _active.ShowFilter(); else _keys.TypeAhead.Type(_active, c);
    }

    private void OnCharacterReceived(UIElement sender, CharacterReceivedRoutedEventArgs e)
    {
        if (_suppressNextChar) { _suppressNextChar = false; return; }
        if (_dialogs.IsOpen || _viewer.IsOpen || _diff.IsOpen || IsFocusInside(_terminalHost) || FocusManager.GetFocusedElement(Content.XamlRoot) is TextBox) return;
        // The filter is opening: this letter is the filter's first character.
        var c = e.Character;
        // While the filter opens, any printable character becomes its first character.
        if (_active.IsFilterOpening && !char.IsControl(c))
        {
            _active.AppendToOpeningFilter(c);
            e.Handled = true;
            return;
        }
        if (c == '/')
        {
            if (!IsSwitchedOff("/")) _active.ShowFilter();
            e.Handled = true;
            return;
        }
        // Type-ahead takes letters and digits, and a few name characters once it has started.
        var active = _keys.TypeAhead.IsActive;
        // Letters and digits always type. Space, apostrophe, parentheses, hyphen, '.' and '_'
        // count only once type-ahead is active.
        var letter = char.IsLetterOrDigit(c) || (active && c is (' ' or '\'' or '(' or ')' or '-' or '.' or '_'));
        // '.' and '_' can also start type-ahead, so ".git" can be found from its first character.
        if (letter || c == '.' || c == '_')
        {
            _keys.TypeAhead.Type(_active, c);
            e.Handled = true;
        }
    }

    public bool DispatchKey(VirtualKey key, KeyMods mods, bool custom = true)
    {
        // Precedence: tour, open menu, key capture, custom shortcuts, switched-off keys, then
        // built-in commands. custom=false skips the two settings-driven steps.
        if (_tour?.HandleKey(key, mods) == true) return true;
        // An open menu takes the keys.
        if (_menu.IsMenuOpen && !_dialogs.IsOpen)
        {
            AppLog.Info($"menu key {key} through the window ({DescribeFocus()})");
            return _menu.HandleKey(key);
        }
        // Pressing a key while capturing: the row takes it (Esc cancels)
        if (_capture != null)
        {
            // A lone modifier doesn't end capture; the row waits for the real key.
            if (key is VirtualKey.Control or VirtualKey.Shift or VirtualKey.Menu or VirtualKey.LeftWindows or VirtualKey.RightWindows
                or VirtualKey.LeftControl or VirtualKey.RightControl or VirtualKey.LeftShift or VirtualKey.RightShift
                or VirtualKey.LeftMenu or VirtualKey.RightMenu) return true;
            var c = _capture; _capture = null;
            _dialogs.DismissTop();
            // Plain Esc yields null, meaning cancelled. Any other key, including Ctrl+Esc, is
            // returned with its modifiers.
            c.TrySetResult(key == VirtualKey.Escape && !mods.Ctrl && !mods.Shift && !mods.Alt ? null : (key, mods));
            return true;
        }
        // Custom shortcut: a single combination or a two-key sequence.
        if (custom && !_dialogs.IsOpen && !_diff.IsOpen && !_viewer.IsOpen && !_sidebar.HasKeyboardFocus && _settings.Current.CustomKeys.Count > 0 &&
            !IsModifierKey(key))
        {
            var keys = _settings.Current.CustomKeys;
            var combo = CommandPalette.Format(key, mods);
            if (_chordPrefix != null)
            {
                // The second key always ends the chord, and an unknown sequence is still consumed
                // with a hint.
                var seq = _chordPrefix + " " + combo;
                EndChord();
                if (keys.TryGetValue(seq, out var chordedId) && Palette.Find(chordedId) is { } chordCmd) Palette.RunAsync(chordCmd);
                else _active.ShowHint("No shortcut " + seq);
                return true;
            }
            // A combination that starts any two-key binding waits for a second key, even when the
            // combination is also bound on its own.
            if (keys.Keys.Any(x => x.StartsWith(combo + " ", StringComparison.OrdinalIgnoreCase)))
            {
                // First key of a sequence: wait for the second.
                _chordPrefix = combo;
                _chordTimer ??= CreateChordTimer();
                // Restarting the timer gives two seconds from this key before the prefix is
                // dropped.
                _chordTimer.Start();
                _active.ShowHint(combo + " … (next key)", important: true);
                return true;
            }
            if (keys.TryGetValue(combo, out var cmdId) && Palette.Find(cmdId) is { } cmd)
            {
                Palette.RunAsync(cmd);
                return true;
            }
        }
        // Keys switched off
        if (custom && !_dialogs.IsOpen && !_diff.IsOpen && !_viewer.IsOpen && !_sidebar.HasKeyboardFocus && !IsModifierKey(key) &&
            _settings.Current.RemovedKeys.Count > 0 && IsSwitchedOff(CommandPalette.Format(key, mods)))
        {
            // A switched-off plain text key returns false, so its character still reaches typing.
            // Other switched-off keys are consumed and do nothing.
            return !KeyRouter.IsTextKey(key) || mods.Ctrl || mods.Alt;
        }
        return DispatchBuiltIn(key, mods);
    }

    private DispatcherTimer CreateChordTimer()
    {
        // Created once and reused; each tick ends the pending chord.
        var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        t.Tick += (_, _) => EndChord();
        return t;
    }

    private void EndChord()
    {
        // Stopping the timer keeps a stale tick from cancelling a later chord early.
        _chordPrefix = null;
        _chordTimer?.Stop();
    }
}
