/*
 * Runs the commands that work on the active pane's selection: the Windows property sheet, marking
 * by name pattern, duplicate, new folder with selection, "Copy as"/"Move as", and copies or moves
 * to and from servers. Most of them follow the same sequence. They refuse the cases they can't
 * handle, take the selection through TryGetSelection, and ask for a name or target in a dialog.
 * Then they run the engine through RunAsync, record the transfer with RememberTransfer, clear
 * marks on success, refresh the panes and call Summarize. Server downloads go into a temporary
 * folder first, then go through the ordinary local copy into the chosen folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CaptainsDeck.App.Controls;
using CaptainsDeck.App.Interop;
using CaptainsDeck.Core.Models;
using CaptainsDeck.Core.Operations;
using CaptainsDeck.Core.Panes;
using CaptainsDeck.Core.Settings;
using CaptainsDeck.Providers.Local;
using CaptainsDeck.Providers.Remote;

namespace CaptainsDeck.App.Operations;

public sealed partial class FileOpsController
{
    /// <summary>Windows' property sheet for what's selected — the same dialog Explorer shows, so
    /// summaries, timestamps, attributes, sharing and the rest are none of our code.</summary>
    public void ShowProperties()
    {
        // Properties always follow the active pane, whatever pane the command came from.
        PaneView pane = _window.ActivePane;
        if (pane.ActiveTab is not { } t) return;
        FileItem? cursor = pane.Model?.CursorItem;
        // Several marked items, all local → properties for the whole set, the way Explorer does.
        if (pane.Model is { MarkedCount: > 1 } model && t.Provider.GetLocalPath(t.Path) is string folder)
        {
            // Marked items that no longer exist on disk are dropped. The group sheet is used only
            // if at least two remain; with three marked and one gone, two remain and the group
            // sheet opens. With one left, the cursor item is used below.
            var paths = model.Marked.Select(i => i.FullPath)
                .Where(p => File.Exists(p) || Directory.Exists(p)).ToList();
            // Discarded task: ShowManyAsync reports its own failure as a hint.
            if (paths.Count > 1) { _ = ShowManyAsync(folder, paths); return; }
        }
        // With no cursor item or the ".." entry, the sheet is for the tab's own folder. Otherwise
        // the cursor's FullPath is used only when the provider can map it to a local path.
        string? path = cursor is null || cursor.IsParentEntry
            ? t.Provider.GetLocalPath(t.Path)
            : t.Provider.GetLocalPath(cursor.FullPath) is null ? null : cursor.FullPath;
        // Covers both unmapped items and local paths that have since disappeared.
        if (path is null || (!File.Exists(path) && !Directory.Exists(path)))
        {
            pane.ShowHint("Properties are available for local files and folders");
            return;
        }
        // A false return means the shell couldn't open the sheet.
        if (!SHObjectProperties(_hwnd, 2 /* SHOP_FILEPATH */, path, null))
            pane.ShowHint("Windows couldn't show the properties");
    }

    /// <summary>Windows' property sheet for several items at once, through the shell's "properties" verb.</summary>
    private async Task ShowManyAsync(string folder, List<string> items)
    {
        // The hint goes to whichever pane is active when the verb finishes.
        if (!await ShellContextMenu.InvokeVerbAsync(_hwnd, folder, items, "properties"))
            _window.ActivePane.ShowHint("Windows couldn't show the properties");
    }

    public async Task SelectByPatternAsync(bool select)
    {
        PaneView pane = _window.ActivePane;
        FileListModel? model = pane.Model;
        // Nothing runs while another operation is in progress or when the pane has no list.
        if (_busy || model is null) return;

        AppSettings s = _window.Settings.Current;
        string title = select ? "Select" : "Deselect";
        // The input starts with the most recent pattern, or "*" when the history is empty.
        DialogResult result = await _dialogs.ShowAsync(new DialogSpec(
            title + " by pattern",
            title + " the names that match. * and ? are wildcards; several patterns with ; between them:\n" +
            "  *.jpg;*.png      report*      .txt")
        {
            Input = s.SelectPatterns.FirstOrDefault() ?? "*",
            Buttons = new[] { title, "Cancel" }, CancelButton = 1,
            CheckBox = "Folders too (Ctrl+Space)", Checked = s.SelectPatternFolders,
            History = s.SelectPatterns
        });
        // Button 0 is the confirm button; Cancel, or an input of only spaces, changes nothing.
        if (result.Button != 0 || string.IsNullOrWhiteSpace(result.Input)) return;

        string text = result.Input.Trim();
        var pattern = CaptainsDeck.Core.Text.NamePattern.Parse(text);
        // A pattern that parses to nothing returns before any marks change, and the history is
        // left alone.
        if (pattern.IsEmpty) return;
        bool includeFolders = result.Checked;

        // Folders take part only when the checkbox was ticked. The hint below reads the returned
        // count as the number of items matched.
        int count = model.MarkMatching(i => (includeFolders || !i.IsDirectory) && pattern.IsMatch(i.Name), select);

        // The history is kept most-recent-first, without case-insensitive duplicates, and holds at
        // most 12 entries. For example, entering "*.JPG" while "*.jpg" sits fourth removes the old
        // entry and puts "*.JPG" first.
        s.SelectPatterns.RemoveAll(p => p.Equals(text, StringComparison.OrdinalIgnoreCase));
        s.SelectPatterns.Insert(0, text);
        if (s.SelectPatterns.Count > 12) s.SelectPatterns.RemoveRange(12, s.SelectPatterns.Count - 12);
        s.SelectPatternFolders = includeFolders;
        _window.Settings.SaveSoon();

        // The count is formatted with thousands separators, and "item" becomes "items" for any
        // count other than 1.
        pane.ShowHint(count == 0
            ? "Nothing " + (select ? "new " : "") + "matched " + text
            : $"{(select ? "Selected" : "Deselected")} {count:#,0} item{(count == 1 ? "" : "s")} ({model.MarkedCount:#,0} marked now)", true);
    }

    /// <summary>
    /// The engine reads this flag for later copies.
    /// </summary>
    public void SetResumeCopies(bool on) => _fs.ResumeInterrupted = on;

    /// <summary>Copies the selection into its own folder, next to the originals.</summary>
    public async Task DuplicateAsync()
    {
        if (IsRemote(_window.ActivePane))
        {
            await Error("Duplicate works on local drives. On a server, copy to the other pane and back.");
            return;
        }
        if (!TryGetSelection(out PaneView pane, out IReadOnlyList<string> sources, out string sourceDir)) return;
        // Copies into the folder the sources came from, so the engine has to produce new names for
        // the copies.
        OperationResult? result = await RunAsync("Copying", sourceDir,
            e => e.CopyAsync(sources, sourceDir, Cts.Token), sources, "Duplicate");
        if (result is null) return;
        RememberTransfer("Duplicate", false, result, null);
        // On a partial failure the marks stay, so the same set can be tried again.
        if (result.Succeeded) pane.Model?.ClearMarks();
        string? first = result.TopLevelTargets.FirstOrDefault();
        // The cursor lands on the first new copy when there is one; otherwise it stays at its old
        // index.
        await RefreshPane(pane, first is null ? null : Path.GetFileName(first), pane.Model?.CursorIndex ?? 0);
        await Summarize(result, "Duplicate");
    }

    /// <summary>Makes a folder in the source folder and moves the selection into it, as one undoable
    /// step; a move that needs an administrator is offered the same retry a plain Move gets.</summary>
    public async Task NewFolderWithSelectionAsync()
    {
        if (IsRemote(_window.ActivePane))
        {
            await Error("New folder with selection works on local drives.");
            return;
        }
        if (!TryGetSelection(out PaneView pane, out IReadOnlyList<string> sources, out string sourceDir)) return;

        DialogResult name = await _dialogs.ShowAsync(new DialogSpec(
            "New folder with selection",
            "Move " + Describe(sources) + " into a new folder named:")
        {
            Input = "New folder", Buttons = ["Create and move", "Cancel"], CancelButton = 1
        });
        if (name.Button != 0 || string.IsNullOrWhiteSpace(name.Input)) return;

        string made;
        // The engine's returned path is used from here on, not the typed name. Bad names and
        // file-system errors are shown, and nothing is moved.
        try { made = FileOperationEngine.CreateDirectory(_fs, sourceDir, name.Input.Trim()); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        { await Error(ex.Message); return; }
        _adminOffer = true;

        OperationResult? result = await RunAsync("Moving", made, e => e.MoveAsync(sources, made, Cts.Token), sources);
        if (result is null) return;
        // The extra NewFolder undo step lets undo remove the created folder as well as reverse the
        // move.
        RememberTransfer("New folder '" + Path.GetFileName(made) + "' with", true, result,
            [new UndoStep(UndoKind.NewFolder, "", made)]);
        if (result.Succeeded) pane.Model?.ClearMarks();
        // Takes the first path segment under sourceDir. For C:\a and C:\a\Box that is "Box", so
        // the cursor lands on the new folder.
        string keep = Path.GetRelativePath(sourceDir, made).Split(Path.DirectorySeparatorChar)[0];
        await RefreshPane(pane, keep, pane.Model?.CursorIndex ?? 0);
        // Summarize receives a retry that repeats the same move elevated, with both folders passed
        // along.
        await Summarize(result, "Move", () => RunAsAdminAsync("Moving", made,
            e => e.MoveAsync(sources, made, Cts.Token), sources, "Move", new[] { made, sourceDir }));
    }

    /// <summary>Copy as / Move as: one item, under a new name, into the other panel's folder.</summary>
    public async Task TransferAsAsync(bool move)
    {
        // Archives are refused too, even though they may look local.
        if (IsRemote(_window.ActivePane) || IsRemote(_window.InactivePane) ||
            _window.ActivePane.ActiveTab?.Provider is Providers.Archives.ArchiveProviderBase)
        {
            await Error("\"" + ((move ? "Move" : "Copy")) + " as\" works between local folders.");
            return;
        }
        if (AdminModeActive)
        {
            await Error("\"" + ((move ? "Move" : "Copy")) + " as\" isn't available in administrator mode. Copy first, then rename (F2).");
            return;
        }
        if (!TryGetSelection(out PaneView pane, out IReadOnlyList<string> sources, out string sourceDir)) return;
        // Copy as and Move as rename during the transfer, so more than one source has no single
        // new name.
        if (sources.Count != 1)
        {
            await Error("\"" + ((move ? "Move" : "Copy")) + " as\" takes one item. Clear the marks (Ctrl+Shift+A) and put the cursor on it.");
            return;
        }
        // When the other pane has no local folder, the item goes next to the original.
        string targetDir = _window.InactivePane.ActiveTab?.Provider.GetLocalPath(_window.InactivePane.ActiveTab.Path) ?? sourceDir;
        // Trimming a trailing backslash keeps a folder path from yielding an empty name.
        string oldName = Path.GetFileName(sources[0].TrimEnd('\\'));
        // Files get their extension left out of the preselection; folders are selected whole. For
        // "report.txt" that is 10 − 4 = 6 characters, "report".
        string suffix = Directory.Exists(sources[0]) ? "" : Path.GetExtension(oldName);
        DialogResult name = await _dialogs.ShowAsync(new DialogSpec(
            ((move ? "Move" : "Copy")) + " as",
            $"{((move ? "Move" : "Copy"))} '{oldName}' to {targetDir} as:")
        {
            Input = oldName, InputSelectLength = oldName.Length - suffix.Length,
            Buttons = [((move ? "Move" : "Copy")), "Cancel"], CancelButton = 1
        });
        if (name.Button != 0 || string.IsNullOrWhiteSpace(name.Input)) return;
        string newName = name.Input.Trim();
        // The new name has to be a single name, without separators.
        try { FileOperationEngine.ValidateName(newName, allowSeparators: false); }
        catch (ArgumentException ex) { await Error(ex.Message); return; }

        OperationResult? result = await RunAsync(move ? "Moving" : "Copying", targetDir,
            e => ((FileOperationEngine)e).TransferAsAsync(sources[0], targetDir, newName, move, Cts.Token), sources);
        if (result is null) return;
        RememberTransfer(((move ? "Move" : "Copy")), move, result, null);
        if (result.Succeeded) pane.Model?.ClearMarks();
        await RefreshPaneShowing(targetDir, result.TopLevelTargets.FirstOrDefault());
        // The source pane is refreshed only after a move, because a copy leaves it unchanged.
        if (move) await RefreshPane(pane, null, pane.Model?.CursorIndex ?? 0);
        await Summarize(result, ((move ? "Move" : "Copy")));
    }


    /// <summary>The user's own retry setting, as the provider wants it; zero or less means off.</summary>
    private RetryOptions? ServerRetry()
    {
        AppSettings s = _window.Settings.Current;
        // Zero or negative turns retries off. Larger values are capped, so 25 becomes 10 attempts.
        if (s.AutoRetries <= 0) return null;
        return new RetryOptions(Math.Clamp(s.AutoRetries, 1, 10), s.ResumeCopies)
        {
            // Trace log only what helps — which file, which attempt, the exception.
            Retrying = (file, attempt, ex) =>
                CaptainsDeck.App.Diagnostics.AppLog.Info(
                    $"Server transfer of {file}: trying again ({attempt}) after {ex.GetType().Name}: {ex.Message}")
        };
    }

    private static bool IsRemote(PaneView p) => p.ActiveTab?.Provider is RemoteProvider;

    /// <summary>Copy or move when either panel shows a server; false when both are local and the
    /// ordinary local operation should run instead.</summary>
    private async Task<bool> TryRemoteTransferAsync(bool move)
    {
        PaneView src = _window.ActivePane;
        PaneView dst = _window.InactivePane;
        // Returns false only when neither pane is a server, letting the local operation run.
        if (!IsRemote(src) && !IsRemote(dst)) return false;
        // Returning true while busy or listless stops the local operation from running too.
        if (_busy || src.Model is null) return true;

        List<FileItem> items = src.Model.GetOperationTargets().Where(i => !i.IsParentEntry).ToList();
        // An override list replaces the pane's targets, matched to full paths without regard to
        // case.
        if (_selectionOverride is not null)
            items = src.Model.ItemsArray
                .Where(i => !i.IsParentEntry && _selectionOverride.Contains(i.FullPath, StringComparer.OrdinalIgnoreCase))
                .ToList();
        if (items.Count == 0) return true;

        if (move)
        {
            // Both panes on the same server endpoint (the first part of SplitPath) means the move
            // happens on the server itself.
            if (IsRemote(src) && IsRemote(dst) &&
                string.Equals(RemoteEndpoint.SplitPath(src.ActiveTab!.Path).Item1,
                    RemoteEndpoint.SplitPath(dst.ActiveTab!.Path).Item1, StringComparison.OrdinalIgnoreCase))
            {
                await MoveRemoteToInactivePaneAsync(src, dst, items);
                return true;
            }
            if (IsRemote(src) && IsRemote(dst)) await ServerToServerAsync(src, items, dst, true);
            else if (IsRemote(src)) await DownloadAsync(src, items, dst, true);
            else await UploadAsync(src, items, dst, true);
            return true;
        }

        // A copy within one server is tried first. If CopyOnServerAsync returns false, the copy
        // falls through to the general paths below.
        if (SameServer(src, dst) && await CopyOnServerAsync(src, items, dst)) return true;
        if (IsRemote(src) && IsRemote(dst))
        {
            await ServerToServerAsync(src, items, dst, false);
            return true;
        }
        if (IsRemote(src)) await DownloadAsync(src, items, dst, false);
        else await UploadAsync(src, items, dst, false);
        return true;
    }

    /// <summary>"1.2 MB plus 3 folders": the file bytes and the folder count of what's about to travel.</summary>
    private static string ServerTotals(IReadOnlyList<FileItem> items)
    {
        // Folder sizes aren't counted; folders only add to the count.
        long bytes = items.Where(i => !i.IsDirectory).Sum(i => i.Size);
        int files = items.Count(i => !i.IsDirectory);
        int folders = items.Count(i => i.IsDirectory);
        string size = files == 0 ? "" : Formatting.FormatSize(bytes);
        string dirs = folders switch
        {
            0 => "",
            1 => "1 folder",
            _ => $"{folders} folders"
        };
        // Two files and three folders give "<size> plus 3 folders"; with no files it is just "3
        // folders".
        return size.Length > 0 && dirs.Length > 0 ? size + " plus " + dirs : size + dirs;
    }

    private async Task DownloadAsync(PaneView src, List<FileItem> items, PaneView dst, bool move = false)
    {
        // Where the local side goes by default: the other panel's folder.
        string? targetDir = dst.ActiveTab?.Provider.GetLocalPath(dst.ActiveTab.Path);
        string what = items.Count == 1 ? "'" + items[0].Name + "'" : $"{items.Count} items";
        DialogResult result = await _dialogs.ShowAsync(new DialogSpec(
            move ? "Move" : "Download",
            (move ? $"Move {what} ({ServerTotals(items)}) from the server to " : $"Download {what} ({ServerTotals(items)}) to") +
            (move ? "(downloaded first; removed from the server only when all arrived):" : ":"))
        { Input = targetDir ?? "", Buttons = new[] { move ? "Move" : "Download", "Cancel" }, CancelButton = 1 });
        if (result.Button != 0 || string.IsNullOrWhiteSpace(result.Input)) return;
        // Surrounding quotes are removed, so a pasted quoted path still works.
        string target = result.Input.Trim().Trim('"');
        // A relative path is refused before anything is downloaded.
        if (!Path.IsPathRooted(target))
        {
            await Error("Give a full local folder path to download to.");
            return;
        }

        // The temporary folder is removed in the finally block on every exit path, including
        // cancellation.
        string temp = NewTempDir("download");
        try
        {
            // A single session, taken from the first item, serves the whole batch.
            IRemoteSession session = RemoteProvider.SessionFor(items[0].FullPath);
            var leftOut = new Dictionary<FileItem, List<string>>();
            var flow = new Flow();
            List<string>? tops = await RunRemoteAsync("Downloading", (report, ct) =>
            {
                using TransferConnection c = RemoteSessions.ForTransfer(session, ct);
                var tops = new List<string>();
                foreach (FileItem it in items)
                {
                    // Item2 is the path on the server, without the endpoint part.
                    string source = RemoteEndpoint.SplitPath(it.FullPath).Item2;
                    string destination = RemoteNames.LocalChild(temp, it.Name);
                    var failed = new List<string>();
                    // Files that can't be fetched are collected in failed instead of stopping the
                    // tree, and each item gets its own retry settings.
                    RemoteTransfer.DownloadTree(c.Session, source, it.IsDirectory, destination, report, ct, failed, ServerRetry());
                    if (failed.Count > 0) leftOut[it] = failed;
                    // An item is listed even when parts of it failed, so its partial contents
                    // still get copied.
                    tops.Add(destination);
                }
                return tops;
            }, true, flow, what);
            // A null result ends the download here, and the finally block still cleans up.
            if (tops is null) return;

            Directory.CreateDirectory(target);
            // The local copy is labelled with the server paths, so the summary and history show
            // where the files came from.
            OperationResult? copy = await RunAsync("Copying", target, e => e.CopyAsync(tops, target, Cts.Token),
                items.Select(i => i.FullPath).ToList(), "Download", null, flow);
            if (copy is null) return;
            if (copy.Succeeded) src.Model?.ClearMarks();
            // Move removes only what's known to be fully across: everything when nothing went wrong,
            // the items that came through cleanly otherwise. Failures stay, so a second Move retries
            // just those.
            var arrived = items.Where(i => !leftOut.ContainsKey(i)).ToList();
            // Removal from the server needs a clean local copy with nothing skipped, errors or
            // cancellation. Even then, only items with no failed files are removed.
            if (move && arrived.Count > 0 && copy.Succeeded && !copy.Cancelled && copy.Errors.Count == 0 && copy.Skipped == 0)
                await RemoveRemoteAsync(session, arrived, "Removing from the server", flow);
            await RefreshPaneShowing(target, copy.TopLevelTargets.FirstOrDefault());
            if (move) await RefreshPane(src, null, src.Model?.CursorIndex ?? 0);
            await Summarize(copy, move ? "Move" : "Download");
            // Files that never arrived are reported last, after the summary.
            await ReportLeftOutAsync(move ? "Move" : "Download", leftOut, move);
        }
        catch (IOException ex) { await Error(ex.Message); }
        finally { try { Directory.Delete(temp, true); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } }
    }
}
