using CaptainsDeck.App.Controls;
using CaptainsDeck.App.Interop;
using CaptainsDeck.Core.Settings;
using CaptainsDeck.Core.Licensing;

namespace CaptainsDeck.App.Operations;

/// <summary>
/// Pro: run external programs on the current selection without leaving the app. Every tool and its
/// arguments live in settings; <c>%p</c> is the pane's cursor item, <c>%n</c> its name, <c>%d</c>
/// this folder, <c>%s</c> the marked items each quoted, and <c>%o</c> the other pane's folder, so
/// WinMerge and Beyond Compare over two folders are a tool and two arguments. Tools flagged as
/// context-menu items are offered in the right-click menu for the files they apply to.
/// The whole thing is gated behind the Pro license.
/// </summary>
public sealed class ToolsController
{
    private readonly MainWindow _ui;

    public ToolsController(MainWindow window)
    {
        _ui = window;
    }

    public Task ShowAsync() => _ui.ShowSettingsAsync("External Tools");

    private bool Allowed()
    {
        return _ui.License.Require(ProFeature.ExternalTools);
    }

    public const string ArgumentsHelp = "%p cursor item · %n its name · %d this folder · %s marked items (each quoted) · %o the other pane's folder · %% a percent sign";

    /// <summary>Add or change one tool.</summary>
    public async Task<bool> EditAsync(ExternalTool? old, ExternalTool? template = null)
    {
        if (!Allowed()) return false;
        // Editing always starts from the existing tool. The template only pre-fills a new tool.
        ExternalTool? seed = old ?? template;
        IReadOnlyDictionary<string, string>? answer = await _ui.Dialogs.ShowFormAsync(new FormSpec(old is null ? "Add a tool" : "Edit tool", new[]
        {
            new FormField("name", "Name") { Value = seed?.Name ?? "", Placeholder = "As it shows in the command list and the right-click menu" },
            new FormField("program", "Program") { Value = seed?.Program ?? "", Placeholder = "code, notepad++.exe or C:\\Tools\\WinMerge\\WinMergeU.exe",
              Browse = () => FilePickers.PickFileAsync(_ui, new[] { ".exe", ".cmd", ".bat", ".com", "*" }) },
            new FormField("arguments", "Arguments") { Value = seed?.Arguments ?? "\"%p\"", Note = ArgumentsHelp },
            new FormField("types", "File types") { Value = seed?.Extensions ?? "", Placeholder = "jpg, png, gif", Note = "Leave empty for every file. With types, the right-click menu offers the tool only for those files." },
            new FormField("menu", "Show in the right-click menu") { IsCheck = true, Checked = seed?.InContextMenu ?? false },
        })
        {
            // Only name and program are required. Empty arguments or empty file types are allowed.
            Validate = v => v["name"].Length == 0 ? "The tool needs a name."
                          : v["program"].Length == 0 ? "The tool needs a program."
                          : null,
        });
        if (answer is null) return false;
        // Quotes around the program path are stripped, so a path pasted in quotes still resolves.
        // Arguments are kept exactly as typed.
        var next = new ExternalTool(answer["name"], answer["program"].Trim('"'), answer["arguments"])
        {
            Extensions = answer["types"],
            InContextMenu = answer["menu"] == "on",
        };
        List<ExternalTool> tools = _ui.Settings.Current.ExternalTools;
        // If the tool being edited is no longer in the list, the edit is added as a new tool
        // instead of being lost.
        int at = old is null ? -1 : tools.IndexOf(old);
        // Replacing in place keeps the tool's position in the list.
        if (at >= 0) tools[at] = next; else tools.Add(next);
        _ui.Settings.SaveSoon();
        return true;
    }

    public void Remove(ExternalTool tool)
    {
        if (!Allowed()) return;
        _ui.Settings.Current.ExternalTools.Remove(tool);
        _ui.Settings.SaveSoon();
    }

