/*
 * Splits the file under the active pane's cursor into fixed-size parts. The parts go into the
 * other pane's local folder. The user is first asked for a part size, the part count is capped at
 * 999, and replacing existing parts needs a second confirmation. The split then runs through
 * RunRemoteAsync with progress reporting. Afterwards the operation is logged and the pane showing
 * the target is refreshed.
 */
using CaptainsDeck.App.Controls;
using CaptainsDeck.Core.Models;
using CaptainsDeck.Core.Split;

namespace CaptainsDeck.App.Operations;

public sealed partial class FileOpsController
{
    // ---------- arbitrary file split & rejoin ----------

    // Splits the cursor's file into parts the user sizes, written into the other pane's folder. Done on the
    // background executor with progress + cancel (an ISO can be multi-GB).
    public async Task SplitAsync()
    {
        PaneView fromPane = _window.ActivePane;
        FileItem? item = fromPane.Model?.CursorItem;
        // sourcePath is the active tab's local folder. Here it only gates the split and serves as
        // the fallback target, because the split itself reads item.FullPath.
        string? sourcePath = fromPane.ActiveTab?.Provider.GetLocalPath(fromPane.ActiveTab.Path);
        if (item == null || item.IsDirectory || item.IsParentEntry || sourcePath == null)
        {
            fromPane.ShowHint("Put the cursor on a local file to split it", false);
            return;
        }

        // If the other pane has no local folder, the parts land beside the source file.
        string target = _window.InactivePane.ActiveTab?.Provider.GetLocalPath(_window.InactivePane.ActiveTab.Path) ?? sourcePath;

        DialogResult size = await _dialogs.ShowAsync(new DialogSpec("Split file",
                $"Split '{item.Name}' ({Formatting.FormatSize(item.Size)}) into parts of:\n  e.g. 100 MB, 4 GB, 1.44 MB · parts go to {target}")
            { Input = "100 MB", Buttons = ["Split", "Cancel"], CancelButton = 1 });
        if (size.Button != 0) return;
        if (FileSplitter.ParseSize(size.Input ?? "") is not long partSize) { await Error($"'{size.Input}' isn't a size (try 100 MB)."); return; }

        // This is ceiling division, so a partial last part still counts: a 250-byte file in
        // 100-byte parts gives (250 + 99) / 100 = 3.
        long partCount = (item.Size + partSize - 1) / partSize;
        if (partCount > 999) { await Error($"That would make {partCount:#,0} parts; the limit is 999. Use a bigger part size."); return; }

        // A second split into the same folder writes the same part names, so confirm first.
        List<string> existing = FileSplitter.PartsInFolder(target, item.Name);
        if (existing.Count > 0)
        {
            DialogResult again = await _dialogs.ShowAsync(new DialogSpec("Split file",
                $"{target} already has {existing.Count} part{(existing.Count == 1 ? "" : "s")} of '{item.Name}' ({Path.GetFileName(existing[0])}…). Replace them with the new parts?")
            { Buttons = ["Replace", "Cancel"], CancelButton = 1, Danger = true });
            if (again.Button != 0) return;
        }

        // The progress callback reports the file name with each byte count. A null result is
        // treated as cancellation.
        List<string>? parts = await RunRemoteAsync("Splitting", (report, ct) => FileSplitter.Split(item.FullPath, partSize, target, b => report(item.Name, b), ct));
        if (parts == null) return; // cancelled
        OperationLog.Record("Split", $"Split '{item.Name}' into {parts.Count} parts", [item.FullPath], target, parts.Count, item.Size, 0, false);

        await RefreshPaneShowing(target, parts.FirstOrDefault());
        _window.ActivePane.ShowHint($"{parts.Count} parts + {item.Name}.sha256", true);
    }

    private struct NativePoint
    {
        public int X;
        public int Y;
    }
}
