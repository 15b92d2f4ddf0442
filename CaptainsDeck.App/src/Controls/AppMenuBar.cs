/*
 * Builds a six-title menu bar whose entries are found by title among the command palette's
 * commands, and drives the matching flyouts by mouse and keyboard. Menus() rebuilds every menu
 * from the palette on each call, records in Missing the titles that found no command, and gathers
 * leftover commands under Tools > More. Populate fills a flyout from it each time that flyout
 * opens. Titles, _titles, _flyouts and the list Menus() returns share one index, and _open holds
 * the open one. A chosen entry is parked in _pending and run from the flyout's Closed handler,
 * queued at low priority on the window's dispatcher. ApplyTheme must run before any menu can open,
 * because it creates the title buttons.
 */
using System.Runtime.InteropServices;
using System.Text;
using CaptainsDeck.App.Input;
using CaptainsDeck.App.Theming;
using CaptainsDeck.Core.Panes;
using CaptainsDeck.Core.Settings;
using CaptainsDeck.Core.Sorting;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;

using CaptainsDeck.App.Diagnostics;

namespace CaptainsDeck.App.Controls;

// The menus come from the palette's commands; a command the palette did not hand out is
// left out, and a command no menu names ends up under Tools > More.

/// <summary>
/// The classic menu bar, in the look of the theme: the retro highlight under a retro theme,
/// a plain menu bar otherwise.
/// </summary>
public sealed class AppMenuBar : UserControl
{
    /// <summary>
    /// Indexes into this array are shared with _titles, _flyouts and the list Menus() returns, so
    /// adding or moving a title means changing Menus() in step.
    /// </summary>
    public static readonly string[] Titles = ["File", "Edit", "View", "Go", "Tools", "Help"];

