using System.Diagnostics;
using System.Globalization;
using CaptainsDeck.App.Controls;
using CaptainsDeck.App.Diagnostics;
using CaptainsDeck.Core.IO;
using CaptainsDeck.Core.Models;
using CaptainsDeck.Core.Operations;
using CaptainsDeck.Plugins;
using CaptainsDeck.Providers.Archives;
using CaptainsDeck.Providers.Remote;

namespace CaptainsDeck.App.Operations;

/// <summary>
/// The job runner for work that isn't the engine's (servers, archives, splitting), the job slots,
/// rename, the server-side simple operations and the small helpers the other parts share.
/// </summary>
public sealed partial class FileOpsController
{
    /// <summary>The most transfers that run at once, whatever the setting asks for.</summary>
    private const int MaxParallelTransfers = 10;
    /// <summary>The most server files opened for editing in one go.</summary>
    private const int MaxRemoteEdits = 10;

    /// <summary>
    /// Runs <paramref name="work"/> off the UI thread as a job with a progress box (after a short
    /// moment, or in the background when <paramref name="flow"/> says so). The work reports the item
    /// it is on and the bytes it added; <paramref name="total"/> shows the bytes and the speed. Null
    /// when it was cancelled or failed (the failure has been shown by then).
    /// </summary>
    private async Task<List<string>?> RunRemoteAsync(string label, Func<Action<string, long>, CancellationToken, List<string>> work,
        bool total = false, Flow? flow = null, string? title = null)
    {
        var job = new Job
        {
            Id = ++_jobIds, Title = label, Target = title,
            Label = title is null ? label : label + " " + title,
            Background = flow?.Background ?? false,
        };
        // Byte transfers wait for a transfer slot; the quick server chores don't.
        if (!await EnterAsync(job, slot: total, admin: false)) return null;
        Exception? failure = null;
        List<string>? result = null;
        try
        {
            var clock = Stopwatch.StartNew();
            var pausedAtStart = TransferControl.PausedSeconds;
            var current = "";
            long bytes = 0;
            // Called from the worker thread; the job timer reads these on the UI thread.
            void Report(string name, long added)
            {
                Volatile.Write(ref current, name);
                Interlocked.Add(ref bytes, added);
            }
            string Stats()
            {
                var active = Active(clock, pausedAtStart);
                var done = Interlocked.Read(ref bytes);
                var rate = Rate(active, done);
                return total
                    ? Formatting.FormatSize(done) + "  ·  " + Clock(active) + (rate.Length > 0 ? "  ·  " + rate : "")
                    : Clock(active);
            }
            job.UpdateBox = bx => bx.Update(Volatile.Read(ref current), title ?? "", 0, 0, Stats(), false);
            job.Status = () => (0, Stats());
            Place(job);
            var task = Task.Run(() => work(Report, job.Cts.Token), job.Cts.Token);
            if (!job.Background)
            {
                // As with the engine's jobs, a box only for work that takes a moment.
                await Task.WhenAny(task, Task.Delay(250));
                if (!task.IsCompleted && !job.Background && job.Box is null) ShowBox(job);
            }
            result = await task;
            AppLog.Info($"{label}: done, {Interlocked.Read(ref bytes)} bytes in {clock.Elapsed.TotalSeconds:0.0} s");
            if (job.Background) _window.ActivePane.ShowHint(job.Label + " finished", important: true);
        }
        catch (OperationCanceledException)
        {
            AppLog.Info($"{label}: cancelled");
            _window.ActivePane.ShowHint(job.Label + " cancelled", important: true);
        }
        // A cancel that surfaces as another exception (a closed connection) is still a cancel.
        catch (Exception e) when (e is not OutOfMemoryException && job.Cts.IsCancellationRequested)
        {
            AppLog.Info($"{label}: cancelled ({e.GetType().Name})");
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            AppLog.Info($"{label} failed: {e.GetType().Name} {e.Message}");
            failure = e;
        }
        finally
        {
            if (flow is not null) { flow.Background = job.Background; flow.Failed = failure is not null; }
            EndJob(job);
        }
        // Shown once the progress box is gone, so the two don't stack.
        if (failure is not null) await Error($"{label} failed:\n{failure.Message}");
        return failure is null ? result : null;
    }

