/*
 * Handles MainWindow's keyboard, compare, perf overlay and window events, and gates features by
 * license. Many handlers write to `_settings.Current` and then call `SaveSoon`. Whether
 * `_dialogs.IsOpen` is true decides where keys go and whether focus returns to the active pane's
 * list. Work that must run on the UI thread, or after the current event, is queued through
 * `UiSafe.SafeEnqueue` on the window's `DispatcherQueue`. Key capture and the archive password
 * prompt bridge a dialog's result back to their caller through a `TaskCompletionSource`.
 */
using System.Collections.Concurrent;
using CaptainsDeck.App.Controls;
using CaptainsDeck.App.Diagnostics;
using CaptainsDeck.App.Input;
using CaptainsDeck.App.Licensing;
using CaptainsDeck.App.Operations;
using CaptainsDeck.App.Plugins;
using CaptainsDeck.App.Settings;
using CaptainsDeck.App.Terminal;
using CaptainsDeck.App.Theming;
using CaptainsDeck.Core.Licensing;
using CaptainsDeck.Core.Models;
using CaptainsDeck.Core.Panes;
using CaptainsDeck.Core.Settings;
using CaptainsDeck.Core.Sorting;
using CaptainsDeck.Core.Themes;
using CaptainsDeck.Plugins;
using CaptainsDeck.Providers.Archives;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.UI.ViewManagement;
using WinRT.Interop;

namespace CaptainsDeck.App;

public sealed partial class MainWindow
{
    /// <summary>
    /// True for Ctrl, Shift, Alt (`Menu`) and both Windows keys, in their generic and left/right
    /// forms.
    /// </summary>
    private static bool IsModifierKey(Windows.System.VirtualKey key) =>
        key is Windows.System.VirtualKey.Control or Windows.System.VirtualKey.Shift or Windows.System.VirtualKey.Menu
            or Windows.System.VirtualKey.LeftWindows or Windows.System.VirtualKey.RightWindows
            or Windows.System.VirtualKey.LeftControl or Windows.System.VirtualKey.RightControl
            or Windows.System.VirtualKey.LeftShift or Windows.System.VirtualKey.RightShift
            or Windows.System.VirtualKey.LeftMenu or Windows.System.VirtualKey.RightMenu;

    /// <summary>
    /// Stores a new completion source in `_capture`, then shows a dialog whose only button is
    /// Cancel. `RunContinuationsAsynchronously` keeps whoever completes the source from running
    /// this method's continuation inline.
    /// </summary>
    public async Task<(Windows.System.VirtualKey Key, KeyMods Mods)?> CaptureKeyAsync(string message)
    {
        var tcs = _capture = new TaskCompletionSource<(Windows.System.VirtualKey, KeyMods)?>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        _ = _dialogs.ShowAsync(new DialogSpec("Keyboard shortcuts", message)
        {
            Buttons = new[] { "Cancel" },
            CancelButton = 0,
        }).ContinueWith(_ =>
        {
            // Runs on the UI context once the dialog closes. The `ReferenceEquals` check means a
            // closing dialog from an older capture cannot cancel a newer one that has since
            // replaced `_capture`. If the capture is still pending, it completes with null,
            // meaning no key.
            if (ReferenceEquals(_capture, tcs)) { _capture = null; tcs.TrySetResult(null); }
        }, TaskScheduler.FromCurrentSynchronizationContext());
        return await tcs.Task;
    }

    /// In priority order: open dialog → open diff → open lister → sidebar (when it's the focused
    /// thing: its search box has real key handling) → built-in bindings → plugin keys.
    private bool DispatchBuiltIn(Windows.System.VirtualKey key, KeyMods mods)
    {
        if (_dialogs.IsOpen) return _dialogs.HandleKey(key, mods);
        if (_diff.IsOpen) return _diff.HandleKey(key, mods);
        if (_viewer.IsOpen) return _viewer.HandleKey(key, mods);
        // The sidebar only stops dispatch when it reports the key as handled; otherwise the key
        // falls through to the bindings.
        if (_sidebar.HasKeyboardFocus && _sidebar.HandleKey(key, mods)) return true;
        // Plugins only see keys that no built-in binding consumed.
        return _keys.Handle(key, mods) || _plugins.HandleKey(key, mods);
    }