    /// <summary>
    /// The menu-bar actions, in title order, built from the palette commands. Each command
    /// is listed once.
    /// </summary>
    public IReadOnlyList<(string title, List<MenuEntry> items)> Menus()
    {
        // Reference equality, so the leftover check below counts a command as placed only if this
        // very object went into a menu; an equal but distinct command object would still land
        // under More.
        var used = new HashSet<AppCommand>(ReferenceEqualityComparer.Instance);
        var all = _window.Palette.Commands();
        // Missing is refilled on every build, so after any call it lists only the titles the
        // latest build failed to find.
        Missing.Clear();
        // E finds a command by exact title, ignoring case, and otherwise takes the first whose
        // title starts with it. For example, a wanted title "Pack into" with no exact match picks
        // the first command whose title begins "Pack into". A miss yields null, which Tidy drops,
        // so the entry just disappears without being recorded.
        MenuEntry? E(string label, string title, Func<bool>? on = null)
        {
            var c = all.FirstOrDefault(c => c.Title.Equals(title, StringComparison.OrdinalIgnoreCase))
                ?? all.FirstOrDefault(c => c.Title.StartsWith(title, StringComparison.OrdinalIgnoreCase));
            if (c is null) return null;
            used.Add(c);
            return new MenuEntry(label, c, on);
        }
        // R is E for entries every build is expected to have: a miss is recorded in Missing as
        // well as dropped.
        MenuEntry? R(string label, string title, Func<bool>? on = null)
        {
            var e = E(label, title, on);
            if (e is null) Missing.Add(title);
            return e;
        }
        // Family lists every command the predicate matches, in the order of all, and marks each as
        // used. The label function strips a prefix, and the optional on builds a check test per
        // command. It is lazy, so used is updated only when the result is enumerated, which the
        // spread syntax and Tidy both do during the build.
        IEnumerable<MenuEntry> Family(
            Func<AppCommand, bool> match, Func<AppCommand, string> label,
            Func<AppCommand, Func<bool>?>? on = null)
        {
            foreach (var c in all.Where(match))
            {
                used.Add(c);
                yield return new MenuEntry(label(c), c, on?.Invoke(c));
            }
        }
        // Sub tidies its children and drops the whole submenu when nothing is left, so a submenu
        // whose commands are all absent never shows as an empty item.
        static MenuEntry? Sub(string label, IEnumerable<MenuEntry?> items)
        {
            var kids = Tidy(items);
            return kids.Count == 0 ? null : new MenuEntry(label, Children: kids);
        }
        // The check tests below capture this pane, so they reflect the pane that was active when
        // the menus were built; Populate rebuilds on each opening, which keeps them current.
        var pane = _window.ActivePane;
        // Prefix of the theme commands' titles; the rest of the title is both the label shown and
        // the name compared with the current theme's name.
        const string theme = "Theme: ";
        var themeName = _window.Themes.Current.Def.Name;
        var sep = MenuEntry.Separator;
        // Each menu is built as a flat list with separators and passed through Tidy, so a missing
        // command never leaves a gap or a doubled line.
        var file = Tidy([
            R("New tab", "New tab"), R("Close tab", "Close tab"), sep,
            R("View", "View file"),
            R("Edit", "Edit file"), R("New file…", "New file and edit"),
            R("New folder…", "New folder"), R("New folder with selection…", "New folder with selection"), sep,
            R("Copy to other pane", "Copy to other pane"),
            R("Move to other pane", "Move to other pane"),
            R("Copy to other pane as…", "Copy to other pane as"), R("Move to other pane as…", "Move to other pane as"),
            R("Duplicate", "Duplicate"),
            Sub("Make link",
            [
                R("Shortcut here", "Make shortcut (.lnk) here"),
                R("Shortcut in the other pane", "Make shortcut (.lnk) in the other pane"),
                R("Symbolic link here", "Make symbolic link here"),
                R("Symbolic link in the other pane", "Make symbolic link in the other pane"),
            ]),
            R("Rename", "Rename"), R("Batch rename…", "Batch rename"),
            R("Delete", "Delete to Recycle Bin"), R("Delete permanently", "Delete permanently"), sep,
            R("Pack…", "Pack into"), R("Extract here", "Extract archive here"),
            R("Split file…", "Split file"), R("Combine parts…", "Combine parts"), sep,
            R("Properties", "Properties"),
            E("Set permissions (chmod)…", "Set permissions"),
            R("Explorer menu", "Explorer menu for the cursor item"), sep,
            R("Settings…", "Settings"), sep,
            R("Quit", "Quit"),
        ]);
        // The undo label comes from _window.Ops at build time, so it is current each time the menu
        // opens.
        var edit = Tidy([
            R(_window.Ops.UndoLabel, "Undo the last file operation"), sep,
            R("Cut", "Cut to clipboard"), R("Copy", "Copy to clipboard"),
            R("Paste", "Paste"), R("Copy full paths", "Copy full paths"), sep,
            R("Mark all", "Mark all"), R("Clear marks", "Clear marks"), R("Invert marks", "Invert marks"),
            R("Visual mode", "Visual mode"),
            R("Select by pattern…", "Select by pattern"), R("Deselect by pattern…", "Deselect by pattern"),
            sep,
            R("Filter this folder", "Filter this folder"),
            sep, R("Add to the dropstack", "Add to the dropstack"), R("Dropstack…", "Dropstack:"),
        ]);
        // Entries given a third argument become check items, and each test reads pane or window
        // state when the flyout item is built. The Flat view test checks whether the active tab's
        // path starts with the flat provider's scheme, ignoring case, and is false when there is
        // no tab.
        var view = Tidy([
            R("List view", "List view",
                () => pane.ViewMode == 0),
            R("Icon view", "Icon view", () => pane.IconView),
            R("Column view", "Column view", () => pane.ColumnView),
            R("Multi-column view", "Multi-column view", () => pane.BriefView),
            R("Flat view (all files below)", "Flat view",
                () => pane.ActiveTab?.Path.StartsWith(CaptainsDeck.Providers.Flat.FlatProvider.Scheme, StringComparison.OrdinalIgnoreCase) ?? false),
            sep,
            Sub("Sort by",
            [
                R("Name", "Sort by name", () =>
                    pane.Model?.Sort.Column == SortColumn.Name),
                R("Extension", "Sort by extension", () =>
                    pane.Model?.Sort.Column == SortColumn.Extension),
                R("Date", "Sort by date", () =>
                    pane.Model?.Sort.Column == SortColumn.Modified),
                R("Size", "Sort by size", () =>
                    pane.Model?.Sort.Column == SortColumn.Size),
                R("Date created", "Sort by date created", () =>
                    pane.Model?.Sort.Column == SortColumn.Created),
                R("Date last opened", "Sort by date last opened", () =>
                    pane.Model?.Sort.Column == SortColumn.Accessed),
                R("Kind", "Sort by kind", () =>
                    pane.Model?.Sort.Column == SortColumn.Kind),
                R("Attributes", "Sort by attributes", () =>
                    pane.Model?.Sort.Column == SortColumn.Attributes),
                sep,
                R("Ascending", "Sort ascending", () =>
                    pane.Model is { } m && !m.Sort.Descending),
                R("Descending", "Sort descending", () =>
                    pane.Model is { } m2 && m2.Sort.Descending),
            ]),
            Sub("Group by",
            [
                R("None", "Group by: none", () =>
                    (pane.Model?.Sort.Group ?? GroupBy.None) == GroupBy.None),
                R("Kind", "Group by kind", () =>
                    pane.Model?.Sort.Group == GroupBy.Kind),
                R("Date modified", "Group by date modified", () =>
                    pane.Model?.Sort.Group == GroupBy.Date),
                R("Size", "Group by size", () =>
                    pane.Model?.Sort.Group == GroupBy.Size),
            ]),
            R("Use as default view", "Use this view as the default"),
            R("Restore default view here", "Restore the default view"),
            R("Hidden files", "Show / hide hidden files", () =>
                pane.Model?.ShowHidden ?? false),
            R("Refresh", "Refresh"),
            sep,
            R("Sidebar", "Show / hide sidebar", () =>
                _window.Sidebar.Visibility == Visibility.Visible),
            R("Preview panel", "Show / hide preview panel", () =>
                _window.Settings.Current.PreviewVisible),
            R("Terminal", "Show / hide terminal", () =>
                _window.IsTerminalVisible),
            R("Menu bar", "Show / hide menu bar", () => true),
            R("Panes one above the other", "Panes side by side", () =>
                _window.Settings.Current.StackedPanes),
            R("Swap the panes", "Swap the panes"),
            sep,
            R("Larger text", "Larger text"), R("Smaller text", "Smaller text"), R("Text size 100 %", "Text size back"),
            sep,
            Sub("Theme",
            [
                R("Next theme", "Next theme"), sep,
                .. Family(c => c.Title.StartsWith(theme, StringComparison.Ordinal),
                    c => c.Title[theme.Length..], c => () => c.Title[theme.Length..] == themeName),
                sep, R("Theme editor…", "Theme editor"),
            ]),
            R("Performance overlay", "Performance overlay"),
        ]);
        // Saved searches is built only from Family, so that submenu vanishes when no command title
        // starts with "Saved search: ".
        var go = Tidy([
            R("Back", "Back"), R("Forward", "Forward"), R("Parent folder", "Parent folder"),
            R("Home folder", "Home folder"), R("Top folder of this drive", "Top folder of this drive"), sep,
            R("Go to folder…", "Go to folder"), R("Quick Open…", "Quick Open"),
            R("Find files…", "Find files"),
            Sub("Saved searches",
                Family(c => c.Title.StartsWith("Saved search: ", StringComparison.Ordinal),
                    c => c.Title["Saved search: ".Length..])),
            sep,
            R("Bookmarks…", "Bookmarks"), R("Bookmark this folder", "Bookmark this folder"), sep,
            R("Left pane: drive…", "Left pane: drive"),
            R("Right pane: drive…", "Right pane: drive"),
            R("Switch pane", "Switch pane"), R("Sidebar (keyboard)", "Sidebar: move"), sep,
            R("Next tab", "Next tab"), R("Workspaces…", "Workspaces"),
            R("Sync browsing", "Sync browsing", () => _window.SyncBrowsing), sep,
            R("Connect to server…", "Connect to server"),
            E("SSH to this server in the terminal", "SSH to this server"),
            R("Copy URL", "Copy URL"), R("Open URL in browser", "Open URL in browser"),
        ]);
        // Plugins lists every command whose Group is "Plugin" under its full title; because Family
        // marks them used, they do not show up again under More.
        var tools = Tidy([
            R("Compare panes", "Compare panes"), R("Compare two files…", "Compare two files"),
            R("Synchronize folders…", "Synchronize folders"), R("Synclets…", "Synclets"), sep,
            R("Calculate folder sizes", "Calculate folder sizes"), R("Disk usage…", "Disk usage"),
            R("Recycle Bin…", "Recycle Bin"), sep,
            R("Git…", "Git: changes"), R("Git: cursor item…", "Git: stage"),
            R("Operation log…", "Operation log"), R("Process viewer…", "Process viewer"),
            R("Open in external terminal", "Open in external terminal"), sep,
            E("Save this search…", "Save this search"),
            E("Search results to the other pane", "Search results to the other pane"),
            E("S3: share link…", "S3: share link"),
            E("FTP: file-name encoding…", "FTP: file-name encoding"),
            sep,
            Sub("External tools",
            [
                .. Family(c => c.Title.StartsWith("Tool: ", StringComparison.Ordinal),
                    c => c.Title["Tool: ".Length..]),
                sep, R("Add or change tools…", "External tools"),
            ]),
            Sub("Plugins",
            [
                .. Family(c => c.Group == "Plugin", c => c.Title),
                sep, R("Turn on / off, install, log…", "Plugins: turn on"),
            ]),
            sep,
            E("Administrator mode…", "Administrator mode…", null),
            E("End administrator mode", "End administrator mode", null),
            E("End the administrator session", "End the administrator session", null),
            R("Administrator log…", "Administrator log", null),
        ]);
        // The first and last entries are not palette commands: they carry their own Run delegate.
        // The first also has an explicit key label, so Make shows "F1" without asking the shortcut
        // map.
        var help = Tidy([
            new MenuEntry("Commands and keys…", Run: () => _window.Palette.ShowAsync("Commands"),
                Keys: "F1"),
            R("Your own keyboard shortcuts…", "Keyboard shortcuts"),
            sep,
            R("Guided tour", "Guided tour"),
            R("Tips and tricks", "Tips and tricks"), sep,
            R("Diagnostic report…", "Diagnostic report"),
            R("Check for updates", "Check for updates"), sep,
            E("Buy Captain's Deck Pro…", "Buy Captain's Deck Pro…"), R("License…", "License…"),
            E("Privacy policy", "Privacy policy (web page)"),
            new MenuEntry("About Captain's Deck", Run: _window.ShowAboutAsync),
        ]);
        // Every command that no menu above names, bar the F9 one and the reference entries.
        var more = all.Where(c => !used.Contains(c) && c.Keys != "F9" && !c.Reference)
            .Select(c => new MenuEntry(c.Title, c))
            .ToList();
        // More is computed only after every menu has been built, since used must already hold each
        // placed command. It goes after a separator at the end of Tools and is skipped when empty.
        if (more.Count > 0)
        {
            tools.Add(sep);
            tools.Add(new MenuEntry("More", Children: more));
        }
        // FindEntry looks a menu up by these title strings, while Populate uses the position, so
        // both must agree with Titles.
        return
        [
            ("File", file),
            ("Edit", edit),
            ("View", view),
            ("Go", go),
            ("Tools", tools),
            ("Help", help),
        ];
    }

