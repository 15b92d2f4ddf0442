/*
 * Copy, move, delete, new-folder and rename-check commands for local panes. Each command first
 * hands off to archive, scripted-location or remote handling where those apply. Otherwise it takes
 * the pane selection, asks for confirmation when settings call for it, and runs the engine call
 * through RunAsync. That call gets a lambda, so it reads Cts.Token only when the runner invokes
 * it. Each finished result is recorded for undo, the affected panes are refreshed, and Summarize
 * receives a callback that can rerun the same operation through RunAsAdminAsync.
 */
using System.ComponentModel;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;
using CaptainsDeck.App.Controls;
using CaptainsDeck.App.Interop;
using CaptainsDeck.Core;
using CaptainsDeck.Core.Models;
using CaptainsDeck.Core.Operations;
using CaptainsDeck.Plugins;
using CaptainsDeck.Providers;
using CaptainsDeck.Providers.Archives;
using CaptainsDeck.Providers.Local;
using CaptainsDeck.Providers.Remote;
using CaptainsDeck.App.Diagnostics;
using CaptainsDeck.App;

namespace CaptainsDeck.App.Operations;

/// <summary>
/// Copy, move, rename and delete. Builds local engine runners either unelevated or (when
/// needed and allowed) elevated in the admin helper, shows progress, and keeps both panes in
/// sync afterwards.
/// </summary>
public sealed partial class FileOpsController
{
    /// <summary>
    /// Local file-system backend used for the existence, volume and recycle checks here. It also
    /// gets the window handle as its owner.
    /// </summary>
    private readonly LocalOperationBackend _fs = new();
    /// <summary>
    /// Settable, and every engine lambda below reads Cts.Token when it runs rather than when it is
    /// built. A source swapped in before a run is therefore the one that gets cancelled.
    /// </summary>
    private CancellationTokenSource Cts { get; set; } = new();
    private readonly List<Job> _jobs = [];
    private readonly CaptainsDeck.Core.Operations.TransferQueue _slots = new();
    private readonly CaptainsDeck.Core.Operations.TransferQueue _adminSlots = new();
    private readonly SemaphoreSlim _promptGate = new(1, 1);
    /// <summary>
    /// Uses reference equality, so two results that would compare equal are still tracked as
    /// separate entries.
    /// </summary>
    private readonly HashSet<OperationResult> _adminResults = new(ReferenceEqualityComparer.Instance);

    public FileOpsController(MainWindow window, DialogHost dialogs)
    {
        _window = window;
        _dialogs = dialogs;
        _dq = window.DispatcherQueue;
        // Getting the native handle can throw. In that case _hwnd keeps its default value and the
        // backend gets no owner window, but construction still succeeds.
        try { _hwnd = WinRT.Interop.WindowNative.GetWindowHandle(window); _fs.OwnerWindow = _hwnd; }
        catch { }
    }

    public bool IsBusy => _busy;

