using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using CaptainsDeck.App.Controls;
using CaptainsDeck.App.Input;
using CaptainsDeck.App.Plugins;
using CaptainsDeck.App.Terminal;
using CaptainsDeck.App.Theming;
using CaptainsDeck.Core.IO;
using CaptainsDeck.Core.Panes;
using CaptainsDeck.Core.Settings;
using CaptainsDeck.Core.Sorting;
using CaptainsDeck.Plugins;
using CaptainsDeck.Providers.Remote;

namespace CaptainsDeck.App.Diagnostics;

/// Drives the *running* app for the render-and-poll test loop: a small file
/// protocol instead of keyboard/mouse injection.
///
/// - Deterministic: the agent writes one line and waits, instead of racing a
///   coordinate click.
/// - Every command reports what it did, so the result can be checked.
/// - It still drives the real UI, not a parallel model: commands go through
///   the panes, the terminal, the dialogs and the window itself.
///
/// Activation: set CD_AGENT_DIR to a directory; the app polls
/// CD_AGENT_DIR/app-command.txt four times a second, runs each line, and
/// writes the results to app-command.done. One command per line, '#'
/// comments allowed. Commands:
///   key <combo> [repeat]       press a key as if typed while the app is
///                              focused; combos join with '+': alt+right,
///                              ctrl+r, ctrl+backtick, shift+delete, *, pgdn
///   nav <left|right> <path>    navigate that pane to a folder
///   pane <left|right>          make that pane active
///   theme <id>                 switch theme
///   list <windows|listview>    switch the list implementation
///   overlay                    toggle list overlay mode
///   terminal                   toggle terminal mode
///   termkeys <text>            type into the terminal; '\r' allowed
///   termtype <text>            the same, followed by Enter
///   termkey                    send Ctrl+` to the terminal's own input
///   termstate                  describe the terminals
///   termsnap [name]            capture the terminal into <name>.png
///   termheight <px>            set the terminal height
///   type <text>                type characters into the app
///   limit <bytes/s>            set the transfer rate limit
///   wait <ms>                  wait
///   bench                      run the benchmark
///   update [apply]             check for an update, or restart into it
///   updatepreview [version]    show the update tip without downloading
///   dlg                        describe the top dialog
///   dlgtext <text>             set the open dialog's input text
///   renamefield <a> <b>        set the rename dialog's fields
///   settings [page]            open settings, or one of its pages
///   keylabels                  check the palette's key labels
///   shortcut add|record|remove|reset|resetall|owner <key> | <command>
///   select <name>              cursor the row whose name matches exactly
///   admin                      describe the admin state and status items
///   admincopy <source>|<target>
///                              copy through the admin service
///   s3parts <threshold> <part> override S3Session.MultipartThreshold/PartSize
///   plugins [n]                describe plugins, the last toast and the log tail
///   pluginmenu <title>         run a plugin menu item on the selection
///   a11y                       describe the list's accessible name and cursor
///   git                        describe the active pane's git state
///   activity                   describe the Activity log
///   activityclick              reopen the progress view
///   jobs [cancel|show <id>]    describe background jobs
///   throw xaml|uithread        make a XAML/UI-thread callback fail
///   group <by>|hits            group the list, describe rows or hits
///   preview, diff, viewer, sidebar
///                              describe that part of the window
///   ctxmenu [name]             describe the location menu
///   menu open|close|click|constrain|bar|run ...
///                              drive the menu bar
///   license [dialog|buy|returned|checkout ...]
///                              drive and describe the license state
///   clip <text>                set the system clipboard
///   focus                      describe where keyboard focus is right now
///   winsize <w> <h>            resize the window
///   problem                    describe both panes' problems
///   disconnect <name>          close a remote session
///   secrets <name>             saved-password state and saved connections
///   connaction rename|forget|remove|edit <name>
///                              drive the saved-server dialogs
///   crt <on|off>               toggle the CRT effect
///   column <name> <off|on>     hide/show a column
///   coldrag <name> <pixels>    drag a column divider
///   colwidth reset | <name> <width|fit>
///                              set or fit a column's width
///   columnmove <name> <index>  move a column
///   badges [on|off]            show or describe the focus badges
///   tour start|next|end        drive the tour
///   sidebarsection <name> [off]
///   activeborder <width> [frame] [color]
///   place <path>               open a place
///   snapshot [name]            render the main window to <name>.png
///   stats                      layout numbers for both panes
public sealed class AgentCommands
{
    private readonly MainWindow _window;
    private readonly string _dir;
    private readonly Microsoft.UI.Dispatching.DispatcherQueueTimer _timer;
    /// <summary>
    /// Set while a batch runs. The timer keeps ticking during every await inside a batch, and each
    /// tick calls PollAsync on the same dispatcher thread. Without this flag a second batch could
    /// start, and its commands would interleave with the first.
    /// </summary>
    private bool _busy;