    // ——— Compare ———
    public async Task CompareFilesAsync()
    {
        // Stops here when the Pro check fails.
        if (!_license.Require(ProFeature.CompareFiles)) return;
        var model = _active.Model;
        if (model is null) return;

        // Marked first; otherwise this pane's cursor file vs the other pane's cursor file.
        var marked = model.GetOperationTargets().Where(i => !i.IsDirectory && !i.IsParentEntry).ToList();
        string left, right;
        // Both counts must be 2. With one file and one folder marked, `marked.Count` is 1, so the
        // cursor files in the two panes are compared instead.
        if (model.MarkedCount == 2 && marked.Count == 2) { left = marked[0].FullPath; right = marked[1].FullPath; }
        else
        {
            var a = model.CursorItem;
            var b = InactivePane.Model?.CursorItem;
            if (a is null || b is null || a.IsDirectory || b.IsDirectory)
            {
                _active.ShowHint("Put the cursor on a file in each pane (or mark two files) to compare");
                return;
            }
            // Left parameter first; this pane is left when it's the active one.
            bool activeIsLeft = ReferenceEquals(_active, _left);
            // Example: if the right pane is active, `a` is the right pane's file, so `left` takes
            // `b` from the left pane.
            left = activeIsLeft ? a.FullPath : b.FullPath;
            right = activeIsLeft ? b.FullPath : a.FullPath;
        }

        // A path containing "://" is a provider location rather than a local file, so neither the
        // external tool nor the built-in diff runs.
        if (left.Contains("://", StringComparison.Ordinal) || right.Contains("://", StringComparison.Ordinal))
        {
            _active.ShowHint("Comparing works on local files for now");
            return;
        }

        // A null command selects the built-in diff view. `Start` returns an error message or null
        // and runs the tool in the left file's folder.
        var command = ExternalApps.CompareCommand(_settings.Current.CompareTool, left, right);
        if (command is not null)
        {
            var err = ExternalApps.Start(command.Value, Path.GetDirectoryName(left));
            if (err is not null) await _dialogs.ShowAsync(new DialogSpec("Compare",
                err + "\n\nSettings → External Tools → Compare tool chooses another one, or the built-in view.")
                { Buttons = new[] { "OK" }, Danger = true });
            return;
        }
        await _diff.OpenAsync(left, right);
    }

    /// Whether a key is down right now.
    private static bool Down(Windows.System.VirtualKey k)
        => Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(k)
            .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
    public void ToggleOverlay()
    {
        _overlayOn = !_overlayOn;
        // The toggle is persisted only when `_options.Perf` is false; otherwise it lasts for this
        // run only.
        if (!_options.Perf)
        {
            _settings.Current.PerfOverlay = _overlayOn;
            _settings.SaveSoon();
        }
        _overlay.Visibility = _overlayOn ? Visibility.Visible : Visibility.Collapsed;
        _perf.Enabled = _overlayOn;
        PaneView.ShowTimings = _overlayOn;
        _left.RefreshInfo(); _right.RefreshInfo();
        // The counters are reset after the panes refresh, so the overlay's figures start from the
        // new state.
        _perf.Reset();
        if (_overlayOn) _overlayTimer.Start(); else _overlayTimer.Stop();
        UpdateOverlay();
    }

    private void UpdateOverlay()
    {
        if (!_overlayOn) return;
        var model = _active.Model;
        _overlayText.Text =
            $"{_listImpl} · {model?.Count ?? 0:#,0} items · theme {_themes.Current.Def.Name} ({_themes.Current.FontName} {_themes.Current.FontSize}px)\n" +
            $"{_perf.Summary()}\n" +
            $"Ctrl+Shift+D hide · Ctrl+Alt+L list impl · Ctrl+Alt+T theme · Ctrl+Alt+S 100k synthetic · Ctrl+Alt+B bench";
        // On every fourth tick (4, 8, 12…) with at least one recorded frame, the summary is
        // appended to perf.log on one line and the counters are reset. Each log line therefore
        // covers only the frames since the previous reset.
        if (++_overlayTicks % 4 == 0 && _perf.Frames.Count > 0)
        {
            const string log = "perf.log";
            AppLog.Append(log, $"[{_listImpl} {model?.Count ?? 0} items] {_perf.Summary().Replace('\n', ' ')}");
            _perf.Reset();
        }
    }