    /// <summary>Drops empty entries, leading and doubled separators, and trailing ones.</summary>
    private static List<MenuEntry> Tidy(IEnumerable<MenuEntry?> items)
    {
        // Example: [null, sep, A, sep, null, sep, B, sep] becomes [A, sep, B]. The leading
        // separator and the second of the pair are skipped as they arrive, and the trailing one is
        // removed at the end.
        var list = new List<MenuEntry>();
        foreach (var e in items)
        {
            if (e is null) continue;
            // A separator is kept only when the last kept entry is not a separator.
            if (e.IsSeparator && (list.Count == 0 || list[^1].IsSeparator)) continue;
            list.Add(e);
        }
        while (list.Count > 0 && list[^1].IsSeparator) list.RemoveAt(list.Count - 1);
        return list;
    }

    /// <summary>Titles that found no command. A menu bar is a list of claims, and a
    /// command that gets renamed should be found here, not forgotten.</summary>
    public List<string> Missing { get; } = [];

    private readonly MainWindow _window;
    /// <summary>
    /// True when the open menu was opened from the keyboard; only then does Opened put the cursor
    /// on the first item.
    /// </summary>
    private bool _keyboard;
    /// <summary>
    /// The entry chosen while a menu was open, run by the Closed handler once the flyout has gone.
    /// </summary>
    private MenuEntry? _pending;
    // The item the keyboard cursor is on, and the background it had before it was highlighted.
    private MenuFlyoutItemBase? _keyboardCursorItem;
    /// <summary>
    /// Restored to the item when the cursor leaves it, so the highlight painted by MoveTo does not
    /// stick.
    /// </summary>
    private Brush? _kbOldBackground;
    private ThemeBrushes? _theme;
    /// <summary>
    /// _hot and _hotText are the highlight brushes for an open title, and _hot also marks a
    /// keyboard-cursor item that did not take focus; both are null until ApplyTheme.
    /// </summary>
    private Brush? _hot;
    private Brush? _hotText;
    private readonly StackPanel _panel = new()
    {
        Orientation = Orientation.Horizontal,
        VerticalAlignment = VerticalAlignment.Stretch,
    };
    // Indexed like Titles, so a title can be marked as it opens without hunting the panel.
    private readonly List<Button> _titles = [];
    /// <summary>
    /// One flyout per title, created once in the constructor and refilled on every opening.
    /// </summary>
    private readonly List<MenuFlyout> _flyouts = [];
    // The menu that is open, or -1.
    private int _open = -1;
    /// <summary>
    /// Maps each built item of the currently filled flyout to its entry, for HandleKey's Enter;
    /// Populate clears it, so only one menu's items are mapped at a time.
    /// </summary>
    private readonly Dictionary<MenuFlyoutItemBase, MenuEntry> _entries = [];