    /// <summary>
    /// Counts files, folders and bytes in the selection without following folder links,
    /// reporting partial totals now and then; stops early when <paramref name="token"/> is cancelled.
    /// </summary>
    private static async Task<Totals> CountAsync(IReadOnlyList<string> sources, CancellationToken token, Action<Totals>? progress)
    {
        // Throttles the progress callback. It is checked once per directory popped, so a single
        // huge folder still reports only between folders.
        var tick = System.Diagnostics.Stopwatch.StartNew();
        // Captured locals written inside Task.Run and read after the await. If counting stops
        // early, whatever was counted so far is still returned.
        long files = 0, folders = 0, bytes = 0;
        var complete = await Task.Run(() =>
        {
            try
            {
                // Iterative depth-first walk with an explicit stack, so deep trees cannot overflow
                // the call stack.
                var stack = new Stack<string>();
                foreach (var s in sources)
                {
                    // Top-level folders count as folders themselves. For example, C:\a holding two
                    // 5-byte files plus C:\b.txt of 5 bytes gives 3 files, 1 folder and 15 bytes.
                    if (Directory.Exists(s)) { folders++; stack.Push(s); }
                    else if (File.Exists(s)) { files++; bytes += new FileInfo(s).Length; }
                }
                // Skipping reparse points stops the walk from following junctions or symlinks,
                // which could loop or double-count. Such entries are also left out of the totals.
                var opts = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
                while (stack.Count > 0)
                {
                    // Cancellation is only noticed between directories, and it marks the totals
                    // incomplete.
                    if (token.IsCancellationRequested)
                        return false;
                    var dir = new DirectoryInfo(stack.Pop());
                    if (progress is not null && tick.ElapsedMilliseconds > 250)
                    {
                        tick.Restart();
                        // Runs on the thread-pool thread, not the UI thread.
                        progress(new Totals(files, folders, bytes, false));
                    }
                    foreach (var item in dir.EnumerateFileSystemInfos("*", opts))
                    {
                        switch (item)
                        {
                            case DirectoryInfo d:
                                folders++;
                                stack.Push(d.FullName);
                                break;
                            case FileInfo f:
                                files++;
                                bytes += f.Length;
                                break;
                        }
                    }
                }
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                // An unreadable entry, such as a top-level file that vanished, ends the whole
                // count as incomplete instead of skipping it.
                return false;
            }
        });
        return new Totals(files, folders, bytes, complete);
    }

    internal static string TotalsText(IReadOnlyList<string> sources, Totals t)
    {
        // A single file shows just its size, and shows nothing if its size could not be read.
        if (sources.Count == 1 && t.Folders == 0)
            return t.Complete ? Formatting.FormatSize(t.Bytes) : "";
        // For example, 1234 files totalling 2 MB read "2 MB in 1,234 files". The group separator
        // follows the current culture, and the size text comes from Formatting.FormatSize.
        var text = Formatting.FormatSize(t.Bytes) + " in " + (t.Files == 1 ? "1 file" : $"{t.Files:#,0} files");
        // Partial totals are worded as a lower bound so the dialog never understates the size.
        return t.Complete ? text : "at least " + text + ", still counting";
    }

    /// <summary>Recent undoable operations (renames, moves, new folders, recycled deletes).</summary>
    public CaptainsDeck.Core.Operations.UndoLog Undo { get; } = new(30);

    /// <summary>
    /// Keys compare ordinally, so paths that differ only by letter case are separate entries.
    /// </summary>
    private readonly Dictionary<string, RemoteEditWatch> _remoteEdits = new(StringComparer.Ordinal);