    /// <summary>
    /// Look for well-known programs in the usual install folders and offer them as tools. It only
    /// adds a trusted set of names with their known arguments, lets the user pick which to add, and
    /// anything else stays available through "Add…".
    /// </summary>
    public async Task DiscoverAsync()
    {
        if (!Allowed()) return;
        List<ExternalTool> have = _ui.Settings.Current.ExternalTools;
        List<ExternalTool> found = await Task.Run(ToolDiscovery.Find);
        // Matching is by file name only, ignoring case. An existing tool pointing at
        // C:\Tools\Code.exe hides a discovered Code.exe at any other path.
        List<ExternalTool> fresh = found.Where(f => !have.Any(h =>
            string.Equals(System.IO.Path.GetFileName(h.Program), System.IO.Path.GetFileName(f.Program), StringComparison.OrdinalIgnoreCase))).ToList();

        // The two messages tell "nothing installed" apart from "everything already added".
        if (fresh.Count == 0)
        {
            await _ui.Dialogs.ShowAsync(new DialogSpec("Discover tools",
                found.Count == 0
                    ? "None of the programs this looks for were found on this PC. \"Add…\" takes any program."
                    : "The programs found on this PC are tools already.") { Buttons = new[] { "OK" } });
            return;
        }

        // The picker reopens after each pick, so several programs can be added one at a time.
        while (fresh.Count > 0)
        {
            var rows = new List<PickerItem>();
            // The sentinel tag is a string, while every other row's tag is an ExternalTool, so the
            // two can't be confused.
            if (fresh.Count > 1) rows.Add(new PickerItem($"Add all {fresh.Count}", null, "\x01all", "new"));
            rows.AddRange(fresh.Select(f => new PickerItem(f.Name, f.Program, f)));
            PickerResult picked = await _ui.Dialogs.PickAsync(new PickerSpec("Programs found on this PC")
            {
                Items = rows, Placeholder = "Type to filter",
                Hint = "Enter adds the program as a tool · Esc when done",
                Rows = Math.Min(12, rows.Count),
            });
            // Esc or any other non-pick ends the loop. Programs added earlier stay added.
            if (picked.Action != PickerAction.Pick) break;
            if (picked.Item?.Tag as string == "\x01all") { have.AddRange(fresh); fresh.Clear(); }
            else if (picked.Item?.Tag is ExternalTool one) { have.Add(one); fresh.Remove(one); }
            // Saving after every pick keeps earlier additions even if the picker is later
            // dismissed.
            _ui.Settings.SaveSoon();
        }
    }

    /// <summary>
    /// Runs a tool: its argument line expanded against the active pane (or against
    /// <paramref name="paths"/>, the right-click menu's items, the first standing for the cursor), in
    /// the pane's folder.
    /// </summary>
    public async Task RunAsync(ExternalTool tool, IReadOnlyList<string>? paths)
    {
        if (!Allowed()) return;
        var pane = _ui.ActivePane;
        var tab = pane.ActiveTab;
        var folder = tab is null ? "" : tab.Provider.GetLocalPath(tab.Path) ?? "";
        var other = _ui.InactivePane.ActiveTab is { } o ? o.Provider.GetLocalPath(o.Path) ?? "" : "";
        string? cursor;
        IReadOnlyList<string> marked;
        if (paths is { Count: > 0 })
        {
            cursor = paths[0];
            marked = paths;
        }
        else
        {
            // Only items with a place on this PC can be handed to a program.
            cursor = pane.Model?.CursorItem is { IsParentEntry: false } item && tab is not null ? tab.Provider.GetLocalPath(item.FullPath) : null;
            marked = tab is null || pane.Model is null ? []
                : pane.Model.Marked.Select(i => tab.Provider.GetLocalPath(i.FullPath)).OfType<string>().ToList();
        }
        var arguments = ToolArguments.Expand(tool.Arguments, cursor, folder, marked, other);
        if (ExternalApps.Start((tool.Program, arguments), Directory.Exists(folder) ? folder : null) is { } problem)
            await _ui.Dialogs.ShowAsync(new DialogSpec(tool.Name, problem) { Buttons = ["OK"], Danger = true });
    }

    /// <summary>The sidebar's "Remove saved search".</summary>
    public static void RemoveSearch(MainWindow window, string name)
    {
        if (window.Settings.Current.SavedSearches.RemoveAll(s => s.Name == name) > 0) window.Settings.NotifyPlacesChanged();
    }

    /// <summary>The sidebar's "Remove bookmark".</summary>
    public static void RemoveBookmark(MainWindow window, string path)
    {
        if (window.Settings.Current.RemoveBookmark(path)) window.Settings.NotifyPlacesChanged();
    }

    /// <summary>The sidebar's menu on a saved connection: a new tab, or one of the connection's own actions.</summary>
    public static Task ConnectionActions(MainWindow window, string action, string target)
    {
        switch (action)
        {
            case "newtab": return window.OpenConnectionInNewTabAsync(target);
            case "edit": return window.Servers.EditDetailsAsync(target);
            case "rename": return window.Servers.RenameSavedAsync(target);
            case "forget": window.Servers.ForgetPassword(target); return Task.CompletedTask;
            case "remove": return window.Servers.RemoveSavedAsync(target);
            default: return Task.CompletedTask;
        }
    }

    /// <summary>Tools that are flagged for the right-click menu and apply to the current selection.</summary>
    public IReadOnlyList<ExternalTool> ForContextMenu(IReadOnlyList<string> paths)
    {
        // An empty selection offers nothing. A tool with file types needs every selected path to
        // be a matching file, so a folder or one non-matching file hides it.
        return _ui.Settings.Current.ExternalTools.Where(t => t.InContextMenu && paths.Count > 0
            && paths.All(p => t.Extensions.Trim().Length == 0 || !Directory.Exists(p) && t.AppliesTo(p))).ToList();
    }
}