    public AppMenuBar(MainWindow window)
    {
        // Only the flyouts are made here; the title buttons come from ApplyTheme, so until that
        // runs Open refuses every index.
        _window = window;
        Content = _panel; IsTabStop = false;
        for (var i = 0; i < Titles.Length; i++)
        {
            // Copied so each handler captures its own index rather than the shared loop variable.
            var index = i;
            // OverlayInputPassThroughElement lets pointer input reach this bar through the open
            // flyout's overlay, which the hover-to-switch handler in ApplyTheme relies on.
            var flyout = new MenuFlyout
            {
                Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft,
                OverlayInputPassThroughElement = this,
                AllowFocusOnInteraction = true,
            };
            // Rebuilding on every Opening means the items, check marks and shortcut labels match
            // the state at the moment the menu opens.
            flyout.Opening += (_, _) => Populate(index);
            flyout.Opened += (_, _) =>
            {
                // A keyboard-opened menu starts with the cursor on its first item.
                if (_keyboard && _open == index)
                    MoveTo(flyout.Items.FirstOrDefault(x => x is not MenuFlyoutSeparator));
            };
            flyout.Closed += (_, _) =>
            {
                // When Open switches menus, it sets _open to the new index before hiding the old
                // flyout. The old flyout's Closed handler therefore returns here and leaves the
                // new menu's state and the pending entry alone.
                if (_open != index) return;
                _open = -1;
                MoveTo(null);
                Mark(index, false);
                // Focus goes back to the file list before the pending command runs, so the command
                // starts with the list focused.
                _window.ActivePane.List.FocusList();
                RunPending();
            };
            _flyouts.Add(flyout);
        }
    }