    /// <summary>Waits for the job's transfer slot and, for the shared administrator helper, its one
    /// slot; false when the job was cancelled while it waited.</summary>
    private async Task<bool> EnterCore(Job job, bool slot, bool admin, CancellationToken ct)
    {
        if (slot)
        {
            if (!await _slots.EnterAsync(ct)) return false;
            job.HoldsSlot = true;
        }
        if (admin)
        {
            // The helper answers one prompt at a time, so its jobs run one after another.
            _adminSlots.Limit = 1;
            if (!await _adminSlots.EnterAsync(ct)) return false;
            job.HoldsAdmin = true;
        }
        return true;
    }

    /// <summary>Time the job has run, less the time everything was paused since it started.</summary>
    private static TimeSpan Active(Stopwatch clock, double pausedAtStart)
    {
        var t = clock.Elapsed - TimeSpan.FromSeconds(Math.Max(0, TransferControl.PausedSeconds - pausedAtStart));
        return t < TimeSpan.Zero ? TimeSpan.Zero : t;
    }

    private static string Clock(TimeSpan t) =>
        t.ToString(t.TotalHours >= 1 ? @"h\:mm\:ss" : @"m\:ss", CultureInfo.InvariantCulture);

    /// <summary>"12.5 MB/s", or "" until there is half a second and some bytes to go by.</summary>
    private static string Rate(TimeSpan active, long bytes) =>
        active.TotalSeconds < 0.5 || bytes <= 0 ? "" : Formatting.FormatSize((long)(bytes / active.TotalSeconds)) + "/s";

    /// <summary>The Activity line of an engine job: counts, bytes, speed and time taken.</summary>
    private static string Label(OperationSnapshot s, TimeSpan active)
    {
        var speed = s.BytesPerSecond > 0 ? "  ·  " + Formatting.FormatSize((long)s.BytesPerSecond) + "/s" : "";
        return s.TotalBytes > 0
            ? $"{s.DoneFiles:#,0} of {s.TotalFiles:#,0} files  ·  {Formatting.FormatSize(s.DoneBytes)} of {Formatting.FormatSize(s.TotalBytes)}  ·  {Clock(active)}{speed}"
            : $"{s.DoneFiles:#,0} of {s.TotalFiles:#,0} items  ·  {Clock(active)}";
    }

    /// <summary>A short message over the active pane.</summary>
    private void Toast(string message) => _window.ActivePane.ShowHint(message, important: true);

    /// <summary>
    /// After <paramref name="what"/> failed: Retry runs <paramref name="operation"/> (with the attempt's
    /// number), Skip lets the rest go on, Stop ends it. Null when it is done after all or skipped;
    /// otherwise the last reason, which stops what asked.
    /// </summary>
    private async Task<string?> AskOperationErrorAsync(string what, CancellationToken ct, Func<int, Task<string?>> operation)
    {
        var problem = "Something went wrong " + what + ".";
        for (var attempt = 1; ; attempt++)
        {
            var r = await _dialogs.ShowAsync(new DialogSpec("Error", problem)
            {
                Buttons = ["Retry", "Skip", "Stop"], CancelButton = 2, Danger = true
            });
            if (r.Button == 1) return null;
            if (r.Button != 0 || ct.IsCancellationRequested) return problem;
            string? reason;
            try { reason = await operation(attempt); }
            catch (Exception e) when (e is not OutOfMemoryException) { reason = e.Message; }
            if (reason is null) return null;
            problem = $"Still not done {what}:\n{reason}";
        }
    }

    private static Task RefreshPane(PaneView pane) =>
        RefreshPane(pane, pane.Model?.CursorItem?.Name, pane.Model?.CursorIndex ?? 0);

    private static Task RefreshPane(PaneView pane, string? focusName) =>
        RefreshPane(pane, focusName, pane.Model?.CursorIndex ?? 0);

    // ---- rename --------------------------------------------------------------

