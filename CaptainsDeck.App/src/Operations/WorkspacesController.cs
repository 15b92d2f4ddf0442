using CaptainsDeck.App.Controls;
using CaptainsDeck.Core.Licensing;
using CaptainsDeck.Core.Panes;
using CaptainsDeck.Core.Settings;

namespace CaptainsDeck.App.Operations;

/// <summary>
/// Named workspaces: the whole two-pane layout — the tabs open in both panes, the pane currently shown and the
/// pane with focus — kept under a name and brought back later (<c>Settings.Workspace</c>). Remote tabs are left
/// out on purpose: reconnecting on every switch is not something a single command should do.
/// </summary>
public sealed class WorkspacesController(MainWindow window)
{
    private readonly MainWindow W = window;
    /// <summary>
    /// Tags the save entry; workspace entries carry the Workspace itself as Tag, so the switch
    /// below tells them apart by type.
    /// </summary>
    private const string SaveTag = "::save";

    /// <summary>The workspace picker: switch to one, save the current tabs under a name, or delete one.</summary>
    public async Task ShowAsync()
    {
        if (!W.License.Require(ProFeature.Workspaces))
            return;
        while (true)
        {
            // Read on every pass so the list shows earlier deletes and renames.
            var s = W.Settings.Current;
            var items = new List<PickerItem> { new("Save the current tabs as a workspace…", null, SaveTag, "new") };
            // A workspace with three left and two right tabs shows "3 + 2 tabs · " followed by the
            // active tab names.
            items.AddRange(s.Workspaces.Select(w => new PickerItem(w.Name, $"{w.LeftTabs.Count} + {w.RightTabs.Count} tabs · {Short(w)}", w, null)));
            var result = await W.Dialogs.PickAsync(new PickerSpec("Workspaces")
            {
                Items = items,
                Placeholder = "Type to filter",
                Hint = "Enter open · Shift+Del remove · F2 rename",
                AllowDelete = true,
                AllowRename = true,
                Rows = Math.Min(14, items.Count + 1),
            });
            switch (result.Action)
            {
                case PickerAction.Pick when result.Item?.Tag as string == SaveTag:
                    await SaveAsync();
                    return;
                case PickerAction.Pick when result.Item?.Tag is Workspace chosen:
                    await OpenAsync(chosen);
                    return;
                // Deleting keeps the picker open, rebuilt from the shortened list.
                case PickerAction.Delete when result.Item?.Tag is Workspace doomed:
                    s.Workspaces.Remove(doomed);
                    W.Settings.SaveSoon();
                    continue;
                case PickerAction.Rename when result.Item?.Tag is Workspace named:
                    var r = await W.Dialogs.ShowAsync(new DialogSpec("Rename workspace", "Name:")
                    {
                        Input = named.Name, Buttons = ["Rename", "Cancel"], CancelButton = 1,
                    });
                    if (r.Button == 0 && !string.IsNullOrWhiteSpace(r.Input))
                    {
                        // "with" makes a new record, so it is written back at the same position to
                        // keep the order; if it is no longer found, nothing is replaced.
                        var at = s.Workspaces.IndexOf(named);
                        if (at >= 0)
                            s.Workspaces[at] = named with { Name = r.Input.Trim() };
                        W.Settings.SaveSoon();
                    }
                    continue;
                // Cancel, and any action whose item does not match the cases above, closes the
                // picker.
                default:
                    return;
            }
        }
    }

    /// <summary>
    /// ElementAtOrDefault gives null for an active index outside its list, and that side is dropped
    /// from the summary.
    /// </summary>
    private static string Short(Workspace w) =>
        string.Join(" | ", new[] { w.LeftTabs.ElementAtOrDefault(w.LeftActive), w.RightTabs.ElementAtOrDefault(w.RightActive) }
            .Where(p => p is not null)
            .Select(p => AppSettings.DefaultBookmarkName(p!)));

    /// <summary>Snapshot the tabs of both panes under a name.</summary>
    private async Task SaveAsync()
    {
        var left = W.InactivePaneFor(false);
        var right = W.InactivePaneFor(true);
        // With no active tab, the suggestion is built from the text "Workspace".
        var suggested = AppSettings.DefaultBookmarkName(W.ActivePane.ActiveTab?.Path ?? "Workspace");
        var r = await W.Dialogs.ShowAsync(new DialogSpec("Save workspace", "Name for the current tabs of both panes:")
        {
            Input = suggested, Buttons = ["Save", "Cancel"], CancelButton = 1,
        });
        if (r.Button != 0 || string.IsNullOrWhiteSpace(r.Input))
            return;
        var workspace = new Workspace(
            r.Input.Trim(),
            [.. left.Tabs.Select(t => t.Path).Where(Kept)],
            [.. right.Tabs.Select(t => t.Path).Where(Kept)],
            Math.Max(0, left.Tabs.Take(left.ActiveTabIndex + 1).Count(t => Kept(t.Path)) - 1),
            Math.Max(0, right.Tabs.Take(right.ActiveTabIndex + 1).Count(t => Kept(t.Path)) - 1),
            ReferenceEquals(W.ActivePane, right));
        var s = W.Settings.Current;
        // A name already in use, in any letter case, is replaced, and the new entry goes first.
        s.Workspaces.RemoveAll(x => string.Equals(x.Name, workspace.Name, StringComparison.OrdinalIgnoreCase));
        s.Workspaces.Insert(0, workspace);
        W.Settings.SaveSoon();
        W.ActivePane.ShowHint($"Workspace \"{workspace.Name}\" saved");
    }

    private async Task OpenAsync(Workspace w)
    {
        var left = Reachable(w.LeftTabs);
        var right = Reachable(w.RightTabs);
        // A side with no reachable tabs keeps its current tabs.
        if (left.Count > 0)
            await W.InactivePaneFor(false).ReplaceTabsAsync(left, ReachableIndex(w.LeftTabs, w.LeftActive));
        if (right.Count > 0)
            await W.InactivePaneFor(true).ReplaceTabsAsync(right, ReachableIndex(w.RightTabs, w.RightActive));
        // The same true-means-right mapping used by SaveAsync picks the pane to activate.
        W.SetActivePane(W.InactivePaneFor(w.RightPaneActive));
        W.ActivePane.ShowHint($"Workspace \"{w.Name}\"");
    }

    /// <summary>The stored tabs that are still worth restoring: local folders that still exist and paths with a scheme (such as archives).</summary>
    internal static List<string> Reachable(List<string> paths) =>
        paths.Where(p => p.Contains("://", StringComparison.Ordinal) || Directory.Exists(p)).ToList();

    /// <summary>
    /// Tabs [A, B, C] with active 2 and B gone: the reachable part of the first three is [A, C], so
    /// the index is 1, which is C.
    /// </summary>
    private static int ReachableIndex(List<string> paths, int active) =>
        Math.Max(0, Reachable([.. paths.Take(active + 1)]).Count - 1);

    private static bool Kept(string p) =>
        !p.Contains("://", StringComparison.Ordinal) || p.StartsWith("zip://", StringComparison.OrdinalIgnoreCase);
}