    public async Task RunBenchAsync()
    {
        await new BenchRunner(this, _options).RunAsync();
    }

    private void RequireThemeLicense(ThemeDefinition t)
    {
        // Themes that draw pane frame lines need RetroThemes; all others need CustomThemes. The
        // result of `Require` is discarded here.
        this._license.Require((t.PaneFrameLineCount > 0) ? ProFeature.RetroThemes : ProFeature.CustomThemes);
    }

    private bool AllowPaneTabs(PaneView pane)
    {
        // Allowed without a license check while a session is being restored, or while the pane has
        // fewer than 2 tabs. From 2 tabs on, `Require` decides.
        return MainWindow.s_restoring || pane.TabCount < 2 || this._license.Require(ProFeature.UnlimitedTabs);
    }

    private bool AllowArchive(string path)
    {
        ArchiveProviderBase archiveProviderBase = CaptainsDeck.Providers.Archives.Archives.ProviderFor(path);
        // Paths with no archive provider, and zip archives, need no license; every other archive
        // type needs the Archives feature.
        return archiveProviderBase == null || archiveProviderBase is ZipProvider || this._license.Require(ProFeature.Archives);
    }

    private SortSpec? FolderSortFor(string path)
    {
        if (!this._settings.Current.RememberFolderSort)
        {
            return null;
        }
        // The key drops trailing backslashes, so "C:\Work\" and "C:\Work" share one entry. Folders
        // with no entry fall back to `DefaultSort`. Null means remembering is switched off.
        return ParseSort(this._settings.Current.FolderSorts.TryGetValue(path.TrimEnd('\\'), out var value) ? value : this._settings.Current.DefaultSort);
    }

    private bool? FolderHiddenFor(string path)
    {
        // Provider paths ("://") never get a per-folder hidden setting. Local folders without an
        // entry use the global `ShowHidden`.
        if (!this._settings.Current.RememberFolderSort || path.Contains("://", StringComparison.Ordinal))
        {
            return null;
        }
        return this._settings.Current.FolderHidden.GetValueOrDefault(path.TrimEnd('\\'), this._settings.Current.ShowHidden);
    }

    private void SaveFolderSort(string path, SortSpec sort)
    {
        if (this._settings.Current.RememberFolderSort)
        {
            Dictionary<string, string> folderSorts = this._settings.Current.FolderSorts;
            string key = path.TrimEnd('\\');
            folderSorts.Remove(key);
            folderSorts[key] = sort.Format();
            if (folderSorts.Count > 1000)
            {
                // ToList takes the keys first, since removing from the dictionary while
                // enumerating Keys throws. With 1003 entries, the first 3 keys in enumeration
                // order other than the one just saved are dropped, leaving 1000.
                foreach (string item in folderSorts.Keys.Where(k => k != key).Take(folderSorts.Count - 1000).ToList())
                {
                    folderSorts.Remove(item);
                }
            }
            this._settings.SaveSoon();
        }
    }

    private string GetTerminalShell()
    {
        return this._settings.Current.TerminalShell;
    }

    private (string scheme, int fontSize, string cursor, string font, bool cursorBlink) GetTerminalLook()
    {
        return (scheme: this._settings.Current.TerminalScheme, fontSize: this._settings.Current.TerminalFontSize, cursor: this._settings.Current.TerminalCursor, font: this._settings.Current.TerminalFont, cursorBlink: this._settings.Current.TerminalCursorBlink);
    }

    private void ZoomTerminalLater(int d)
    {
        // Queued on the dispatcher, so the zoom runs on the UI thread after the current work
        // finishes.
        UiSafe.SafeEnqueue(base.DispatcherQueue, delegate
        {
            this.ZoomTerminal(d);
        });
    }