    /// <summary>F2 / Shift+F6: a new name for the item under the cursor, here or on a server.</summary>
    public async Task RenameAsync()
    {
        var pane = _window.ActivePane;
        if (_busy || pane.ActiveTab is not { } tab || pane.Model?.CursorItem is not { IsParentEntry: false } item) return;
        if (tab.Provider is JsProvider js) { await Error(js.ReadOnlyMessage); return; }
        if (tab.Provider is ArchiveProviderBase) { await Error("Archives open read-only: extract the item (F5) and rename it there."); return; }
        var remote = IsRemote(pane);
        if (!remote && tab.Provider.GetLocalPath(tab.Path) is null) { await Error("Renaming works on this PC's drives and on servers."); return; }

        var ext = item.IsDirectory ? "" : Path.GetExtension(item.Name);
        var answer = await _dialogs.ShowAsync(new DialogSpec("Rename", $"Rename '{item.Name}' to:")
        {
            // The stem is selected, so typing keeps the extension.
            Input = item.Name, InputSelectLength = item.Name.Length - ext.Length,
            Buttons = ["Rename", "Cancel"], CancelButton = 1
        });
        if (answer.Button != 0 || string.IsNullOrWhiteSpace(answer.Input)) return;
        var newName = answer.Input.Trim();
        if (newName == item.Name) return;
        if (newName is "." or ".." || newName.IndexOfAny(remote ? s_badRemote : s_badLocal) >= 0)
        {
            await Error($"'{newName}' isn't a usable name.");
            return;
        }
        if (!item.IsDirectory && !await ConfirmExtensionChangeAsync(item.Name, newName)) return;

        if (remote)
        {
            var session = RemoteProvider.SessionFor(item.FullPath);
            var inner = RemoteEndpoint.SplitPath(item.FullPath).Item2;
            var to = inner[..(inner.LastIndexOf('/') + 1)] + newName;
            var done = await RunRemoteAsync("Renaming", (report, ct) =>
            {
                report(item.Name, 0);
                // The server refuses or overwrites as it does; a name that is there is asked about first.
                if (session.Exists(to)) throw new IOException($"'{newName}' is already there.");
                session.Rename(inner, to);
                return [to];
            });
            if (done is null) return;
            OperationLog.Record("Rename", $"Renamed '{item.Name}' to '{newName}' on the server", [item.FullPath], tab.Path, 1);
            await RefreshPane(pane, newName);
            return;
        }

        string made;
        // In administrator mode the rename runs in the helper, as a new folder does.
        try { made = AdminModeActive ? await _admin!.RenameAsync(item.FullPath, newName) : FileOperationEngine.Rename(_fs, item.FullPath, newName); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            await Error(e.Message);
            return;
        }
        OperationLog.Record("Rename", $"Renamed '{item.Name}' to '{Path.GetFileName(made)}'", [item.FullPath], Path.GetDirectoryName(made), 1);
        RememberRename(item.FullPath, made);
        await RefreshPaneShowing(Path.GetDirectoryName(made) ?? "", made);
    }

    // ---- servers: delete, new folder, permissions ------------------------------------

