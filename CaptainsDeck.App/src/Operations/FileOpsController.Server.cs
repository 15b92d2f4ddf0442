/*
 * Copies or moves items from one server to another and uploads local items to a server. Each
 * transfer first asks for confirmation, then lets a planning step settle name conflicts, runs in
 * the background with progress, writes a log entry and refreshes both panes. A server-to-server
 * file is streamed directly when the source session can stream to the destination; anything else
 * is downloaded into a temporary local folder and uploaded from there. Items with entries that
 * were left out, kept or skipped are tracked per item, so a move removes only the originals that
 * fully arrived. The report helpers then explain in dialogs what stayed behind.
 */
using CaptainsDeck.App.Controls;
using CaptainsDeck.App.Diagnostics;
using CaptainsDeck.Core.Models;
using CaptainsDeck.Providers.Local;
using CaptainsDeck.Providers.Remote;

namespace CaptainsDeck.App.Operations;

public sealed partial class FileOpsController
{
    /// <summary>
    /// The guard compares only the path part inside each server, ignoring the host, and adds a
    /// trailing slash to both sides. For example, target /data/photos/2020 becomes
    /// /data/photos/2020/, which starts with /data/photos/, so moving /data/photos is refused.
    /// Moving /data/photo is allowed, because /data/photo/ is not a prefix of that target.
    /// </summary>
    private async Task ServerToServerAsync(PaneView src, List<FileItem> items, PaneView dst, bool move = false)
    {
        // A folder moved into one of its own folders (even across two names
        // on the same server) can never mean anything.
        if (move && items.Any(i => i.IsDirectory &&
            (RemoteEndpoint.SplitPath(dst.ActiveTab.Path).Item2.TrimEnd('/') + "/")
                .StartsWith(RemoteEndpoint.SplitPath(i.FullPath).Item2.TrimEnd('/') + "/", StringComparison.Ordinal)))
        { await Error("The target is inside a folder being moved (it may be the same server under another name)."); return; }

        var remoteDir = dst.ActiveTab.Path;
        var (_, remoteInner) = RemoteEndpoint.SplitPath(remoteDir);
        var what = items.Count == 1 ? $"'{items[0].Name}'" : $"{items.Count} items";
        // The source session comes from the first item only. The wording mirrors the transfer
        // loop, where folders always go through the relay even when files can stream.
        var sourceSession = RemoteProvider.SessionFor(items[0].FullPath);
        var detail = sourceSession is IStreamCopy direct && direct.CanStreamTo(RemoteProvider.SessionFor(remoteDir))
            ? (items.Any(i => i.IsDirectory)
                ? "Files go straight from one server to the other; folders pass through a temporary folder on this PC."
                : "The files go straight from one server to the other (nothing is stored on this PC).")
            : "The files pass through a temporary folder on this PC.";
        var confirm = await _dialogs.ShowAsync(new DialogSpec(move ? "Move between servers" : "Copy between servers",
            $"{(move ? "Move" : "Copy")} {what} ({ServerTotals(items)}) to:\n  {dst.ActiveTab.Title} ({RemoteEndpoint.SplitPath(remoteDir).Item2})\n\n{detail}{(move ? " The originals are removed only when everything arrived." : "")}")
        { Buttons = [move ? "Move" : "Copy", "Cancel"], CancelButton = 1 });
        // Button 0 is Move or Copy; Cancel or any other way of closing the dialog ends here.
        if (confirm.Button != 0) return;

        var to = RemoteProvider.SessionFor(remoteDir);
        // A null plan means the conflict questions were cancelled. Otherwise plan.Items replaces
        // the selection and may be shorter, because some items are skipped by the chosen rule.
        var plan = await PlanServerTransfersAsync(to, remoteInner, items, dst.ActiveTab.Title);
        if (plan is null) return;
        items = plan.Items;
        if (plan.SkippedByRule > 0) dst.ShowHint(
            $"Skipped {plan.SkippedByRule:#,0} existing item{(plan.SkippedByRule == 1 ? "" : "s")}");
        if (items.Count == 0) return;

        // The source session is looked up again from the planned list, whose first item may differ
        // from the original selection.
        var from = RemoteProvider.SessionFor(items[0].FullPath);
        // The relay folder is deleted in the finally block, and IO or access errors during that
        // cleanup are ignored.
        var temp = NewTempDir("relay");
        try
        {
            // leftOut collects entries the download could not take, kept collects existing
            // destination files that were not replaced, and skippedOnes collects items where the
            // upload skipped names. Any of these keeps that item's original in place on a move.
            var leftOut = new Dictionary<FileItem, List<string>>();
            var kept = new Dictionary<FileItem, List<string>>();
            var skippedOnes = new HashSet<FileItem>();
            // The same Flow is passed to RemoveRemoteAsync, so removing the originals continues in
            // the same progress window.
            var flow = new Flow();
            var ok = await RunRemoteAsync("Copying between servers", (report, ct) =>
            {
                // Each side gets its own transfer session, disposed when the background work
                // returns.
                using var src = RemoteSessions.ForTransfer(from, ct);
                using var dst = RemoteSessions.ForTransfer(to, ct);
                foreach (var item in items)
                {
                    var (_, remote) = RemoteEndpoint.SplitPath(item.FullPath);
                    if (!item.IsDirectory && src.Session is IStreamCopy direct && direct.CanStreamTo(dst.Session))
                    {
                        // StreamTo reports a running total, but report expects a delta, so last
                        // holds the previous total. For example, totals 100 then 250 are reported
                        // as 100 then 150.
                        long last = 0;
                        try
                        {
                            // A RemoteExistsException means the destination file exists and was
                            // not replaced. The item is recorded as kept under its own name and
                            // the loop moves on.
                            direct.StreamTo(remote, dst.Session,
                                $"{remoteInner.TrimEnd('/')}/{plan.NameOf(item)}", plan.Replace.Contains(item), total =>
                                {
                                    report(remote, total - last);
                                    last = total;
                                }, ct);
                            continue;
                        }
                        catch (RemoteExistsException) { kept[item] = [item.Name]; continue; }
                    }
                    // Everything stays under the item's own name.
                    var stage = RemoteNames.LocalChild(temp, item.Name);
                    var noChildren = new List<string>();
                    // Bytes are counted during the download only, so each relayed byte appears in
                    // the progress once.
                    RemoteTransfer.DownloadTree(src.Session, remote, item.IsDirectory, stage, report, ct, noChildren, ServerRetry());
                    if (noChildren.Count > 0) leftOut[item] = noChildren;
                    var alreadyThere = new List<string>();
                    var skippedNames = new List<string>();
                    // The upload gets a no-op progress callback for the same reason: its bytes
                    // were already counted during the download.
                    RemoteTransfer.UploadTree(dst.Session, stage, item.IsDirectory, $"{remoteInner.TrimEnd('/')}/{plan.NameOf(item)}", (_, _) => { }, ct, plan.Replace.Contains(item), false,
                        alreadyThere, plan.Ask, skippedNames, ServerRetry());
                    if (alreadyThere.Count > 0) kept[item] = alreadyThere;
                    if (skippedNames.Count > 0) skippedOnes.Add(item);
                    // Each staged copy is deleted right after its upload, so the relay folder
                    // never holds more than one item at a time.
                    if (item.IsDirectory) Directory.Delete(stage, true);
                    else File.Delete(stage);
                }
                return [];
            }, total: true, flow, title: what);
            // Null means the run was cancelled or failed; nothing is logged and nothing is
            // removed.
            if (ok is null) return;
            var logKind = move ? "Move" : "Copy";
            // The last count adds left-out and kept entries across all items.
            OperationLog.Record(logKind,
                $"{(move ? "Moved" : "Copied")} {OperationLog.Describe(items.Select(i => i.FullPath).ToList())} → {remoteDir}",
                items.Select(i => i.FullPath), remoteDir, items.Count, 0,
                leftOut.Sum(l => l.Value.Count) + kept.Sum(l => l.Value.Count));

            // A move only removes what arrived; what was left behind stays on
            // the server and is named in the dialog.
            src.Model?.ClearMarks();
            // An item counts as done only if none of its entries were left out, kept or skipped.
            var done = items.Where(i => !leftOut.ContainsKey(i) && !kept.ContainsKey(i) && !skippedOnes.Contains(i)).ToList();
            if (move)
            {
                // The source pane is refreshed after a move even when nothing could be removed.
                if (done.Count > 0) await RemoveRemoteAsync(from, done, "Removing the originals", flow);
                await RefreshPane(src, null, src.Model?.CursorIndex ?? 0);
            }
            // The destination cursor is placed on the name the first item received there.
            await RefreshPane(dst, plan.NameOf(items[0]), dst.Model?.CursorIndex ?? 0);
            await ReportLeftOutAsync(move ? "Move between servers" : "Copy between servers", leftOut, move);
            await ReportKeptAsync(move ? "Move between servers" : "Copy between servers", kept, move, "on the source server");
        }
        finally { try { Directory.Delete(temp, true); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } }
    }