    /// <summary>F5 / F6 with toplevel selections.</summary>
    public async Task CopyOrMoveAsync(bool move)
    {
        // Order matters here: an archive or scripted location in the active pane becomes the
        // source first. Only a scripted location in the inactive pane is rejected as a
        // destination, and remote transfers are tried before the local path.
        if (_window.ActivePane.ActiveTab?.Provider is ArchiveProviderBase activeZip)
        {
            await ExtractAsync(activeZip, move);
            return;
        }
        if (_window.ActivePane.ActiveTab?.Provider is JsProvider activeLocation)
        {
            await CopyFromLocationAsync(activeLocation, move);
            return;
        }
        // transferring INTO a scripted location from another pane (zip, another scripted one)
        if (_window.InactivePane.ActiveTab?.Provider is JsProvider dest)
        {
            await Error(dest.ReadOnlyMessage);
            return;
        }
        if (await TryRemoteTransferAsync(move))
            return;

        // From here on, both source and destination are local folders.
        if (!TryGetSelection(out var pane, out var sources, out var sourceDir))
            return;

        var verb = move ? "Move" : "Copy";
        var inactive = _window.InactivePane;
        // Empty when the other pane has no tab or shows a non-local location. An empty default
        // forces the dialog even when confirmation is off.
        var defaultTarget = inactive.ActiveTab?.Provider.GetLocalPath(inactive.ActiveTab.Path) ?? "";

        string target;
        // Without confirmation the other pane's folder is used directly.
        if (!(move ? _window.Settings.Current.ConfirmMove : _window.Settings.Current.ConfirmCopy) && defaultTarget.Length > 0)
            target = defaultTarget;
        else
        {
            // count the selection (up to a deadline) for the dialog's size line
            var plan = await CountAsync(sources, TimeSpan.FromMilliseconds(400));
            var info = plan.Complete ? TotalsText(sources, plan) : "";
            var answer = await _dialogs.ShowAsync(new DialogSpec(verb, $"{verb} {Describe(sources)}{(info.Length > 0 ? " (" + info + ")" : "")} to:")
            {
                Live = LiveTotals(sources, plan),
                Input = defaultTarget, Buttons = [verb, "Cancel"], CancelButton = 1
            });
            if (answer.Button != 0 || string.IsNullOrWhiteSpace(answer.Input))
                return;
            // Surrounding quotes are stripped so a pasted path like "D:\x" still works.
            target = answer.Input.Trim().Trim('"');
        }
        // a bare folder name is resolved against the source folder
        if (!Path.IsPathRooted(target))
            target = Path.GetFullPath(Path.Combine(sourceDir, target));

        if (_fs.DirectoryExists(target))
        {
            // don't offer admin mode up front; a transfer runs as the user as far as it gets,
            // and if something needed more rights, that's what the dialog at the end is for
            _adminOffer = true;
            // A null result ends the command without refreshing or summarizing.
            var result = await RunAsync(move ? "Moving" : "Copying", target,
                                        e => move ? e.MoveAsync(sources, target, Cts.Token)
                                                   : e.CopyAsync(sources, target, Cts.Token),
                                        sources);
            if (result is null)
                return;
            // remember as a transfer (undo)
            RememberTransfer(verb, move, result, null);
            // Marks are kept after a partial failure so the user can act on the remaining items.
            if (result.Succeeded)
                pane.Model?.ClearMarks();
            var focusName = result.TopLevelTargets.FirstOrDefault();
            // The first top-level item written gets the cursor in whichever pane shows the target.
            await RefreshPaneShowing(target, focusName);
            if (move)
                await RefreshPane(pane, null, pane.Model?.CursorIndex ?? 0);
            // Values are copied into locals before the factory is built. For a move, the admin
            // rerun also refreshes the source folder, since items may disappear from it.
            await Summarize(result, verb, () =>
            {
                var title = move ? "Moving" : "Copying";
                var label = target;
                var itemSources = sources;
                var kind = verb;
                IReadOnlyList<string> refresh = move
                    ? [target, sourceDir]
                    : [target];
                return RunAsAdminAsync(title, label,
                                       e => move ? e.MoveAsync(itemSources, target, Cts.Token)
                                                  : e.CopyAsync(itemSources, target, Cts.Token),
                                       itemSources, kind, refresh);
            });
        }
        else if (_fs.FileExists(target))
        {
            // An existing file as the target is refused rather than overwritten.
            await Error($"'{target}' is a file, not a folder.");
        }
        else
        {
            var answer = await _dialogs.ShowAsync(new DialogSpec(verb,
                $"The folder '{target}' doesn't exist.\nCreate it?")
            { Buttons = ["Create", "Cancel"], CancelButton = 1 });
            if (answer.Button != 0)
                return;
            // The folder is created before the transfer. If the transfer is then cancelled or
            // fails, the new folder stays.
            try { _fs.CreateDirectory(target); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { await Error(ex.Message); return; }
            _adminOffer = true;
            var result = await RunAsync(move ? "Moving" : "Copying", target,
                                        e => move ? e.MoveAsync(sources, target, Cts.Token)
                                                   : e.CopyAsync(sources, target, Cts.Token),
                                        sources);
            if (result is null)
                return;
            RememberTransfer(verb, move, result, null);
            if (result.Succeeded)
                pane.Model?.ClearMarks();
            var focusName = result.TopLevelTargets.FirstOrDefault();
            await RefreshPaneShowing(target, focusName);
            if (move)
                await RefreshPane(pane, null, pane.Model?.CursorIndex ?? 0);
            await Summarize(result, verb, () =>
            {
                var title = move ? "Moving" : "Copying";
                var label = target;
                var itemSources = sources;
                var kind = verb;
                IReadOnlyList<string> refresh = move
                    ? [target, sourceDir]
                    : [target];
                return RunAsAdminAsync(title, label,
                                       e => move ? e.MoveAsync(itemSources, target, Cts.Token)
                                                  : e.CopyAsync(itemSources, target, Cts.Token),
                                       itemSources, kind, refresh);
            });
        }
    }

    // ---- extract / fetch (zips and scripted locations into a local temp folder) ------------

    private static string NewTempDir(string kind)
    {
        // The Guid's N format makes every call a fresh 32-hex-digit folder under
        // %TEMP%\CaptainsDeck, so repeated extractions of the same name never collide.
        var dir = Path.Combine(Path.GetTempPath(), "CaptainsDeck", $"{kind}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>F5 in a zip: extract the selection.</summary>
    private Task ExtractAsync(ArchiveProviderBase zip, bool move)
    {
        // F6 in an archive is refused, since items cannot be removed from it.
        if (move)
            return Error("Archives open read-only. Use F5 to extract files from it.");
        // The archive's extractor takes full item paths, while the scripted location's fetch takes
        // the FileItems themselves.
        return CopyOutAsync("Extract", "Extracting",
            (items, temp, report, ct) =>
                zip.Extract(items.Select(i => i.FullPath).ToList(), temp, report, ct));
    }

    private Task CopyFromLocationAsync(JsProvider location, bool move)
    {
        if (move)
            return Error(location.ReadOnlyMessage);
        return CopyOutAsync("Copy", "Fetching",
            (items, temp, report, ct) => location.Fetch(items, temp, report, ct));
    }

    /// <summary>
    /// A single file extracted from a zip, into the temp folder with its original name, for
    /// the viewer or editor; <c>null</c> when it failed (the wrong file is never opened).
    /// </summary>
    public async Task<string?> ExtractForViewingAsync(string zipItemPath)
    {
        // Works out which archive holds the item and gets a provider for it. A path that belongs
        // to no known archive yields null without any error dialog.
        var archive = Archives.ArchiveOf(zipItemPath);
        var zip = archive is null ? null : Archives.ProviderFor(archive);
        if (zip is null)
            return null;
        var temp = NewTempDir("view");
        try
        {
            // Runs with no progress callback and a default, never-cancelled token, so the
            // extraction runs to completion or failure.
            var result = await Task.Run(() => zip.Extract([zipItemPath], temp, null, default));
            // Only the first extracted path is returned, or null if nothing came out.
            return result.FirstOrDefault();
        }
        catch (OperationCanceledException) { return null; }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            CaptainsDeck.App.Diagnostics.AppLog.Info($"extract failed: {ex.GetType().Name} {ex.Message}");
            await Error($"Couldn't extract: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// A single remote file into the temp folder with its original name, for the viewer or
    /// editor; <c>null</c> when it failed (the wrong file is never opened).
    /// </summary>
    public async Task<string?> FetchForViewingAsync(JsProvider location, FileItem item)
    {
        var temp = NewTempDir("view");
        try
        {
            var result = await Task.Run(() => location.Fetch([item], temp, null, default));
            return result.FirstOrDefault();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PluginException
                                       or System.Text.Json.JsonException)
        {
            CaptainsDeck.App.Diagnostics.AppLog.Info($"fetch from {location.Scheme} failed: {ex.Message}");
            await Error($"Couldn't get '{item.Name}':\n{ex.Message}");
            return null;
        }
    }

    // ---- clipboard (to/from Explorer) -------------------------------------------------------

    /// <summary>Ctrl+C / Ctrl+X: the selection goes to the Windows clipboard for other apps to paste.</summary>
    public async Task CopyToClipboardAsync(bool cut)
    {
        if (!TryGetSelection(out var pane, out var sources, out _))
            return;
        try
        {
            // The cut flag goes to the clipboard so a pasting app knows to move rather than copy.
            ShellClipboard.SetFiles(_hwnd, sources, cut);
            pane.ShowHint($"{(cut ? "Cut" : "Copied")} {Describe(sources)}");
        }
        catch (Exception ex) when (ex is IOException or Win32Exception)
        {
            await Error(ex.Message);
        }
    }

    /// <summary>Shift+Ctrl+C: the selection's full paths, one per line, as text.</summary>
    public async Task CopyPathsAsync()
    {
        if (!TryGetSelection(out var pane, out var sources, out _))
            return;
        try
        {
            // CRLF between paths, so each path lands on its own line in Windows text editors.
            ShellClipboard.SetText(_hwnd, string.Join("\r\n", sources));
            pane.ShowHint(sources.Count == 1 ? "Copied path" : $"Copied {sources.Count} paths");
        }
        catch (Exception ex) when (ex is IOException or Win32Exception)
        {
            await Error(ex.Message);
        }
    }

    /// <summary>Ctrl+V: copy (or move, after Ctrl+X elsewhere) the clipboard files into the active folder.</summary>
    public async Task PasteAsync()
    {
        var pane = _window.ActivePane;
        var targetDir = pane.ActiveTab?.Provider.GetLocalPath(pane.ActiveTab.Path);
        // Refused while another operation runs, and when the active folder is not local.
        if (_busy || targetDir is null)
            return;

        (List<string> Paths, bool Cut)? clip;
        try { clip = ShellClipboard.GetFiles(_hwnd); }
        catch (IOException ex) { await Error(ex.Message); return; }
        if (clip is null || clip.Value.Paths.Count == 0)
        {
            pane.ShowHint("No files on the clipboard", false);
            return;
        }
        // the clipboard is shared with every other app, so a dead path is real; say so rather than paste nothing silently
        var sources = clip.Value.Paths.Where(p => _fs.FileExists(p) || _fs.DirectoryExists(p)).ToList();
        if (sources.Count == 0)
        {
            await Error("The files on the clipboard no longer exist.");
            return;
        }
        var result = await TransferAsync(sources, targetDir, move: clip.Value.Cut);
        // The clipboard is cleared only when the transfer actually ran and was not cancelled. A
        // cancelled cut can therefore be pasted again.
        if (clip.Value.Cut && result is not null && !result.Cancelled) // a cut clipboard is a one-time paste
            try { ShellClipboard.Clear(_hwnd); } catch (IOException) { }
    }

    /// <summary>Drag-and-drop: copy or move files to <paramref name="targetDir"/>.</summary>
    public async Task<OperationResult?> TransferAsync(IReadOnlyList<string> sources, string targetDir, bool move)
    {
        // An empty drop does nothing and returns null, just as a run that produced no result does.
        if (sources.Count == 0)
            return null;
        _adminOffer = true;
        var result = await RunAsync(move ? "Moving" : "Copying", targetDir,
            e => move ? e.MoveAsync(sources, targetDir, Cts.Token)
                      : e.CopyAsync(sources, targetDir, Cts.Token),
            sources);
        if (result is null)
            return null;
        RememberTransfer(move ? "Move" : "Copy", move, result, null);
        await RefreshPaneShowing(targetDir, result.TopLevelTargets.FirstOrDefault());
        // Each distinct source parent is refreshed once, comparing paths case-insensitively. A
        // root source such as C:\ has no parent and is skipped.
        if (move)
            foreach (var parent in sources.Select(Path.GetDirectoryName).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (parent is not null)
                    await RefreshPaneShowing(parent);
            }
        await Summarize(result, move ? "Move" : "Copy", () =>
        {
            var title = move ? "Moving" : "Copying";
            var label = targetDir;
            var itemSources = sources;
            var kind = move ? "Move" : "Copy";
            // The admin rerun refreshes the target and every distinct source folder, for copies as
            // well as moves.
            var refresh = new List<string> { targetDir };
            refresh.AddRange(sources.Select(Path.GetDirectoryName)
                .OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase));
            return RunAsAdminAsync(title, label,
                                   e => move ? e.MoveAsync(itemSources, targetDir, Cts.Token)
                                              : e.CopyAsync(itemSources, targetDir, Cts.Token),
                                   itemSources, kind, refresh);
        });
        return result;
    }

    /// <summary>Whether dragging <paramref name="sources"/> onto <paramref name="targetDir"/> should move (the Explorer default on the same volume) rather than copy.</summary>
    public bool DefaultIsMove(IReadOnlyList<string> sources, string targetDir) =>
        sources.Count > 0 && sources.All(s => _fs.IsSameVolume(s, targetDir));

    /// <summary>Drop target is a local folder.</summary>
    public bool IsLocalFolder(string? path) => path is not null && _fs.DirectoryExists(path);

    // ---- delete ----------------------------------------------------------------------------

    /// <summary>Delete (recycle) or Shift+Delete (permanent).</summary>
    public async Task DeleteAsync(bool permanently)
    {
        // Remote locations are handled first; anything left over goes through the local path.
        if (await TryRemoteSimpleAsync("delete", permanently))
            return;
        if (!TryGetSelection(out var pane, out var sources, out _))
            return;

        // no Recycle Bin on the drive: offer a permanent delete instead
        if (!permanently && sources.Any(s => !_fs.CanRecycle(s)))
        {
            var answer = await _dialogs.ShowAsync(new DialogSpec("Delete",
                $"This drive has no Recycle Bin.\nPermanently delete {Describe(sources)} instead? This can't be undone.")
            { Buttons = ["Delete permanently", "Cancel"], DefaultButton = 1, CancelButton = 1, Danger = true });
            if (answer.Button != 0)
                return;
            permanently = true;
        }
        else if (permanently || _window.Settings.Current.ConfirmDelete)
        {
            // This confirmation is skipped when the Recycle Bin fallback was already confirmed
            // above.
            var plan = await CountAsync(sources, TimeSpan.FromMilliseconds(400)); // same deadline as F5
            var info = plan.Complete ? TotalsText(sources, plan) : "";
            // The extra warning applies only to a single folder. A multi-item selection gets no
            // such suffix even when it contains folders.
            var many = sources.Count == 1 && Directory.Exists(sources[0]) ? " and everything in it" : "";
            var text = (permanently ? $"Permanently delete {Describe(sources)}{many}?"
                                    : $"Move {Describe(sources)}{many} to the Recycle Bin?") +
                       (info.Length > 0 ? "\n  " + info : "") +
                       (permanently ? "\nThis can't be undone." : "");
            var answer = await _dialogs.ShowAsync(new DialogSpec("Delete", text)
            { Buttons = ["Delete", "Cancel"], CancelButton = 1, Danger = permanently,
              Live = LiveTotals(sources, plan) });
            if (answer.Button != 0)
                return;
        }

        // Captured before deletion, so the cursor lands near where the deleted items were.
        var index = pane.Model?.CursorIndex ?? 0;
        _adminOffer = true;
        var result = await RunAsync("Deleting", null,
                                    e => e.DeleteAsync(sources, permanently, Cts.Token),
                                    sources, permanently ? "Delete permanently" : "Delete");
        if (result is null)
            return;

        // Only recycled items can be restored, so only they are recorded for undo, and the
        // sidebar's Recycle Bin is refreshed.
        if (!permanently)
        {
            _window.Sidebar.RefreshRecycleBin();
            RememberRecycled(sources);
        }
        pane.Model?.ClearMarks();
        await RefreshPane(pane, null, index);

        // refresh the other pane too when it shows the same folder
        var other = _window.InactivePane;
        // Tab paths compare case-insensitively, and the other pane keeps its own cursor index.
        if (other.ActiveTab is not null &&
            string.Equals(other.ActiveTab.Path, pane.ActiveTab?.Path, StringComparison.OrdinalIgnoreCase))
            await RefreshPane(other, null, other.Model?.CursorIndex ?? 0);
        await Summarize(result, "Delete", () =>
        {
            var title = "Deleting";
            var label = (string?)null;
            var itemSources = sources;
            var kind = permanently ? "Delete permanently" : "Delete";
            // The admin rerun refreshes each distinct parent folder of the deleted items.
            var refresh = sources.Select(Path.GetDirectoryName).OfType<string>()
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            return RunAsAdminAsync(title, label,
                                   e => e.DeleteAsync(itemSources, permanently, Cts.Token),
                                   itemSources, kind, refresh);
        });
    }

    // ---- make folder -----------------------------------------------------------------------

    /// <summary>Shift+F7: ask for a name, create it in the active folder and select it.</summary>
    public async Task MakeDirectoryAsync()
    {
        if (await TryRemoteSimpleAsync("mkdir", false))
            return;
        var pane = _window.ActivePane;
        var dir = pane.ActiveTab?.Provider.GetLocalPath(pane.ActiveTab.Path);
        // Null for non-local locations that TryRemoteSimpleAsync did not already handle.
        if (dir is null)
        {
            await Error("New folders can only be created on local drives for now.");
            return;
        }

        var answer = await _dialogs.ShowAsync(new DialogSpec("New folder", "Create the folder:")
        { Input = "", Buttons = ["Create", "Cancel"], CancelButton = 1 });
        if (answer.Button != 0 || string.IsNullOrWhiteSpace(answer.Input))
            return;

        try
        {
            string made;
            try
            {
                // In admin mode the helper creates the folder from the start. Otherwise it is
                // created as the user, and admin is offered only after access is denied.
                made = AdminModeActive
                    ? await _admin!.CreateDirectoryAsync(dir, answer.Input.Trim())
                    : FileOperationEngine.CreateDirectory(_fs, dir, answer.Input.Trim());
            }
            catch (UnauthorizedAccessException ex)
            {
                var withAdmin = await OfferAdminAsync(ex.Message, admin => admin.CreateDirectoryAsync(dir, answer.Input.Trim()));
                // Null means the admin offer did not produce a folder, so nothing is logged or
                // refreshed.
                if (withAdmin is null)
                    return;
                made = withAdmin;
            }
            // Logged with zero counts, since creating a folder moves no data.
            OperationLog.Record("New folder", $"Created folder '{answer.Input.Trim()}'", [made], dir, 0, 0, 0);
            RememberNewFolder(made);
            // The name may contain separators, so only its first segment is focused. For example,
            // "a\b" in C:\w creates C:\w\a\b, and the cursor goes to "a".
            var focus = Path.GetRelativePath(dir, made).Split(Path.DirectorySeparatorChar)[0];
            await RefreshPane(pane, focus);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            await Error(ex.Message);
        }
    }

    // ---- rename ----------------------------------------------------------------------------

    /// <summary>Asks before a rename changes the file's extension (when the setting is on).</summary>
    private async Task<bool> ConfirmExtensionChangeAsync(string oldName, string newName)
    {
        // With the warning turned off, every rename is allowed through unasked.
        if (!_window.Settings.Current.WarnExtensionChange)
            return true;
        var oldExt = Path.GetExtension(oldName);
        var newExt = Path.GetExtension(newName);
        // Extensions include the dot and compare case-insensitively, so "a.TXT" to "a.txt" passes
        // without a prompt.
        if (string.Equals(oldExt, newExt, StringComparison.OrdinalIgnoreCase))
            return true;
        // For example, "report.txt" to "report" asks to remove '.txt', "notes" to "notes.md" asks
        // to add '.md', and ".txt" to ".md" asks to change.
        var what = newExt.Length == 0 ? $"Remove the extension '{oldExt}'?"
                 : oldExt.Length == 0 ? $"Add the extension '{newExt}'?"
                 : $"Change the extension from '{oldExt}' to '{newExt}'?";
        var result = await _dialogs.ShowAsync(new DialogSpec("Rename", what +
            "\nThe file may open with a different program, or not at all.")
        { Buttons = [newExt.Length == 0 ? "Remove it" : $"Use {newExt}", "Cancel"], CancelButton = 1 });
        // Only the first button confirms; Cancel or closing the dialog means no.
        return result.Button == 0;
    }
}
