/*
 * Runs file work for server panes: editing a server file in a local editor and uploading each
 * save, downloading a file for viewing, and packing, copying and extracting with the server's own
 * shell. Each long step runs inside RunRemoteAsync, which hands it a report(name, bytes) callback
 * and a cancellation token; a null result there means the user cancelled. Edits are kept in
 * _remoteEdits by server path, and each has a FileSystemWatcher whose events are bunched up by
 * Schedule before UploadEditedAsync runs. The shell operations need an IRemoteExec session and
 * read exit code 17 as "already there" and 127 as "command missing".
 */
using CaptainsDeck.App.Controls;
using CaptainsDeck.App.Diagnostics;
using CaptainsDeck.Core.Models;
using CaptainsDeck.Core.Operations;
using CaptainsDeck.Core.Panes;
using CaptainsDeck.Providers.Archives;
using CaptainsDeck.Providers.Remote;
using Renci.SshNet.Common;

namespace CaptainsDeck.App.Operations;

public sealed partial class FileOpsController
{
    /// <summary>Open server files in the editor on this PC, and copy every save back.
    /// A server file that is already being edited opens that copy instead of downloading
    /// another; each download goes into its own numbered folder.</summary>
    private async Task RemoteEditAsync(PaneView pane, List<FileItem> files)
    {
        // Too many files rejects the whole request; it does not open the first few.
        if (files.Count > MaxRemoteEdits) { await Error("Open up to 10 server files at a time for editing."); return; }
        // Files over 50 MiB need one confirmation for the whole batch, which names only the first
        // of them.
        var huge = files.Where(f => f.Size > 50L * 1024 * 1024).ToList();
        if (huge.Count > 0)
        {
            var r = await _dialogs.ShowAsync(new DialogSpec("Edit",
                $"'{huge[0].Name}' is {huge[0].SizeText}. Download it to edit anyway?")
            { Buttons = ["Download", "Cancel"], CancelButton = 1 });
            // Any answer but Download cancels every file, the small ones too.
            if (r.Button != 0) return;
        }

        var toOpen = new List<string>();
        var toDownload = new List<FileItem>();
        foreach (var f in files)
            if (_remoteEdits.TryGetValue(f.FullPath, out var watched) && File.Exists(watched.Local))
                toOpen.Add(watched.Local);          // already being edited: that copy, not a second download
            else
                toDownload.Add(f);

        if (toDownload.Count > 0)
        {
            // The session is taken from the first file's path and used for every download in the
            // batch.
            var session = RemoteProvider.SessionFor(toDownload[0].FullPath);
            // One temp folder per batch; each file gets a subfolder named by its position, so the
            // first file goes to temp/0 and the third to temp/2.
            var temp = NewTempDir("edit");
            var downloaded = await RunRemoteAsync($"Downloading for editing", (report, ct) =>
            {
                var locals = new List<string>();
                foreach (var f in toDownload)
                {
                    var (_, remote) = RemoteEndpoint.SplitPath(f.FullPath);
                    // Without this, two loose files with the same name downloaded here
                    // one after the other, and the second overwrote the first without a word.
                    var dir = Path.Combine(temp, locals.Count.ToString());
                    Directory.CreateDirectory(dir);
                    var local = RemoteNames.LocalChild(dir, f.Name);
                    long last = 0;
                    // The download callback gives the running byte total, but report takes
                    // increments, so last keeps the previous total: totals 4096 then 10240 are
                    // reported as 4096 then 6144.
                    session.Download(remote, local, n => { report(remote, n - last); last = n; }, ct);
                    locals.Add(local);
                }
                return locals;
            });
            if (downloaded is null) return;       // cancelled: nothing to open
            for (var i = 0; i < downloaded.Count; i++)
            {
                // The watch starts before the editor opens, so even a save made right away is
                // caught.
                Watch(toDownload[i].FullPath, downloaded[i]);
                toOpen.Add(downloaded[i]);
            }
        }

        // The count includes copies that were already open for editing as well as the new
        // downloads.
        pane.ShowHint(toOpen.Count == 1
            ? "Editing a server copy: saving uploads it back"
            : $"Editing {toOpen.Count} server copies: saving uploads them back");
        await OpenInEditorAsync(toOpen);
    }