    /// <summary>Removes server items as part of the current operation, with
    /// the same progress and button as the transfer that preceded it.</summary>
    private async Task<bool> RemoveRemoteAsync(IRemoteSession session, List<FileItem> items, string title, Flow? flow = null)
    {
        // Cancellation is checked before each item, so items deleted earlier stay deleted. The
        // method returns true unless RunRemoteAsync gives null.
        return await RunRemoteAsync(title, (report, ct) =>
        {
            foreach (var item in items)
            {
                ct.ThrowIfCancellationRequested();
                var (_, path) = RemoteEndpoint.SplitPath(item.FullPath);
                report(item.Name, 0);
                // A link to a folder goes through DeleteFile rather than DeleteDirectory.
                if (item.IsDirectory && !item.IsSymlink) session.DeleteDirectory(path);
                else session.DeleteFile(path);
            }
            return [];
        }, flow: flow) is not null;
    }

    /// <summary>Says which server items were left out because Windows can't
    /// hold their names or they are links to folders.</summary>
    private async Task ReportLeftOutAsync(string title, Dictionary<FileItem, List<string>> leftOut, bool move)
    {
        // With nothing left out, no log line and no dialog are produced.
        if (leftOut.Count == 0) return;
        var paths = leftOut.Values.SelectMany(l => l).ToList();
        AppLog.Info($"{title}: {paths.Count} server item(s) left out (names Windows can't hold, or folder links)");
        // At most eight paths are listed. For example, 11 paths give eight lines plus "… and 3
        // more".
        var list = string.Join("\n", paths.Take(8).Select(p => "  " + p)) + (paths.Count > 8 ? $"\n  … and {paths.Count - 8} more" : "");
        // At most four item names are shown, followed by an ellipsis when there are more.
        var items = string.Join(", ", leftOut.Keys.Take(4).Select(i => $"'{i.Name}'")) + (leftOut.Count > 4 ? "…" : "");
        await _dialogs.ShowAsync(new DialogSpec(title,
            $"{paths.Count} item{(paths.Count == 1 ? "" : "s")} on the server could not be copied: Windows can't hold {(paths.Count == 1 ? "its name" : "their names")} " +
            $"(characters like ? : * \" < > |, or a dot or space at the end), or {(paths.Count == 1 ? "it is a link" : "they are links")} to a folder:\n{list}\n\n" +
            (move ? $"{items} {(leftOut.Count == 1 ? "was" : "were")} therefore NOT removed from the server; everything else in {(leftOut.Count == 1 ? "it" : "them")} was copied."
                  : "Everything else was copied."))
        { Buttons = ["OK"], Width = 680 });
    }