    /// <summary>The open title's index, or -1.</summary>
    public int OpenIndex => _open;

    /// <summary>Whether the flyouts are kept inside the window's bounds.</summary>
    public void ConstrainToWindow(bool on)
    {
        foreach (var f in _flyouts) f.ShouldConstrainToRootBounds = on;
    }

    private void Populate(int index)
    {
        var flyout = _flyouts[index];
        // The old items are thrown away and rebuilt from a fresh Menus() call. The keyboard cursor
        // is cleared because its item is no longer in the flyout.
        flyout.Items.Clear();
        _entries.Clear();
        _keyboardCursorItem = null;
        // Read once and handed down, so every item's shortcut label comes from the same map.
        var custom = _window.Shortcuts.Map();
        try
        {
            // A failure while building is logged, and the menu keeps whatever items were added
            // before it.
            foreach (var e in Menus()[index].items) flyout.Items.Add(Make(e, custom));
        }
        catch (Exception ex)
        {
            AppLog.Crash("menu", ex);
        }
    }

    private MenuFlyoutItemBase Make(MenuEntry e, ShortcutMap custom)
    {
        // Separators and submenu headers are not put into _entries, so Enter never sends them to
        // Choose. Submenus recurse and can nest to any depth.
        if (e.IsSeparator) return new MenuFlyoutSeparator();
        if (e.Children is { } sub)
        {
            var parent = new MenuFlyoutSubItem { Text = e.Label };
            foreach (var c in sub) parent.Items.Add(Make(c, custom));
            return parent;
        }
        var initial = false;
        // The check test runs once here; an exception in it leaves the item unchecked instead of
        // breaking the menu.
        if (e.Checked is not null) try { initial = e.Checked(); } catch { }
        var item = e.Checked != null
            ? new ToggleMenuFlyoutItem { IsChecked = initial }
            : new MenuFlyoutItem();
        item.Text = e.Label;
        _entries[item] = e;
        // The shortcut text, from the user's own shortcut map.
        var keys = e.Keys ?? (e.Cmd is not null ? CommandPalette.KeysLabel(e.Cmd, custom) : null);
        if (!string.IsNullOrEmpty(keys)) item.KeyboardAcceleratorTextOverride = keys;
        // Click only records the choice; the command runs after the flyout closes.
        item.Click += (_, _) => Choose(e);
        // Left/Right move to the previous/next title.
        item.KeyDown += (_, k) =>
        {
            // Same wrap as HandleKey: with six titles, Left from File (0) gives (0+5)%6 = 5, Help,
            // and Right from Help gives (5+1)%6 = 0.
            if (_open < 0 || k.Key is not (VirtualKey.Left or VirtualKey.Right)) return;
            // Marked handled so the key is not routed on to other handlers.
            k.Handled = true;
            Open((_open + (k.Key == VirtualKey.Left ? Titles.Length - 1 : 1)) % Titles.Length,
                keyboard: true);
        };
        return item;
    }