    private string AskArchivePassword(string archive, bool retry)
    {
        // The method blocks until the dialog closes, and the dialog needs the UI thread. Called on
        // that thread, it would deadlock, so it returns null there, and also during session
        // restore.
        if (base.DispatcherQueue.HasThreadAccess || MainWindow.s_restoring)
        {
            return null;
        }
        TaskCompletionSource<string> tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!UiSafe.SafeEnqueue(base.DispatcherQueue, async delegate
        {
            DialogResult result = await this._dialogs.ShowAsync(new DialogSpec("Password", (retry ? "That password didn't work. " : "") + "'" + Path.GetFileName(archive) + "' is encrypted. Password:")
            {
                Input = "",
                Password = true,
                Buttons = ["OK", "Cancel"],
                CancelButton = 1
            });
            // Button 0 is OK and yields the typed text (an empty string if none). Cancel or any
            // other button yields null.
            tcs.TrySetResult(result.Button != 0 ? null : result.Input ?? "");
        }))
        {
            return null;
        }
        // Blocks the calling worker thread until the UI-thread dialog sets the result.
        return tcs.Task.GetAwaiter().GetResult();
    }

    private IntPtr GetWindowHandle()
    {
        return WindowNative.GetWindowHandle(this);
    }

    private void SetPluginStatus(string plugin, string item, string text)
    {
        // The status entry is keyed "plugin/item". The display name is null when the manager
        // cannot find the plugin. Clicking the entry is forwarded back to that plugin.
        this._fkeys.SetExtra(plugin + "/" + item, text, this._plugins.Manager.Find(plugin)?.Name, delegate
        {
            this._plugins.StatusClicked(plugin, item);
        });
    }

    private async Task DropFilesAsync(IReadOnlyList<string> sources, string target, bool move)
    {
        await this._ops.DropAsync(sources, target, move);
    }

    private bool DropIsMove(IReadOnlyList<string> sources, string target)
    {
        return this._ops.DefaultIsMove(sources, target);
    }

    private Task<string> ExtractForViewing(string path)
    {
        return this._ops.ExtractForViewingAsync(path);
    }

    private Task<string> FetchForViewing(JsProvider location, FileItem item)
    {
        return this._ops.FetchForViewingAsync(location, item);
    }

    private Task<string> DownloadForViewing(FileItem item)
    {
        return this._ops.DownloadForViewingAsync(item);
    }

    private void OnFileOpened(string path)
    {
        this._plugins.FileOpened(path);
    }

    private void ShowContextMenu(PaneView pane, FrameworkElement anchor, Windows.Foundation.Point point, FileItem item)
    {
        // The pane becomes active first, so the menu's commands act on it. The menu task itself is
        // not awaited.
        this.SetActivePane(pane);
        _ = this._ops.ShowContextMenuAsync(pane, anchor, point, item);
    }

    private void OnActivated(object _, WindowActivatedEventArgs e)
    {
        // Deactivation, and activation before the content has a `XamlRoot`, are ignored.
        if (e.WindowActivationState == WindowActivationState.Deactivated || base.Content?.XamlRoot == null)
        {
            return;
        }
        UiSafe.SafeEnqueue(this.DispatcherQueue, delegate
        {
            // The license check is started and not awaited.
            _ = this._license.OnWindowActivatedAsync();
        });
        UiSafe.SafeEnqueue(this.DispatcherQueue, delegate
        {
            // Focus moves to the list only when nothing has focus and no dialog is open, so
            // activation never pulls focus away from a focused control.
            if (base.Content?.XamlRoot != null && Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(base.Content.XamlRoot) == null && !this._dialogs.IsOpen)
            {
                this._active.List.FocusList();
            }
        });
    }

    private void RetryPane(PaneView p)
    {
        // The retry task is not awaited; `ReconnectPane` below behaves the same way.
        RetryPaneAsync(p);
    }

    private void ReconnectPane(PaneView p)
    {
        RetryPaneAsync(p);
    }

    private void OnFunctionKeyClicked(int k)
    {
        if (!this._dialogs.IsOpen)
        {
            // `k` is 1-based and the `VirtualKey` values F1 through F24 are contiguous. For
            // example, k = 5 gives F1 + 4 = F5, sent with no modifiers.
            this.DispatchKey(Windows.System.VirtualKey.F1 + (k - 1), new KeyMods(Ctrl: false, Shift: false, Alt: false), true);
        }
    }

    private void FocusListUnlessDialog()
    {
        if (!this._dialogs.IsOpen)
        {
            this._active.List.FocusList();
        }
    }

    private void FocusActiveList()
    {
        this._active.List.FocusList();
    }

    private void RefocusActiveList(PaneView pane)
    {
        // Only a pane other than the active one triggers this. The focus change is queued so it
        // runs after the current event, and it is skipped if a dialog has opened by then.
        if (!ReferenceEquals(pane, this._active))
        {
            UiSafe.SafeEnqueue(base.DispatcherQueue, delegate
            {
                if (!this._dialogs.IsOpen)
                {
                    this._active.List.FocusList();
                }
            });
        }
    }

    private void SaveColumnWidths()
    {
        // The current widths are copied into a new case-insensitive dictionary. Themes are
        // reapplied afterwards so the new widths take effect.
        this._settings.Current.ColumnWidths = new Dictionary<string, double>(ColumnSpec.CustomWidths, StringComparer.OrdinalIgnoreCase);
        this._settings.SaveSoon();
        this._themes.Reapply();
    }

    private void SaveColumnLayout()
    {
        // Hidden columns and column order are stored as enum names.
        this._settings.Current.HiddenColumns = ColumnSpec.Hidden.Select((ColumnKind k) => k.ToString()).ToList();
        this._settings.Current.ColumnOrder = ColumnSpec.Order.Select((ColumnKind k) => k.ToString()).ToList();
        this._settings.SaveSoon();
        this._themes.Reapply();
    }

    private void SaveTransferLimit(long l)
    {
        this._settings.Current.TransferLimit = l;
        this._settings.SaveSoon();
    }

    private void OnSystemColorsChanged(UISettings a, object b)
    {
        // `MatchSystemTheme` is queued on the window's dispatcher instead of running in the
        // settings event's own context.
        UiSafe.SafeEnqueue(base.DispatcherQueue, MatchSystemTheme);
    }

    private void OnThemeChanged(ThemeBrushes t)
    {
        // True only when the user picked a modern variant (not the system match itself), it
        // differs from the saved theme, and following the system is on.
        bool pickedModernWhileFollowing = !this._matchingSystem && t.Def.Id != this._settings.Current.Theme && this._settings.Current.FollowSystemTheme && t.Def.Id is "modern" or "modern-light";
        // If the chosen variant is not the one the current Windows mode calls for, following is
        // turned off so the choice survives a restart. Picking the matching variant leaves
        // following on.
        if (pickedModernWhileFollowing && t.Def.Id != SystemModernTheme())
        {
            this._settings.Current.FollowSystemTheme = false;
            AppLog.Info("theme: " + t.Def.Id + " chosen against Windows' mode, no longer following it");
            this._active.ShowHint(t.Def.Name + " stays, also after a restart (it no longer follows Windows' light / dark mode; Settings → Appearance)", true, TimeSpan.FromSeconds(6.0));
        }
        this._settings.Current.Theme = t.Def.Id;
        this._settings.SaveSoon();
    }

    private void OnOverlayTick(DispatcherQueueTimer a, object b)
    {
        this.UpdateOverlay();
    }

    private void OnClosed(object a, WindowEventArgs b)
    {
        // The session is saved before terminals shut down. Plugin shutdown is started but not
        // awaited.
        this.SaveSession();
        foreach (TerminalView allTerminal in this.AllTerminals)
        {
            allTerminal.Shutdown();
        }
        _ = this._plugins.ShutdownAsync();
    }

    private void OnClosing(AppWindow a, AppWindowClosingEventArgs e)
    {
        // While jobs are running, closing is cancelled and `RequestQuit` takes over, unless
        // `_quitAnyway` is set.
        if (!this._quitAnyway && this._ops.ActiveJobs != 0)
        {
            e.Cancel = true;
            this.RequestQuit();
        }
    }

    /// <summary>
    /// `async void` as an event handler, so an exception from `StartAsync` surfaces on the UI
    /// synchronization context.
    /// </summary>
    private async void OnLoaded(object a, RoutedEventArgs b)
    {
        await this.StartAsync();
    }

    /// <summary>
    /// An empty choice, or one that does not expand to an existing folder, gives `fallback`.
    /// Otherwise the expanded path is returned, e.g. "%USERPROFILE%\Docs" becomes the full user
    /// folder path.
    /// </summary>
    internal static string ResolveStartDir(string chosen, string fallback)
        => chosen.Length > 0 && Directory.Exists(Environment.ExpandEnvironmentVariables(chosen))
            ? Environment.ExpandEnvironmentVariables(chosen) : fallback;
}