    /// <summary>Says which files already on the server were not replaced,
    /// and where the items they belong to stay.</summary>
    private async Task ReportKeptAsync(string title, Dictionary<FileItem, List<string>> kept, bool move, string originalsAre)
    {
        // An empty map shows nothing; otherwise each existing file appears once, in its display
        // form.
        if (kept.Count == 0) return;
        var paths = kept.Values.SelectMany(l => l).ToList();
        AppLog.Info($"{title}: {paths.Count} existing file(s) on the server not replaced");
        var list = string.Join("\n", paths.Take(8).Select(p => "  " + RemoteNames.Display(p))) + (paths.Count > 8 ? $"\n  … and {paths.Count - 8} more" : "");
        await _dialogs.ShowAsync(new DialogSpec(title,
            $"{paths.Count} file{(paths.Count == 1 ? "" : "s")} already on the server {(paths.Count == 1 ? "was" : "were")} not replaced (nobody was asked about {(paths.Count == 1 ? "it" : "them")}):\n{list}\n\n" +
            (move ? $"The items they belong to stay {originalsAre}." : "Copy again and choose Overwrite to replace them."))
        { Buttons = ["OK"], Width = 680 });
    }

    /// <summary>Names of the items that already exist in the server folder,
    /// or null when the check was cancelled or failed.</summary>
    private async Task<HashSet<string>?> ExistingOnServerAsync(IRemoteSession session, string remoteInner, List<FileItem> items)
    {
        // Only top-level item names directly under remoteInner are checked. The result uses
        // ordinal, case-sensitive matching, and a cancelled or failed check yields null.
        var existing = await RunRemoteAsync("Checking the server", (report, ct) =>
        {
            var found = new List<string>();
            foreach (var item in items)
            {
                ct.ThrowIfCancellationRequested();
                report(item.Name, 0);
                if (session.Exists($"{remoteInner.TrimEnd('/')}/{item.Name}")) found.Add(item.Name);
            }
            return found;
        });
        return existing?.ToHashSet(StringComparer.Ordinal);
    }
    private async Task UploadAsync(PaneView src, List<FileItem> items, PaneView dst, bool move = false)
    {
        // Uploads need a source tab whose path maps to a local folder; otherwise an error is shown
        // and nothing happens.
        if (src.ActiveTab?.Provider.GetLocalPath(src.ActiveTab.Path) is not { } root) { await Error("Uploads work from local folders."); return; }
        var remoteDir = dst.ActiveTab.Path;
        var (_, remoteInner) = RemoteEndpoint.SplitPath(remoteDir);
        var session = RemoteProvider.SessionFor(remoteDir);
        var what = items.Count == 1 ? $"'{items[0].Name}'" : $"{items.Count} items";
        var localPaths = items.Select(i => i.FullPath).ToList();
        // Large folders are counted with a deadline against a live total, so a
        // slow count becomes a growing size rather than a dialog that waits.
        var counted = await CountAsync(localPaths, TimeSpan.FromMilliseconds(400));
        var size = counted.Complete ? TotalsText(localPaths, counted) : "";

        var confirm = await _dialogs.ShowAsync(new DialogSpec(move ? "Move" : "Upload", $"{(move ? "Move" : "Upload")} {what}{(size.Length > 0 ? $" ({size})" : "")} to:\n  {dst.ActiveTab.Title} ({RemoteEndpoint.SplitPath(remoteDir).Item2})"+(move ? "\n\nWhen everything is on the server, the originals here go to the Recycle Bin." : ""))
        { Buttons = [move ? "Move" : "Upload", "Cancel"], CancelButton = 1, Live = LiveTotals(localPaths, counted) });
        if (confirm.Button != 0) return;

        var plan = await PlanServerTransfersAsync(session, RemoteEndpoint.SplitPath(remoteDir).Item2, items, dst.ActiveTab.Title);
        if (plan is null) return;
        items = plan.Items;
        if (plan.SkippedByRule > 0) dst.ShowHint(
            $"Skipped {plan.SkippedByRule:#,0} existing item{(plan.SkippedByRule == 1 ? "" : "s")}");
        if (items.Count == 0) return;
        var kept = new Dictionary<FileItem, List<string>>();
        var skipped = new Dictionary<FileItem, List<string>>();
        var ok = await RunRemoteAsync("Uploading", (report, ct) =>
        {
            // A single transfer connection serves all items in turn. Unlike the relay, uploads
            // pass report through, so their bytes drive the progress.
            using var conn = RemoteSessions.ForTransfer(session, ct);
            foreach (var i in items)
            {
                var alreadyThere = new List<string>();
                var skippedNames = new List<string>();
                RemoteTransfer.UploadTree(conn.Session, i.FullPath, i.IsDirectory, $"{remoteInner.TrimEnd('/')}/{plan.NameOf(i)}", report, ct,
                    plan.Replace.Contains(i), false, alreadyThere, plan.Ask, skippedNames, ServerRetry());
                if (alreadyThere.Count > 0) kept[i] = alreadyThere;
                if (skippedNames.Count > 0) skipped[i] = skippedNames;
            }
            return [];
        }, total: true, title: what);
        if (ok is null) return;
        var logKind = move ? "Move" : "Upload";
        // The last count covers only kept files; skipped files are reported later as a hint.
        OperationLog.Record(logKind,
            $"{(move ? "Moved" : "Uploaded")} {OperationLog.Describe(items.Select(i => i.FullPath).ToList())} → {remoteDir}",
            items.Select(i => i.FullPath), remoteDir, items.Count, 0, kept.Sum(l => l.Value.Count));
        src.Model?.ClearMarks();

        if (move)
        {
            // Only what actually arrived leaves this PC.
            var paths = items.Where(i => !kept.ContainsKey(i) && !skipped.ContainsKey(i)).Select(i => i.FullPath).ToList();
            // The Recycle Bin call runs off the UI thread. Only IO and access errors become a
            // message; other exceptions are not caught here.
            if (paths.Count > 0)
            {
                try { await Task.Run(() => _fs.Recycle(paths)); _window.Sidebar.RefreshRecycleBin(); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { await Error("Uploaded, but the originals couldn't go to the Recycle Bin: " + ex.Message); }
            }
            await RefreshPane(src, null, src.Model?.CursorIndex ?? 0);
        }
        await RefreshPane(dst, plan.NameOf(items[0]), dst.Model?.CursorIndex ?? 0);
        // The skip hint counts individual files. On a move it adds that their folders stay on this
        // PC.
        var notMoved = skipped.Sum(l => l.Value.Count);
        if (notMoved > 0) dst.ShowHint($"Skipped {notMoved:#,0} existing file{(notMoved == 1 ? "" : "s")}{(move ? " (their folders stay here)" : "")}");
        // The kept-files dialog names this PC as the place where the originals stay.
        await ReportKeptAsync(move ? "Move" : "Upload", kept, move, "on this PC");
    }

    /// <summary>
    /// Number of entries currently held in _remoteEdits.
    /// </summary>
    public int RemoteEditCount => _remoteEdits.Count;
}
