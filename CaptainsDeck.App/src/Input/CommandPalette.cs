/*
 * Builds the app's full list of runnable commands, each with a title, a group, an optional key
 * label and an optional action, and shows it in a searchable picker. The list is rebuilt from the
 * main window's current state on every call. Entries for themes, external tools, saved searches,
 * plugins, remote servers, administrator state and licensing therefore appear only while that
 * state holds. A chosen command runs its own action; failing that, its first listed key is parsed
 * into a virtual key plus modifiers and dispatched to the window as if pressed. Format and
 * TryParse convert between key labels and keys in both directions, and the shortcut listing and
 * the label check depend on that round trip.
 */
using CaptainsDeck.App.Controls;
using CaptainsDeck.Core.Models;
using CaptainsDeck.Core.Search;
using CaptainsDeck.Core.Settings;
using Windows.System;

namespace CaptainsDeck.App.Input;

/// <summary>
/// Everything the app can do, as one list you can run from a key instead of a
/// menu.
/// </summary>
public sealed class CommandPalette
{
    // Keys of the US layout that VirtualKey has no name for.
    private const VirtualKey OemPeriod = (VirtualKey)190;
    /// <summary>
    /// Format and TryParse map each of these keys both ways, so a label such as "Ctrl+=" parses to
    /// OemPlus with Ctrl set and formats back to the same text.
    /// </summary>
    private const VirtualKey OemComma = (VirtualKey)188;
    private const VirtualKey OemTilde = (VirtualKey)192;
    private const VirtualKey OemQuestion = (VirtualKey)191;
    private const VirtualKey OemPlus = (VirtualKey)187;
    private const VirtualKey OemMinus = (VirtualKey)189;
    private const VirtualKey OemPipe = (VirtualKey)220;
    private const VirtualKey Oem1 = (VirtualKey)186;
    private const VirtualKey Oem7 = (VirtualKey)222;
    private const VirtualKey Oem4 = (VirtualKey)219;
    private const VirtualKey Oem6 = (VirtualKey)221;

    /// <summary>
    /// The window supplies every action these commands call and all the state that decides which
    /// conditional commands get listed.
    /// </summary>
    private readonly MainWindow _window;
    public CommandPalette(MainWindow window) { _window = window; }