    /// <summary>Delete ("delete") or new folder ("mkdir") when the active pane shows a server; false
    /// when it doesn't and the local operation should run. Servers have no Recycle Bin, so a delete
    /// there is always permanent and always asked about.</summary>
    private async Task<bool> TryRemoteSimpleAsync(string op, bool permanently)
    {
        var pane = _window.ActivePane;
        if (!IsRemote(pane)) return false;
        if (_busy || pane.Model is null || pane.ActiveTab is not { } tab) return true;
        var session = RemoteProvider.SessionFor(tab.Path);
        var folder = RemoteEndpoint.SplitPath(tab.Path).Item2;

        if (op == "mkdir")
        {
            var r = await _dialogs.ShowAsync(new DialogSpec("New folder", "Create the folder on the server:")
            { Input = "", Buttons = ["Create", "Cancel"], CancelButton = 1 });
            if (r.Button != 0 || string.IsNullOrWhiteSpace(r.Input)) return true;
            var name = r.Input.Trim();
            if (name is "." or ".." || name.IndexOfAny(s_badRemote) >= 0) { await Error($"'{name}' isn't a usable name."); return true; }
            var path = folder.TrimEnd('/') + "/" + name;
            var made = await RunRemoteAsync("Creating the folder", (report, ct) =>
            {
                report(name, 0);
                session.CreateDirectory(path);
                return [path];
            });
            if (made is null) return true;
            OperationLog.Record("New folder", $"Created folder '{name}' on the server", [tab.Path.TrimEnd('/') + "/" + name], tab.Path);
            await RefreshPane(pane, name);
            return true;
        }

        var items = pane.Model.GetOperationTargets().Where(i => !i.IsParentEntry).ToList();
        if (_selectionOverride is not null)
            items = pane.Model.ItemsArray.Where(i => !i.IsParentEntry && _selectionOverride.Contains(i.FullPath, StringComparer.OrdinalIgnoreCase)).ToList();
        if (items.Count == 0) return true;
        var what = items.Count == 1 ? $"'{items[0].Name}'" : $"{items.Count:#,0} items";
        var answer = await _dialogs.ShowAsync(new DialogSpec("Delete",
            $"Permanently delete {what} from the server?{(items.Any(i => i.IsDirectory) ? " Folders go with everything in them." : "")}\nServers have no Recycle Bin: this can't be undone.")
        { Buttons = ["Delete", "Cancel"], CancelButton = 1, DefaultButton = permanently ? 0 : 1, Danger = true });
        if (answer.Button != 0) return true;
        var index = pane.Model.CursorIndex;
        // Cancelled part way, some items are gone and some aren't: the listing shows which.
        var flow = new Flow();
        var done = await RemoveRemoteAsync(session, items, "Deleting on the server", flow);
        OperationLog.Record("Delete permanently", "Deleted " + what + " on the server", items.Select(i => i.FullPath), tab.Path, items.Count, 0,
            flow.Failed ? 1 : 0, !done && !flow.Failed);
        pane.Model?.ClearMarks();
        await RefreshPane(pane, null, index);
        return true;
    }

    /// <summary>chmod on an SFTP server: the marked items (or the one under the cursor) get the octal
    /// mode typed, starting from the first one's.</summary>
    public async Task SetRemotePermissionsAsync()
    {
        var pane = _window.ActivePane;
        if (_busy || !IsRemote(pane) || pane.Model is null || pane.ActiveTab is not { } tab) return;
        if (RemoteProvider.SessionFor(tab.Path) is not IRemotePermissions perms)
        {
            await Error("This server doesn't let permissions be set.");
            return;
        }
        var items = pane.Model.GetOperationTargets().Where(i => !i.IsParentEntry).ToList();
        if (items.Count == 0) return;
        var what = items.Count == 1 ? $"'{items[0].Name}'" : $"{items.Count:#,0} items";
        int? now;
        try { now = await Task.Run(() => perms.GetMode(RemoteEndpoint.SplitPath(items[0].FullPath).Item2)); }
        catch (Exception e) when (e is IOException or InvalidOperationException or Renci.SshNet.Common.SshException) { now = null; }
        var current = now is { } m ? Convert.ToString(m & 0xFFF, 8) : "";
        var r = await _dialogs.ShowAsync(new DialogSpec("Permissions",
            $"Permissions for {what}, in octal (644: files you write and others read, 755: programs and folders):"
            + (now is { } n ? $"\n  Now {Convert.ToString(n & 0xFFF, 8)}  {Symbolic(n)}" : ""))
        { Input = current, Buttons = ["Set", "Cancel"], CancelButton = 1 });
        if (r.Button != 0 || string.IsNullOrWhiteSpace(r.Input)) return;
        var text = r.Input.Trim();
        if (text.Length is < 3 or > 4 || text.Any(c => c is < '0' or > '7'))
        {
            await Error($"'{text}' isn't an octal mode such as 644 or 755.");
            return;
        }
        var mode = Convert.ToInt32(text, 8);
        var done = await RunRemoteAsync("Setting permissions", (report, ct) =>
        {
            var set = new List<string>();
            foreach (var item in items)
            {
                ct.ThrowIfCancellationRequested();
                report(item.Name, 0);
                perms.SetMode(RemoteEndpoint.SplitPath(item.FullPath).Item2, mode);
                set.Add(item.FullPath);
            }
            return set;
        });
        if (done is null) return;
        OperationLog.Record("Permissions", $"Set {text} ({Symbolic(mode)}) on {what}", done, tab.Path, done.Count);
        pane.Model?.ClearMarks();
        await RefreshPane(pane);
        pane.ShowHint($"{what}: {Symbolic(mode)}", important: true);
    }

