/*
 * Keeps a saved list of local file and folder paths in the window's settings. AddSelection fills
 * it from the active pane's targets, and ShowAsync lists it in a picker. Each change schedules a
 * settings save. ShowAsync loops so that clearing or removing an item shows the picker again. Copy
 * and move send everything to the active tab's local folder and then return.
 */
using CaptainsDeck.App.Controls;
using CaptainsDeck.Core;
using CaptainsDeck.Core.Models;

namespace CaptainsDeck.App.Operations;

/// <summary>
/// A staging pane for gathering scattered files and moving or copying them together.
/// </summary>
public sealed class Dropstack
{
    private readonly MainWindow _window;

    public Dropstack(MainWindow window) => _window = window;

    /// <summary>
    /// Gathered paths, absolute and local.
    /// </summary>
    private List<string> Items => _window.Settings.Current.Dropstack;

    /// <summary>
    /// Adds the pane's selection to the stack.
    /// </summary>
    public void AddSelection()
    {
        var pane = _window.ActivePane;
        // A tab whose provider gives no local path cannot feed the stack.
        if (pane.Model is null || pane.ActiveTab?.Provider.GetLocalPath(pane.ActiveTab.Path) == null)
        {
            pane.ShowHint("The dropstack collects local files", false);
            return;
        }

        int added = 0;
        foreach (var item in pane.Model.GetOperationTargets().Where(i => !i.IsParentEntry))
        {
            // The check ignores case, so a path already stacked under other casing is skipped and
            // not counted in added.
            if (Items.Contains(item.FullPath, StringComparer.OrdinalIgnoreCase))
                continue;

            Items.Add(item.FullPath);
            added++;
        }

        pane.Model.ClearMarks();
        _window.Settings.SaveSoon();
        pane.ShowHint($"Dropstack: {Items.Count} item{(Items.Count == 1 ? "" : "s")} ({added} added) · Ctrl+Alt+K shows it", true);
    }

    /// <summary>
    /// Lists everything collected, with Enter to act on the whole stack or on one item.
    /// </summary>
    public async Task ShowAsync()
    {
        while (true)
        {
            // Paths deleted or moved on disk since they were collected are dropped each time the
            // picker opens.
            Items.RemoveAll(p => !File.Exists(p) && !Directory.Exists(p));

            string? here = _window.ActivePane.ActiveTab?.Provider.GetLocalPath(_window.ActivePane.ActiveTab.Path);
            const string CopyTag = "::copy", MoveTag = "::move", ClearTag = "::clear";
            List<PickerItem> items = [];

            // here is null for a tab without a local path, so copy and move rows are offered only
            // when there is a local destination.
            if (Items.Count > 0 && here != null)
            {
                items.Add(new PickerItem($"Copy all {Items.Count} here", here, CopyTag, "F5"));
                items.Add(new PickerItem($"Move all {Items.Count} here", here, MoveTag, "F6"));
            }

            if (Items.Count > 0)
                items.Add(new PickerItem("Clear the dropstack", "the files themselves stay where they are", ClearTag, null));

            items.AddRange(Items.Select(p => new PickerItem(
                Path.GetFileName(p.TrimEnd('\\')), Path.GetDirectoryName(p), p, Directory.Exists(p) ? "folder" : null)));

            var result = await _window.Dialogs.PickAsync(new PickerSpec($"Dropstack ({Items.Count})")
            {
                Items = items,
                Placeholder = "Type to filter",
                Hint = "Enter runs / goes to the item · Shift+Del removes it from the stack (not from disk) · Ctrl+Shift+K adds files",
                EmptyText = "Empty. Mark files anywhere and press Ctrl+Shift+K to collect them here.",
                AllowDelete = true,
                Rows = Math.Clamp(items.Count, 4, 16)
            });

            switch (result.Action)
            {
                // The copy, move and clear cases must come before the general string case, or
                // their tags would be treated as paths to go to.
                case PickerAction.Pick when result.Item?.Tag as string is CopyTag or MoveTag:
                {
                    bool move = (string?)result.Item!.Tag == MoveTag;
                    var all = Items.ToList();
                    var done = await _window.Ops.TransferAsync(all, here!, move);
                    // A copy with errors keeps the stack for a retry. A move that isn't cancelled
                    // clears it even with errors.
                    if (done is { Cancelled: false } && (move || done.Errors.Count == 0))
                    {
                        Items.Clear();
                        _window.Settings.SaveSoon();
                    }

                    return;
                }

                case PickerAction.Pick when result.Item?.Tag as string == ClearTag:
                    Items.Clear();
                    _window.Settings.SaveSoon();
                    // The picker reopens and shows the empty text.
                    continue;

                case PickerAction.Pick when result.Item?.Tag as string is string path:
                    await _window.Places.GoAsync(path);
                    return;

                case PickerAction.Delete when result.Item?.Tag as string is string gone:
                    // Action rows carry "::" tags, so Delete on them removes nothing and the
                    // picker closes.
                    if (!gone.StartsWith("::", StringComparison.Ordinal))
                    {
                        Items.RemoveAll(p => string.Equals(p, gone, StringComparison.OrdinalIgnoreCase));
                        _window.Settings.SaveSoon();
                        continue;
                    }

                    break;
            }

            // Any other result, such as dismissing the picker, ends the loop.
            return;
        }
    }
}