    /// <summary>Every command, in one place, in the order the palette shows them in.</summary>
    public IReadOnlyList<AppCommand> Commands()
    {
        // With an empty query the palette shows entries in this order. Each entry in this
        // initializer that has a null key label carries its own action. Entries with a key label
        // and no action are run by RunAsync, which presses their first key.
        var list = new List<AppCommand>
        {
            new("Copy to other pane",         "F5",              "Files"),
            new("Move to other pane",          "F6",              "Files"),
            new("Pack into .zip / .tar / .tar.gz", "Alt+F5",      "Files"),
            new("Extract archive here",        "Ctrl+Shift+E / Alt+F9", "Files"),
            new("Properties (Windows)",        "Alt+Enter",      "Files"),
            new("Rename",                      "F2 / Shift+F6",   "Files"),
            new("Batch rename (mask, find / replace, counter)", "Ctrl+Shift+R", "Files"),
            new("Split file into parts (with SHA-256 manifest)…", null,   "Files", () => _window.Ops.SplitAsync()),
            new("Combine parts (name.001, .002…)…",             null,   "Files", () => _window.Ops.CombineAsync()),
            new("New folder",                  "F7 / Ctrl+Shift+N", "Files"),
            new("New folder with selection…",  "Ctrl+Alt+N",     "Files",  () => _window.Ops.NewFolderWithSelectionAsync()),
            new("Duplicate (a copy next to the original)", "Ctrl+Alt+E", "Files", () => _window.Ops.DuplicateAsync()),
            new("Make shortcut (.lnk) here",                  null,      "Files", () => _window.Ops.MakeLinksAsync(false, false)),
            new("Make shortcut (.lnk) in the other pane",      null,      "Files", () => _window.Ops.MakeLinksAsync(false, true)),
            new("Make symbolic link here",                    null,      "Files", () => _window.Ops.MakeLinksAsync(true, false)),
            new("Make symbolic link in the other pane",       null,      "Files", () => _window.Ops.MakeLinksAsync(true, true)),
            new("Copy to other pane as… (one item, new name)","Shift+F5", "Files",  () => _window.Ops.TransferAsAsync(false)),
            new("Move to other pane as… (one item, new name)", null,      "Files",  () => _window.Ops.TransferAsAsync(true)),
            new("New file and edit",           "Shift+F4",       "Files"),
            new("View file",                   "F3",              "Files"),
            new("Edit file",                   "F4",              "Files"),
            new("Delete to Recycle Bin",       "F8 / Del",        "Files"),
            new("Delete permanently",          "Shift+F8 / Shift+Del", "Files"),
            new("Add to the dropstack",        "Ctrl+Shift+K",    "Clipboard"),
            new("Dropstack: copy / move collected files here",      "Ctrl+Alt+K",    "Clipboard"),
            new("Undo the last file operation (copy, move, rename, delete, new folder)", "Ctrl+Z", "Files", () => _window.Ops.UndoAsync()),
            new("Copy to clipboard",           "Ctrl+C",          "Clipboard"),
            new("Cut to clipboard",            "Ctrl+X",          "Clipboard"),
            new("Paste",                       "Ctrl+V",          "Clipboard"),
            new("Copy full paths",             "Ctrl+Shift+C / Alt+Shift+C", "Clipboard"),
            new("Explorer menu for the cursor item", "Shift+F10 / Application", "Files"),
            new("Quick Open: find a file below this folder", "Ctrl+P", "Navigate"),
            new("Find files (name, text inside, size, date, archives)…", "Alt+F7 / Ctrl+Shift+F", "Navigate"),
            new("Go to folder…",               "Ctrl+G / Ctrl+L", "Navigate"),
            new("Connect to server (SFTP, FTP, WebDAV, S3, Windows share)…", "Ctrl+K", "Navigate"),
            new("Copy URL (web address of the file on the server)", null, "Navigate", () => { _window.Servers.CopyUrl(); return Task.CompletedTask; }),
            new("Open URL in browser (file on the server)", null, "Navigate", () => { _window.Servers.OpenUrl(); return Task.CompletedTask; }),
            new("Bookmarks",                   "Ctrl+Shift+B", "Navigate"),
            new("Bookmark this folder (or remove)", "Ctrl+Shift+D", "Navigate"),
            new("Left pane: drive",            "Alt+F1",          "Navigate"),
            new("Right pane: drive",           "Alt+F2",          "Navigate"),
            new("Sidebar: move with ↑↓ / j k, Enter opens, Esc back", "Ctrl+Shift+S / Ctrl+Shift+H", "Navigate"),
            new("Parent folder",               "Backspace / Left / H", "Navigate"),
            new("Home folder",                 null,              "Navigate", () => _window.ActivePane.NavigateAsync(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile))),
            new("Top folder of this drive",    null,              "Navigate", () => _window.GoToDriveRootAsync()),
            new("Swap the panes",              "Ctrl+Alt+X",     "Navigate", () => _window.SwapPanesAsync()),
            new("Same folder in the other pane", "Alt+=",        "Navigate", () => _window.SameFolderInOtherPaneAsync()),
            new("Cursor down",                 "Down / J",        "Cursor",   hold: true),
            new("Cursor up",                   "Up / K",          "Cursor",   hold: true),
            new("Open: into the folder, or start the file", "Enter / Right / L", "Cursor", hold: true),
            new("Page down",                   "PageDown / Ctrl+D", "Cursor", hold: true),
            new("Page up",                     "PageUp / Ctrl+U / Ctrl+B", "Cursor", hold: true),
            new("First item",                  "Home / G G / Alt+G", "Cursor", hold: true),
            new("Last item",                   "End / Shift+G",   "Cursor", hold: true),
            new("Top of the visible list",     "Shift+H",         "Cursor", hold: true),
            new("Middle of the visible list",  "Shift+M",         "Cursor", hold: true),
            new("Bottom of the visible list",  "Shift+L",         "Cursor", hold: true),
            new("Scroll one line down",        "Ctrl+E",          "Cursor", hold: true),
            new("Scroll one line up",          "Ctrl+Y",          "Cursor", hold: true),
            new("Cursor line to the middle of the list", "Z Z",   "Cursor", () => { _window.ActivePane.List.ScrollCursorTo(CaptainsDeck.App.Controls.ScrollAnchor.Center); return Task.CompletedTask; }, hold: true),
            new("Cursor line to the top of the list",    "Z T",   "Cursor", () => { _window.ActivePane.List.ScrollCursorTo(CaptainsDeck.App.Controls.ScrollAnchor.Top);    return Task.CompletedTask; }, hold: true),
            new("Cursor line to the bottom of the list", "Z B",   "Cursor", () => { _window.ActivePane.List.ScrollCursorTo(CaptainsDeck.App.Controls.ScrollAnchor.Bottom); return Task.CompletedTask; }, hold: true),
            new("Back",                        "Alt+Left",        "Navigate"),
            new("Forward",                     "Alt+Right",       "Navigate"),
            new("Switch pane",                 "Tab",             "Navigate"),
            new("New tab",                     "Ctrl+T",          "Tabs"),
            new("Close tab",                   "Ctrl+W",          "Tabs"),
            new("Next tab",                    "Ctrl+Tab",        "Tabs"),
            new("Previous tab",                "Ctrl+Shift+Tab",  "Tabs", hold: true),
            new("Filter this folder",          "/ / Ctrl+F",      "Select", () => { _window.ActivePane.ShowFilter(null); return Task.CompletedTask; }),
            new("Mark all",                    "Ctrl+A",         "Select"),
            new("Clear marks",                 "Ctrl+Shift+A",    "Select"),
            new("Invert marks",                "Ctrl+Alt+I / Num*", "Select"),
            new("Mark and move down",          "Space / Insert",  "Select", hold: true),
            new("Next match of the filter",    "N",               "Select", hold: true),
            new("Previous match of the filter", "Shift+N",        "Select", hold: true),
            new("Select by pattern… (*.jpg;*.png)", "Ctrl+M / Num+", "Select", () => _window.Ops.SelectByPatternAsync(true)),
            new("Deselect by pattern…",         "Ctrl+Shift+M / Num-", "Select", () => _window.Ops.SelectByPatternAsync(false)),
            new("Visual mode",                 "Shift+V",         "Select"),
            new("Larger text",                 "Ctrl+=",          "View"),
            new("Smaller text",                "Ctrl+-",          "View"),
            new("Text size back to 100 %",     "Ctrl+0",          "View"),
            new("Sort by name",                "Ctrl+F3",         "View"),
            new("Sort by extension",           "Ctrl+F4",         "View"),
            new("Sort by date",                "Ctrl+F5",         "View"),
            new("Sort by size",                "Ctrl+F6",         "View"),
            new("Sort by date created",                          null, "View", () => { _window.SortBy(Core.Sorting.SortColumn.Created); return Task.CompletedTask; }),
            new("Sort by date last opened",                      null, "View", () => { _window.SortBy(Core.Sorting.SortColumn.Accessed);  return Task.CompletedTask; }),
            new("Sort by kind (images, documents, music…)",       null, "View", () => { _window.SortBy(Core.Sorting.SortColumn.Kind);    return Task.CompletedTask; }),
            new("Sort by attributes",                            null, "View", () => { _window.SortBy(Core.Sorting.SortColumn.Attributes); return Task.CompletedTask; }),
            new("Sort ascending",                                null, "View", () => { _window.SortDirection(false); return Task.CompletedTask; }),
            new("Sort descending",                               null, "View", () => { _window.SortDirection(true);  return Task.CompletedTask; }),
            new("Group by: none",                null, "View", () => { _window.GroupBy(CaptainsDeck.Core.Sorting.GroupBy.None); return Task.CompletedTask; }),
            new("Group by kind (folders, images, documents…)", null, "View", () => { _window.GroupBy(CaptainsDeck.Core.Sorting.GroupBy.Kind); return Task.CompletedTask; }),
            new("Group by date modified (today, yesterday…)",  null, "View", () => { _window.GroupBy(CaptainsDeck.Core.Sorting.GroupBy.Date); return Task.CompletedTask; }),
            new("Group by size",                               null, "View", () => { _window.GroupBy(CaptainsDeck.Core.Sorting.GroupBy.Size); return Task.CompletedTask; }),
            new("Use this view as the default (sort, hidden files)", null, "View", () => { _window.UseViewAsDefault(); return Task.CompletedTask; }),
            new("Restore the default view for this folder",    null, "View", () => _window.RestoreDefaultViewAsync()),
            new("Open in external terminal",                 "Ctrl+Shift+`", "Tools", () => { _window.OpenExternalTerminal(); return Task.CompletedTask; }),
            new("Show / hide hidden files",    "Ctrl+.",          "View"),
            new("List view",                   "Ctrl+Alt+1",      "View"),
            new("Icon view (thumbnails)",      "Ctrl+Alt+2",      "View"),
            new("Column view (parent, folder, contents)", "Ctrl+Alt+3", "View"),
            new("Multi-column view (names in columns, as Norton Commander)", "Ctrl+Alt+4", "View"),
            new("Refresh",                     "Ctrl+R",          "View"),
            new("Show / hide sidebar",         "Ctrl+Alt+S",      "View"),
            new("Show / hide preview panel",   "Ctrl+Q",          "View"),
            new("Show / hide terminal",        "`",               "View"),
            new("Terminal: put the keyboard into it", "Ctrl+`",   "View", hold: true),
            new("Panes side by side / one above the other", null, "View", () => { _window.SetStackedPanes(!_window.Settings.Current.StackedPanes); return Task.CompletedTask; }),
            new("Show / hide menu bar",                           null, "View", () => { _window.ToggleMenuBar(); return Task.CompletedTask; }),
            new("Menu (File, Edit, View…)",    "F9",              "App"),
            new("Next theme",                  "Ctrl+Alt+T",      "View"),
        };