    // ---- archives and plugin locations, server edits ----------------------------------

    /// <summary>F5 out of an archive or a plugin location: the selection comes out into a temporary
    /// folder through <paramref name="fetch"/>, then goes the way of any copy into the folder asked for.</summary>
    private async Task CopyOutAsync(string verb, string title,
        Func<IReadOnlyList<FileItem>, string, IProgress<long>?, CancellationToken, IReadOnlyList<string>> fetch)
    {
        var pane = _window.ActivePane;
        if (_busy || pane.Model is null) return;
        var items = pane.Model.GetOperationTargets().Where(i => !i.IsParentEntry).ToList();
        if (_selectionOverride is not null)
            items = pane.Model.ItemsArray.Where(i => !i.IsParentEntry && _selectionOverride.Contains(i.FullPath, StringComparer.OrdinalIgnoreCase)).ToList();
        if (items.Count == 0) return;
        var what = items.Count == 1 ? $"'{items[0].Name}'" : $"{items.Count:#,0} items";
        var other = _window.InactivePane;
        var answer = await _dialogs.ShowAsync(new DialogSpec(verb, $"{verb} {what} to:")
        {
            Input = other.ActiveTab?.Provider.GetLocalPath(other.ActiveTab.Path) ?? "",
            Buttons = [verb, "Cancel"], CancelButton = 1
        });
        if (answer.Button != 0 || string.IsNullOrWhiteSpace(answer.Input)) return;
        var target = answer.Input.Trim().Trim('"');
        if (!Path.IsPathRooted(target)) { await Error("Give a full folder path on this PC."); return; }
        if (File.Exists(target)) { await Error($"'{target}' is a file, not a folder."); return; }

        var temp = NewTempDir(verb.ToLowerInvariant());
        try
        {
            var tops = await RunRemoteAsync(title, (report, ct) =>
                fetch(items, temp, new InlineProgress(b => report(what, b)), ct).ToList(), total: true, title: what);
            if (tops is null) return;
            Directory.CreateDirectory(target);
            var result = await RunAsync("Copying", target, e => e.CopyAsync(tops, target, Cts.Token),
                items.Select(i => i.FullPath).ToList(), verb);
            if (result is null) return;
            if (result.Succeeded) pane.Model?.ClearMarks();
            await RefreshPaneShowing(target, result.TopLevelTargets.FirstOrDefault());
            await Summarize(result, verb);
        }
        catch (IOException e) { await Error(e.Message); }
        finally
        {
            // What stayed in the temporary folder isn't needed any more; a locked file leaves it behind.
            try { Directory.Delete(temp, recursive: true); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Uploads a watched server copy after the editor saved it, unless it is as it was
    /// last uploaded. Runs off the UI thread.</summary>
    private async Task UploadEditedAsync(RemoteEditWatch w)
    {
        await w.Gate.WaitAsync();
        var name = Path.GetFileName(w.Local);
        try
        {
            var file = new FileInfo(w.Local);
            if (!file.Exists || (file.LastWriteTimeUtc == w.LastWriteUtc && file.Length == w.LastLength)) return;
            var session = RemoteProvider.SessionFor(w.RemotePath);
            var remote = RemoteEndpoint.SplitPath(w.RemotePath).Item2;
            await Task.Run(() =>
            {
                using var connection = RemoteSessions.ForTransfer(session, CancellationToken.None);
                connection.Session.Upload(w.Local, remote, null, CancellationToken.None);
            });
            w.LastWriteUtc = file.LastWriteTimeUtc;
            w.LastLength = file.Length;
            AppLog.Info($"remote edit: uploaded {w.Local} to {w.RemotePath}");
            OperationLog.Record("Upload", $"Saved '{name}' back to the server", [w.Local], w.RemotePath, 1, file.Length);
            var folder = w.RemotePath[..w.RemotePath.LastIndexOf('/')];
            UiSafe.SafeEnqueue(_dq, () =>
            {
                _window.ActivePane.ShowHint($"Saved '{name}' to the server", important: true);
                foreach (var p in new[] { _window.ActivePane, _window.InactivePane })
                    if (p.ActiveTab is not null && string.Equals(p.ActiveTab.Path.TrimEnd('/'), folder, StringComparison.Ordinal))
                        _ = RefreshPane(p);
            });
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            AppLog.Info($"remote edit: upload of {w.Local} failed: {e.GetType().Name} {e.Message}");
            UiSafe.SafeEnqueue(_dq, () => _ = Error($"'{name}' couldn't go back to the server:\n{e.Message}\n\nSave it again to retry."));
        }
        finally { w.Gate.Release(); }
    }

    /// <summary>The question for a file already on the server, asked from the upload's worker thread
    /// on the UI thread. An answer for all (or the saved policy) stands for the rest; Cancel stops the job.</summary>
    private RemoteConflictAsk ServerConflictAsker(string serverTitle, ConflictDecision? once)
    {
        var forAll = once ?? FilePolicyDecision();
        return (localFile, remotePath, existing, namesThere) =>
        {
            var local = new FileInfo(localFile);
            var where = serverTitle + " (" + remotePath[..(remotePath.LastIndexOf('/') + 1)] + ")";
            var decision = forAll ?? OnUi(async () =>
            {
                await _promptGate.WaitAsync();
                try
                {
                    return await AskFileConflictAsync(existing.Name, where, local.Length, local.LastWriteTimeUtc,
                        existing.Size, existing.ModifiedUtc, n => namesThere.Contains(n), localTarget: false);
                }
                finally { _promptGate.Release(); }
            }).GetAwaiter().GetResult();
            // A typed name fits one file only; for the rest it becomes a generated one.
            if (forAll is null && decision.ApplyToAll)
                forAll = decision.Choice == ConflictChoice.Rename ? decision with { Choice = ConflictChoice.KeepBoth, NewName = null } : decision;
            var free = FreeName(existing.Name, false, n => namesThere.Contains(n));
            return decision.Choice switch
            {
                ConflictChoice.Overwrite => (RemoteConflictAnswer.Replace, existing.Name),
                ConflictChoice.OverwriteIfNewer => local.LastWriteTimeUtc > existing.ModifiedUtc
                    ? (RemoteConflictAnswer.Replace, existing.Name) : (RemoteConflictAnswer.Skip, existing.Name),
                ConflictChoice.Skip => (RemoteConflictAnswer.Skip, existing.Name),
                ConflictChoice.KeepBoth => (RemoteConflictAnswer.Rename, free),
                ConflictChoice.Rename => (RemoteConflictAnswer.Rename,
                    decision.NewName is { Length: > 0 } typed && !namesThere.Contains(typed) ? typed : free),
                _ => throw new OperationCanceledException(),
            };
        };
    }

    // ---- menus and the clipboard --------------------------------------------------

    /// <summary>From the location menu: a copy (or move) to the other pane, or an extract in place.</summary>
    private Task CopyOrExtractAsync(bool copy, bool move) => copy ? CopyOrMoveAsync(move) : ExtractHereAsync();

    /// <summary>The items' names or full paths as text; with no items, the pane's own place.</summary>
    private Task CopyNamesAsync(PaneView pane, IReadOnlyList<FileItem> items, bool full)
    {
        IReadOnlyList<string> lines = items.Count > 0
            ? items.Select(i => full ? i.FullPath : i.Name).ToList()
            : [pane.ActiveTab?.Path ?? ""];
        return CopyText(pane, lines, full ? "path" : "name");
    }

    /// <summary>The plugin location that handles <paramref name="path"/>, for the preview's fetches.</summary>
    public JsProvider? LocalLocationOf(string path) => _window.Plugins.Locations().FirstOrDefault(l => l.CanHandle(path));
}