    private void Watch(string remotePath, string local)
    {
        var info = new FileInfo(local);
        // Watches only the one file name in its folder, for renames, size changes and write-time
        // changes.
        var watcher = new FileSystemWatcher(info.DirectoryName!, info.Name)
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
        };
        // The downloaded file's write time and length are kept on the watch as its state right
        // after download.
        var w = new RemoteEditWatch(remotePath, local, watcher)
        {
            LastWriteUtc = info.LastWriteTimeUtc,
            LastLength = info.Length,
        };
        watcher.Changed += (_, _) => Schedule(w);
        watcher.Created += (_, _) => Schedule(w);
        // An editor that saves by renaming a temp file over the copy raises Renamed. It counts
        // only when the new name is the watched path, compared without regard to case.
        watcher.Renamed += (_, e) =>
        {
            if (string.Equals(e.FullPath, local, StringComparison.OrdinalIgnoreCase)) Schedule(w);
        };
        watcher.EnableRaisingEvents = true;
        _remoteEdits[remotePath] = w;       // a second editor of the same server file REPLACES: one uploader per path
        AppLog.Info($"remote edit: watching {local} for {remotePath}");
    }

    /// <summary>One upload per burst of writes, 800 ms after the last of them (an editor
    /// often saves in more than one write).
    /// </summary>
    private void Schedule(RemoteEditWatch w)
    {
        // Each event raises Pending and keeps its own number. After 800 ms the task uploads only
        // if no later event has raised it again. Example: events at 0, 300 and 500 ms get 1, 2 and
        // 3; the first two tasks wake, see 3 and return; the third uploads at 1300 ms.
        var gen = Interlocked.Increment(ref w.Pending);
        _ = Task.Run(async () =>
        {
            await Task.Delay(800);
            if (Volatile.Read(in w.Pending) != gen) return;
            await UploadEditedAsync(w);
        });
    }

    /// <summary>Downloads a server file into a temp folder for viewing; null when the user
    /// declines a large file or the download is cancelled.</summary>
    public async Task<string?> DownloadForViewingAsync(FileItem item)
    {
        // Viewing asks only above 100 MiB, twice the limit for editing.
        if (item.Size > 100L * 1024 * 1024)
        {
            var r = await _dialogs.ShowAsync(new DialogSpec("View",
                $"'{item.Name}' is {item.SizeText}. Download it to view?")
            { Buttons = ["Download", "Cancel"], CancelButton = 1 });
            if (r.Button != 0) return null;
        }
        var temp = NewTempDir("view");
        // The local name is the part of FullPath after its last '/', placed inside the new temp
        // folder.
        var local = RemoteNames.LocalChild(temp, item.FullPath[(item.FullPath.LastIndexOf('/') + 1)..]);
        var session = RemoteProvider.SessionFor(item.FullPath);
        var (_, remote) = RemoteEndpoint.SplitPath(item.FullPath);
        var downloaded = await RunRemoteAsync("Downloading for viewing", (report, ct) =>
        {
            long last = 0;
            session.Download(remote, local, n => { report(remote, n - last); last = n; }, ct);
            return new List<string> { local };
        });
        // A successful download returns the single local path, not the list.
        return downloaded is null ? null : local;
    }

    /// <summary>The saved file-conflict setting as a decision for every file; null means ask.</summary>
    private ConflictDecision? FilePolicyDecision() =>
        (ConflictPolicy)Math.Clamp(_window.Settings.Current.FileConflictPolicy, 0, 4) switch
        {
            ConflictPolicy.Overwrite => new ConflictDecision(ConflictChoice.Overwrite, false, null),
            ConflictPolicy.Skip => new ConflictDecision(ConflictChoice.Skip, false, null),
            ConflictPolicy.KeepBoth => new ConflictDecision(ConflictChoice.KeepBoth, false, null),
            ConflictPolicy.OverwriteIfNewer => new ConflictDecision(ConflictChoice.OverwriteIfNewer, false, null),
            _ => null,
        };

    /// <summary>The saved folder-conflict setting as a decision for every folder; null means ask.</summary>
    private FolderDecision? FolderPolicyDecision() =>
        (FolderConflictPolicy)Math.Clamp(_window.Settings.Current.FolderConflictPolicy, 0, 4) switch
        {
            FolderConflictPolicy.Merge => new FolderDecision(FolderChoice.Merge, false, null),
            FolderConflictPolicy.Replace => new FolderDecision(FolderChoice.MergeReplace, false, null),
            FolderConflictPolicy.Skip => new FolderDecision(FolderChoice.Skip, false, null),
            FolderConflictPolicy.KeepBoth => new FolderDecision(FolderChoice.KeepBoth, false, null),
            _ => null,
        };

    /// <summary>Packs the marked items (or the one under the cursor) into an archive with the
    /// server's own tar or zip, reporting the archive's growing size as progress.</summary>
    private async Task PackOnServerAsync(PaneView pane)
    {
        var m = pane.Model;
        if (m is null) return;
        IReadOnlyList<FileItem> picked;
        // Marked items come first; the cursor item is used only when nothing is marked.
        if (m.MarkedCount > 0) picked = m.GetOperationTargets();
        else if (m.CursorItem is { } cursor) picked = [cursor];
        else picked = [];
        var items = picked.Where(i => !i.IsParentEntry).ToList();
        if (items.Count == 0) return;

        // Packing needs a session that can run commands; otherwise the user is pointed to copying
        // and packing locally.
        if (RemoteProvider.SessionFor(pane.ActiveTab.Path) is not IRemoteExec exec)
        {
            await Error("This server can't pack files itself. Copy them here (F5) and pack them on this PC.");
            return;
        }
        var (_, folder) = RemoteEndpoint.SplitPath(pane.ActiveTab.Path);
        // One item gives its name without the last extension, so "report.txt" becomes "report".
        // Several items give the folder's last non-empty part, so "/var/log/" becomes "log", and
        // the root becomes "archive".
        var stem = items.Count == 1
            ? Path.GetFileNameWithoutExtension(items[0].Name)
            : folder.TrimEnd('/').Split('/').LastOrDefault(x => x.Length > 0) ?? "archive";
        // A name like ".bashrc" has no stem without its extension, so the whole name is used.
        if (stem.Length == 0) stem = items[0].Name;
        // Only the stem is selected in the input, so typing replaces the name and keeps ".tar.gz".
        var suggested = stem + ".tar.gz";

        var r = await _dialogs.ShowAsync(new DialogSpec("Pack on the server",
            $"Pack {(items.Count == 1 ? "'" + items[0].Name + "'" : $"{items.Count} items")} into an archive in {folder} (.tar.gz, .tar.bz2, .tar.xz, .tar or .zip). The server does the work:")
        { Input = suggested, InputSelectLength = stem.Length, Buttons = ["Pack", "Cancel"], CancelButton = 1 });
        if (r.Button != 0 || string.IsNullOrWhiteSpace(r.Input)) return;

        var name = r.Input.Trim();
        var command = RemoteShell.PackWatched(folder, items.Select(i => i.Name).ToList(), name);
        // A null command means the name was rejected: not a plain name, or not one of the listed
        // extensions.
        if (command is null)
        {
            await Error("Give a plain name ending in .tar.gz, .tgz, .tar.bz2, .tar.xz, .tar or .zip.");
            return;
        }

        // problem and pid are set inside the worker and read after it, so both are declared out
        // here.
        string? problem = null;
        var pid = 0;
        var packed = await RunRemoteAsync("Compressing on the server", (report, ct) =>
        {
            // A zero-byte report shows the archive name before the first size line arrives.
            report(name, 0);
            long last = 0;
            RemoteCommandResult result;
            try
            {
                // Output is read line by line: "pid N" saves the packer's process id, and "size N"
                // gives the archive's total size, of which only growth is reported, as a
                // difference.
                result = exec.RunWatched(command, line =>
                {
                    if (line.StartsWith("pid ", StringComparison.Ordinal) && int.TryParse(line.AsSpan(4), out var id))
                    {
                        pid = id;
                        return;
                    }
                    if (line.StartsWith("size ", StringComparison.Ordinal) && long.TryParse(line.AsSpan(5).Trim(), out var size) && size > last)
                    {
                        report(name, size - last);
                        last = size;
                    }
                }, ct);
            }
            catch (SshException e)
            {
                // An empty list instead of null keeps this from counting as a cancel, so the
                // problem is shown after the run.
                problem = "This server doesn't run commands (" + e.Message + ").";
                return new List<string>();
            }
            catch (OperationCanceledException)
            {
                // Cancelled: stop the server's packer and remove the half-written archive.
                if (pid > 0)
                {
                    try
                    {
                        // The cancelled ct would stop the clean-up command at once, so it runs
                        // with CancellationToken.None.
                        exec.Run(RemoteShell.StopPack(pid, folder, name), CancellationToken.None);
                        AppLog.Info($"server pack: stopped pid {pid}, removed {name}");
                    }
                    catch (Exception stopError) when (stopError is not OutOfMemoryException)
                    {
                        AppLog.Info("server pack: stop after cancel failed: " + stopError.Message);
                    }
                }
                // Rethrowing lets RunRemoteAsync treat the run as cancelled.
                throw;
            }
            // 17 means the archive already exists and 127 means the tool is missing; the tool
            // named follows the archive's extension.
            if (result.ExitCode == 17) problem = "'" + name + "' already exists there.";
            else if (result.ExitCode == 127) problem = "The server has no " + (name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? "zip" : "tar") + " command.";
            else if (result.ExitCode != 0) problem = Short(result.Error);
            return result.ExitCode == 0 ? new List<string> { name } : new List<string>();
        });
        if (packed is null) return;
        if (problem is not null)
        {
            await Error(problem);
            return;
        }

        AppLog.Info($"server pack: {items.Count} item(s) → {name}");
        OperationLog.Record("Pack", $"Packed {items.Count} item(s) on the server → {name}", items.Select(i => i.FullPath), pane.ActiveTab.Path, items.Count, 0L, 0, false);
        m.ClearMarks();
        // The refresh puts the cursor on the new archive.
        await RefreshPane(pane, name, m.CursorIndex);
    }

    /// <summary>
    /// Both panes must be remote, and the endpoint parts of their paths must match without regard
    /// to case.
    /// </summary>
    private static bool SameServer(PaneView a, PaneView b) =>
        IsRemote(a) && IsRemote(b)
        && string.Equals(RemoteEndpoint.SplitPath(a.ActiveTab.Path).Item1, RemoteEndpoint.SplitPath(b.ActiveTab.Path).Item1, StringComparison.OrdinalIgnoreCase);

    /// <summary>Copies between two folders of the same server with the server's own copy
    /// command. False means the server has no usable shell and the caller copies the usual way.</summary>
    private async Task<bool> CopyOnServerAsync(PaneView src, List<FileItem> items, PaneView dst)
    {
        // False tells the caller to copy through this PC instead.
        if (RemoteProvider.SessionFor(src.ActiveTab.Path) is not IRemoteExec exec) return false;
        var (_, targetDir) = RemoteEndpoint.SplitPath(dst.ActiveTab.Path);
        var (_, sourceDir) = RemoteEndpoint.SplitPath(src.ActiveTab.Path);
        // Folders are compared with any trailing '/' removed. Returning true means the call was
        // handled, so the caller does not copy the usual way.
        if (string.Equals(targetDir.TrimEnd('/'), sourceDir.TrimEnd('/'), StringComparison.Ordinal))
        {
            await Error("Both panes show the same folder.");
            return true;
        }

        var r = await _dialogs.ShowAsync(new DialogSpec("Copy",
            $"Copy {(items.Count == 1 ? "'" + items[0].Name + "'" : $"{items.Count} items")} to {targetDir} on the server?\n\nThe server copies them itself; nothing passes through this PC.")
        { Buttons = ["Copy", "Cancel"], CancelButton = 1 });
        // Cancelling also returns true, so nothing gets copied another way.
        if (r.Button != 0) return true;

        var skipped = new List<string>();
        var errors = new List<string>();
        var noShell = false;
        var copied = await RunRemoteAsync("Copying on the server", (report, ct) =>
        {
            var done = new List<string>();
            foreach (var item in items)
            {
                ct.ThrowIfCancellationRequested();
                var from = RemoteEndpoint.SplitPath(item.FullPath).Item2;
                // Each item keeps its name in the target folder.
                var to = targetDir.TrimEnd('/') + "/" + item.Name;
                report(item.Name, 0);
                RemoteCommandResult result;
                try
                {
                    result = exec.Run(RemoteShell.Copy(from, to), ct);
                }
                catch (SshException e) when (done.Count == 0)
                {
                    noShell = true;
                    AppLog.Info("server copy: no shell: " + e.Message);
                    break;
                }
                var said = result.Output + result.Error;
                // A failure whose output says both "sftp" and "only" on the first item is taken as
                // a server that allows SFTP only.
                var sftpOnly = said.Contains("sftp", StringComparison.OrdinalIgnoreCase) && said.Contains("only", StringComparison.OrdinalIgnoreCase);
                if (result.ExitCode != 0 && sftpOnly && done.Count == 0)
                {
                    noShell = true;
                    AppLog.Info("server copy: sftp only");
                    break;
                }
                // Exit 17 puts the item in the "already there" list, not the error list.
                if (result.ExitCode == 0) done.Add(item.Name);
                else if (result.ExitCode == 17) skipped.Add(item.Name);
                else
                {
                    // The very first command not running at all means no shell, not a failed copy.
                    if (done.Count == 0 && (result.ExitCode is -1 or 126 or 127) && errors.Count == 0)
                    {
                        noShell = true;
                        AppLog.Info($"server copy: exit {result.ExitCode} {result.Error}");
                        break;
                    }
                    errors.Add(item.Name + ": " + Short(result.Error));
                }
            }
            return done;
        });
        // No shell is checked first, since the worker still returns its list after breaking out of
        // the loop. False lets the caller do the copy itself.
        if (noShell) return false;
        if (copied is null) return true;

        OperationLog.Record("Copy", $"Copied {copied.Count} item(s) on the server → {targetDir}", items.Select(i => i.FullPath), dst.ActiveTab.Path, copied.Count, 0L, 0, false);
        src.Model?.ClearMarks();
        // The refresh puts the target's cursor on the first copied name, or on nothing if no item
        // was copied.
        await RefreshPane(dst, copied.FirstOrDefault(), 0);
        // The message lists at most six skipped names and six errors.
        if (skipped.Count > 0 || errors.Count > 0)
            await Error((skipped.Count > 0 ? "Already there, not copied: " + string.Join(", ", skipped.Take(6)) + "\n" : "") + string.Join("\n", errors.Take(6)));
        else
            src.ShowHint($"Copied {copied.Count} item{(copied.Count == 1 ? "" : "s")} on the server");
        return true;
    }

    /// <summary>Unpacks the marked archives (or the one under the cursor) on the server, each
    /// into a folder of its own next to it.</summary>
    private async Task ExtractOnServerAsync(PaneView pane)
    {
        var m = pane.Model;
        if (m is null) return;
        IReadOnlyList<FileItem> picked;
        if (m.MarkedCount > 0) picked = m.GetOperationTargets();
        else if (m.CursorItem is { } cursor) picked = [cursor];
        else picked = [];
        // Keeps only files whose names map to a known unpacking tool; folders and the parent entry
        // are dropped.
        var targets = picked.Where(i => !i.IsParentEntry && !i.IsDirectory && RemoteShell.ExtractTool(i.Name) is not null).ToList();
        if (targets.Count == 0)
        {
            await Error("On a server, Extract here unpacks .zip and .tar (.gz, .bz2, .xz, .zst) archives: put the cursor on one.");
            return;
        }
        if (RemoteProvider.SessionFor(pane.ActiveTab.Path) is not IRemoteExec exec)
        {
            await Error("This server can't unpack archives itself. Copy the archive here (F5) and extract it on this PC.");
            return;
        }

        var errors = new List<string>();
        string? first = null;
        var done = await RunRemoteAsync("Extracting on the server", (report, ct) =>
        {
            var extracted = new List<string>();
            foreach (var f in targets)
            {
                ct.ThrowIfCancellationRequested();
                var archive = RemoteEndpoint.SplitPath(f.FullPath).Item2;
                var folder = RemoteShell.FolderFor(f.Name);
                // The target folder sits next to the archive: for "/srv/a.tar.gz" it is "/srv/"
                // followed by the name FolderFor gives.
                var into = archive[..(archive.LastIndexOf('/') + 1)] + folder;
                report(f.Name, 0);
                var command = RemoteShell.Extract(archive, into);
                // A null command comes from a name with pattern characters; that archive is noted
                // and the others still run.
                if (command is null)
                {
                    errors.Add(f.Name + ": the name has characters (* ? [ ] \\) unzip would read as a pattern");
                    continue;
                }
                RemoteCommandResult result;
                try
                {
                    result = exec.Run(command, ct);
                }
                catch (SshException e)
                {
                    errors.Add(f.Name + ": this server doesn't run commands (" + e.Message + ")");
                    // An SSH failure stops work on the remaining archives.
                    break;
                }
                if (result.ExitCode == 0)
                {
                    extracted.Add(folder);
                    // The first folder that unpacks is kept for the cursor after the refresh.
                    first ??= folder;
                }
                else if (result.ExitCode == 17) errors.Add(f.Name + ": a folder \"" + folder + "\" is already there");
                else if (result.ExitCode == 127) errors.Add(f.Name + ": the server has no " + RemoteShell.ExtractTool(f.Name) + " command");
                else errors.Add(f.Name + ": " + Short(result.Error));
            }
            return extracted;
        });
        if (done is null) return;

        OperationLog.Record("Extract", $"Extracted {done.Count} archive(s) on the server", targets.Select(i => i.FullPath), pane.ActiveTab.Path, done.Count, 0L, 0, false);
        // The refresh runs even when some archives failed, and then their errors are shown.
        await RefreshPane(pane, first, m.CursorIndex);
        if (errors.Count > 0)
            await Error(string.Join("\n", errors.Take(6)));
        else
            pane.ShowHint($"Extracted {done.Count} archive{(done.Count == 1 ? "" : "s")} on the server");
    }
}