    public bool IsMenuOpen => _open >= 0;

    /// <summary>
    /// Steers an open menu, called from the window's preview key handler.
    /// </summary>
    public bool HandleKey(VirtualKey key)
    {
        // Returns false with no menu open, so the window handles the key itself. With a menu open,
        // every key is reported handled, even one that no case matches.
        if (_open < 0) return false;
        // The items that can be on, in the order the menu draws them.
        var moves = _flyouts[_open].Items.Where(i => i is not MenuFlyoutSeparator && i.IsEnabled).ToList();
        // -1 when no item has the cursor yet.
        int at = _keyboardCursorItem is null ? -1 : moves.IndexOf(_keyboardCursorItem);
        switch (key)
        {
            // Escape, F9 and F10 all close; the Closed handler then clears _open and the cursor.
            case VirtualKey.Escape:
            case VirtualKey.F9:
            case VirtualKey.F10:
                Close();
                break;
            case VirtualKey.Left:
                Open((_open + Titles.Length - 1) % Titles.Length, keyboard: true);
                break;
            case VirtualKey.Right:
                // Right opens a submenu under the cursor and otherwise moves to the next title.
                if (_keyboardCursorItem is MenuFlyoutSubItem open) Expand(open);
                else Open((_open + 1) % Titles.Length, keyboard: true);
                break;
            case VirtualKey.Down:
                // With at = -1, Down lands on the first item, and from the last item it wraps to
                // the first. With 4 items, at 3 gives (3+1)%4 = 0.
                if (moves.Count > 0) MoveTo(moves[(at + 1) % moves.Count]);
                break;
            case VirtualKey.Up:
                // Up from no cursor or from the first item goes to the last; with 4 items, at 0
                // gives index 3.
                if (moves.Count > 0) MoveTo(moves[at <= 0 ? moves.Count - 1 : at - 1]);
                break;
            case VirtualKey.Home:
                if (moves.Count > 0) MoveTo(moves[0]);
                break;
            case VirtualKey.End:
                if (moves.Count > 0) MoveTo(moves[^1]);
                break;
            case VirtualKey.Enter:
            case VirtualKey.Space:
                if (_keyboardCursorItem is MenuFlyoutSubItem sub) { Expand(sub); break; }
                // Choose parks the entry because a menu is open, and Close then lets the Closed
                // handler run it.
                if (_keyboardCursorItem is not null && _entries.TryGetValue(_keyboardCursorItem, out var e))
                {
                    Choose(e);
                    Close();
                }
                break;
        }
        return true;
    }

    /// <summary>
    /// Puts the keyboard cursor on an item, or takes it off with null. The item gets
    /// keyboard focus; where it does not take it, it is painted with the highlight brush.
    /// </summary>
    private void MoveTo(MenuFlyoutItemBase? item)
    {
        // The previous item gets back the background it had before it was highlighted.
        if (_keyboardCursorItem is not null) _keyboardCursorItem.Background = _kbOldBackground;
        _keyboardCursorItem = item;
        if (item is null) return;
        // Saved before focusing, so the restore on the next move puts back the exact earlier
        // brush.
        _kbOldBackground = item.Background;
        var focused = false;
        try
        {
            // Focus can throw COMException or InvalidOperationException; either is treated as not
            // focused.
            focused = item.Focus(FocusState.Keyboard);
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException)
        {
        }
        // Only an item that did not take focus is painted, with _hot, as the visible cursor.
        if (!focused) item.Background = _hot;
        // Scrolls a long menu so the cursor item is visible, without animation.
        item.StartBringIntoView(new BringIntoViewOptions { AnimationDesired = false });
    }

    private static void Expand(MenuFlyoutSubItem sub)
    {
        // The submenu is opened through its automation peer's expand pattern, and failures are
        // swallowed. The first non-separator child is focused either way.
        if (FrameworkElementAutomationPeer.CreatePeerForElement(sub) is IExpandCollapseProvider expander)
        {
            try
            {
                expander.Expand();
            }
            catch (Exception ex) when (ex is COMException or InvalidOperationException)
            {
            }
        }
        sub.Items.FirstOrDefault(x => x is not MenuFlyoutSeparator)?.Focus(FocusState.Keyboard);
    }

    /// <summary>
    /// Remembers the chosen entry; it runs once the flyout has closed, or at once when no
    /// menu is open.
    /// </summary>
    private void Choose(MenuEntry e)
    {
        // A newer choice replaces an older one not yet run, so at most one entry waits.
        _pending = e;
        // With no menu open, for example when SimulateClickAsync's Open was refused, the entry
        // runs at once.
        if (_open < 0) RunPending();
    }

