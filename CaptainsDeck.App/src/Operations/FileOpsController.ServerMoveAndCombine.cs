/*
 * Two user commands that run through the same progress runner. The first moves a remote selection
 * into the other pane's folder by renaming it on the server, then logs the move and refreshes both
 * panes. The second joins numbered local parts into one file in a chosen folder, then logs the
 * join and reports how the SHA-256 check went. In both, a null from RunRemoteAsync ends the method
 * with nothing logged or refreshed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CaptainsDeck.App.Controls;
using CaptainsDeck.Core.Models;
using CaptainsDeck.Core.Operations;
using CaptainsDeck.Providers.Remote;

namespace CaptainsDeck.App.Operations;

public sealed partial class FileOpsController
{
    // Move a remote selection into the other remote pane's folder on the server: a rename within the
    // source pane's session, one item at a time.
    public async Task MoveRemoteToInactivePaneAsync(PaneView src, PaneView dst, List<FileItem> items)
    {
        var (_, targetDir) = RemoteEndpoint.SplitPath(dst.ActiveTab!.Path);
        var srcDir = RemoteEndpoint.SplitPath(src.ActiveTab!.Path).Item2;
        // Trailing slashes are trimmed before comparing, so "/data/" and "/data" count as the same
        // folder.
        if (targetDir.TrimEnd('/') == srcDir.TrimEnd('/')) { await Error("Both panes show the same folder."); return; }
        var answer = await _dialogs.ShowAsync(new DialogSpec("Move",
            $"Move {(items.Count == 1 ? $"'{items[0].Name}'" : $"{items.Count} items")} to {targetDir} on the server?")
        { Buttons = ["Move", "Cancel"], CancelButton = 1 });
        if (answer.Button != 0) return;

        var session = RemoteProvider.SessionFor(src.ActiveTab.Path);
        // Names already in the destination listing, compared case-sensitively, or an empty set
        // when the pane has no model.
        var existing = dst.Model?.ItemsArray.Where(i => !i.IsParentEntry).Select(i => i.Name).ToHashSet(StringComparer.Ordinal)
                      ?? [];
        var skipped = new List<string>();
        var errors = new List<string>();

        var moved = await RunRemoteAsync("Moving on the server", (post, _) =>
        {
            // Existence and rename are server round trips each, so the dialog gets a line per file.
            var done = new List<string>();
            var i = 0;
            foreach (var item in items)
            {
                i++;
                var path = item.FullPath;
                var wanted = RemotePath.Child(targetDir, item.Name);
                // With one item the line shows only its name; otherwise "name (3 of 7)".
                post(item.Name + (items.Count == 1 ? "" : $" ({i} of {items.Count})"), 0);

                // The listing already holds the names; the server is only asked when it does not.
                if (existing.Contains(item.Name)
                    || session.ExistsKnown(wanted) is true
                    || session.ExistsAsync(wanted).GetAwaiter().GetResult())
                { skipped.Add(item.Name); continue; }

                try
                {
                    // The work runs synchronously inside the delegate, so each server call is
                    // awaited with GetResult before the next item starts.
                    var newPath = session.RenameAsync(path, wanted).GetAwaiter().GetResult();
                    session.InvalidateListing(RemotePath.Parent(path)); // the source's folder lost it
                    session.InvalidateListing(targetDir);               // the destination has it now
                    done.Add(newPath);
                    // Adding the moved name makes any later item with the same name count as
                    // already there.
                    existing.Add(item.Name);
                }
                catch (Exception ex) { errors.Add($"{item.Name}: {ex.Message}"); }
            }
            return done;
        });

        if (moved is null) return;
        OperationLog.Record("Move", $"Moved {moved.Count} item(s) on the server → {targetDir}",
            items.Select(i => i.FullPath), dst.ActiveTab.Path, moved.Count, 0);

        // Both panes are refreshed so neither lists the moved items at their old location.
        src.Model?.ClearMarks();
        await RefreshPane(src, null, src.Model?.CursorIndex ?? 0);
        // The destination cursor lands on the first moved item's new path, or no particular item
        // when nothing moved.
        await RefreshPane(dst, moved.FirstOrDefault());

        // Skipped names and errors are each capped at six in the message; the success hint appears
        // only when neither list has entries.
        if (skipped.Count > 0 || errors.Count > 0)
            await Error((skipped.Count > 0 ? $"Already there, not moved: {string.Join(", ", skipped.Take(6))}\n" : "")
                + string.Join("\n", errors.Take(6)));
        else src.ShowHint($"Moved {moved.Count} item{(moved.Count == 1 ? "" : "s")}", true);
    }

    // FileZilla's "Combine files…": the cursor must be one of the numbered parts; every sibling that
    // shares its name up to the .001 is joined in order, against its manifest when there is one.
    public async Task CombineAsync()
    {
        var pane = _window.ActivePane;
        var cursor = pane.Model?.CursorItem;
        // The cursor's Extension must parse as an integer, and the active tab must map to a local
        // folder.
        if (cursor is null || cursor.IsDirectory || !int.TryParse(cursor.Extension, out _)
            || pane.ActiveTab?.Provider.GetLocalPath(pane.ActiveTab.Path) is null)
        { pane.ShowHint("Put the cursor on a part (name.001) to combine", false); return; }

        // The default target is the inactive pane's local folder, or the part's own folder when
        // that pane is not local.
        var target = _window.InactivePane.ActiveTab?.Provider.GetLocalPath(_window.InactivePane.ActiveTab.Path)
                     ?? Path.GetDirectoryName(cursor.FullPath)!;
        // For "movie.mkv.001" the stem is "movie.mkv", which is the name of the joined file.
        var stem = Path.GetFileNameWithoutExtension(cursor.Name);
        var answer = await _dialogs.ShowAsync(new DialogSpec("Combine parts", $"Join {stem}.001, .002… into:")
        { Input = target, Buttons = ["Combine", "Cancel"], CancelButton = 1 });
        if (answer.Button != 0 || string.IsNullOrWhiteSpace(answer.Input)) return;
        // Whitespace is trimmed before quotes, so a pasted path like "C:\out" with its quotes
        // still works.
        target = answer.Input.Trim().Trim('"');
        if (File.Exists(Path.Combine(target, stem)))
        {
            var replace = await _dialogs.ShowAsync(new DialogSpec("Combine parts",
                $"'{stem}' already exists in {target}. Replace it?")
            { Buttons = ["Replace", "Cancel"], CancelButton = 1, Danger = true });
            if (replace.Button != 0) return;
        }
        CaptainsDeck.Core.Split.FileSplitter.CombineResult? result = null;
        // The delegate hands back an empty list; the real outcome travels out through the captured
        // result.
        var ok = await RunRemoteAsync("Combining", (_, t) =>
        {
            result = CaptainsDeck.Core.Split.FileSplitter.Combine(cursor.FullPath, target, null, t);
            return [];
        });
        if (ok is null || result is null) return;
        // Verified is three-state: false means a manifest disagreed and nothing was written, true
        // means it matched, null means no manifest was found.
        if (result.Verified == false)
        {
            await Error($"Not joined: {result.Problem}.\n\nNothing was written. If the parts are right and " +
                        $"the manifest ({stem}.sha256) is the wrong one, remove the manifest and combine again.");
            return;
        }
        // The log records one output item with the joined size in bytes.
        OperationLog.Record("Combine", $"Combined {result.Parts} parts into '{stem}'", [cursor.FullPath],
                            target, 1, result.Size);
        await RefreshPaneShowing(target, result.Output);
        if (result.Verified == false) await Error($"Joined {result.Parts} parts, but: {result.Problem}");
        else _window.ActivePane.ShowHint($"Joined {result.Parts} parts" + (result.Verified == true ? " · SHA-256 verified" : " (no manifest to verify)"), true);
    }
}