        // One entry per installed theme. Each lambda captures its own theme because a foreach
        // variable is fresh per iteration, so "Theme: X" selects X and not the last theme in the
        // loop.
        foreach (var theme in _window.Themes.Themes)
        {
            list.Add(new AppCommand("Theme: " + theme.Name, null, "View", () => { _window.Themes.Select(theme.Id); return Task.CompletedTask; }));
        }

        // These entries are appended after the theme entries, so they follow them in the
        // unfiltered palette. The key-only ones among them rely on RunAsync dispatching their
        // first key.
        list.Add(new AppCommand("Git: changes, stage, commit, diff", "Ctrl+Shift+G / Ctrl+Alt+G", "Tools"));
        list.Add(new AppCommand("Git: stage / unstage / diff / discard the cursor item", null, "Tools", () => _window.GitPanel.CursorActionsAsync()));
        list.Add(new AppCommand("Operation log (history of copies, moves, deletes…)", "Ctrl+Shift+L / Ctrl+Alt+L", "Tools"));
        list.Add(new AppCommand("Process viewer (end a process, go to its folder)", "Ctrl+Alt+Shift+P", "Tools"));
        list.Add(new AppCommand("Compare panes (mark differences)", "Shift+F2", "Tools"));
        list.Add(new AppCommand("Compare two files side by side", "Ctrl+Alt+C", "Tools"));
        list.Add(new AppCommand("Synchronize folders (left / right / both)", "Ctrl+Shift+Y", "Tools"));
        list.Add(new AppCommand("Synclets: run a saved synchronization", "Ctrl+Alt+Shift+Y", "Tools"));
        list.Add(new AppCommand("Calculate folder sizes", "Alt+Shift+Enter", "Tools"));
        list.Add(new AppCommand("Disk usage: largest first, with each item's share", "Ctrl+Alt+D", "Tools", () => _window.Compare.DiskUsageAsync()));
        list.Add(new AppCommand("Recycle Bin: put back or delete for good", null, "Tools", () => _window.RecycleBin.ShowAsync()));
        list.Add(new AppCommand("Guided tour", null, "App", () => { _window.Tour.Start(); return Task.CompletedTask; }));
        list.Add(new AppCommand("Sync browsing on / off", "Ctrl+Alt+Y", "Navigate"));
        list.Add(new AppCommand("Flat view: all files below this folder", "Ctrl+Alt+F", "View"));
        list.Add(new AppCommand("Workspaces: save / open sets of tabs", "Ctrl+Alt+W", "Tabs"));
        // The title is picked from AdminModeActive when the list is built, and both titles call
        // StartAdminModeAsync. A list built before a mode change still shows the earlier wording.
        list.Add(new AppCommand(_window.Ops.AdminModeActive ? "End administrator mode" : "Administrator mode… (administrator rights for a while)",
                                null, "App", () => _window.Ops.StartAdminModeAsync()));
        list.Add(new AppCommand("Administrator log: verify and show",  null, "App", () => _window.Ops.VerifyAdminLogAsync()));
        list.Add(new AppCommand("External tools… (add your own programs)", null, "Tools", () => _window.Tools.ShowAsync()));
        list.Add(new AppCommand("Keyboard shortcuts… (your own keys for any command)", null, "App", () => _window.Shortcuts.ShowAsync()));
        list.Add(new AppCommand("Tips and tricks",                       null, "App", () => _window.Tips.ShowAllAsync()));
        list.Add(new AppCommand("Theme editor… (your own colors, live)", null, "View", () => _window.ThemeEditor.ShowAsync()));
        list.Add(new AppCommand("Diagnostic report (for support, personal details removed)…", null, "App", () => CaptainsDeck.App.Diagnostics.DiagnosticsReport.CreateAsync(_window)));
        list.Add(new AppCommand("Privacy policy (web page)",             null, "App",  () => { _window.OpenWebPage(MainWindow.PrivacyUrl); return Task.CompletedTask; }));
        // One entry per external tool in the current settings, each capturing its own tool; null
        // is passed as RunAsync's second argument.
        foreach (var tool in _window.Settings.Current.ExternalTools)
        {
            list.Add(new AppCommand("Tool: " + tool.Name, null, "Tools", () => _window.Tools.RunAsync(tool, null)));
        }
        // The SSH and chmod entries are added only while ActiveSftp returns a non-null value.
        if (_window.ActiveSftp() != null)
        {
            list.Add(new AppCommand("SSH to this server in the terminal", null, "Tools", () => { _window.OpenSshInTerminal(); return Task.CompletedTask; }));
            list.Add(new AppCommand("Set permissions (chmod)…", null, "Files", () => _window.Ops.SetRemotePermissionsAsync()));
        }
        // ActiveTab may be null, so the null-conditional yields a bool? and "== true" treats a
        // missing tab as not a search tab. This prefix test is case-sensitive, unlike the S3 test
        // below.
        if (_window.ActivePane.ActiveTab?.Path.StartsWith("search://", StringComparison.Ordinal) == true)
        {
            list.Add(new AppCommand("Save this search (sidebar → Searches)…", null, "Tools", () => _window.Find.SaveCurrentAsync()));
            list.Add(new AppCommand("Search results to the other pane", "Ctrl+Enter", "Tools", () => _window.Find.SendResultsToOtherPaneAsync()));
        }
        // One entry per saved search in the current settings; each lambda runs the search object
        // it captured.
        foreach (var search in _window.Settings.Current.SavedSearches)
        {
            list.Add(new AppCommand("Saved search: " + search.Name, null, "Tools", () => _window.Find.RunSavedAsync(search)));
        }
        var path = _window.ActivePane.ActiveTab?.Path;
        if (path != null && (path.StartsWith("s3://", StringComparison.OrdinalIgnoreCase)
                          || path.StartsWith("s3+http://", StringComparison.OrdinalIgnoreCase)))
            list.Add(new AppCommand("S3: share link for the cursor file (copied)…", null, "Tools", () => _window.Servers.ShareLinkAsync()));
        // The encoding entry appears only when the window reports an active FTP host.
        if (_window.ActiveFtpHost() != null)
            list.Add(new AppCommand("FTP: file-name encoding for this server…", null, "Tools", () => _window.Servers.ChooseFtpEncodingAsync()));
        // This tests AdminActive, a separate property from the AdminModeActive used above, and
        // adds an entry that ends the session with a fixed message.
        if (_window.Ops.AdminActive) list.Add(new AppCommand("End the administrator session", null, "App", () => _window.Ops.EndAdminAsync("Administrator session ended")));
        list.Add(new AppCommand("Plugins: turn on / off, install, log", null, "App", () => _window.PluginsUi.ShowAsync()));
        list.Add(new AppCommand("Plugins: install from the cursor item (.zip or folder)", null, "App", () => _window.PluginsUi.InstallAsync(null)));
        // AddRange enumerates the lazy plugin sequence here, so plugin state is read at this
        // point. Plugin entries land between the plugin management entries and the license
        // entries.
        list.AddRange(PluginCommands());
        list.Add(new AppCommand("License… (trial, enter a key, get Pro)", null, "App", () => _window.License.ShowAsync()));
        // The purchase entry is listed only while the license reports CanBuy.
        if (_window.License.CanBuy)
            list.Add(new AppCommand("Buy Captain's Deck Pro…", null, "App", () => { _window.License.OpenStore(); return Task.CompletedTask; }));
        list.Add(new AppCommand("Settings",                "Ctrl+,",          "App", () => _window.ShowSettingsAsync(null)));
        list.Add(new AppCommand("Check for updates",        "Ctrl+Alt+U",      "App"));
        list.Add(new AppCommand("Performance overlay",      "Ctrl+Alt+P",      "App"));
        list.Add(new AppCommand("Quit",                   "F10",             "App"));
        // Nothing here is cached, so Find, ShowAsync and ShortcutCommands each see the window
        // state at the moment they call.
        return list;
    }

    /// <summary>Every command from a plugin — one entry per command, picker item and menu item.</summary>
    private IEnumerable<AppCommand> PluginCommands()
    {
        // One entry per plugin command. The prefix is the command's category, or the plugin name
        // when the category is null: a plugin "Img" with title "Resize" and no category gives
        // "Img: Resize".
        foreach (var cmd in _window.Plugins.Manager.Commands())
        {
            yield return new AppCommand((cmd.Command.Category ?? cmd.Plugin.Name) + ": " + cmd.Command.Title,
                                        null, "Plugin", () => _window.Plugins.RunCommandAsync(cmd));
        }
        // Targets are read once and shared by MenuItems and every menu entry's action. A menu item
        // therefore runs on the targets current when the list was built, not when it is chosen.
        var targets = _window.PluginsUi.Targets();
        foreach (var menuItem in _window.PluginsUi.MenuItems(targets))
        {
            // Only prefix the plugin name when the item title doesn't already start with it.
            var title = menuItem.Item.Title.StartsWith(menuItem.Plugin.Name, StringComparison.OrdinalIgnoreCase) ? menuItem.Item.Title : menuItem.Plugin.Name + ": " + menuItem.Item.Title;
            // For a plugin named "Zip", the item "Zip tools" keeps its title, while "Extract"
            // becomes "Zip: Extract".
            yield return new AppCommand(title, null, "Plugin", () => _window.Plugins.RunMenuItemAsync(menuItem, targets));
        }
    }

    /// <summary>The palette: every command, found by typing part of its name or its key, run on Enter.</summary>
    public async Task ShowAsync(string title = "Commands")
    {
        // Commands and the user's shortcut map are read once per opening. The key shown on each
        // row comes from the map, not from the command's built-in Keys.
        var commands = Commands();
        var custom = _window.Shortcuts.Map();
        // Each picker item carries its command as the tag, which is how the chosen row is turned
        // back into a command after the dialog closes.
        var items = commands.Select(c => new PickerItem(c.Title, c.Group, c, KeysLabel(c, custom))).ToList();
        // An empty or whitespace query shows every item in list order. Otherwise FuzzyMatcher
        // ranks the items against text joined from each item's label, badge and detail, with 200
        // passed as its last argument.
        var result = await _window.Dialogs.PickAsync(new PickerSpec(title)
        {
            Items = items,
            Source = (text, _) => string.IsNullOrWhiteSpace(text)
                ? items
                : FuzzyMatcher.Rank(items, text, i => i.Label + " " + i.Badge + " " + i.Detail, 200),
            Placeholder = "Type a command or a key (e.g. \"copy\", \"F5\", \"theme\")",
            Hint = "Enter run · Esc close · the key on the right runs it directly",
            Rows = 16,
        });
        // Returns without running anything when the dialog ends with any action other than Pick,
        // or when the picked item's tag is not an AppCommand.
        if (result.Action != PickerAction.Pick || result.Item?.Tag is not AppCommand cmd) return;
        // Task.Yield makes the rest of this method resume on a later turn, so the command starts
        // after the picker's await has completed rather than inside that continuation.
        await Task.Yield();
        // The command runs through RunAsync, the same path that runs a command found by Find.
        await RunAsync(cmd);
    }

    /// <summary>The keys a command runs on, as set in the shortcut map; null when it has none.</summary>
    public static string? KeysLabel(AppCommand c, ShortcutMap map)
    {
        // With no mapped keys the label is null, so the row shows no key. Two keys such as F2 and
        // Shift+F6 read "F2 · Shift+F6".
        var keys = map.KeysOf(c.Title);
        return keys.Count == 0 ? null : string.Join(" · ", keys);
    }

    /// <summary>
    /// Every command with the keys it runs on, one entry per title.
    /// </summary>
    public IReadOnlyList<ShortcutCommand> ShortcutCommands()
        => Commands().GroupBy(c => c.Title, StringComparer.OrdinalIgnoreCase)
            .Select(g => new ShortcutCommand(g.Key, g.First().Group,
                ShortcutMap.SplitLabel(g.First().Keys).Select(Canonical).ToList()))
            .ToList();

    /// <summary>Checks that every built-in key label reads back unchanged through <see cref="TryParse"/> and <see cref="Format"/>.</summary>
    public string CheckKeyLabels()
    {
        // Each built-in spec is split on spaces so chord labels such as "Z Z" are checked key by
        // key. A part fails when it doesn't parse or when formatting it gives different text, case
        // ignored. For example, "Esc" parses to Escape, formats as "Esc" and passes.
        var broken = new List<string>();
        foreach (var cmd in ShortcutCommands())
            foreach (var spec in cmd.BuiltIn)
                foreach (var part in spec.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    if (!TryParse(part, out var k, out var m) || !Format(k, m).Equals(part, StringComparison.OrdinalIgnoreCase))
                        broken.Add(cmd.Title + ": " + spec);
        // ShortcutCommands is built a second time for the count. Distinct drops repeated entries
        // when several parts of one spec fail.
        return broken.Count == 0 ? $"all key labels of {ShortcutCommands().Count} commands read back unchanged"
                                 : string.Join(" | ", broken.Distinct());
    }

    /// <summary>"F5" and "f5" are the same key: read it back, write it out, so a listed key can be compared to the actual one.</summary>
    private static string Canonical(string label)
        => string.Join(" ", label.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(p =>
               TryParse(p, out var k, out var m) ? Format(k, m) : p));
    /// <summary>
    /// Turns a key and its modifiers back into label text. The named key constants and numpad
    /// operators get their printed symbols, and top-row digits become the digit. Any other key uses
    /// its enum name, so VirtualKey.PageDown gives "PageDown".
    /// </summary>
    public static string Format(VirtualKey key, KeyMods m)
    {
        // For a digit, Number7 minus Number0 is 7 and '0' + 7 is '7'. Back gives "Backspace" and
        // Delete gives "Del", the same words TryParse accepts.
        var name = key switch
        {
            OemPeriod => ".", OemComma => ",", OemTilde => "`",
            OemQuestion => "/", OemPlus => "=", OemMinus => "-",
            OemPipe => "\\", Oem1 => ";", Oem7 => "'",
            Oem4 => "[", Oem6 => "]",
            >= VirtualKey.Number0 and <= VirtualKey.Number9 => ((char)('0' + (key - VirtualKey.Number0))).ToString(),
            VirtualKey.Back => "Backspace", VirtualKey.Delete => "Del", VirtualKey.Escape => "Esc",
            VirtualKey.Add => "Num+", VirtualKey.Subtract => "Num-", VirtualKey.Multiply => "Num*", VirtualKey.Divide => "Num/",
            _ => key.ToString(),
        };
        // Modifiers are always written in the order Ctrl, Shift, Alt, so "shift+ctrl+f5" parses
        // and then formats as "Ctrl+Shift+F5".
        return (m.Ctrl ? "Ctrl+" : "") + (m.Shift ? "Shift+" : "") + (m.Alt ? "Alt+" : "") + name;
    }

    /// <summary>A command by its title, case ignored.</summary>
    public AppCommand? Find(string title) => Commands().FirstOrDefault(c => c.Title.Equals(title, StringComparison.OrdinalIgnoreCase));

    /// <summary>Run a command: its own action, or else its first key as if it were pressed.</summary>
    public async Task RunAsync(AppCommand cmd)
    {
        // A command with its own action runs only that action. Otherwise only the text before the
        // first " / " is parsed, so "Home / G G / Alt+G" presses Home. A null label or a first
        // part that fails to parse does nothing.
        if (cmd.Run != null) await cmd.Run();
        else if (cmd.Keys != null && TryParse(cmd.Keys.Split(" / ")[0], out var key, out var mods))
            _window.DispatchKey(key, mods, false);
    }

    /// <summary>"Ctrl+Shift+M" → key + modifiers. Used to run a key-only command by pressing it.</summary>
    public static bool TryParse(string spec, out VirtualKey key, out KeyMods mods)
    {
        // The outputs start as key zero and no modifiers, which is what a failed parse leaves
        // behind.
        key = 0; mods = default;
        bool ctrl = false, shift = false, alt = false;
        // The spec is trimmed first, so " Ctrl+F " reads like "Ctrl+F".
        var rest = spec.Trim();
        // Modifier prefixes are stripped from the front in any order and any number, case ignored,
        // until none remains.
        while (true)
        {
            // A prefix is stripped only when text remains after it, so "Ctrl+" alone stays whole
            // and fails. "Ctrl+Shift+M" loses "Ctrl+", then "Shift+", and leaves "M".
            if (rest.Length > 5 && rest.StartsWith("Ctrl+", StringComparison.OrdinalIgnoreCase)) { ctrl = true; rest = rest.Substring(5); }
            else if (rest.Length > 6 && rest.StartsWith("Shift+", StringComparison.OrdinalIgnoreCase)) { shift = true; rest = rest.Substring(6); }
            else if (rest.Length > 4 && rest.StartsWith("Alt+", StringComparison.OrdinalIgnoreCase)) { alt = true; rest = rest.Substring(4); }
            else break;
        }

        // The remainder is matched in lower case, and both "num+" and "num +" give the numpad
        // plus. A single digit maps to the top-row key, so "3" becomes Number0 + 3. Other text
        // goes to a case-insensitive Enum.TryParse, so "f5" gives F5, and unknown text gives 0.
        VirtualKey k = rest.ToLowerInvariant() switch
        {
            "num+" or "num +" => VirtualKey.Add,
            "num-" or "num -" => VirtualKey.Subtract,
            "num*" or "num *" => VirtualKey.Multiply,
            "num/" or "num /" => VirtualKey.Divide,
            "." => OemPeriod,
            "," => OemComma,
            "`" => OemTilde,
            "=" => OemPlus,
            "-" => OemMinus,
            "\\" => OemPipe,
            ";" => Oem1,
            "'" => Oem7,
            "[" => Oem4,
            "]" => Oem6,
            "del" => VirtualKey.Delete,
            "esc" => VirtualKey.Escape,
            "/" => OemQuestion,
            "left" => VirtualKey.Left,
            "right" => VirtualKey.Right,
            "backspace" => VirtualKey.Back,
            _ => rest.Length == 1 && char.IsDigit(rest[0])
                ? (VirtualKey)((int)VirtualKey.Number0 + (rest[0] - '0'))
                : Enum.TryParse<VirtualKey>(rest, true, out var vk) ? vk : 0,
        };

        // Modifiers are set even when the key is zero. The return value is false exactly when no
        // key was recognised, and RunAsync, Canonical and CheckKeyLabels each test it.
        key = k;
        mods = new KeyMods(ctrl, shift, alt);
        return key != 0;
    }
}