    private void RunPending()
    {
        // The field is cleared before running, so a later Closed or a nested call cannot run the
        // same entry twice.
        var e = _pending;
        _pending = null;
        if (e is not null) Run(e);
    }

    public void Run(MenuEntry e)
    {
        // Queued at low priority on the window's dispatcher rather than run inline, so it runs
        // after the current input or close handling. Failures in the async work are logged instead
        // of escaping.
        UiSafe.SafeEnqueue(_window.DispatcherQueue, Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, async () =>
        {
            try
            {
                // A Run delegate takes precedence over Cmd; an entry with neither does nothing.
                if (e.Run != null)
                {
                    await e.Run();
                    return;
                }
                if (e.Cmd is not null) await _window.Palette.RunAsync(e.Cmd);
            }
            catch (Exception ex)
            {
                AppLog.Crash("menu", ex);
            }
        });
    }

    public bool Open(int index, bool keyboard)
    {
        // Refuses when the bar is hidden, when the index is out of range (which includes every
        // index before ApplyTheme fills _titles), or when a modal is open.
        if (Visibility != Visibility.Visible || index < 0 || index >= _titles.Count || _window.IsModalOpen)
            return false;
        // Asking for the menu that is already open does nothing but still reports success, and it
        // keeps the earlier keyboard flag.
        if (_open == index) return true;
        var previous = _open;
        // _open is set before the old flyout is hidden, which is what makes the old flyout's
        // Closed handler ignore the switch.
        _open = index;
        _keyboard = keyboard;
        if (previous >= 0)
        {
            Mark(previous, false);
            _flyouts[previous].Hide();
        }
        Mark(index, true);
        // Shown anchored to the title button, below it and aligned to its left edge.
        _flyouts[index].ShowAt(_titles[index],
            new FlyoutShowOptions { Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft });
        return true;
    }

    public void Close()
    {
        // Only hides; the Closed handler does the state reset, the focus return and the pending
        // run.
        if (_open >= 0) _flyouts[_open].Hide();
    }

    private void Mark(int index, bool open)
    {
        // Does nothing before ApplyTheme, since _theme is null until then.
        if (index < 0 || index >= _titles.Count || _theme is null) return;
        // Closing restores a transparent background and the status foreground, matching how
        // ApplyTheme first draws the button.
        _titles[index].Background = open ? _hot : new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        _titles[index].Foreground = open ? _hotText : _theme.StatusForeground;
    }

    public void ApplyTheme(ThemeBrushes t)
    {
        _theme = t;
        var c = t.StatusForeground.Color;
        // Retro themes use the cursor-bar brushes. Otherwise the highlight is the status
        // foreground at alpha 38 of 255, about 15 % opacity, and the text keeps the status colour.
        _hot = t.IsRetro ? t.CursorBar : new SolidColorBrush(Windows.UI.Color.FromArgb(38, c.R, c.G, c.B));
        _hotText = t.IsRetro ? t.CursorText : t.StatusForeground;
        // Buttons are rebuilt from scratch each time, so size, font and corner radius follow the
        // new theme.
        _panel.Children.Clear();
        _titles.Clear();
        for (var i = 0; i < Titles.Length; i++)
        {
            var index = i;
            var text = new TextBlock
            {
                Text = Titles[i],
                FontSize = t.IsRetro ? t.FontSize : 12.5,
                VerticalAlignment = VerticalAlignment.Center,
            };
            if (t.IsRetro) text.FontFamily = t.Font;
            var button = new Button
            {
                Content = text,
                Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                Foreground = t.StatusForeground,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(9, 0, 9, 0),
                MinWidth = 0,
                MinHeight = 0,
                Height = 26,
                VerticalAlignment = VerticalAlignment.Center,
                CornerRadius = new CornerRadius(t.IsRetro ? 0 : 4),
                IsTabStop = false,
                AllowFocusOnInteraction = false,
            };
            // Overriding these resources makes hover and press use the same highlight as an open
            // title.
            button.Resources["ButtonBackgroundPointerOver"] = _hot;
            button.Resources["ButtonBackgroundPressed"] = _hot;
            button.Resources["ButtonForegroundPointerOver"] = _hotText;
            button.Resources["ButtonForegroundPressed"] = _hotText;
            AutomationProperties.SetName(button, Titles[i] + " menu");
            button.Click += (_, _) =>
            {
                // Clicking the title of the open menu closes it, so the title works as a toggle.
                if (_open == index)
                {
                    Close();
                    return;
                }
                Open(index, false);
            };
            // Sliding over the titles while a menu is open switches menus, as in Explorer.
            button.AddHandler(PointerEnteredEvent, new PointerEventHandler((_, _) =>
            {
                // Registered with handledEventsToo set to true, so it fires even when the button
                // has already handled the pointer event. It switches only when a different menu is
                // already open.
                if (_open >= 0 && _open != index) Open(index, false);
            }), true);
            _titles.Add(button);
            _panel.Children.Add(button);
        }
        // Re-marks the open title, since the new button starts unhighlighted.
        if (_open >= 0) Mark(_open, true);
    }

