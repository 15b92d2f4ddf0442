/*
 * Builds and dispatches the pane's right-click menu and the sidebar's place menu, and holds the
 * shared helpers that file operations lean on: progress text, conflict options, drag-and-drop
 * confirmation, selection handling, pane refresh and result summaries. A menu call yields once to
 * the dispatcher and builds a list of app entries with numeric ids. It then shows the shell menu
 * and brings the window back to the front. Finally it dispatches the pick: tool and plugin id
 * ranges first, then fixed ids, then shell verbs. Menu actions reach the regular operations
 * through WithSelection, which sets _selectionOverride so TryGetSelection returns the menu's
 * targets instead of the pane's marks. Summarize reads _adminResults.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using CaptainsDeck.App.Controls;
using CaptainsDeck.App.Diagnostics;
using CaptainsDeck.App.Interop;
using CaptainsDeck.Core.Models;
using CaptainsDeck.Core.Operations;
using CaptainsDeck.Core.Settings;
using CaptainsDeck.Providers.Archives;
using CaptainsDeck.Plugins;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Windows.Foundation;

namespace CaptainsDeck.App.Operations;

/// <summary>
/// Ties the file machinery to the UI: confirms destructive operations, drives the
/// inline progress record while work is happening, refreshes the panes afterwards
/// and summarises problems. One operation at a time.
/// </summary>
public sealed partial class FileOpsController
{
    /// <summary>
    /// Shows the menu for a right-click in a pane, where item is the entry under the pointer or
    /// null for empty space, and runs whatever the user picks.
    /// </summary>
    public async Task ShowContextMenuAsync(PaneView pane, FrameworkElement anchor, Point point, FileItem? item)
    {
        // Nothing is shown while an operation runs, a dialog is open or the pane has no listing;
        // the click is simply ignored.
        if (_busy || _dialogs.IsOpen || pane.Model is null || pane.ActiveTab is null)
        {
            return;
        }

        // The local folder both anchors the shell menu and stands in as the single name when the
        // menu was opened on empty space.
        var dir = pane.ActiveTab.Provider.GetLocalPath(pane.ActiveTab.Path);

        // A virtual (ftp/sftp/drive) listing has no shell folder to live in, so its
        // background menu is built here instead - it needs none of the local-only
        // plumbing below (no paste, no shell extensions, no verbs).
        if (dir is null)
        {
            ShowLocationMenu(pane, anchor, point, item);
            return;
        }

        // A right-click on the parent entry is treated like one on empty space, so the menu acts
        // on the current folder.
        if (item is { IsParentEntry: true })
        {
            item = null;
        }

        // Waiting for a low-priority dispatcher pass lets queued higher-priority UI work finish
        // before the shell menu takes over; if the enqueue fails no menu is shown.
        var ready = new TaskCompletionSource();
        if (!UiSafe.SafeEnqueue(_dq, DispatcherQueuePriority.Low, () => ready.SetResult()))
        {
            return;
        }
        await ready.Task;

        // Right-clicking a marked item acts on the whole marked set; right-clicking an unmarked
        // item acts on that item alone and ignores the marks.
        var targets = item is null
            ? null
            : (pane.Model.IsMarked(item)
                ? pane.Model.GetOperationTargets().Select(i => i.FullPath).ToList()
                : [item.FullPath]);

        // Captain's Deck's own entries first, then the Explorer-style verbs, then the
        // registered handlers - the same order the shell would give them, with the
        // app's actions where a user looks first.
        var extras = new List<MenuExtra>
        {
            new(MenuCopyPath, targets is { Count: > 1 } ? "Copy paths" : "Copy path")
        };
        if (targets is not null)
        {
            extras.Add(new MenuExtra(MenuCopyName, targets.Count > 1 ? "Copy names" : "Copy name"));
            extras.Add(new MenuExtra(MenuCopyOther, "Copy to other pane"));
            extras.Add(new MenuExtra(MenuMoveOther, "Move to other pane"));
            // The "as…" variants are offered only when exactly one path is targeted.
            if (targets.Count == 1)
            {
                extras.Add(new MenuExtra(MenuCopyAs, "Copy to other pane as…"));
                extras.Add(new MenuExtra(MenuMoveAs, "Move to other pane as…"));
            }
            extras.Add(new MenuExtra(MenuDuplicate, "Duplicate"));
            extras.Add(new MenuExtra(MenuNewFolderWith, "New folder with selection…"));
            // File.Exists filters out folders, so "Extract here" appears when at least one target
            // is an existing file the archive provider recognises.
            if (targets.Any(t => File.Exists(t) && Archives.IsArchive(t)))
            {
                extras.Add(new MenuExtra(MenuExtractHere, "Extract here"));
            }
        }
        else
        {
            extras.Add(new MenuExtra(MenuRefresh, "Refresh"));
        }

        // Set only for a right-click on a single folder; targets cannot be null here because item
        // is non-null.
        var folderTarget = item is { IsDirectory: true } && targets!.Count == 1 ? item.FullPath : null;
        if (folderTarget is not null)
        {
            extras.Add(new MenuExtra(MenuNewTab, "Open in new tab"));
            extras.Add(new MenuExtra(MenuOtherPane, "Open in other pane"));
        }

        // Paste is offered on empty space or on a single folder, and only when the shell clipboard
        // holds files.
        if (targets is null || folderTarget is not null)
        {
            if (ShellClipboard.HasFiles())
            {
                extras.Add(new MenuExtra(MenuPaste, targets is null ? "Paste" : "Paste into folder"));
            }
        }

        // Git actions need a clicked entry, a pane with Git state and exactly one target.
        if (item is not null && pane.Git is not null && targets is { Count: 1 })
        {
            extras.Add(new MenuExtra(MenuGit, "Git…"));
        }

        // Tools: Captain's Deck's own launcher, appended once below the app's entries and
        // browse actions. A tool is always dispatched here - never through the verb path
        // below.
        var toolItems = targets is null ? [] : _window.Tools.ForContextMenu(targets);
        // At most 40 tools are listed, with ids MenuToolFirst + index after a separator of id 0;
        // the dispatch below relies on these ids staying under MenuPluginFirst.
        for (var t = 0; t < toolItems.Count && t < 40; t++)
        {
            if (t == 0)
            {
                extras.Add(new MenuExtra(0, "", true)); // separator
            }
            extras.Add(new MenuExtra(MenuToolFirst + t, toolItems[t].Name));
        }

        // Plugin actions go in their own section, hosted by Captain's Deck: the plugin
        // supplies labels, Captain's Deck decides what they act on and runs them.
        var pluginTargets = targets is null
            ? []
            : (pane.Model.IsMarked(item!)
                ? pane.Model.GetOperationTargets().Where(i => !i.IsParentEntry).ToList()
                : [item!]);
        // Plugins receive FileItem objects rather than paths, chosen the same way as targets but
        // with the parent entry dropped; plugin items have no count limit.
        var pluginItems = _window.PluginsUi.MenuItems(pluginTargets);
        for (var i = 0; i < pluginItems.Count; i++)
        {
            if (i == 0)
            {
                extras.Add(new MenuExtra(0, "", true)); // separator
            }
            extras.Add(new MenuExtra(MenuPluginFirst + i, pluginItems[i].Item.Title));
        }

        var (sx, sy) = ToScreen(anchor, point);

        MenuPick pick;
        try
        {
            // Empty-space menus get the background verb set and item menus the item verb set; a
            // failure from the shell or the file system is logged and shown as an error instead of
            // propagating.
            pick = await ShellContextMenu.ShowAsync(_hwnd, dir, targets, sx, sy, extras,
                targets is null ? s_backgroundVerbs : s_itemVerbs);
        }
        catch (Exception ex) when (ex is COMException or ArgumentException or FileNotFoundException
                                   or DirectoryNotFoundException or UnauthorizedAccessException)
        {
            AppLog.Info($"context menu failed: {ex.GetType().Name} 0x{ex.HResult:X8} {ex.Message}");
            await Error("The menu for this item isn't available.\n" + ex.Message);
            return;
        }

        // The window is brought back and the list refocused before acting, so dialogs and keys
        // that follow land on the app.
        await ReactivateAsync();
        pane.List.FocusList();

        // On empty space names holds just the current folder, so "Copy path" copies the folder's
        // own path.
        var names = targets ?? [dir];

        // The bounds check maps an id back to its tool, e.g. MenuToolFirst + 2 runs toolItems[2];
        // ids outside the list fall through.
        if (pick.ExtraId is >= MenuToolFirst and < MenuPluginFirst && pick.ExtraId - MenuToolFirst < toolItems.Count)
        {
            await _window.Tools.RunAsync(toolItems[pick.ExtraId - MenuToolFirst], names);
            return;
        }
        // pluginTargets is non-null here because it was assigned on every path above.
        if (pick.ExtraId >= MenuPluginFirst && pick.ExtraId - MenuPluginFirst < pluginItems.Count)
        {
            await _window.Plugins.RunMenuItemAsync(pluginItems[pick.ExtraId - MenuPluginFirst], pluginTargets!);
            return;
        }

        // Each app entry returns once handled, so only picks without a known extra id reach the
        // verb switch below.
        switch (pick.ExtraId)
        {
            case MenuCopyPath:
                // Multiple paths are joined one per line with CRLF.
                ShellClipboard.SetText(_hwnd, string.Join("\r\n", names));
                pane.ShowHint(names.Count == 1 ? "Copied path" : $"Copied {names.Count} paths");
                return;
            case MenuCopyName:
                // Trailing backslashes are trimmed first so a folder path such as C:\Data\ yields
                // "Data" rather than an empty name.
                ShellClipboard.SetText(_hwnd, string.Join("\r\n", names.Select(s => Path.GetFileName(s.TrimEnd('\\')))));
                pane.ShowHint(names.Count == 1 ? "Copied name" : $"Copied {names.Count} names");
                return;
            case MenuCopyOther:
                // WithSelection makes the operation act on the menu's targets rather than on
                // whatever is marked in the pane.
                await WithSelection(names, () => CopyOrMoveAsync(move: false));
                return;
            case MenuMoveOther:
                await WithSelection(names, () => CopyOrMoveAsync(move: true));
                return;
            case MenuCopyAs:
                await WithSelection(names, () => TransferAsAsync(move: false));
                return;
            case MenuMoveAs:
                await WithSelection(names, () => TransferAsAsync(move: true));
                return;
            case MenuDuplicate:
                await WithSelection(names, DuplicateAsync);
                return;
            case MenuNewFolderWith:
                await WithSelection(names, NewFolderWithSelectionAsync);
                return;
            case MenuExtractHere:
                await WithSelection(names, ExtractHereAsync);
                return;
            case MenuRefresh:
                // The refresh tries to keep the cursor on the same name, falling back to its old
                // index.
                await RefreshPane(pane, pane.Model?.CursorItem?.Name, pane.Model?.CursorIndex ?? 0);
                return;
            case MenuNewTab:
                await pane.NewTabAsync(folderTarget);
                return;
            case MenuOtherPane:
                // folderTarget is non-null here because this entry is only added when it is set.
                await _window.InactivePane.NavigateAsync(folderTarget!);
                return;
            case MenuGit:
                await _window.GitPanel.CursorActionsAsync();
                return;
            case MenuPaste:
                if (targets is null)
                {
                    await PasteAsync();
                }
                else
                {
                    await PasteIntoAsync(folderTarget);
                }
                return;
            default:
                break;
        }

        // Shell verbs the pick reports are carried out by the app's own operations; any other verb
        // leaves this switch with nothing done.
        switch (pick.Verb)
        {
            case "paste":
                if (targets is null)
                {
                    await PasteAsync();
                }
                else
                {
                    // A paste verb on a non-folder item pastes into the current folder.
                    await PasteIntoAsync(folderTarget ?? dir);
                }
                break;
            case "rename":
                await RenameAsync();
                break;
            case "delete":
                // Holding Shift at the moment of the pick selects a permanent delete.
                await WithSelection(names, () => DeleteAsync(permanently: pick.ShiftDown));
                break;
            case "copy":
                await WithSelection(names, () => CopyToClipboardAsync(cut: false));
                break;
            case "cut":
                await WithSelection(names, () => CopyToClipboardAsync(cut: true));
                break;
            // "open" does nothing for an empty-space menu.
            case "open":
                if (item is not null)
                {
                    await pane.OpenAsync(item);
                }
                break;
        }
    }

    /// <summary>
    /// Puts a right-click menu up for a sidebar place: the shell's own menu for it,
    /// plus opening in a new tab or the other pane when the place is a drive.
    /// </summary>
    public async Task ShowPlaceMenuAsync(FrameworkElement anchor, Point point, string path)
    {
        // Shows the shell menu for a sidebar place at the pointer, adds new-tab and other-pane
        // entries for drives, then refreshes the recycle bin entry whatever was picked.
        if (_busy || _dialogs.IsOpen)
        {
            return;
        }

        var ready = new TaskCompletionSource();
        if (!UiSafe.SafeEnqueue(_dq, DispatcherQueuePriority.Low, () => ready.SetResult()))
        {
            return;
        }
        await ready.Task;

        // A drive is exactly three characters with a colon second, e.g. "D:\"; "D:" or "D:\Data"
        // are not.
        var isDrive = path.Length == 3 && path[1] == ':';
        var extras = isDrive
            ? new List<MenuExtra>
            {
                new(MenuNewTab, "Open in new tab"),
                new(MenuOtherPane, "Open in other pane"),
            }
            : new List<MenuExtra>();

        var (sx, sy) = ToScreen(anchor, point);
        MenuPick pick;
        try
        {
            // Drives are their own folder; any other place is given the user profile as its
            // folder. No verb set is passed.
            pick = await ShellContextMenu.ShowAsync(_hwnd,
                isDrive ? path : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                [path], sx, sy, extras, new HashSet<string>());
        }
        catch (Exception ex) when (ex is COMException or ArgumentException or FileNotFoundException
                                   or DirectoryNotFoundException or UnauthorizedAccessException)
        {
            // Unlike the pane menu, a failure here is only logged and no dialog appears.
            AppLog.Info($"place menu failed: {ex.GetType().Name} 0x{ex.HResult:X8} {ex.Message}");
            return;
        }

        await ReactivateAsync();
        // Only the two drive entries are acted on here; other picks get no handling beyond the
        // refresh below.
        switch (pick.ExtraId)
        {
            case MenuNewTab:
                await _window.ActivePane.NewTabAsync(path);
                break;
            case MenuOtherPane:
                await _window.InactivePane.NavigateAsync(path);
                break;
        }

        // Whatever the bin's own menu did - emptying, restoring into place - the
        // entry's state is now uncertain, so take a fresh look.
        _window.Sidebar.RefreshRecycleBin();
        // A second refresh 1.5 seconds later catches changes that land after the menu closes; the
        // continuation runs off the UI thread, so the sidebar work is queued back onto the
        // dispatcher.
        _ = Task.Delay(1500).ContinueWith(_ => UiSafe.SafeEnqueue(_dq, () =>
        {
            _window.Sidebar.RefreshRecycleBin();
            _window.Sidebar.Rebuild();
        }));
    }

    /// <summary>
    /// Brings Captain's Deck back to the foreground once the shell menu has gone, and
    /// waits briefly for the window to report itself active before going on.
    /// </summary>
    private async Task ReactivateAsync()
    {
        // Completed by the Activated handler for any activation state other than Deactivated.
        var active = new TaskCompletionSource();
        void OnActivated(object? sender, WindowActivatedEventArgs e)
        {
            if (e.WindowActivationState != WindowActivationState.Deactivated)
            {
                active.TrySetResult();
            }
        }
        _window.Activated += OnActivated;
        try
        {
            // If another window holds the foreground, activation is requested and awaited for up
            // to 400 ms; otherwise a short 60 ms wait is enough. Neither wait fails on timeout.
            if (GetForegroundWindow() != _hwnd)
            {
                _window.Activate();
                await Task.WhenAny(active.Task, Task.Delay(400));
            }
            else
            {
                await Task.WhenAny(active.Task, Task.Delay(60));
            }
            // The yield gives pending UI work one more turn before the caller continues.
            await Task.Yield();
        }
        finally
        {
            // Unsubscribing in finally keeps handlers from piling up across repeated menus.
            _window.Activated -= OnActivated;
        }
    }

    /// <summary>
    /// Paste into a chosen folder - the folder the menu was opened on, or the pane's
    /// own listing when the menu was opened on empty space.
    /// </summary>
    private async Task PasteIntoAsync(string? target)
    {
        (List<string> Files, bool Cut)? clip;
        try
        {
            // Reading the clipboard can throw IOException, which is shown as an error instead of
            // propagating.
            clip = ShellClipboard.GetFiles(_hwnd);
        }
        catch (IOException e)
        {
            await Error(e.Message);
            return;
        }
        // A clipboard with no file list, or an empty one, ends the paste quietly.
        if (clip is not ({ Count: > 0 } sources, var cut))
        {
            return;
        }
        var result = await TransferAsync(sources, target, cut);
        // After a cut is transferred without cancellation the clipboard is cleared so the same
        // files are not pasted again; a failure to clear is ignored.
        if (cut && result is not null && !result.Cancelled)
        {
            try
            {
                ShellClipboard.Clear(_hwnd);
            }
            catch (IOException) { }
        }
    }

    /// <summary>
    /// The anchor's point in screen pixels. WinUI's pointer point is relative to the
    /// element that raised it; the shell menu wants screen pixels.
    /// </summary>
    private (int X, int Y) ToScreen(FrameworkElement anchor, Point point)
    {
        // TransformToVisual(null) gives the point in window content units, which the rasterization
        // scale turns into physical pixels; e.g. (100, 50) at scale 1.5 becomes (150, 75), and
        // ClientToScreen then adds the window's screen origin.
        var p = anchor.TransformToVisual(null).TransformPoint(point);
        // A detached element with no XamlRoot is treated as scale 1.
        var scale = anchor.XamlRoot?.RasterizationScale ?? 1.0;
        var local = new NativePoint { X = (int)Math.Round(p.X * scale), Y = (int)Math.Round(p.Y * scale) };
        ClientToScreen(_hwnd, ref local);
        return (local.X, local.Y);
    }

    /// <summary>
    /// Turns an operation snapshot into the progress box's text and fractions; elapsed, when given,
    /// is added as a time taken.
    /// </summary>
    private static void UpdateProgress(DialogHost.ProgressBox box, OperationSnapshot s, string? target, TimeSpan? elapsed = null)
    {
        var inv = CultureInfo.InvariantCulture;
        // During scanning the current path is prefixed with "Scanning".
        var current = s.Phase != OperationPhase.Scanning ? s.CurrentPath ?? "" : "Scanning " + s.CurrentPath;
        var to = target is not null ? "  to " + target : "";
        // The per-file fraction is 0 when the current file's size is unknown or zero.
        var fileFraction = s.CurrentFileSize > 0 ? (double)s.CurrentFileDone / s.CurrentFileSize : 0;
        var speed = s.BytesPerSecond > 0 ? "  ·  " + Formatting.FormatSize((long)s.BytesPerSecond) + "/s" : "";
        var left = "";
        // Time left is remaining bytes divided by the current rate, e.g. 600 MB at 10 MB/s gives
        // 60 s, shown as "1:00 left"; hour-long spans switch to h:mm:ss.
        if (s.BytesPerSecond > 0 && s.TotalBytes > s.DoneBytes)
        {
            var remaining = TimeSpan.FromSeconds((s.TotalBytes - s.DoneBytes) / s.BytesPerSecond);
            left = "  ·  " + (remaining.TotalHours >= 1 ? remaining.ToString(@"h\:mm\:ss", inv) : remaining.ToString(@"m\:ss", inv)) + " left";
        }
        var took = elapsed is { } e
            ? "  ·  " + (e.TotalHours >= 1 ? e.ToString(@"h\:mm\:ss", inv) : e.ToString(@"m\:ss", inv))
            : "";
        // With a known byte total the line shows files, bytes, time, speed and time left; without
        // one it shows only item counts and time taken.
        var detail = s.TotalBytes > 0
            ? $"{s.DoneFiles:#,0} of {s.TotalFiles:#,0} files  ·  {Formatting.FormatSize(s.DoneBytes)} of {Formatting.FormatSize(s.TotalBytes)}{took}{speed}{left}"
            : $"{s.DoneFiles:#,0} of {s.TotalFiles:#,0} items{took}";
        // The last argument is true only for a current file above 4 MiB (4,194,304 bytes).
        box.Update(current, to, fileFraction, s.Fraction, detail, s.CurrentFileSize > 4 * 1024 * 1024);
    }

    /// <summary>
    /// Builds transfer options from settings, clamping the stored integers into range so an
    /// out-of-range value such as 7 becomes 4 and retries stay within 0 to 10.
    /// </summary>
    private TransferOptions TransferOptions()
    {
        var settings = _window.Settings.Current;
        return new TransferOptions
        {
            Files = (ConflictPolicy)Math.Clamp(settings.FileConflictPolicy, 0, 4),
            Folders = (FolderConflictPolicy)Math.Clamp(settings.FolderConflictPolicy, 0, 4),
            AutoRetries = Math.Clamp(settings.AutoRetries, 0, 10),
        };
    }

    /// <summary>
    /// Copies or moves dropped paths into targetDir, asking first when the setting requires it;
    /// returns null when nothing was done.
    /// </summary>
    public async Task<OperationResult?> DropAsync(IReadOnlyList<string> sources, string targetDir, bool move)
    {
        if (sources.Count == 0)
        {
            return null;
        }

        if (_window.Settings.Current.ConfirmDragDrop)
        {
            var verb = move ? "Move" : "Copy";
            var answer = await _dialogs.ShowAsync(new DialogSpec(verb, $"{verb} {Describe(sources)} to:\n  {targetDir}")
            {
                Buttons = [verb, "Cancel"],
                CancelButton = 1,
            });
            // Button 0 is the verb; Cancel or any other way of closing the dialog abandons the
            // drop.
            if (answer.Button != 0)
            {
                return null;
            }
        }

        return await TransferAsync(sources, targetDir, move);
    }

    /// <summary>
    /// Runs work on the dispatcher and passes its result or exception to the returned task;
    /// continuations run asynchronously so awaiting code does not resume inside the UI callback.
    /// </summary>
    private Task<T> OnUi<T>(Func<Task<T>> work)
    {
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        UiSafe.SafeEnqueue(_dq, async () =>
        {
            try
            {
                tcs.SetResult(await work());
            }
            catch (Exception e)
            {
                tcs.SetException(e);
            }
        });
        return tcs.Task;
    }

    private async Task WithSelection(IReadOnlyList<string> sources, Func<Task> action)
    {
        // TryGetSelection reads this override; clearing it in finally, even on failure, lets later
        // operations use the pane's marks again.
        _selectionOverride = sources;
        try
        {
            await action();
        }
        finally
        {
            _selectionOverride = null;
        }
    }

    /// <summary>
    /// Gathers what an operation acts on in the active pane: the override if set, otherwise the
    /// pane's operation targets. It returns false when busy, when the listing has no local path or
    /// when there is nothing to act on.
    /// </summary>
    private bool TryGetSelection(out PaneView pane, out IReadOnlyList<string> sources, out string sourceDir)
    {
        pane = _window.ActivePane;
        sources = [];
        sourceDir = "";
        if (_busy || pane.Model is null || pane.ActiveTab is null)
        {
            return false;
        }

        var local = pane.ActiveTab.Provider.GetLocalPath(pane.ActiveTab.Path);
        if (local is null)
        {
            // The error dialog is started without waiting; a JsProvider supplies its own message.
            _ = Error(pane.ActiveTab.Provider is JsProvider js ? js.ReadOnlyMessage : "File operations work on local drives for now.");
            return false;
        }

        sourceDir = local;
        sources = _selectionOverride ?? pane.Model.GetOperationTargets().Select(i => i.FullPath).ToList();
        return sources.Count > 0;
    }

    /// <summary>
    /// Names a single source in quotes, otherwise counts folders and files, e.g. three files and
    /// two folders give "3 files and 2 folders". Folders are found with Directory.Exists, so any
    /// path that is not an existing folder counts as a file.
    /// </summary>
    private static string Describe(IReadOnlyList<string> sources)
    {
        if (sources.Count == 1)
        {
            return "'" + Path.GetFileName(sources[0]) + "'";
        }

        var folders = sources.Count(Directory.Exists);
        var files = sources.Count - folders;
        var parts = new List<string>();
        if (files > 0)
        {
            parts.Add(files == 1 ? "1 file" : $"{files:#,0} files");
        }
        if (folders > 0)
        {
            parts.Add(folders == 1 ? "1 folder" : $"{folders:#,0} folders");
        }
        return string.Join(" and ", parts);
    }

    private async Task RefreshPaneShowing(string directory, string? focusPath = null)
    {
        // Every pane whose current local folder matches, ignoring case, is refreshed, the inactive
        // pane first; focus goes to focusPath's file name when one is given.
        foreach (var p in new[] { _window.InactivePane, _window.ActivePane })
        {
            if (p.ActiveTab is not null
                && string.Equals(p.ActiveTab.Provider.GetLocalPath(p.ActiveTab.Path), directory, StringComparison.OrdinalIgnoreCase))
            {
                await RefreshPane(p, focusPath is null ? null : Path.GetFileName(focusPath), p.Model?.CursorIndex ?? 0);
            }
        }
    }

    /// <summary>
    /// A pane without an active tab needs no refresh, so a completed task is returned.
    /// </summary>
    private static Task RefreshPane(PaneView pane, string? focusName, int fallbackIndex) =>
        pane.ActiveTab?.RefreshAsync(focusName, fallbackIndex) ?? Task.CompletedTask;

    /// <summary>
    /// Reports how an operation ended: a sound in the retro theme, a hint for rule-skipped items
    /// and a dialog listing errors, with an administrator retry when asAdmin is given and allowed.
    /// </summary>
    private async Task Summarize(OperationResult r, string verb, Func<Task>? asAdmin = null)
    {
        // A result listed in _adminResults is taken out of the set and gets no summary; only
        // asAdmin runs, if given.
        if (_adminResults.Remove(r))
        {
            if (asAdmin is not null)
            {
                await asAdmin();
            }
            return;
        }

        if (!r.Cancelled && _window.Themes.Current.IsRetro)
        {
            // Errors take precedence over the operation's sound; otherwise the verb's prefix,
            // compared ordinally, chooses Move, Delete or Copy.
            RetroSounds.Play(r.Errors.Count > 0 ? RetroSounds.Kind.Error
                : verb.StartsWith("Move", StringComparison.Ordinal) ? RetroSounds.Kind.Move
                : verb.StartsWith("Delete", StringComparison.Ordinal) ? RetroSounds.Kind.Delete
                : RetroSounds.Kind.Copy);
        }

        if (r.SkippedByRule > 0)
        {
            // The skipped-items hint appears even when the operation was cancelled or had errors.
            _window.ActivePane.ShowHint($"Skipped {r.SkippedByRule:#,0} existing item{(r.SkippedByRule == 1 ? "" : "s")}");
        }

        if (r.Cancelled || r.Errors.Count == 0)
        {
            return;
        }

        // At most six errors are listed, with a line for the rest, e.g. nine errors give six lines
        // and "…and 3 more"; an error with an empty path shows just its message.
        var lines = r.Errors.Take(6).Select(e => "  " + (e.Item1.Length > 0 ? Path.GetFileName(e.Item1) + ": " : "") + e.Item2);
        var more = r.Errors.Count > 6 ? $"\n  …and {r.Errors.Count - 6} more" : "";
        // The retry is offered only when a retry action exists, access was denied, administrator
        // use is allowed in settings and the licence is Pro.
        var offer = asAdmin is not null && r.AccessDenied && _window.Settings.Current.AllowAdmin && _window.License.IsPro;

        // With the retry offered, OK is both the cancel and the default button, so Enter or Escape
        // does not elevate.
        var answer = await _dialogs.ShowAsync(new DialogSpec(verb,
            $"Finished with {r.Errors.Count} problem{(r.Errors.Count == 1 ? "" : "s")}:\n{string.Join('\n', lines)}{more}"
            + (offer ? "\n\nWindows denied access. You can run it again with administrator rights." : ""))
        {
            Buttons = offer ? new[] { "Retry as administrator", "OK" } : new[] { "OK" },
            CancelButton = offer ? 1 : 0,
            DefaultButton = offer ? 1 : 0,
            Danger = true,
        });

        if (offer && answer.Button == 0)
        {
            await asAdmin!();
        }
    }

    /// <summary>
    /// Shows a single-button error dialog titled with the app's name.
    /// </summary>
    private Task Error(string message) =>
        _dialogs.ShowAsync(new DialogSpec("Captain's Deck", message) { Buttons = ["OK"], Danger = true });
}
