/*
 * Compares the two panes, synchronizes folders, keeps saved synclets, and sizes folders for disk
 * usage. Synchronize and a picked synclet both end in RunSyncAsync, which builds a plan on a
 * worker thread, shows it for review and hands the kept actions to window.Ops. Disk usage
 * navigates the active pane, then runs the folder-size pass, which measures local folders one at a
 * time or hands server paths to RemoteFolderSizesAsync. A direction is an int in which 0 is left
 * to right, 1 is right to left and 2 is both ways. The dialog button order, Synclet.Direction,
 * Arrow and the SyncDirection cast all share that order.
 */
using CaptainsDeck.App.Controls;
using CaptainsDeck.Core.Compare;
using CaptainsDeck.Core.Licensing;
using CaptainsDeck.Core.Models;
using CaptainsDeck.Core.Settings;
using CaptainsDeck.Core.Sorting;
using CaptainsDeck.Core.Panes;

namespace CaptainsDeck.App.Operations;

/// <summary>
/// Pane comparison: mark the differences between the two folders, and
/// synchronize them. Synchronize is a Pro action; Mark differences is free.
/// </summary>
public sealed partial class CompareController(MainWindow window)
{
    /// <summary>
    /// Yields null when the pane has no active tab or its provider reports no local path, and
    /// callers take null to mean "not a local folder".
    /// </summary>
    private static string? Local(PaneView p) => p.ActiveTab?.Provider.GetLocalPath(p.ActiveTab.Path);