    private AgentCommands(MainWindow window, string dir)
    {
        _window = window;
        _dir = dir;
        _timer = window.DispatcherQueue.CreateTimer();
        // 250 ms gives four polls a second. The timer belongs to the window's DispatcherQueue, so
        // commands run on the UI thread.
        _timer.Interval = TimeSpan.FromMilliseconds(250);
        // The handler is an async lambda, and the timer does not wait for it to finish, which is
        // why PollAsync guards itself with _busy.
        _timer.Tick += async (_, _) => await PollAsync();
        _timer.Start();
    }

    public static AgentCommands? TryStart(MainWindow window)
    {
        var dir = Environment.GetEnvironmentVariable("CD_AGENT_DIR");
        // Returns null when CD_AGENT_DIR is unset, empty or whitespace. In that case no timer
        // exists and the command file is never looked for.
        return string.IsNullOrWhiteSpace(dir) ? null : new AgentCommands(window, dir);
    }

    private async Task PollAsync()
    {
        if (_busy) return;
        var path = Path.Combine(_dir, "app-command.txt");
        if (!File.Exists(path)) return;
        _busy = true;
        var log = new StringBuilder();
        try
        {
            string[] lines;
            try
            {
                lines = await File.ReadAllLinesAsync(path);
                // Delete before touching the UI so a slow command cannot be
                // re-run by the next tick.
                File.Delete(path);
            }
            catch (IOException)
            {
                // When the read or the delete throws IOException, as it can while the agent is
                // still writing, this batch is left for a later tick. If only the delete failed,
                // nothing runs now and the whole file is read again later. The finally block still
                // runs, so app-command.done is rewritten with an empty log.
                return;
            }
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                // After trimming, blank lines and lines starting with '#' are skipped and leave
                // nothing in the log.
                if (line.Length == 0 || line.StartsWith('#')) continue;
                // Each line has its own catch, so a failing command becomes an ERROR line and the
                // rest of the batch still runs. Parse failures in RunAsync, such as long.Parse,
                // int.Parse, double.Parse and Enum.Parse, end up here.
                try
                {
                    // The command is echoed before it runs, so an ERROR line always follows the
                    // line that caused it.
                    log.AppendLine($"> {line}");
                    log.AppendLine(await RunAsync(line));
                }
                catch (Exception ex)
                {
                    log.AppendLine($"ERROR {ex.GetType().Name}: {ex.Message}");
                }
            }
        }
        finally
        {
            // Cleared in finally so that an exception escaping the batch cannot stop polling for
            // good.
            _busy = false;
            // A batch's results are written all at once, after its last line, so nothing appears
            // in app-command.done while a batch is still running.
            AppLog.Write("app-command.done", log.ToString());
        }
    }

    private async Task<string> RunAsync(string line)
    {
        // Gives at most three pieces: the command, the first argument, and the rest of the line
        // with its spaces. "nav left C:\My Files" gives arg1 "left" and arg2 "C:\My Files".
        // Commands that take free text join arg1 and arg2 back together with one space. The line
        // is already trimmed and non-empty, so parts[0] always exists.
        var parts = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        // Only the command word is lower-cased. Arguments keep their case, and several are
        // compared case-sensitively, such as "apply", "on", "off", "frame", "hits" and "reset".
        var cmd = parts[0].ToLowerInvariant();
        var arg1 = parts.Length > 1 ? parts[1] : "";
        var arg2 = parts.Length > 2 ? parts[2] : "";
        switch (cmd)
        {
            case "snapshot":
                return await SnapshotAsync(string.IsNullOrEmpty(arg1) ? "snapshot" : arg1);
            case "key":
                var (vk, mods) = ParseKey(arg1);
                // A missing or non-numeric count means one press. Zero or a negative count sends
                // nothing but still reports.
                int repeat = int.TryParse(arg2, out var r) ? r : 1;
                for (int i = 0; i < repeat; i++)
                {
                    _window.Perf.MarkInput();
                    _window.DispatchKey(vk, mods, true);
                    // Awaited after every press, so each key is followed by a frame before the
                    // next one is dispatched.
                    await _window.Perf.NextFrameAsync();
                }
                return $"sent {arg1} x{repeat}";
            case "nav":
                // Anything but "right" (ignoring case) picks the left pane. Throughout this class,
                // InactivePaneFor(true) stands for the right pane and InactivePaneFor(false) for
                // the left.
                var nav = arg1.Equals("right", StringComparison.OrdinalIgnoreCase)
                    ? _window.InactivePaneFor(true)
                    : _window.InactivePaneFor(false);
                await nav.NavigateAsync(arg2);
                return $"navigated {arg1} to {arg2}";
            case "pane":
                _window.SetActivePane(_window.InactivePaneFor(
                    arg1.Equals("right", StringComparison.OrdinalIgnoreCase)));
                return "ok";
            case "theme":
                _window.Themes.Select(arg1);
                return $"theme {_window.Themes.Current.Def.Id} font {_window.Themes.Current.FontName}";
            case "list":
                _window.SetListImpl(arg1.Equals("listview", StringComparison.OrdinalIgnoreCase)
                    ? ListImpl.ListView : ListImpl.Deck);
                return $"list {_window.CurrentListImpl}";
            case "overlay":
                _window.ToggleOverlay();
                return "ok";
            case "terminal":
                _window.ToggleTerminal();
                return $"terminal visible={_window.IsTerminalVisible}";
            case "termkeys":
                // A line in the command file cannot hold a real carriage return, because
                // ReadAllLinesAsync splits on it. So the two characters backslash and r are turned
                // into one carriage return.
                var typeInto = string.Concat(arg1, arg2.Length > 0 ? " " + arg2 : "").Replace("\\r", "\r");
                _window.TypeInTerminal(typeInto);
                return "ok";
            case "termtype":
                var typeLine = string.Concat(arg1, arg2.Length > 0 ? " " + arg2 : "").Replace("\\r", "\r");
                // The same text as termkeys, with a trailing carriage return that acts as Enter.
                _window.TypeInTerminal(typeLine + "\r");
                return "ok";
            case "type":
                // Single characters through the path a keyboard uses, WITHOUT
                // a newline at the end.
                var typed = string.Concat(arg1, arg2.Length > 0 ? " " + arg2 : "");
                foreach (var c in typed)
                    _window.SimulateCharacter(c);
                return $"typed '{typed}'";
            case "limit":
                TransferControl.LimitBytesPerSecond = long.Parse(arg1);
                return "limit " + TransferControl.LimitBytesPerSecond;
            case "termstate":
                return _window.DescribeTerminals();
            case "termsnap":
                return _window.CurrentTerminal is { } terminalView
                    ? await terminalView.CaptureAsync(
                        Path.Combine(_dir,
                            (string.IsNullOrEmpty(arg1) ? "terminal" : arg1) + ".png"),
                        _window.Content)
                    : "no terminal";
            case "termheight":
                // Invariant culture, so "1.5" parses the same whatever the system locale is.
                _window.SetTerminalHeight(double.Parse(arg1, System.Globalization.CultureInfo.InvariantCulture));
                return "ok";
            case "wait":
                // Waits 500 ms when the argument is missing or not a number.
                await Task.Delay(int.TryParse(arg1, out var ms) ? ms : 500);
                return "ok";
            case "bench":
                await _window.RunBenchAsync();
                return "bench done";
            case "updatepreview":
                _window.PreviewUpdateNotice(arg1.Length > 0 ? arg1 : "9.9.9");
                return "shown";
            case "update":
                if (arg1 == "apply")
                {
                    if (_window.Updates.AvailableVersion is null) return "nothing downloaded; run 'update check' first";
                    // Results otherwise reach app-command.done only from PollAsync's finally,
                    // after RunAsync returns. This writes the outcome before RestartToUpdate is
                    // called.
                    AppLog.Write("app-command.done",
                        "> update apply\napplying " + _window.Updates.AvailableVersion + "\n");
                    _window.RestartToUpdate();
                    return "restarting";
                }
                // Anything other than "apply", including "check" or no argument, runs a check.
                var avail = await _window.CheckForUpdatesAsync(default, false);
                return $"current {_window.Updates.CurrentVersion}, installed={_window.Updates.IsInstalled},"
                     + $" feed={_window.Updates.Feed}, available={avail ?? "none"}";
            case "dlg":
                return _window.Dialogs.DescribeTop();
            case "settings":
                var settingsPage = string.Concat(arg1, arg2.Length > 0 ? " " + arg2 : "").Trim();
                // If a dialog is already open, only a page switch is tried; a second settings
                // dialog is never opened on top of it.
                if (_window.Dialogs.IsOpen)
                    return settingsPage.Length > 0 && _window.Dialogs.ShowSettingsPage(settingsPage)
                        ? _window.Dialogs.DescribeTop()
                        : "no such page (or another dialog is open)";
                // Not awaited, so the command does not wait on the settings task. The 150 ms delay
                // gives the dialog time to show before it is described.
                _ = _window.ShowSettingsAsync(settingsPage.Length > 0 ? settingsPage : null);
                await Task.Delay(150);
                return _window.Dialogs.DescribeTop();
            case "keylabels":
                return _window.Palette.CheckKeyLabels();
            case "shortcut":
            {
                var shortcutMap = _window.Shortcuts.Map();
                // arg2 is "<key> | <command>". Text left of the first '|' is the key and the rest
                // is the command. Without a '|', all of arg2 is the target and the key is empty.
                var split = arg2.IndexOf('|');
                var key = split < 0 ? "" : arg2[..split].Trim();
                var target = split < 0 ? arg2.Trim() : arg2[(split + 1)..].Trim();
                switch (arg1)
                {
                    case "add": shortcutMap.Add(target, key); break;
                    case "record": shortcutMap.Record(target, key); break;
                    case "remove": shortcutMap.Remove(target, key); break;
                    case "reset": shortcutMap.Reset(target); break;
                    case "resetall": shortcutMap.ResetAll(); break;
                    // "owner" and unknown actions return before SaveSoon, so they never save
                    // settings.
                    case "owner": return shortcutMap.OwnerOf(target) ?? "(nothing)";
                    default: return "shortcut add|record|remove|reset|resetall|owner <key> | <command>";
                }
                _window.Settings.SaveSoon();
                return arg1 == "resetall" ? "ok" : target + ": " + string.Join(" · ", shortcutMap.KeysOf(target));
            }
            case "dlgtext":
                return _window.Dialogs.SetInputText(
                    string.Concat(arg1, arg2.Length > 0 ? " " + arg2 : "")) ? "ok" : "no input box";
            case "select":
            {
                // Exact-name cursor.
                var model = _window.ActivePane.Model;
                var name = string.Concat(arg1, arg2.Length > 0 ? " " + arg2 : "");
                // Matches the whole name ignoring case, and the first matching row wins. With no
                // model the index is -1 and the reply is "not found".
                var at = model?.ItemsArray.ToList().FindIndex(
                    i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase)) ?? -1;
                if (at < 0) return "not found";
                model!.SetCursor(at, mark: false);
                return $"cursor {at}";
            }
            case "admincopy":
            {
                // Splits on every '|'. Without one, pair[1] throws and the line reports ERROR.
                var pair = string.Concat(arg1, arg2.Length > 0 ? " " + arg2 : "").Split('|');
                _window.Ops.AgentAdminCopyAsync(pair[0], pair[1]);
                return "started";
            }
            case "s3parts":
                // The two values are parsed separately, so a bad second value throws after
                // MultipartThreshold has already changed.
                S3Session.MultipartThreshold = long.Parse(arg1);
                S3Session.PartSize = long.Parse(arg2);
                return "ok";
            case "admin":
                return $"active={_window.Ops.AdminActive} status={_window.DescribeStatusItems()}";
            case "plugins":
            {
                // The loaded plugins' own state, the last toast and the log tail.
                var pluginService = _window.Plugins;
                var plugins = new StringBuilder();
                foreach (var plugin in pluginService.Manager.Plugins)
                    plugins.AppendLine($"{plugin.Id}: active={plugin.IsActive} error={plugin.Error?.Split('\n')[0]}");
                plugins.AppendLine($"toast: {pluginService.LastToast}");
                plugins.AppendLine("status: " + _window.DescribeStatusItems());
                // The log tail is 6 entries unless a number is given.
                foreach (var log in pluginService.RecentLog.TakeLast(int.TryParse(arg1, out var take) ? take : 6))
                    plugins.AppendLine("log " + log);
                return plugins.ToString().TrimEnd();
            }
            case "pluginmenu":
            {
                // The selected files, PluginManager.MenuItemsFor output and the run
                // of the matching item.
                var model = _window.ActivePane.Model;
                // The parent entry is left out of the targets. With no pane model the selection is
                // empty.
                var selected = model?.GetOperationTargets().Where(item => !item.IsParentEntry).ToList()
                               ?? [];
                // The title is the whole rest of the line, trimmed, and is matched ignoring case.
                var title = string.Concat(arg1, " ", arg2).Trim();
                var items = _window.Plugins.Manager.MenuItemsFor(
                    PluginService.SelectionOf(selected));
                var item = items.FirstOrDefault(x =>
                    string.Equals(x.Item.Title, title, StringComparison.OrdinalIgnoreCase));
                if (item is null)
                    return $"not offered for {selected.Count} item(s); offered: "
                        + string.Join(" | ", items.Select(x => x.Item.Title));
                _window.Plugins.RunMenuItemAsync(item, selected);
                return $"ran '{item.Item.Title}' of {item.Plugin.Name} on {selected.Count} item(s)";
            }
            case "a11y":
                return _window.ActivePane.List is DeckList deck
                    ? $"{deck.AccessibleName} | {deck.DescribeCursor()}" : "not a DeckList";
            case "git":
                return (_window.ActivePane.List is DeckList gitDeck
                        ? gitDeck.DescribeGit()
                        : "") + " | " + (_window.ActivePane.Git?.Describe() ?? "no repo");
            case "renamefield":
                return _window.Dialogs.SetDialogField(arg1, arg2) ? "ok" : "no rename dialog";
            case "activityclick":
                _window.Ops.ShowJob();
                return "ok";
            case "activity":
                return _window.Activity.Describe();
            case "termkey":
            {
                // Sends Ctrl+` as a keydown into the terminal's own input element.
                if (_window.CurrentTerminal is not { } terminalForKey)
                    return "no terminal";
                // The keydown is dispatched by script to xterm's helper textarea, so it reaches
                // the terminal page's own input element. The script returns "no textarea" when the
                // page has no such element.
                var key = await terminalForKey.RunScriptAsync("(function(){" +
                    "var t=document.querySelector('.xterm-helper-textarea');" +
                    "if(!t)return 'no textarea';" +
                    "t.dispatchEvent(new KeyboardEvent('keydown',{key:'`',code:'Backquote',keyCode:192," +
                    "ctrlKey:true,bubbles:true,cancelable:true}));" +
                    "return 'sent';})()");
                // 400 ms lets handlers react before focus and terminal visibility are read.
                await Task.Delay(400);
                return $"{key} | {_window.DescribeFocus()} | terminal visible={_window.IsTerminalVisible}";
            }
            case "throw":
                if (arg1 == "xaml" && _window.Content is FrameworkElement element)
                {
                    void Thrower(object s, object e)
                    {
                        // Unhooks itself before throwing, so the failure happens on only one
                        // layout pass.
                        element.LayoutUpdated -= Thrower;
                        throw new InvalidOperationException("test failure in a XAML handler");
                    }
                    element.LayoutUpdated += Thrower;
                    // Forces a layout pass so that LayoutUpdated fires and the handler runs.
                    element.InvalidateArrange();
                }
                else
                {
                    // Reached for any argument other than "xaml", and for "xaml" when Content is
                    // not a FrameworkElement.
                    UiSafe.SafeEnqueue(_window.DispatcherQueue, () => throw new InvalidOperationException("test failure from the build agent"));
                }
                // Gives the failure time to happen before the reply is returned.
                await Task.Delay(500);
                return "thrown";
            case "group":
                // Enum.TryParse ignores case and also accepts a number, so any integer groups by
                // that value.
                if (Enum.TryParse<GroupBy>(arg1, true, out var by))
                {
                    _window.GroupBy(by);
                    await Task.Delay(200); // regroup reloads
                }
                if (arg1 == "hits") return _window.ActivePane.List is DeckList gd ? gd.DescribeHits() : "not the list view";
                return _window.ActivePane.List is DeckList groupDeck ? groupDeck.DescribeRows() : "not the list view";
            case "jobs":
                if (arg1 == "cancel" && int.TryParse(arg2, out var cancelId))
                {
                    _window.Ops.CancelJob(cancelId);
                    // Lets the cancellation show up in the job list before the list is described.
                    await Task.Delay(300);
                }
                if (arg1 == "show" && int.TryParse(arg2, out var showId))
                    _window.Ops.ShowJob(showId);
                return _window.Ops.DescribeJobs();
            case "preview":
                return _window.Preview.Describe();
            case "diff":
                return _window.Diff.Describe();
            case "viewer":
                return _window.Viewer.Describe();
            case "ctxmenu":
                return _window.Ops.DescribeLocationMenu(_window.ActivePane, string.Concat(arg1, arg2.Length > 0 ? " " + arg2 : "").Trim());
            case "sidebar":
                return _window.Sidebar.Describe();
            case "menu":
                if (arg1 == "open")
                    return "open=" + _window.Menu.Open(int.Parse(arg2.Trim()), true);
                if (arg1 == "close")
                {
                    _window.Menu.Close();
                    return "closed";
                }
                if (arg1 == "click")
                {
                    var clickArgs = arg2.Split(' ', 2);
                    // "menu click <index> [rest]": the first word must be an integer, and the rest
                    // is passed on as one string.
                    await _window.Menu.SimulateClickAsync(int.Parse(clickArgs[0]),
                        clickArgs.Length > 1 ? clickArgs[1] : "");
                    return "clicked";
                }
                if (arg1 == "constrain")
                {
                    _window.Menu.ConstrainToWindow(arg2.Trim() != "off");
                    return "constrain " + arg2.Trim();
                }
                if (arg1 == "bar")
                {
                    _window.SetMenuBar(arg2.Trim() != "off");
                    return "bar " + arg2.Trim();
                }
                if (arg1 == "run")
                {
                    var runArgs = arg2.Split(' ', 2);
                    // Needs two words after "run"; the second word is everything after the first
                    // space.
                    var entry = runArgs.Length == 2 ? _window.Menu.FindEntry(runArgs[0], runArgs[1]) : null;
                    if (entry is null) return "no such menu item";
                    _window.Menu.Run(entry);
                    return "ran " + entry.Label;
                }
                return _window.Menu.Describe();
            case "license":
                if (arg1 == "dialog")
                {
                    _window.License.ShowAsync();
                    return "shown";
                }
                if (arg1 == "buy")
                {
                    _window.License.OpenStore();
                    return "checkout opened";
                }
                if (arg1 == "returned")
                {
                    _window.License.OnWindowActivatedAsync();
                    return "as if the window came back to the front";
                }
                if (arg1 == "checkout")
                {
                    var checkout = _window.License.Checkout;
                    if (checkout is null) return "no checkout window";
                    var bits = arg2.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                    var checkoutAction = bits.Length > 0 ? bits[0] : "info";
                    var page = bits.Length > 1 ? bits[1] : "";
                    switch (checkoutAction)
                    {
                        case "snap":
                            return await checkout.CaptureAsync(
                                Path.Combine(_dir, (page.Length > 0 ? page : "checkout") + ".png"));
                        case "testkey":
                            checkout.ShowTestConfirmation(page);
                            return "shown";
                        case "activate":
                            checkout.PressActivate();
                            return "pressed";
                        case "close":
                            checkout.Close();
                            return "closed";
                        default:
                            return checkout.Describe();
                    }
                }
                return _window.License.Describe() + " | pro=" + _window.License.IsPro + " | badge=" + (_window.License.Badge ?? "-");
            case "clip":
                var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
                package.SetText(string.Concat(arg1, arg2.Length > 0 ? " " + arg2 : "").Trim());
                Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
                // Flush keeps the text on the clipboard after the app closes.
                Windows.ApplicationModel.DataTransfer.Clipboard.Flush();
                return "clipboard set";
            case "focus":
                return _window.DescribeFocus();
            case "winsize":
                // Both values are in pixels. The reply reads the size back from AppWindow after
                // resizing.
                _window.AppWindow.Resize(new Windows.Graphics.SizeInt32(int.Parse(arg1), int.Parse(arg2.Trim())));
                return $"size {_window.AppWindow.Size.Width}x{_window.AppWindow.Size.Height}";
            case "problem":
                return $"left: {_window.InactivePaneFor(false).DescribeProblem()} | right: {_window.InactivePaneFor(true).DescribeProblem()}";
            case "disconnect":
            {
                RemoteSessions.Disconnect(arg1);
                return $"disconnected {arg1}";
            }
            case "secrets":
                return $"remembered={_window.Servers.HasSavedPassword(arg1)} " +
                       $"saved=[{string.Join(" | ", _window.Settings.Current.SavedConnections.Select(c => c.Name + " = " + c.Address))}]";
            case "connaction":
                // Exercises the REAL saved-server dialogs rather than the store
                // beneath them.
                if (arg1 == "rename")
                    _ = _window.Servers.RenameSavedAsync(arg2.Trim());
                else if (arg1 == "forget")
                    _window.Servers.ForgetPassword(arg2.Trim());
                else if (arg1 == "remove")
                    _ = _window.Servers.RemoveSavedAsync(arg2.Trim());
                else if (arg1 == "edit")
                    _ = _window.Servers.EditDetailsAsync(arg2.Trim());
                return "ok";
            case "crt":
                _window.SetCrt(arg1 == "on");
                return "crt " + arg1;
            case "column":
                if (!Enum.TryParse<ColumnKind>(arg1, true, out var ck)) return "unknown column";
                ColumnSpec.SetHidden(ck, arg2.Trim() == "off");
                return "hidden: " + string.Join(",", ColumnSpec.Hidden);
            case "coldrag":
            {
                var message = _window.ActivePane.SimulateColumnDrag(arg1,
                    double.Parse(arg2.Trim(), System.Globalization.CultureInfo.InvariantCulture));
                // 300 ms lets the drag's relayout settle before the widths are read.
                await Task.Delay(300);
                return $"{message} | {_window.ActivePane.DescribeColumnWidths()}"
                       + $" | other pane: {_window.InactivePaneFor(_window.ActivePane.WidthScope == "left").DescribeColumnWidths()}";
            }
            case "colwidth":
            {
                var colTheme = _window.Themes.Current;
                // Snapshot the scope NOW: the settle delay can straddle a focus
                // change, and the scope moves with it.
                var scope = _window.ActivePane.WidthScope;
                // "reset" clears this scope's widths. With no argument nothing changes, and the
                // widths are only described.
                if (arg1 == "reset")
                    ColumnSpec.ResetWidths(scope, colTheme);
                else if (arg1.Length > 0)
                {
                    if (!Enum.TryParse<ColumnKind>(arg1, true, out var cc)) return "unknown column";
                    if (arg2.Trim() == "fit") _window.ActivePane.FitColumnForAgent(cc);
                    else ColumnSpec.SetWidth(scope, colTheme, cc, double.Parse(arg2.Trim(), System.Globalization.CultureInfo.InvariantCulture));
                }
                await Task.Delay(300);
                return $"{_window.ActivePane.DescribeColumnWidths()}"
                       + $" | other pane: {_window.InactivePaneFor(scope == "left").DescribeColumnWidths()}"
                       + $" | saved: {string.Join(",", ColumnSpec.CustomWidths.Select(kv => kv.Key + "=" + kv.Value))}";
            }
            case "badges":
                if (arg1 is "on" or "off") _window.ShowFocusBadges(arg1 == "on");
                return _window.DescribeFocusBadges();
            case "tour":
                if (arg1 == "start") _window.Tour.Start();
                else if (arg1 == "next") _window.Tour.Next();
                else if (arg1 == "end") _window.Tour.End();
                return _window.Tour.Describe();
            case "sidebarsection":
                _window.Sidebar.SetSection(arg1, arg2.Trim() != "off");
                return _window.Sidebar.Describe();
            case "activeborder":
            {
                // arg2 is "[frame] [color]". The frame is on only when the first word is exactly
                // "frame", and the color is always the second word. "activeborder 3 frame red"
                // gives width 3, frame on, color red. A color without a frame needs some other
                // first word, as in "activeborder 3 - red".
                var words = arg2.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var settings = _window.Settings.Current;
                settings.ActiveBorderWidth = int.Parse(arg1);
                settings.ActiveBorderFrame = words.Length > 0 && words[0] == "frame";
                // With no second word the color becomes empty.
                settings.ActiveBorderColor = words.Length > 1 ? words[1] : "";
                _window.ApplyActiveBorder();
                return $"border {settings.ActiveBorderWidth} frame={settings.ActiveBorderFrame} color={settings.ActiveBorderColor}";
            }
            case "columnmove":
                if (!Enum.TryParse<ColumnKind>(arg1, true, out var cm)) return "unknown column";
                ColumnSpec.Move(_window.Themes.Current, cm, int.Parse(arg2.Trim()));
                return "order: " + string.Join(",", ColumnSpec.Available(_window.Themes.Current).Select(c => c.Kind));
            case "place":
                _ = _window.OpenPlaceAsync(string.Concat(arg1, arg2.Length > 0 ? " " + arg2 : ""), false);
                return "opened";
            case "stats":
                return Stats();
            default:
                return "unknown command";
        }
    }

    /// <summary>
    /// Builds one line per pane (left first), plus a size line when the list element is a
    /// FrameworkElement, then focus, theme and the Perf summary.
    /// </summary>
    private string Stats()
    {
        var sb = new StringBuilder();
        foreach (var (name, pane) in new[] { ("left", _window.InactivePaneFor(false)), ("right", _window.InactivePaneFor(true)) })
        {
            var m = pane.Model;
            // The tab number is 1-based: the second of three tabs shows 2/3, and no active tab
            // shows 0.
            sb.AppendLine($"{name}: active={pane.IsActivePane} tab={(pane.ActiveTab is null ? -1 : pane.Tabs.ToList().IndexOf(pane.ActiveTab)) + 1}/{pane.Tabs.Count} path={pane.ActiveTab?.Path} items={m?.Count} cursor={m?.CursorIndex} marked={m?.MarkedCount} sort={m?.Sort} filter=\"{m?.Filter}\""
              + $" impl={pane.List.ImplName} offset={pane.List.ScrollOffset:0}/{pane.List.MaxScrollOffset:0} visibleRows={pane.List.VisibleRowCount}");
            if (pane.List.Element is Microsoft.UI.Xaml.FrameworkElement el)
                sb.AppendLine($"  list size {el.ActualWidth:0}x{el.ActualHeight:0}, realized containers: {CountRealized(el)}");
        }
        var focused = _window.Content?.XamlRoot is { } xamlRoot ? FocusManager.GetFocusedElement(xamlRoot) : null;
        sb.AppendLine("focus=" + (focused is null ? "none" : focused.GetType().Name + (focused is FrameworkElement fe && fe.Name.Length > 0 ? "#" + fe.Name : "")));
        sb.AppendLine($"theme={_window.Themes.Current.Def.Id} font={_window.Themes.Current.FontName} {_window.Themes.Current.FontSize}px row={_window.Themes.Current.RowHeight}");
        sb.AppendLine(_window.Perf.Summary());
        return sb.ToString();
    }

    private static int CountRealized(DependencyObject root)
    {
        // A ListView's items panel first, otherwise DeckList's own canvas.
        var listView = FindDescendant<ListView>(root);
        // For a ListView, the realized containers are the children of its items panel.
        if (listView?.ItemsPanelRoot is not null) return listView.ItemsPanelRoot.Children.Count;
        var container = FindDescendant<Canvas>(root);
        if (container is not null)
        {
            // Otherwise the first Canvas inside the first Canvas is counted, or the outer Canvas
            // when it has none inside. -1 means neither was found.
            var page = FindDescendant<Canvas>(container);
            return page?.Children.Count ?? container.Children.Count;
        }
        return -1;
    }

    private static T? FindDescendant<T>(DependencyObject root) where T : DependencyObject
    {
        // Depth-first search in child order. It returns the first match and never the root itself.
        int n = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < n; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T t) return t;
            var deep = FindDescendant<T>(child);
            if (deep is not null) return deep;
        }
        return null;
    }

    /// <summary>
    /// Writes &lt;name&gt;.png into the agent directory and returns its path and pixel size.
    /// </summary>
    private async Task<string> SnapshotAsync(string name)
    {
        var target = _window.Content;
        var rtb = new global::Microsoft.UI.Xaml.Media.Imaging.RenderTargetBitmap();
        // The reported size comes from the rendered bitmap, not from the element's layout size.
        await rtb.RenderAsync(target);
        var pixels = await rtb.GetPixelsAsync();
        var bytes = pixels.ToArray();
        // The rendered pixels are premultiplied BGRA8; they are written as PNG
        // through the system encoder.
        var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        try
        {
            var encoder = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(
                Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId, stream);
            encoder.SetPixelData(
                Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
                Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied,
                (uint)rtb.PixelWidth, (uint)rtb.PixelHeight, 96, 96, bytes);
            await encoder.FlushAsync();

            // The encoded PNG is copied out of the in-memory stream whole and written to disk in
            // one call.
            var png = new byte[stream.Size];
            stream.Seek(0);
            await stream.ReadAsync(png.AsBuffer(), (uint)png.Length,
                Windows.Storage.Streams.InputStreamOptions.None);

            var path = Path.Combine(_dir, name + ".png");
            await File.WriteAllBytesAsync(path, png);
            return $"wrote {path} ({rtb.PixelWidth}x{rtb.PixelHeight})";
        }
        finally
        {
            stream.Dispose();
        }
    }

    /// "ctrl+alt+s" -> (S, {Ctrl, Alt}); keys are case-insensitive.
    private static (VirtualKey, KeyMods) ParseKey(string spec)
    {
        bool ctrl = false, shift = false, alt = false;
        var parts = spec.Split('+');
        // Every piece except the last is a modifier. Unrecognised modifier words are ignored.
        foreach (var m in parts[..^1])
            switch (m.ToLowerInvariant())
            {
                case "ctrl": ctrl = true; break;
                case "shift": shift = true; break;
                case "alt": alt = true; break;
            }
        // The final piece is the key. Named specials map onto their
        // virtual-key codes.
        var keyName = parts[^1];
        var key = keyName.ToLowerInvariant() switch
        {
            "backtick" or "`" => (VirtualKey)192,          // VK_OEM_3
            "period" or "." => (VirtualKey)190,            // VK_OEM_PERIOD
            "*" => VirtualKey.Multiply,                    // numpad *
            "pgdn" => VirtualKey.PageDown,
            "pgup" => VirtualKey.PageUp,
            "backspace" => VirtualKey.Back,
            "comma" or "," => (VirtualKey)188,             // VK_OEM_COMMA
            "slash" or "/" => (VirtualKey)191,             // VK_OEM_2
            "equals" or "plus" or "=" => (VirtualKey)187,  // VK_OEM_PLUS
            // VK_OEM_MINUS
            "minus" => (VirtualKey)189,
            _ when keyName.Length == 1 && char.IsDigit(keyName[0]) => VirtualKey.Number0 + (keyName[0] - '0'),
            _ => Enum.Parse<VirtualKey>(keyName, ignoreCase: true)
        };
        return (key, new KeyMods(ctrl, shift, alt));
    }
}