    /// <summary>Opens a menu as a click would, then chooses the entry with the given label
    /// path (parts separated by '/').</summary>
    public async Task SimulateClickAsync(int index, string label)
    {
        // Focuses the title only where the button accepts focus; the buttons ApplyTheme builds do
        // not.
        if (_titles[index].AllowFocusOnInteraction) _titles[index].Focus(FocusState.Pointer);
        Open(index, false);
        // The 350 ms pause gives the flyout time to open and populate before the lookup and the
        // close.
        await Task.Delay(350);
        // FindEntry builds the menus again rather than reading the flyout; an unmatched path
        // chooses nothing but still closes the menu.
        var entry = FindEntry(Titles[index], label);
        // While the menu is open, Choose only parks the entry, and Close makes the Closed handler
        // run it.
        if (entry is not null) Choose(entry);
        Close();
    }

    /// <summary>The state of the bar and every menu, with keys and check marks, as text.</summary>
    public string Describe()
    {
        var sb = new StringBuilder();
        var custom = _window.Shortcuts.Map();
        // isOpen is the flyout's own state, while open is this bar's _open, so the two can be
        // compared. popups is -1 when the control has no XamlRoot.
        sb.AppendLine($"menu bar visible={Visibility == Visibility.Visible} open={(_open < 0 ? "none" : Titles[_open])} shownItems={(_open < 0 ? 0 : _flyouts[_open].Items.Count)} isOpen={_open >= 0 && _flyouts[_open].IsOpen} popups={(XamlRoot is null ? -1 : VisualTreeHelper.GetOpenPopupsForXamlRoot(XamlRoot).Count)}");
        // Menus() is called after the header, so the missing line at the end reflects this build.
        foreach (var (title, items) in Menus())
        {
            sb.AppendLine(title);
            Dump(sb, items, custom, 1);
        }
        sb.AppendLine(Missing.Count == 0 ? "missing: none" : "missing: " + string.Join(" | ", Missing));
        return sb.ToString();
    }

    private static void Dump(StringBuilder sb, IReadOnlyList<MenuEntry> items, ShortcutMap custom, int depth)
    {
        foreach (var e in items)
        {
            // Two spaces per level, so top-level entries are indented by two.
            sb.Append(' ', depth * 2);
            if (e.IsSeparator)
            {
                sb.AppendLine("--");
                continue;
            }
            var keys = e.Keys ?? (e.Cmd is not null ? CommandPalette.KeysLabel(e.Cmd, custom) : null);
            var on = false;
            if (e.Checked is not null) try { on = e.Checked(); } catch { }
            // Each line is the label, then the shortcut in brackets if any, then (on) or (off) for
            // check entries, then > for submenus. The check test runs guarded, as in Make.
            sb.AppendLine(e.Label
                + (string.IsNullOrEmpty(keys) ? "" : "  [" + keys + "]")
                + (e.Checked != null ? on ? "  (on)" : "  (off)" : "")
                + (e.Children != null ? "  >" : ""));
            if (e.Children != null) Dump(sb, e.Children, custom, depth + 1);
        }
    }

    /// <summary>The entry under a menu title with the given label path (parts separated by
    /// '/'), or null.</summary>
    public MenuEntry? FindEntry(string menu, string label)
    {
        // Looked up by title string, ignoring case. An unknown menu gives the default tuple, whose
        // items is null, so the first part returns null.
        IReadOnlyList<MenuEntry>? items = Menus()
            .FirstOrDefault(x => x.title.Equals(menu, StringComparison.OrdinalIgnoreCase)).items;
        MenuEntry? found = null;
        // Example: "View/Sort by/Name" finds the View menu's Sort by entry and then Name inside
        // it. Each part is trimmed and compared ignoring case. A leaf followed by more parts ends
        // in null, because its Children is null.
        foreach (var part in label.Split('/'))
        {
            found = items?.FirstOrDefault(x => x.Label.Equals(part.Trim(), StringComparison.OrdinalIgnoreCase));
            if (found is null) return null;
            items = found.Children;
        }
        return found;
    }
}