    /// <summary>
    /// Marks the left pane where it has entries the right pane lacks, where it
    /// is newer, or where the size differs at the same time; the right pane
    /// vice versa. Comparison is by name on the top level.
    /// </summary>
    public void MarkDifferences()
    {
        // These are the focused and unfocused panes, not sides; they are reordered by side below.
        var left = window.ActivePane;
        var right = window.InactivePane;
        // Without a loaded model on both panes nothing is marked and no hint is shown.
        if (left.Model is null || right.Model is null)
        {
            return;
        }

        // InactivePaneFor(right: false) is the left pane, as SynchronizeAsync also uses it. This
        // orders l and r by side rather than by focus, so OnlyLeft and LeftNewer land on the left
        // pane.
        var (l, r) = left == window.InactivePaneFor(right: false) ? (left, right) : (right, left);
        // l's items go first, so "Left" states in the entries describe l.
        var entries = FolderCompare.Compare(l.Model!.ItemsArray, r.Model!.ItemsArray);

        // SizeDiffers is marked in both panes, since neither side is newer. Names match ignoring
        // case.
        var markL = entries.Where(e => e.State is CompareState.OnlyLeft or CompareState.LeftNewer or CompareState.SizeDiffers)
            .Select(e => e.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var markR = entries.Where(e => e.State is CompareState.OnlyRight or CompareState.RightNewer or CompareState.SizeDiffers)
            .Select(e => e.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Only items whose names fall in a set get marked; entries in any state other than the
        // five marked ones leave their items unmarked.
        l.Model!.MarkWhere(i => markL.Contains(i.Name));
        r.Model!.MarkWhere(i => markR.Contains(i.Name));

        // For example, 2 OnlyLeft entries and 1 RightNewer entry give "Marked: 2 only left, 0 only
        // right, 0 newer left, 1 newer right", with the same-time part left off because sameTime
        // is 0.
        var newerL = entries.Count(e => e.State == CompareState.LeftNewer);
        var newerR = entries.Count(e => e.State == CompareState.RightNewer);
        var onlyL = entries.Count(e => e.State == CompareState.OnlyLeft);
        var onlyR = entries.Count(e => e.State == CompareState.OnlyRight);
        var sameTime = entries.Count(e => e.State == CompareState.SizeDiffers);
        var summary = $"Marked: {onlyL} only left, {onlyR} only right, {newerL} newer left, {newerR} newer right" +
            (sameTime > 0 ? $", {sameTime} same time / different size" : "");
        // Both sets are empty only when no entry had a marked state, so the counts line would be
        // all zeros.
        if (markL.Count + markR.Count == 0)
        {
            summary = "Folders match (top level)";
        }

        // The hint goes to the focused pane, which may be the right one.
        left.ShowHint(summary, important: true);
    }

    public async Task SynchronizeAsync()
    {
        // When Require returns false the method stops without doing anything else.
        if (!window.License.Require(ProFeature.FolderSync))
        {
            return;
        }

        // Panes are taken by side here, so the paths shown as Left and Right match the screen.
        var left = window.InactivePaneFor(right: false);
        var right = window.InactivePaneFor(right: true);
        var leftPath = Local(left);
        var rightPath = Local(right);
        if (leftPath is null || rightPath is null)
        {
            window.ActivePane.ShowHint("Synchronize works between two local folders", important: false);
            return;
        }

        // Trailing backslashes are dropped before comparing, so "C:\Data\" and "c:\data" count as
        // the same folder.
        if (string.Equals(leftPath.TrimEnd('\\'), rightPath.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
        {
            window.ActivePane.ShowHint("Both panes show the same folder", important: false);
            return;
        }

        var question = $"Left:   {leftPath}\nRight:  {rightPath}\nCopies missing and newer files (all subfolders). Nothing is deleted.";
        // Buttons 0 to 2 are the sync directions, 3 saves a synclet and 4 cancels; Both ways is
        // the default.
        var pick = await window.Dialogs.ShowAsync(new DialogSpec("Synchronize folders", question)
        {
            Buttons = ["Left → Right", "Right → Left", "Both ways", "Save as synclet…", "Cancel"],
            DefaultButton = 2,
            CancelButton = 4,
            Width = 760,
        });
        if (pick.Button == 4)
        {
            return;
        }

        // The synclet is saved without running a sync.
        if (pick.Button == 3)
        {
            await SaveSyncletAsync(leftPath, rightPath);
            return;
        }

        // Only 0, 1 or 2 reach here, and they pass straight through as the direction.
        await RunSyncAsync(leftPath, rightPath, pick.Button);
    }

    public async Task SyncletsAsync()
    {
        if (!window.License.Require(ProFeature.FolderSync))
        {
            return;
        }

        PickerResult picked;
        while (true)
        {
            // Settings are read again on each pass, so after a delete the picker reopens on the
            // shortened list.
            var s = window.Settings.Current;
            var items = s.Synclets.Select(d => new PickerItem(d.Name, $"{d.Left}  {Arrow(d.Direction)}  {d.Right}", d)).ToList();
            // This also ends the loop when the last synclet has just been deleted.
            if (items.Count == 0)
            {
                window.ActivePane.ShowHint("No synclets yet: Ctrl+Shift+Y → Save as synclet", important: false);
                return;
            }

            // Rows is one more than the item count, capped at 12: 3 synclets give 4 rows and 20
            // give 12.
            picked = await window.Dialogs.PickAsync(new PickerSpec("Synclets")
            {
                Items = items,
                Placeholder = "Type to filter",
                Hint = "Enter synchronize · Shift+Del remove",
                AllowDelete = true,
                Rows = Math.Min(12, items.Count + 1),
            });
            // Any action except Delete ends the loop; whether it was a pick is checked after the
            // loop.
            if (picked.Action != PickerAction.Delete)
            {
                break;
            }

            // A Delete with no synclet attached ends the loop, and the check after it then returns
            // because the action is not Pick.
            if (picked.Item?.Tag is not Synclet d)
            {
                break;
            }

            // The synclet is removed from the live settings object and a save is requested; the
            // loop then shows the picker again.
            s.Synclets.Remove(d);
            window.Settings.SaveSoon();
        }

        if (picked.Action != PickerAction.Pick || picked.Item?.Tag is not Synclet chosen)
        {
            return;
        }

        // Stored folders may have been moved or removed since the synclet was saved.
        if (!Directory.Exists(chosen.Left) || !Directory.Exists(chosen.Right))
        {
            await Error($"A folder of \"{chosen.Name}\" is missing:\n{chosen.Left}\n{chosen.Right}");
            return;
        }

        // Both panes navigate by side first, so the refresh at the end of RunSyncAsync shows the
        // synclet's folders.
        await window.InactivePaneFor(right: false).NavigateAsync(chosen.Left);
        await window.InactivePaneFor(right: true).NavigateAsync(chosen.Right);
        await RunSyncAsync(chosen.Left, chosen.Right, chosen.Direction);
    }

    /// <summary>
    /// Anything other than 0 or 1 shows the both-ways arrow, in the same order as the direction
    /// buttons.
    /// </summary>
    private static string Arrow(int d) => d switch { 0 => "→", 1 => "←", _ => "⇄" };

    private async Task SaveSyncletAsync(string left, string right)
    {
        // Buttons 0 to 2 mean the same directions as in the Synchronize dialog, and 3 cancels.
        var direction = await window.Dialogs.ShowAsync(new DialogSpec("Save synclet", $"Left:   {left}\nRight:  {right}\nDirection:")
        {
            Buttons = ["Left → Right", "Right → Left", "Both ways", "Cancel"],
            DefaultButton = 2,
            CancelButton = 3,
            Width = 700,
        });
        if (direction.Button == 3)
        {
            return;
        }

        // The suggested name uses each folder's last segment. The backslash is trimmed first,
        // since GetFileName of "D:\Photos\" is empty. Example: "D:\Photos\" and "E:\Backup\Photos"
        // with direction 0 give "Photos → Photos".
        var name = await window.Dialogs.ShowAsync(new DialogSpec("Save synclet", "Name:")
        {
            Input = $"{Path.GetFileName(left.TrimEnd('\\'))} {Arrow(direction.Button)} {Path.GetFileName(right.TrimEnd('\\'))}",
            Buttons = ["Save", "Cancel"],
            CancelButton = 1,
        });
        // Only Save (button 0) with a non-blank name stores anything.
        if (name.Button != 0 || string.IsNullOrWhiteSpace(name.Input))
        {
            return;
        }

        var s = window.Settings.Current;
        // Names are unique ignoring case, so a synclet whose trimmed name matches is replaced. The
        // new one goes to the front of the list, which the picker shows in stored order.
        s.Synclets.RemoveAll(x => string.Equals(x.Name, name.Input.Trim(), StringComparison.OrdinalIgnoreCase));
        s.Synclets.Insert(0, new Synclet(name.Input.Trim(), left, right, direction.Button));
        window.Settings.SaveSoon();
        window.ActivePane.ShowHint($"Synclet \"{name.Input.Trim()}\" saved (Ctrl+Alt+Shift+Y)", important: true);
    }

    public async Task DiskUsageAsync()
    {
        if (!window.License.Require(ProFeature.DiskUsage))
        {
            return;
        }

        // Disk usage works on the focused pane.
        var pane = window.ActivePane;
        var items = new List<PickerItem>();
        // "This folder" is offered only for a loaded local pane, tagged with its path like the
        // drive items.
        if (pane.Model is not null && Local(pane) is { } here)
        {
            items.Add(new PickerItem("This folder", here, here));
        }

        // Drive queries run on the thread pool so slow drives don't hold the UI thread.
        items.AddRange(await Task.Run(DriveItems));
        if (items.Count == 0)
        {
            pane.ShowHint("Disk usage works on local folders and drives", important: false);
            return;
        }

        var picked = await window.Dialogs.PickAsync(new PickerSpec("Disk usage")
        {
            Items = items,
            Rows = Math.Min(items.Count + 1, 12),
            Hint = "Folder sizes, largest first, with bars; each item's share is in the status line",
        });
        // The tag is a folder path: the pane's own path or a drive root such as "D:\".
        if (picked.Action != PickerAction.Pick || picked.Item?.Tag is not string folder)
        {
            return;
        }

        // The pane navigates only when the pick differs from where it already is, ignoring case.
        if (!string.Equals(folder, Local(pane), StringComparison.OrdinalIgnoreCase))
        {
            await pane.NavigateAsync(folder);
        }

        // Navigation may have left the pane without a model or a local path, and sizing needs
        // both.
        if (pane.Model is null || Local(pane) is null)
        {
            return;
        }

        // Marks are cleared so the size pass covers every folder in the listing rather than a
        // marked subset.
        pane.Model.ClearMarks();
        await CalculateFolderSizesAsync();
        var tab = pane.ActiveTab;
        if (tab is not null)
        {
            // The listing is re-sorted on the size column with grouping off, so the measured
            // folders can be compared.
            await tab.SetSortAsync(new SortSpec(SortColumn.Size, true, GroupBy.None));
        }

        // The cursor moves to the top of the re-sorted list.
        pane.Model?.MoveToStart();
    }

    public async Task CalculateFolderSizesAsync()
    {
        var pane = window.ActivePane;
        var tab = pane.ActiveTab;
        if (tab is null || pane.Model is null)
        {
            return;
        }

        var marked = pane.Model.GetOperationTargets();
        // Marked items are the scope when any are marked; otherwise every item in the listing is.
        IReadOnlyList<FileItem> scope = pane.Model.MarkedCount > 0 ? marked : pane.Model.ItemsArray;
        // Files and the parent entry are dropped, since only real subfolders get sized.
        var dirs = scope.Where(i => i.IsDirectory && !i.IsParentEntry).ToList();
        if (dirs.Count == 0)
        {
            pane.ShowHint("No folders here to size", important: false);
            return;
        }

        // Without a local path, remote tabs are sized on the server and any other provider gets a
        // hint.
        if (Local(pane) is null)
        {
            if (tab.Provider is CaptainsDeck.Providers.Remote.RemoteProvider)
            {
                await RemoteFolderSizesAsync(pane, tab, dirs);
                return;
            }

            pane.ShowHint("Folder sizes work on this PC's folders and on servers", important: false);
            return;
        }

        // The dialog's Cancel fires the token, which stops both the loop and the running SizeOf.
        var progress = window.Dialogs.ShowProgress("Calculating folder sizes", "Cancel", allowBackground: false);
        using var cts = new CancellationTokenSource();
        progress.CancelRequested += cts.Cancel;
        // Sizes are keyed by folder name ignoring case, the same way names are matched locally.
        var sizes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Folders are measured one at a time. With 5 folders the third shows fraction 2/5 =
            // 0.4 and "2 of 5 folders".
            for (var i = 0; i < dirs.Count; i++)
            {
                var d = dirs[i];
                progress.Update(d.Name, "", 0, (double)i / dirs.Count, $"{i:#,0} of {dirs.Count:#,0} folders");
                sizes[d.Name] = await Task.Run(() => SizeOf(d.FullPath, cts.Token), cts.Token);
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // The dialog closes whether the loop finished, was cancelled or threw.
            progress.Close();
        }

        // After a cancel, sizes already measured are still applied; an empty map means nothing
        // finished.
        if (sizes.Count == 0)
        {
            return;
        }

        // Passing the cursor's name and index lets the refresh keep the cursor in place.
        tab.SetFolderSizes(sizes);
        await tab.RefreshAsync(pane.Model!.CursorItem?.Name, pane.Model.CursorIndex);
        var total = sizes.Values.Sum();
        // The hint reads "1 folder" for one size and uses the plural otherwise.
        pane.ShowHint($"{sizes.Count} folder{(sizes.Count == 1 ? "" : "s")}: {Formatting.FormatSize(total)} (sort by size: Ctrl+F6)", important: true);
        Diagnostics.AppLog.Info($"folder sizes: {sizes.Count} folders, {total} bytes");
    }

    private static List<PickerItem> DriveItems()
    {
        var items = new List<PickerItem>();
        // Each drive is read in its own try, so one that throws an IO or access error is skipped
        // and the rest are still listed.
        foreach (var d in SafeDrives())
        {
            try
            {
                // Drives that aren't ready or report no size are skipped, which also keeps the
                // division below from being by zero.
                if (!d.IsReady || d.TotalSize <= 0)
                {
                    continue;
                }

                // A labelled drive shows as "Data (D:)" and an unlabelled one as "D:".
                var name = string.IsNullOrEmpty(d.VolumeLabel) ? d.Name.TrimEnd('\\') : $"{d.VolumeLabel} ({d.Name.TrimEnd('\\')})";
                var used = d.TotalSize - d.TotalFreeSpace;
                // With 500 GB total and 125 GB free, used is 375 GB and pct is 75. 75 / 10 is 7 by
                // integer division, so the bar is 7 full and 3 light blocks. While free space is
                // no more than the total, pct stays in 0 to 100 and the bar in 10 characters.
                var pct = (int)Math.Round(100.0 * used / d.TotalSize);
                var bar = new string('█', pct / 10) + new string('░', 10 - (pct / 10));
                items.Add(new PickerItem(name, $"{bar}  {Formatting.FormatSize(used)} used of {Formatting.FormatSize(d.TotalSize)} ({pct} %)", d.Name));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }

        return items;
    }

    private static IEnumerable<DriveInfo> SafeDrives()
    {
        try
        {
            // Only fixed, removable and network drives are offered; if listing the drives throws
            // an IOException, no drives are returned.
            return DriveInfo.GetDrives().Where(d => d.DriveType is DriveType.Fixed or DriveType.Removable or DriveType.Network);
        }
        catch (IOException)
        {
            return [];
        }
    }

    /// <summary>
    /// The token goes to FolderSize.Of so a cancel can stop a long walk.
    /// </summary>
    private static long SizeOf(string dir, CancellationToken ct) => Core.IO.FolderSize.Of(dir, ct);

    /// <summary>
    /// Sizes on a server: one du command for all folders where the session can
    /// run commands, else a walk through the session's directory listings.
    /// </summary>
    private async Task RemoteFolderSizesAsync(PaneView pane, PaneTab tab, List<FileItem> dirs)
    {
        Providers.Remote.IRemoteSession session;
        try
        {
            // An IOException from getting the session is shown as a hint, and nothing is sized.
            session = Providers.Remote.RemoteProvider.SessionFor(tab.Path);
        }
        catch (IOException e)
        {
            pane.ShowHint(e.Message, important: false);
            return;
        }

        var (_, folder) = Providers.Remote.RemoteEndpoint.SplitPath(tab.Path);
        var progress = window.Dialogs.ShowProgress("Calculating folder sizes on the server", "Cancel", allowBackground: false);
        using var cts = new CancellationTokenSource();
        progress.CancelRequested += cts.Cancel;
        // Names are matched exactly here, so two folders whose names differ only in case keep
        // separate sizes.
        var sizes = new Dictionary<string, long>(StringComparer.Ordinal);
        // The log records "du" only when du returned at least one size; otherwise it records
        // "listed".
        var how = "listed";
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            if (session is Providers.Remote.IRemoteExec exec)
            {
                // Only sessions that can run commands try du, and a null command falls back to
                // listing.
                var cmd = Providers.Remote.RemoteFolderSize.Command(folder, dirs.Select(d => d.Name).ToList());
                if (cmd is not null)
                {
                    progress.Update(folder, "", 0, 0, $"Asking the server about {dirs.Count:#,0} folder{(dirs.Count == 1 ? "" : "s")} (du)");
                    try
                    {
                        // A cancel escapes to the outer handler. Any other failure except running
                        // out of memory is logged and left to the listing below.
                        var result = await Task.Run(() => exec.Run(cmd, cts.Token), cts.Token);
                        foreach (var (n, b) in Providers.Remote.RemoteFolderSize.Parse(result.Output))
                        {
                            sizes[n] = b;
                        }

                        // Partial du output is kept; folders it didn't report are listed below.
                        if (sizes.Count > 0)
                        {
                            how = "du";
                        }

                        Diagnostics.AppLog.Info($"server folder sizes: du exit {result.ExitCode}, {sizes.Count} of {dirs.Count} folders in {sw.ElapsedMilliseconds} ms");
                    }
                    catch (Exception e) when (e is not OperationCanceledException and not OutOfMemoryException)
                    {
                        Diagnostics.AppLog.Info("server folder sizes: du failed, listing instead: " + e.Message);
                    }
                }
            }

            // These are the folders du gave no size for, which is all of them when du was skipped
            // or failed.
            var rest = dirs.Where(d => !sizes.ContainsKey(d.Name)).ToList();
            for (var i = 0; i < rest.Count; i++)
            {
                var d = rest[i];
                // A root folder gives "/name" and "/home/u/" gives "/home/u/name".
                var path = (folder == "/" ? "" : folder.TrimEnd('/')) + "/" + d.Name;
                progress.Update(d.Name, "", 0, (double)i / rest.Count, $"{i:#,0} of {rest.Count:#,0} folders (listing them over the connection)");
                // The callback runs later on another thread, so it gets this pass's index rather
                // than the loop variable, which keeps changing.
                var index = i;
                var dq = window.DispatcherQueue;
                // Each folder starts with lastTick at 0, so its first callback always updates and
                // later ones within 200 ms are dropped.
                var lastTick = 0L;
                sizes[d.Name] = await Task.Run(() => Providers.Remote.RemoteFolderSize.Walk(session, path, cts.Token, n =>
                {
                    // Don't drown the UI thread.
                    var now = Environment.TickCount64;
                    if (now - lastTick < 200)
                    {
                        return;
                    }

                    lastTick = now;
                    // The walk calls back on a worker thread, so the progress update is queued
                    // onto the UI thread.
                    Diagnostics.UiSafe.SafeEnqueue(dq, () => progress.Update(d.Name, "", 0, (double)index / rest.Count, $"{index:#,0} of {rest.Count:#,0} folders · {n:#,0} subfolders listed"));
                }), cts.Token);
            }
        }
        catch (OperationCanceledException)
        {
            // Keep what we have.
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // Progress is closed before the error dialog is awaited, and no sizes gathered so far
            // are applied.
            progress.Close();
            Diagnostics.AppLog.Info($"server folder sizes: {e}");
            await Error("Couldn't size the folders on the server:\n" + e.Message);
            return;
        }
        finally
        {
            progress.Close();
        }

        if (sizes.Count == 0)
        {
            return;
        }

        tab.SetFolderSizes(sizes);
        // The model may be gone by now, so the cursor falls back to no name and index 0.
        await tab.RefreshAsync(pane.Model?.CursorItem?.Name, pane.Model?.CursorIndex ?? 0);
        var total = sizes.Values.Sum();
        pane.ShowHint($"{sizes.Count} folder{(sizes.Count == 1 ? "" : "s")}: {Formatting.FormatSize(total)} (sort by size: Ctrl+F6)", important: true);
        Diagnostics.AppLog.Info($"server folder sizes ({how}): {sizes.Count} folders, {total} bytes, {sw.ElapsedMilliseconds} ms");
    }

    /// <summary>
    /// Plans a synchronization of two local folders (<paramref name="direction"/> is a
    /// <see cref="SyncDirection"/>), shows the plan for review, and runs what was kept.
    /// </summary>
    private async Task RunSyncAsync(string left, string right, int direction)
    {
        // The paths can be stale by the time this runs. The message names the right folder only
        // when the left one still exists, and otherwise the left.
        if (!Directory.Exists(left) || !Directory.Exists(right))
        {
            await Error($"'{(Directory.Exists(left) ? right : left)}' isn't there any more.");
            return;
        }
        // Cancel in this dialog cancels both the planning task and the wait for it.
        var progress = window.Dialogs.ShowProgress("Comparing folders", "Cancel");
        using var cts = new CancellationTokenSource();
        progress.CancelRequested += cts.Cancel;
        progress.Update(left, right, 0, 0, "Looking for missing and newer files in every subfolder…");
        List<SyncAction> actions = [];
        List<string> conflicts = [];
        string? problem = null;
        // The direction is clamped to 0 to 2, so 5 plans both ways and -1 plans left to right. A
        // cancel returns without a message, and IO or access errors are shown once the dialog has
        // closed.
        try
        {
            (actions, conflicts) = await Task.Run(() => FolderCompare.PlanSync(left, right, (SyncDirection)Math.Clamp(direction, 0, 2), cts.Token), cts.Token);
        }
        catch (OperationCanceledException) { return; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { problem = e.Message; }
        finally { progress.Close(); }
        if (problem is not null)
        {
            await Error("Couldn't compare the folders:\n" + problem);
            return;
        }

        // An empty plan with no conflicts means there is nothing to copy or review.
        if (actions.Count == 0 && conflicts.Count == 0)
        {
            window.ActivePane.ShowHint("The folders are in sync", important: true);
            return;
        }
        // The preview returns the actions kept for running; null or an empty list stops here.
        var chosen = await window.Dialogs.ShowSyncPreviewAsync(left, right, actions, conflicts);
        if (chosen is not { Count: > 0 }) return;
        // The byte total of the kept actions is passed along with them.
        await window.Ops.RunSyncAsync(chosen, chosen.Sum(a => a.Size));
        // Both panes show what arrived.
        foreach (var pane in new[] { window.InactivePaneFor(right: false), window.InactivePaneFor(right: true) })
            if (pane.ActiveTab is { } tab) await tab.RefreshAsync(pane.Model?.CursorItem?.Name, pane.Model?.CursorIndex ?? 0);
    }

    /// <summary>
    /// Every error here uses one dialog with a single OK button and Danger set.
    /// </summary>
    private Task Error(string message) => window.Dialogs.ShowAsync(new DialogSpec("Captain's Deck", message) { Buttons = ["OK"], Danger = true });
}
