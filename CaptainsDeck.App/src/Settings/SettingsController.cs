/*
 * Builds the Settings window as a list of pages. Each page is a list of rows whose closures read
 * and write the shared settings object S.Current, and many also push the new value into a static
 * or window-level setting so it takes effect at once. The Toggle, Choice, Step and Limit builders
 * call S.SaveSoon after every change, and the editors call it after a Save, so a page only says
 * how a value is read and applied. ShowAsync keeps a second window from opening, picks the
 * requested page by title prefix, and reshows the dialog with a freshly built page list for as
 * long as the dialog asks to be remade. Rows whose change alters other rows call Rebuild or Reopen
 * on the one SettingsHandle that every showing shares.
 */
using CaptainsDeck.App.Controls;
using CaptainsDeck.App.Diagnostics;
using CaptainsDeck.App.Input;
using CaptainsDeck.App.Interop;
using CaptainsDeck.App.Operations;
using CaptainsDeck.App.Terminal;
using CaptainsDeck.App.Theming;
using CaptainsDeck.Core.IO;
using CaptainsDeck.Core.Models;
using CaptainsDeck.Core.Settings;
using CaptainsDeck.Core.Sorting;
using CaptainsDeck.Plugins;
using CaptainsDeck.Providers.Local;
using CaptainsDeck.Providers.Remote;

namespace CaptainsDeck.App.Settings;

/// <summary>
/// The Settings window: a master-detail dialog whose pages are built from rows
/// (sections, toggles, choices, steppers, text settings and tables). Every
/// setting is applied live — no OK or Apply — and saved soon after the change.
/// </summary>
public sealed class SettingsController
{
    /// <summary>
    /// The window that owns the settings, the themes, the dialogs and the panes; every row closure
    /// reaches the app through it.
    /// </summary>
    private MainWindow _window;
    /// <summary>
    /// An expression-bodied property, so it reads _window.Settings again on every access; closures
    /// built into a page use whatever settings service the window holds when they run.
    /// </summary>
    private SettingsService S => _window.Settings;

    /// <summary>
    /// Created once and passed to every showing of the window, so any page and focus state kept in
    /// it carries over between openings; the Appearance, General and Sidebar closures call Rebuild
    /// or Reopen on it to get their controls remade.
    /// </summary>
    private readonly SettingsHandle _handle = new();
    private bool _open;   // a Settings invocation while one is shown only changes its page

    /// <summary>
    /// Only stores the window; no page is built until ShowAsync runs.
    /// </summary>
    public SettingsController(MainWindow window) => _window = window;

    // –– Pages ————————————————————————————————————————————————————————————————————

    public const string GeneralPage = "General";
    /// <summary>
    /// These titles label the sidebar and are also what callers pass to ShowAsync. Matching there
    /// is a case-insensitive prefix test, so "retro" finds "Retro Effects" and "keyboard" finds the
    /// shortcuts page.
    /// </summary>
    public const string TransfersPage = "Transfers";
    public const string AppearancePage = "Appearance";
    public const string SidebarPage = "Sidebar";
    public const string RetroPage = "Retro Effects";
    public const string ShortcutsPage = "Keyboard Shortcuts";
    public const string PluginsPage = "Plugins";
    public const string ToolsPage = "External Tools";

    /// <summary>
    /// With no page named, the window opens on whatever page the shared handle already holds.
    /// </summary>
    public Task ShowAsync() => ShowAsync(null);

    /// <summary>
    /// Awaits until the Settings window is finally closed; the returned task ends only then, or at
    /// once when a window is already shown.
    /// </summary>
    public async Task ShowAsync(string? page)
    {
        if (_open)
        {
            // Already open (a menu item, or one of its own links, reached us a
            // second time before the first window closed): go to the page.
            if (page is not null) _window.Dialogs.ShowSettingsPage(page);
            // Returns without waiting, so this caller's task completes while the earlier
            // invocation keeps the window and its loop.
            return;
        }
        // Set before the try so that the finally below clears it even if building the pages or
        // showing the dialog throws; otherwise no later call could open Settings.
        _open = true;
        try
        {
            // Built fresh for this showing so that values computed while building a page, such as
            // whether the current theme is the user's own or a retro one, match the present state.
            var pages = Pages();
            if (page is not null)
            {
                // The first title in sidebar order that starts with the given text wins. For
                // example, "T" finds "Transfers" at index 1 before any later page, and a name that
                // matches nothing gives -1 and leaves the handle unchanged.
                int i = pages.FindIndex(p => p.Title.StartsWith(page, StringComparison.OrdinalIgnoreCase));
                // The handle receives the page index, NavFocus cleared, and Stop set to 1 only for
                // the shortcuts page and to 0 for every other one; what those fields do is left to
                // the dialog that reads them.
                if (i >= 0) { _handle.Page = i; _handle.NavFocus = false; _handle.Stop = pages[i].Title == ShortcutsPage ? 1 : 0; }
            }
            // Each true from the dialog rebuilds the whole page list and shows the dialog again
            // with the same handle; a false ends the loop and the method.
            while (await _window.Dialogs.ShowSettingsAsync(new SettingsSpec("Settings", pages, _handle)))
                pages = Pages();          // something needs the controls remade (themes, terminal)
        }
        finally { _open = false; }
    }

    // –– The pages ————————————————————————————————————————————————————————————————

    /// <summary>All the pages, in the order the sidebar shows them.</summary>
    private List<SettingsPage> Pages() => [
        new SettingsPage(GeneralPage, "\uE713", General),
        new SettingsPage(TransfersPage, "\uE8AB", Transfers),
        new SettingsPage(AppearancePage, "\uE790", Appearance),
        new SettingsPage(SidebarPage, "\uE8A0", Sidebar),
        new SettingsPage(RetroPage, "\uE7F4", Retro),
        new SettingsPage(ShortcutsPage, "\uE765", Shortcuts),
        new SettingsPage(PluginsPage, "\uEA86", PluginsList),
        new SettingsPage(ToolsPage, "\uE90F", Tools),
    ];

    // –– General ——————————————————————————————————————————————————————————————————

    private IReadOnlyList<SettingsElement> General() => [
        new SettingsSection("Files and folders"),
        Toggle("Show hidden files", () => S.Current.ShowHidden,
               v => _window.SetShowHiddenAsync(v), "Shortcut: Ctrl+. (period)."),
        Choice("Folders in lists", s_placements,
               () => S.Current.FolderPlacement,
               i => { S.Current.FolderPlacement = i; FileItemComparer.Folders = (FolderPlacement)i; _window.RefreshAllAsync(); }),
        Choice("Folder sizes", s_folderSizes,
               () => S.Current.FolderSizeMode,
               i => { S.Current.FolderSizeMode = i; PaneView.FolderSizes = (PaneView.FolderSizeMode)i; },
               "On hover: the folder under the cursor after a short pause. Always: every folder in local "
             + "lists, in the background. Alt+Shift+Enter works in any mode."),
        Toggle("Remember the sort order, view (list / icons) and hidden files of each folder",
               () => S.Current.RememberFolderSort, v => S.Current.RememberFolderSort = v),
        Toggle("Enter on an archive opens it like a folder",
               () => S.Current.ArchivesAsFolders,
               v => { S.Current.ArchivesAsFolders = v; PaneView.ArchivesAsFolders = v; },
               "Off: Enter opens the archive with its program."),

        new SettingsSection("Questions"),
        Toggle("Ask for the target folder before copying (F5)", () => S.Current.ConfirmCopy,
               v => S.Current.ConfirmCopy = v, "Off: F5 copies straight to the other pane."),
        Toggle("Ask for the target folder before moving (F6)", () => S.Current.ConfirmMove,
               v => S.Current.ConfirmMove = v, "Off: F6 moves straight to the other pane."),
        Toggle("Ask before moving to the Recycle Bin (F8)", () => S.Current.ConfirmDelete,
               v => S.Current.ConfirmDelete = v),
        Toggle("Ask before a rename changes the extension", () => S.Current.WarnExtensionChange,
               v => S.Current.WarnExtensionChange = v),
        Toggle("Ask before a drag and drop copies or moves", () => S.Current.ConfirmDragDrop,
               v => S.Current.ConfirmDragDrop = v),

        new SettingsSection("Mouse and keyboard"),
        Toggle("A click in a pane makes it the active pane", () => S.Current.ClickActivatesPane,
               v => { S.Current.ClickActivatesPane = v; PaneView.ClickActivates = v; },
               "Off: only Tab changes the active pane. A click still moves the cursor in the pane you click."),
        Toggle("Right-click selects (like Total Commander)", () => S.Current.RightClickSelects,
               v => { S.Current.RightClickSelects = v; DeckList.RightClickSelects = v; },
               "A right-click marks or unmarks the file under the pointer, and dragging with the right button marks "
             + "every file it passes the same way. Hold the right button still for half a second, or Ctrl+right-click, for the menu."),
        Toggle("Typing letters jumps to a file", () => S.Current.TypeToJump,
               v => { S.Current.TypeToJump = v; _window.Keys.TypeToJump = v; },
               "Off: single letters are commands (h j k l and the other Vim keys); Alt+letter jumps to a file and / filters. "
             + "The Windows, Total Commander and Emacs layouts always jump (Keyboard Shortcuts → Layout preset)."),

        new SettingsSection("At start"),
        Choice("The panes open with", s_start,
               () => S.Current.RestoreSession ? 0 : 1, i => S.Current.RestoreSession = i == 0),
        Text("Left pane starts in", () => StartLabel(S.Current.LeftStartFolder, "home folder"),
             () => EditFolderAsync("Left pane starts in", "Folder for the left pane when last session's tabs aren't "
                                 + "reopened (%VARIABLES% work). Leave empty for your home folder.",
                                   S.Current.LeftStartFolder, v => S.Current.LeftStartFolder = v)),
        Text("Right pane starts in", () => StartLabel(S.Current.RightStartFolder, "C:\\"),
             () => EditFolderAsync("Right pane starts in", "Folder for the right pane when last session's tabs "
                                 + "aren't reopened (%VARIABLES% work). Leave empty for C:\\.",
                                   S.Current.RightStartFolder, v => S.Current.RightStartFolder = v)),
        Toggle("Show a tip at start", () => S.Current.ShowTips, v => S.Current.ShowTips = v),
        Toggle("Check for updates at start", () => S.Current.CheckForUpdates, v => S.Current.CheckForUpdates = v,
               "Ctrl+Alt+U checks now."),
        Toggle("Start with Windows (in the taskbar)",
               () => StartWithWindows.IsOn("Software\\Microsoft\\Windows\\CurrentVersion\\Run"), v => Registry("start with windows",
                   () => StartWithWindows.Set(v, Environment.ProcessPath ?? "", "Software\\Microsoft\\Windows\\CurrentVersion\\Run"))),

        new SettingsSection("Terminal"),
        Text("Shell", () => string.IsNullOrWhiteSpace(S.Current.TerminalShell)
                            || S.Current.TerminalShell.Equals("powershell.exe", StringComparison.OrdinalIgnoreCase)
                            ? "automatic: PowerShell" : S.Current.TerminalShell,
             () => EditText("Terminal shell", "Command line, e.g. cmd.exe, pwsh -NoLogo, wsl.exe. Leave empty for automatic "
                                            + "(PowerShell 7 if installed, else Windows PowerShell). Applies to new terminals.",
                 S.Current.TerminalShell, v => S.Current.TerminalShell = v)),
        Toggle("A terminal for each tab", () => S.Current.TerminalPerTab,
               v => S.Current.TerminalPerTab = v, "Off: one terminal for all tabs."),
        Toggle("On an SFTP tab, offer an ssh session to that server in the terminal",
               () => S.Current.TerminalSshOnServerTabs, v => S.Current.TerminalSshOnServerTabs = v,
               "` or Ctrl+` on an SFTP tab asks: Open SSH (Windows' ssh, in the tab's folder) or Stay local, "
             + "with \"Remember for this server\". Off: always a shell on this PC."),
        Toggle("Terminal and pane follow each other", () => S.Current.TerminalSyncsPath,
               v => S.Current.TerminalSyncsPath = v, "cd in the shell moves the pane; moving the pane changes the shell's folder while it sits "
             + "at an empty prompt."),

        new SettingsSection("Servers"),
        Toggle("Add servers to the sidebar when you connect to them",
               () => S.Current.AutoSaveConnections, v => S.Current.AutoSaveConnections = v),
        Toggle("Strict SSH host-key checking", () => S.Current.StrictHostKeys,
               v => { S.Current.StrictHostKeys = v; RemoteSessions.StrictHostKeys = v; },
               "Off (default): a server's key is pinned the first time you connect, and a changed key is refused. "
             + "On: servers that are not in ~/.ssh/known_hosts or already trusted here are refused too."),

        new SettingsSection("Windows"),
        Toggle("Default file manager", () => ExplorerIntegration.IsDefault("Software\\Classes"),
               v => Registry("default file manager", () => ExplorerIntegration.SetDefault(v, Environment.ProcessPath ?? "", "Software\\Classes")),
               "Folders and drives opened anywhere in Windows open in Captain's Deck."),
        Toggle("\"Open in Captain's Deck\" in Explorer's folder menu", () => ExplorerIntegration.IsInstalled("Software\\Classes"),
               v => Registry("explorer menu", () => { if (v) ExplorerIntegration.Install(Environment.ProcessPath ?? "", "Software\\Classes"); else ExplorerIntegration.Remove("Software\\Classes"); })),

        new SettingsSection("Administrator rights"),
        Toggle("Offer \"Retry as administrator\" when access is denied", () => S.Current.AllowAdmin,
               v => S.Current.AllowAdmin = v,
               "For folders like C:\\Windows or C:\\Program Files. Off: the elevated helper is never started."),
        new SettingsButtons(
            new SettingsButton(_window.Ops.AdminModeActive ? "End administrator mode" : "Administrator mode…",
                               async () => { await _window.Ops.StartAdminModeAsync(); _handle.Rebuild(); },
                               "Administrator rights for a while, so that every operation in protected folders "
                             + "goes through without asking each time."),
            new SettingsButton("Verify the administrator log", () => _window.Ops.VerifyAdminLogAsync(),
                               "Every operation done with administrator rights is written to a log whose entries are "
                             + "chained, so later edits show.")),

        new SettingsSection("This app"),
        Toggle("Performance overlay (frames per second, memory, timings)", () => _window.OverlayOn,
               v => { if (_window.OverlayOn != v) _window.ToggleOverlay(); S.Current.PerfOverlay = v; },
               "Shortcut: Ctrl+Alt+P."),
        Text("Settings file", () => S.FilePath, () => OpenFolderAsync(Path.GetDirectoryName(S.FilePath)!),
               "Shows the folder in the active pane.", editLabel: "Show"),
        Text("About Captain's Deck", () => "version " + _window.Updates.CurrentVersion, AboutAsync, editLabel: "Show"),
    ];

    // –– Transfers ————————————————————————————————————————————————————————————————

    private IReadOnlyList<SettingsElement> Transfers() => [
        new SettingsSection("When something is already there"),
        Choice("When a file already exists", s_filePolicies,
               () => Math.Clamp(S.Current.FileConflictPolicy, 0, 4), i => S.Current.FileConflictPolicy = i,
               "For copies and moves, uploads and downloads. \"Ask\" shows the question with both files' size and "
             + "date; the others answer it for you, and the status line says how many items were skipped."),
        Choice("When a folder already exists", s_folderPolicies,
               () => Math.Clamp(S.Current.FolderConflictPolicy, 0, 4), i => S.Current.FolderConflictPolicy = i,
               "Merge adds to the folder that is there and never removes anything from it; files that exist in "
             + "both follow the setting above. \"Merge and replace files\" also merges, but replaces files that "
             + "exist in both without asking."),

        new SettingsSection("When something goes wrong"),
        Step("Try again by itself when a file is busy or the network drops",
             () => S.Current.AutoRetries <= 0 ? "off" : S.Current.AutoRetries == 1 ? "once"
                   : $"{S.Current.AutoRetries} times",
             d => S.Current.AutoRetries = Math.Clamp(S.Current.AutoRetries + d, 0, 10),
             "Waits 1, 2, 4, then 8 seconds between tries, and only then asks. Also for uploads and downloads "
           + "when the connection drops or times out. Never for \"access denied\", \"not found\", a wrong "
           + "password or a full disk: waiting doesn't change those."),
        Toggle("Use standard Unicode (NFC) names when uploading", () => S.Current.UploadNfcNames,
               v => { S.Current.UploadNfcNames = v; RemoteNames.UploadNfc = v; },
               "Files from a Mac can store accented and Greek letters as a letter plus a separate accent. "
             + "Servers keep names exactly as sent, so a web link that spells the name the usual way doesn't "
             + "find the file. On: such names are uploaded in the usual form, and a file already on the server "
             + "under the other spelling is renamed to it first."),
        Toggle("Continue interrupted copies of large files (8 MB and more)", () => S.Current.ResumeCopies,
               v => { S.Current.ResumeCopies = v; _window.Ops.SetResumeCopies(v); },
               "An interrupted copy leaves \"name.cdpart\"; copying the same file again goes on from there. On SFTP "
             + "servers, a retry after a dropped connection goes on from where the file stopped (needs \"Try again"
             + " by itself\")."),

        new SettingsSection("Several at once"),
        Step("Transfers at the same time",
             () => S.Current.MaxTransfers <= 0 ? "no limit" : S.Current.MaxTransfers == 1 ? "one at a time"
                   : $"{Math.Min(S.Current.MaxTransfers, 10)}",
             d => { int n = Math.Clamp((S.Current.MaxTransfers <= 0 ? 11 : Math.Min(S.Current.MaxTransfers, 10)) + d, 1, 11);
                    // No limit is stored as 0 but stepped as if it were 11, one past the largest
                    // limit of 10. From 0 a step of -1 gives 10; from 10 a step of +1 gives 11,
                    // which is stored as 0; from 1 a step of -1 clamps to 1. A stored value above
                    // 10 is shown and stepped as 10.
                    S.Current.MaxTransfers = n == 11 ? 0 : n; },
             "Send a copy, move, upload or download to the background (B in its progress box) and start the "
           + "next one. More than this many wait their turn in the panel at the bottom right; right-click one "
           + "there to take it out of the queue."),

        new SettingsSection("Speed"),
        Limit("Speed limit for all copies and transfers", () => S.Current.TransferLimit,
              v => { S.Current.TransferLimit = v; TransferControl.LimitBytesPerSecond = v; },
              "For slow USB drives or a busy network. In the progress box: P pauses / resumes, L changes this limit."),
        Limit("Speed limit for uploads to servers", () => S.Current.UploadLimit,
              v => { S.Current.UploadLimit = v; TransferControl.UploadLimitBytesPerSecond = v; },
              "On top of the limit for everything: the lower of the two applies."),
        Limit("Speed limit for downloads from servers", () => S.Current.DownloadLimit,
              v => { S.Current.DownloadLimit = v; TransferControl.DownloadLimitBytesPerSecond = v; },
              "On top of the limit for everything: the lower of the two applies."),
    ];

    // –– Appearance ———————————————————————————————————————————————————————————————

    private IReadOnlyList<SettingsElement> Appearance()
    {
        // The theme list is captured once when the page is built, and the arrow closure indexes
        // into this snapshot.
        var themes = _window.Themes.Themes;
        // Decided at build time and used for the Edit button's help and for whether Delete is
        // enabled; every theme change below calls Reopen, so a rebuilt page recomputes it for the
        // new theme.
        bool mine = !_window.Themes.IsBuiltIn(_window.Themes.Current.Def.Id);
        return [
            new SettingsSection("Theme"),
            new SettingItem("Theme", () => _window.Themes.Current.Def.Name,
                d =>
                {
                    // An id that is not in the snapshot gives -1, which Math.Max turns into 0, so
                    // stepping then starts from the first theme.
                    int i = Math.Max(0, themes.ToList().FindIndex(t => t.Id == _window.Themes.Current.Def.Id));
                    // Remembered so that the id after Select can be compared with it.
                    string old = _window.Themes.Current.Def.Id;
                    // The modulo wraps both ways. With three themes at index 0, a step of -1 picks
                    // (0 - 1 + 3) % 3 = 2, the last theme; at index 2, a step of +1 picks 0.
                    _window.Themes.Select(themes[(i + d + themes.Count) % themes.Count].Id);
                    // Reopen runs only when the current id really changed. With a single theme, (0
                    // + 1 + 1) % 1 = 0 selects the same id and the window stays as it is.
                    if (_window.Themes.Current.Def.Id != old) _handle.Reopen();
                },
                Help: "Your own themes are JSON files in " + ThemeManager.ThemesDirectory + " (theme files from the Mac version work too).",
                Options: () => [.. themes.Select(t => t.Name)]),
            new SettingsButtons(
                new SettingsButton("Edit…", async () => { await _window.ThemeEditor.EditCurrentAsync(); _handle.Reopen(); },
                    mine ? "Change this theme's colors, font size and row height; every change shows at once."
                        : "Built-in themes stay as they are: this makes a copy of the theme and opens it for editing."),
                new SettingsButton("New…", async () => { await _window.ThemeEditor.NewFromCurrentAsync(); _handle.Reopen(); },
                    "A new theme that starts as a copy of this one."),
                new SettingsButton("Delete", async () => { if (await _window.ThemeEditor.DeleteCurrentAsync()) _handle.Reopen(); },
                    "Delete this theme (only themes of your own).", () => mine),
                new SettingsButton("Themes folder", () => OpenFolderAsync(ThemeManager.ThemesDirectory),
                    "Shows the folder with your theme files in the active pane."),
                new SettingsButton("Reload", () => { _window.Themes.ReloadUserThemes(); _handle.Reopen(); return Task.CompletedTask; },
                    "Read the theme files again (after editing or adding one by hand).")),
            Toggle("Modern follows Windows' light or dark mode", () => S.Current.FollowSystemTheme,
                   v => { S.Current.FollowSystemTheme = v; string old = _window.Themes.Current.Def.Id; _window.MatchSystemTheme();
                          // Same pattern as the theme arrows: MatchSystemTheme may or may not
                          // switch themes, and the window is reopened only when the current id
                          // differs from the one before.
                          if (_window.Themes.Current.Def.Id != old) _handle.Reopen(); }),

            new SettingsSection("Window"),
            Choice("The two panes are", s_split, () => S.Current.StackedPanes ? 1 : 0, i => _window.SetStackedPanes(i == 1)),
            Toggle("Menu bar", () => S.Current.MenuBarVisible, v => _window.SetMenuBar(v),
                   "File, Edit, View… in the title bar; F9 opens it. Hidden: F9 lists the commands instead."),
            Step("Active pane marker", () => S.Current.ActiveBorderWidth == 0 ? "off" : $"{S.Current.ActiveBorderWidth} px",
                 d => { S.Current.ActiveBorderWidth = Math.Clamp(S.Current.ActiveBorderWidth + d, 0, 8); _window.ApplyActiveBorder(); },
                 "Thickness of the line that marks the active pane (modern themes; Norton and Midnight Commander invert the path instead)."),
            Choice("Active pane marker is", s_frames, () => S.Current.ActiveBorderFrame ? 1 : 0,
                   i => { S.Current.ActiveBorderFrame = i == 1; _window.ApplyActiveBorder(); }),
            new SettingItem("Active pane marker color",
                () => s_borderColors.FirstOrDefault(c => c.Hex.Equals(S.Current.ActiveBorderColor.TrimStart('#'), StringComparison.OrdinalIgnoreCase)).Name
                      ?? "#" + S.Current.ActiveBorderColor.TrimStart('#').ToUpperInvariant(),
                d =>
                {
                    // The stored color is compared with the list with its '#' removed and without
                    // regard to case, so "#4c9aff" and "4C9AFF" both find "blue". A hex typed in
                    // by hand that is not in the list gives -1.
                    int i = Array.FindIndex(s_borderColors, c => c.Hex.Equals(S.Current.ActiveBorderColor.TrimStart('#'), StringComparison.OrdinalIgnoreCase));
                    // A color not in the list steps from index 0. With the ten entries, a custom
                    // color and a step of -1 give (0 - 1 + 10) % 10 = 9, "white"; the custom color
                    // is then replaced.
                    i = ((i < 0 ? 0 : i) + d + s_borderColors.Length) % s_borderColors.Length;
                    // Stored as bare hex from the list, in the same form the Edit path stores:
                    // uppercase with no '#', or empty when the text typed is not valid hex.
                    S.Current.ActiveBorderColor = s_borderColors[i].Hex;
                    // Applied only after the setting is stored, since ApplyActiveBorder takes the
                    // color from the settings.
                    _window.ApplyActiveBorder();
                },
                Edit: () => EditText("Active pane marker color", "A color as hex, e.g. #FF8800. Leave empty for the theme's accent color.",
                    S.Current.ActiveBorderColor,
                    v => { S.Current.ActiveBorderColor = ThemeBrushes.IsHex(v) ? v.Trim().TrimStart('#').ToUpperInvariant() : ""; _window.ApplyActiveBorder(); }),
                Help: "The arrows pick a color; Enter types one as hex.",
                Options: () => [.. s_borderColors.Select(c => c.Name)],
                EditLabel: "Other…"),

            new SettingsSection("Lists"),
            Text("Font", () => S.Current.ListFont.Length != 0 ? S.Current.ListFont : "the theme's own (" + _window.Themes.Current.FontName + ")",
                 () => PickFontAsync(terminal: false),
                 "For the file lists and the sidebar in the modern themes. Norton and Midnight Commander keep their DOS fonts.", "Choose…"),
            Step("Text size", () => $"{S.Current.TextScalePercent} %", d => _window.ZoomText(d * 10),
                 "Shortcuts: Ctrl+= larger, Ctrl+- smaller, Ctrl+0 back to 100 %."),
            Step("Row spacing", () => S.Current.RowSpacing == 0 ? "the theme's own" : $"{S.Current.RowSpacing:+0;-0} px",
                 d => _window.SetRowSpacing(S.Current.RowSpacing + d * 2)),

            new SettingsSection("Terminal"),
            Text("Font", () => S.Current.TerminalFont.Length != 0 ? S.Current.TerminalFont : "Cascadia Mono",
                 () => PickFontAsync(terminal: true),
                 "A monospace font for the built-in terminal. The retro themes use their DOS font there too.", "Choose…"),
            Step("Font size", () => S.Current.TerminalFontSize > 0 ? $"{S.Current.TerminalFontSize} px" : "default",
                 _window.ZoomTerminal, "In the terminal: Ctrl+= larger, Ctrl+- smaller, Ctrl+0 default."),
            new SettingItem("Color scheme", () => TerminalSchemes.NameOf(S.Current.TerminalScheme),
                d => { S.Current.TerminalScheme = TerminalSchemes.Next(S.Current.TerminalScheme, d); S.SaveSoon();
                       // This row is a SettingItem built directly rather than through a builder,
                       // so it saves the change itself; the terminal refresh follows the store so
                       // open terminals repaint with the new scheme.
                       _window.RefreshTerminal(); },
                Help: "Background, text and the 16 terminal colors together. Light ones: Gruvbox Light, One Half Light, Solarized Light, Tango Light. "
                    + "Open terminals change at once.",
                Options: () => TerminalSchemes.Names),

            new SettingsButtons(
                new SettingsButton("Import from Windows Terminal…", async () => { await ImportTerminalSchemesAsync(); _handle.Rebuild(); },
                    "Windows Terminal (Microsoft's terminal app) keeps color schemes you added or changed in its settings file; this copies them here, "
                  + "and they then show under Color scheme. Its stock schemes aren't in that file, so there is nothing to import unless you added some. "
                  + $"Imported so far: {S.Current.ImportedTerminalSchemes.Count}.")),
            Choice("Cursor", s_cursors, () => Math.Max(0, Array.IndexOf(s_cursors, S.Current.TerminalCursor)),
                   i => { S.Current.TerminalCursor = s_cursors[i]; _window.RefreshTerminal(); }),
            Toggle("Blinking cursor", () => S.Current.TerminalCursorBlink, v => { S.Current.TerminalCursorBlink = v; _window.RefreshTerminal(); }),
        ];
    }

    // –– Sidebar ——————————————————————————————————————————————————————————————————

    private IReadOnlyList<SettingsElement> Sidebar() => [
        Toggle("Show the sidebar", () => S.Current.SidebarVisible,
               v => { if (S.Current.SidebarVisible != v) _window.ToggleSidebar(); },
               "Shortcut: Ctrl+Alt+S. Ctrl+Shift+S puts the keyboard into it."),

        new SettingsNote("Its sections, in the order they are shown. Untick a section to hide it. A section with "
                       + "nothing in it (no bookmarks yet, no saved searches) doesn't show either way."),
        new SettingsTable([new SettingsColumn("Section")],
            _ => SidebarView.Ordered(S.Current).Select(name => new SettingsTableRow([name], name,
                     !S.Current.SidebarHidden.Contains(name, StringComparer.OrdinalIgnoreCase))).ToList())
        {
            // Reserves room for one row per known section; each row's Tag is the section name,
            // which the toggle, activate and move handlers cast back to a string.
            MinRows = SidebarView.Sections.Length,
            Toggle = r => { ToggleSection((string)r.Tag!); return Task.CompletedTask; },
            Activate = r => { ToggleSection((string)r.Tag!); return Task.CompletedTask; },
            Help = "Space or Enter shows or hides the section.",
            Buttons = [
                new SettingsTableButton("Move Up", r => { MoveSection((string)r.Tag!, -1); return Task.CompletedTask; }, true),
                new SettingsTableButton("Move Down", r => { MoveSection((string)r.Tag!, +1); return Task.CompletedTask; }, true),
                new SettingsTableButton("Reset to Default", _ => {
                    // Emptying both lists is what the button's help calls all sections shown in
                    // the usual order; the change is saved and the sidebar rebuilt at once.
                    S.Current.SidebarOrder.Clear(); S.Current.SidebarHidden.Clear(); S.SaveSoon(); _window.RebuildSidebar(); return Task.CompletedTask;
                }, false, Help: "All sections shown, in the usual order.")]
        },
    ];

    /// <summary>
    /// Shows a hidden section or hides a shown one by editing the SidebarHidden list in place.
    /// </summary>
    private void ToggleSection(string name)
    {
        var hidden = S.Current.SidebarHidden;
        // RemoveAll returns how many entries it dropped, so zero means the section was shown and
        // is now hidden. A nonzero count means it was hidden, and every case variant is removed at
        // once; for example, "Bookmarks" and "bookmarks" both go when "BOOKMARKS" is toggled.
        if (hidden.RemoveAll(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase)) == 0)
            hidden.Add(name);
        // The list was changed in place, so nothing is reassigned; only the save and the sidebar
        // rebuild remain.
        S.SaveSoon(); _window.RebuildSidebar();
    }

    /// <summary>
    /// Swaps a section with its neighbour in the displayed order; delta is -1 for Move Up and +1
    /// for Move Down.
    /// </summary>
    private void MoveSection(string name, int delta)
    {
        // Starts from the full order as shown, not from SidebarOrder alone, so sections that were
        // never moved have a place to swap with.
        var order = SidebarView.Ordered(S.Current).ToList();
        // The name is found without regard to case; j is the neighbour's index.
        int i = order.FindIndex(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase)), j = i + delta;
        // A name that is not found, or a move past either end, changes nothing and saves nothing.
        // With [A, B, C], moving C by +1 gives j = 3 = Count and returns; moving B by -1 gives [B,
        // A, C].
        if (i < 0 || j < 0 || j >= order.Count) return;
        (order[i], order[j]) = (order[j], order[i]);
        // The complete list is stored, so after the first move SidebarOrder names every section,
        // not just the one that moved.
        S.Current.SidebarOrder = order; S.SaveSoon(); _window.RebuildSidebar();
    }

    // –– Retro effects ————————————————————————————————————————————————————————————

    /// <summary>
    /// The effects over the window in the Norton Commander and Midnight Commander
    /// themes: CRT scanlines, glow and flicker, PC-speaker sounds and the DOS resolution.
    /// </summary>
    private IReadOnlyList<SettingsElement> Retro()
    {
        // Read once at build time and used only for the note's extra sentence; the toggles below
        // store their values whatever theme is in use.
        bool inTheme = _window.Themes.Current.IsRetro;
        return [
            new SettingsNote("These effects only show with the Norton Commander and Midnight Commander themes."
                + (inTheme ? "" : " (Another theme is in use now: Appearance → Theme.)")),
            Toggle("CRT scanlines", () => S.Current.CrtEffect, v => _window.SetCrt(v),
                   "Dark lines across the window, as on a tube monitor."),
            // The intensity can only be changed while the scanlines are on.
            Step("Scanline intensity", () => $"{S.Current.CrtIntensity} %",
                 d => { S.Current.CrtIntensity = Math.Clamp(S.Current.CrtIntensity + d * 4, 6, 70); _window.SetCrt(S.Current.CrtEffect); },
                 "How dark the lines are.", enabled: () => S.Current.CrtEffect),
            Toggle("Phosphor glow", () => S.Current.CrtGlow, v => { S.Current.CrtGlow = v; _window.SetCrt(S.Current.CrtEffect); },
                   "A soft light over the screen, as from the glowing phosphor of a tube."),
            Toggle("Screen flicker", () => S.Current.CrtFlicker, v => { S.Current.CrtFlicker = v; _window.SetCrt(S.Current.CrtEffect); },
                   "The brightness wavers slightly. Leave it off if flicker bothers you."),
            Toggle("Bleeps and boops", () => S.Current.RetroSounds,
                   v => { RetroSounds.Enabled = S.Current.RetroSounds = v; if (v) RetroSounds.Play(RetroSounds.Kind.Copied); },
                   "PC-speaker sounds after a copy, a delete, or a question."),
            Toggle("DOS resolution", () => S.Current.DosResolution, v => _window.SetDosResolution(v),
                   "Text twice the size: the big glyphs of an 80×25 text screen."),
        ];
    }

    // –– Element builders (each keeps the setting it shows, so one line per setting) ——

    /// <summary>A setting that switches between On and Off; enter flips it.</summary>
    private SettingItem Toggle(string label, Func<bool> get, Action<bool> set, string? help = null, Func<bool>? enabled = null)
        => new(label, () => get() ? "On" : "Off", _ => { set(!get()); S.SaveSoon(); }, Help: help, IsOn: get, Enabled: enabled);

    /// <summary>A setting whose value is one of several words.</summary>
    private SettingItem Choice(string label, string[] options, Func<int> get, Action<int> set, string? help = null)
        => new(label, () => options[Math.Clamp(get(), 0, options.Length - 1)],
               d => { set(((Math.Clamp(get(), 0, options.Length - 1) + d) % options.Length + options.Length) % options.Length); S.SaveSoon(); }, Help: help,
               Options: () => options);

    /// <summary>A setting stepped a little at a time (sizes, spacing); the caller clamps and applies.</summary>
    private SettingItem Step(string label, Func<string> value, Action<int> change, string? help = null,
                             Func<bool>? enabled = null)
        => new(label, value, d => { change(d); S.SaveSoon(); }, Help: help, Enabled: enabled);

    /// <summary>
    /// A setting edited in a dialog: Enter opens the editor; the arrows don't
    /// change it the way they do toggles and choices.
    /// </summary>
    private static SettingItem Text(string label, Func<string> value, Func<Task> edit, string? help = null,
                                    string? editLabel = null)
        => new(label, value, Edit: edit, Help: help, EditLabel: editLabel);

    /// <summary>
    /// One speed limit, stepped through the progress box's own list
    /// (DialogHost.ProgressBox.Limits); the caller applies it, and it is saved.
    /// </summary>
    private SettingItem Limit(string label, Func<long> get, Action<long> set, string help)
        => new(label, () => get() <= 0 ? "none" : Formatting.FormatSize(get()) + "/s",
               d => { var list = DialogHost.ProgressBox.Limits; int i = Array.IndexOf(list, get());
                      set(list[((i < 0 ? 0 : i) + d + list.Length) % list.Length]); S.SaveSoon(); }, Help: help);

    /// <summary>A start folder as shown: the fallback when none is set.</summary>
    private static string StartLabel(string v, string fallback) => v.Length == 0 ? fallback : v;

    // –– The actions ——————————————————————————————————————————————————————————————

    /// <summary>
    /// Windows writing a per-user setting: a policy may block it, and a server
    /// share or a user profile that roams can refuse — then it's logged and the
    /// settings window shows the value as it now is.
    /// </summary>
    private static void Registry(string what, Action change)
    {
        // Only the three listed exception types are caught and logged; any other exception reaches
        // the toggle that called this. The toggle's getter reads the registry again, so after a
        // refusal the row shows the value as it actually is.
        try { change(); }
        catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        { AppLog.Info(what + ": " + e.Message); }
    }

    /// <summary>
    /// Copies Windows Terminal's own color schemes into the app's list and
    /// reports what was found.
    /// </summary>
    private async Task ImportTerminalSchemesAsync()
    {
        // Collects schemes from every settings file that WindowsTerminalSchemes.SettingsFiles
        // returns before anything is changed in the settings.
        var found = new List<ImportedScheme>();
        foreach (string path in WindowsTerminalSchemes.SettingsFiles())
        {
            // A file that is missing is skipped. One that cannot be read or holds invalid JSON is
            // logged and skipped as well, so a bad file does not stop the others from being
            // imported.
            try { if (File.Exists(path)) found.AddRange(WindowsTerminalSchemes.Parse(await File.ReadAllTextAsync(path))); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
            { AppLog.Info("wt schemes: " + e.Message); }
        }

        // The settings' own list, changed in place, so the later save writes the imported schemes
        // with the rest of the settings.
        var list = S.Current.ImportedTerminalSchemes;
        int imported = 0;
        // When several files hold the same Id, only the first scheme found for it is kept, so each
        // Id is imported once.
        foreach (var s in found.GroupBy(x => x.Id).Select(g => g.First()))
        {
            // A scheme already imported under the same Id is replaced by the new copy, which is
            // appended at the end.
            list.RemoveAll(x => x.Id == s.Id);
            list.Add(s);
            // Counts every distinct Id found, including ones that replace earlier imports, so
            // importing the same files twice reports the same number both times.
            imported++;
        }
        // Hands the updated list to TerminalSchemes so that the Color scheme row can offer the
        // imported schemes.
        TerminalSchemes.Imported = list;
        S.SaveSoon();
        // The count is the number of distinct Ids, while the names shown are the first eight
        // distinct names from everything found; "…" is appended only when more than eight were
        // imported.
        await _window.Dialogs.ShowAsync(new DialogSpec("Terminal colors", imported == 0
            ? "No color schemes found in Windows Terminal's settings (only schemes you added or changed there are listed in its settings file)."
            : $"Imported {imported} scheme{(imported == 1 ? "" : "s")}: {string.Join(", ", found.Select(x => x.Name).Distinct().Take(8))}{(imported > 8 ? "…" : "")}.\nPick one under Color scheme.") { Buttons = ["OK"] });
    }

    /// <summary>A single-line edit of one setting.</summary>
    private async Task EditText(string title, string message, string current, Action<string> set)
    {
        // A modal single-line input: button 0 is Save and button 1 is marked as the cancel button.
        var r = await _window.Dialogs.ShowAsync(new DialogSpec(title, message)
        { Input = current, Buttons = ["Save", "Cancel"], CancelButton = 1, Width = 640 });
        // Anything other than Save, including Cancel, leaves the setting as it was.
        if (r.Button != 0) return;
        set((r.Input ?? "").Trim()); S.SaveSoon();
    }

    /// <summary>A form for one folder setting: a path or a variable; Browse… too.</summary>
    private async Task EditFolderAsync(string title, string message, string current, Action<string> set)
    {
        // An empty folder passes validation, because empty means the default start folder. Any
        // other entry has its %VARIABLES% expanded only for the existence check; for example,
        // "%USERPROFILE%\Downloads" is checked as the expanded path but stored as typed.
        var r = await _window.Dialogs.ShowFormAsync(new FormSpec(title,
        [
            new FormField("folder", "Folder") { Value = current, Browse = () => FilePickers.PickFolderAsync(_window) },
        ])
        { Message = message, Validate = v => v["folder"].Length != 0 && !Directory.Exists(Environment.ExpandEnvironmentVariables(v["folder"])) ? "That folder doesn't exist." : null });
        // A null result means the form was dismissed; nothing is stored or saved.
        if (r is null) return;
        set(r["folder"]); S.SaveSoon();
    }

    /// <summary>A form for one program setting: a name or a path; Browse… too.</summary>
    private async Task EditProgramAsync(string title, string message, string current, Action<string> set)
    {
        // Unlike the folder form, this form has no Validate, so a program name that is only found
        // on the PATH is accepted.
        var r = await _window.Dialogs.ShowFormAsync(new FormSpec(title,
        [
            new FormField("program", "Program") { Value = current, Browse = () => FilePickers.PickFileAsync(_window, [".exe", ".cmd", ".bat", "*"]) },
        ])
        { Message = message });
        // Trim('"') removes quotes only at the two ends, so a path pasted as "C:\Program
        // Files\x.exe" with its quotes is stored without them; quotes inside the text stay.
        if (r is null) return;
        set(r["program"].Trim('"')); S.SaveSoon();
    }

    /// <summary>
    /// The font picker: the default first, then every installed font, monospace
    /// ones first and flagged (only those for the terminal). Choosing one saves it
    /// and applies it at once — the lists or the terminal's text.
    /// </summary>
    private async Task PickFontAsync(bool terminal)
    {
        // Each entry is a (family, monospace) pair, read as Item1 and Item2 below.
        var fonts = InstalledFonts.All();
        // The current choice decides which row is labelled "in use".
        string current = terminal ? S.Current.TerminalFont : S.Current.ListFont;
        // The first row's Tag is an empty string; picking it stores an empty font, which the Font
        // rows show as the theme's own font or Cascadia Mono.
        var items = new List<PickerItem>
        {
            new(terminal ? "Cascadia Mono (the default)" : "The theme's own font", null, "",
                current.Length == 0 ? "in use" : null),
        };
        // For the terminal only monospace fonts pass the filter; for the lists every font passes.
        // Both lists put monospace fonts first, then sort by family name without regard to case in
        // the current culture.
        foreach (var (family, mono) in fonts.Where(f => f.Item2 || !terminal)
                                            .OrderByDescending(f => f.Item2).ThenBy(f => f.Item1, StringComparer.CurrentCultureIgnoreCase))
            items.Add(new PickerItem(family, mono ? "monospace" : null, family,
                                     family.Equals(current, StringComparison.OrdinalIgnoreCase) ? "in use" : null));

        // Fourteen rows are shown, with a search box whose placeholder text is given here.
        var r = await _window.Dialogs.PickAsync(new PickerSpec(terminal ? "Terminal font" : "Font for the lists")
        { Items = items, Placeholder = "Type to find a font", Hint = "Enter uses the font · Esc keeps the one you have", Rows = 14 });
        // Esc, or any action other than Pick, returns with nothing changed, as does a picked row
        // whose Tag is not a string.
        if (r.Action != PickerAction.Pick || r.Item?.Tag is not string picked) return;

        // Each target has its own setting and its own refresh, and the font is applied before the
        // save.
        if (terminal)
        {
            S.Current.TerminalFont = picked;
            _window.RefreshTerminal();
        }
        else
        {
            S.Current.ListFont = picked;
            _window.ApplyListFont();
        }
        S.SaveSoon();
    }

    /// <summary>Shows a folder in the active pane (where the settings file and the themes folder are).</summary>
    private async Task OpenFolderAsync(string dir)
    {
        // Creates the folder first, so that a themes or plugins folder that does not exist yet can
        // still be opened; for a folder that exists this does nothing.
        Directory.CreateDirectory(dir);
        // Every dialog, the Settings window included, is closed so that the pane showing the
        // folder is in view.
        _window.Dialogs.CloseAll();
        await _window.ActivePane.NavigateAsync(dir);
    }

    /// <summary>
    /// Internal so that code outside this class can show the same About box; it uses the version
    /// from the updater and a fixed text.
    /// </summary>
    internal async Task AboutAsync() =>
        await _window.Dialogs.ShowAsync(new DialogSpec("About Captain's Deck",
            "Captain's Deck for Windows " + _window.Updates.CurrentVersion + "\n"
            + "A dual-pane file manager by Example Works.\n\nIncludes: PxPlus IBM VGA8 font by R. Sample (fonts.example), CC BY-SA 4.0 · VT323 and JetBrains Mono (SIL OFL) · xterm.js (MIT) · Velopack (MIT).")
        { Buttons = ["OK"], CancelButton = 0, Width = 640 });

    // –– Plugins ————————————————————————————————————————————————————————————————

    private IReadOnlyList<SettingsElement> PluginsList()
    {
        // Read on each build of the page, so the table reflects the plugin folder as it is now.
        var manager = _window.Plugins.Manager;
        // Run before the rows are made, because PluginRows lists whatever the manager holds after
        // discovery.
        manager.Discover();   // a plugin folder dropped in while closed appears
        // Every table action is delegated to this object: turning on or off, removing, installing,
        // reloading, the log and the shell switch.
        var ui = _window.PluginsUi;
        return [
            new SettingsNote("Plugins add commands, menu items and locations. A plugin folder holds manifest.json "
                           + "and main.js; plugins made for the Mac version work too. Before a plugin is turned on "
                           + "you are shown what it asks to do."),
            new SettingsTable([new SettingsColumn("Plugin", Width: 0, Star: 1.2), new SettingsColumn("Version", 70), new SettingsColumn("Status", 76), new SettingsColumn("Permissions", Width: 0, Star: 1.6)],
                _ => PluginRows())
            {
                MinRows = 5, Fill = true, Toggle = r => ui.ToggleAsync((PluginInfo)r.Tag!), Activate = r => ui.ToggleAsync((PluginInfo)r.Tag!),
                Delete = r => ui.RemoveAsync((PluginInfo)r.Tag!),
                Help = "Space or Enter turns the plugin on or off (its permissions are shown first). Del removes it.",
                EmptyText = "No plugins installed. \"Install…\" adds one from a .zip file.",
                Buttons = [
                    new SettingsTableButton("Turn On / Off", r => ui.ToggleAsync((PluginInfo)r.Tag!), true),
                    new SettingsTableButton("Install…", async _ => { var p = await FilePickers.PickFileAsync(_window, [".zip"]); if (p is not null) await ui.InstallAsync(p); }, false,
                        Help: "Choose a plugin's .zip file. (A plugin folder: put the cursor on it in a pane and use "
                            + "\"Plugins: install from the cursor item\" in the command list.)"),
                    new SettingsTableButton("Remove", r => ui.RemoveAsync((PluginInfo)r.Tag!), true,
                        Help: "The plugin's folder goes to the Recycle Bin."),
                    new SettingsTableButton("Reload", _ => ui.ReloadAsync(), false,
                        Help: "Restart the plugins that are on (after editing their files)."),
                    new SettingsTableButton("Open Folder", _ => OpenFolderAsync(manager.PluginsDir), false, Help: "Shows the plugins folder in the active pane."),
                    new SettingsTableButton("Log", _ => ui.ShowLogAsync(), false, Help: "Messages and errors from plugins."),
                ]},
            new SettingItem("Plugins may run shell commands", () => S.Current.PluginShellEnabled ? "On" : "Off", null, () => ui.ToggleShellAsync(),
                "Only plugins that have the shell permission, and only while this is on. A command can do anything you can do: "
                + "allow it only if you trust every plugin that asks for it.", () => S.Current.PluginShellEnabled),
        ];
    }

    /// <summary>
    /// Makes one table row per plugin the manager knows, with its status, permissions and a help
    /// line.
    /// </summary>
    private IReadOnlyList<SettingsTableRow> PluginRows()
    {
        var rows = new List<SettingsTableRow>();
        foreach (var p in _window.Plugins.Manager.Plugins)
        {
            // Whether the user turned the plugin on, as opposed to whether it is running now.
            bool on = S.Current.EnabledPlugins.Contains(p.Id);
            // The order of the checks matters: a running plugin is "on"; one with no manifest is
            // "broken"; one with an error that the user turned on is "error"; everything else is
            // "off". So a plugin that has an error but is turned off shows "off".
            string status = p.IsActive ? "on" : p.Manifest is null ? "broken" : p.Error is not null && on ? "error" : "off";
            // A broken plugin shows its load error in place of permissions. Otherwise each
            // permission is listed once, and high-risk ones get a "! " in front.
            string permissions = p.Manifest is null ? p.LoadError ?? ""
                : p.Manifest.Permissions.Count == 0 ? "nothing special"
                : string.Join(", ", p.Manifest.Permissions.Distinct().Select(x => (PluginManifest.IsHighRisk(x) ? "! " : "") + x));
            // The help line gives a broken plugin's reason. For a loaded one it gives the
            // description, or the Id when there is none, the author, the first line of any error,
            // and a key to the "!" mark when a high-risk permission is present.
            string help = p.Manifest is null
                ? $"{p.Name} can't be loaded: {p.LoadError}"
                : (p.Manifest.Description ?? p.Id) + (p.Manifest.Author is { } a ? " By " + a + "." : "")
                  + (status == "error" ? " Error: " + (p.Error ?? "").Split('\n')[0] : "")
                  + (p.Manifest.Permissions.Any(PluginManifest.IsHighRisk) ? " (! marks permissions that can change files, reach the network or run programs.)" : "");
            // The Tag is the plugin itself, for the table actions; the on state is IsActive, and
            // the fourth value is true only for plugins that have no manifest.
            rows.Add(new SettingsTableRow([p.Name, p.Manifest?.Version ?? "", status, permissions], p, p.IsActive, p.Manifest is null, help));
        }
        return rows;
    }

    // –– Keyboard shortcuts ——————————————————————————————————————————————————————

    private IReadOnlyList<SettingsElement> Shortcuts()
    {
        (string Id, string Name, string Help)[] presets = KeyRouter.Presets;
        // Kept parallel to presets, so the index Choice hands back picks presets[i] directly.
        string[] names = presets.Select(p => p.Name).ToArray();
        // The preset row is a Choice; the table below lists every command with its keys.
        return [
            Choice("Layout preset", names,
                () => Math.Max(0, Array.FindIndex(presets, p => p.Id == S.Current.Keymap)),
                i => { S.Current.Keymap = presets[i].Id; _window.Keys.Preset = presets[i].Id; },
                PresetHelp()),

            new SettingsTable([new SettingsColumn("Command", Width: 0, Star: 1.5),
                               new SettingsColumn("Category", 104),
                               new SettingsColumn("Keys", Width: 0, Star: 1.0)],
                              ShortcutRows)
            { Placeholder = "Search by command, category or key (\"copy\", \"tabs\", \"F5\")", Fill = true, MinRows = 4,
              Activate = r => Do(() => _window.Shortcuts.RecordAsync(TitleOf(r), replace: true)),
              Delete = r => Do(() => _window.Shortcuts.RemoveAsync(TitleOf(r))),
              Help = "Enter records new keys for the command (they replace the ones it has). Changed commands are marked with ●.",
              EmptyText = "No commands",
              Buttons = [
                new SettingsTableButton("Record", r => Do(() => _window.Shortcuts.RecordAsync(TitleOf(r), replace: true)), true,
                    Help: "Replace the command's keys with the ones you press."),
                new SettingsTableButton("Add", r => Do(() => _window.Shortcuts.RecordAsync(TitleOf(r), replace: false)), true,
                    Help: "One more key combination for the command; the ones it has stay."),
                new SettingsTableButton("Remove…", r => Do(() => _window.Shortcuts.RemoveAsync(TitleOf(r))), true,
                    Help: "Take one of the command's keys away (built-in keys too). Shift+Del does the same."),
                new SettingsTableButton("Chord…", r => Do(() => _window.Shortcuts.ChordAsync(TitleOf(r))), true,
                    Help: "A two-key sequence, such as Ctrl+K then C, or T then N, as one more shortcut for the command."),
                new SettingsTableButton("Reset Selected", r => { _window.Shortcuts.Reset(TitleOf(r)); return Task.CompletedTask; }, true,
                    Help: "The command's built-in keys again."),
                new SettingsTableButton("Reset All", _ => Do(() => _window.Shortcuts.ResetAllAsync()), false,
                    Help: "Every command back to its built-in keys.")],
            },
        ];
    }

    /// <summary>
    /// Commands are addressed by title in every Shortcuts call, so each row's Tag is cast back to
    /// its command to read it.
    /// </summary>
    private static string TitleOf(SettingsTableRow r) => ((ShortcutCommand)r.Tag!).Title;

    /// <summary>
    /// Just awaits the work it is given; each table action hands its call to this.
    /// </summary>
    private static async Task Do(Func<Task> work) => await work();

    /// <summary>The current preset's own description, for the preset's hint line.</summary>
    private string PresetHelp()
    {
        (string Id, string Name, string Help)[] presets = KeyRouter.Presets;
        // Array.Find on an array of tuples returns a default tuple, whose Help is null, when no
        // preset has the stored id; the first preset's help is used then.
        return (Array.Find(presets, x => x.Id == S.Current.Keymap).Help ?? presets[0].Help)
               + " The table shows the keys of the Captain's Deck layout plus your changes.";
    }

    /// <summary>
    /// One row per command: its title, category and keys (● when changed), kept
    /// only when every word of the filter is in one of them.
    /// </summary>
    private IReadOnlyList<SettingsTableRow> ShortcutRows(string filter)
    {
        // The key map is read once per filter pass, and each row's keys and changed state come
        // from it.
        var map = _window.Shortcuts.Map();
        // Empty pieces are dropped, so an empty filter or one of only spaces gives no words and
        // keeps every command.
        var words = filter.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var rows = new List<SettingsTableRow>();
        // The rows follow the palette's order of shortcut commands.
        foreach (var c in _window.Palette.ShortcutCommands())
        {
            var keys = map.KeysOf(c.Title);
            // Several keys are joined with a dot between them.
            string shown = string.Join("  ·  ", keys);
            // Changed means the map's keys for this title differ from its built-in state, as the
            // map reports it.
            bool changed = !map.IsDefault(c.Title);
            if (words.Length != 0)
            {
                // Title, category and keys are searched as one string, so the words "copy f5" keep
                // a command titled with "Copy" that has F5 among its keys.
                string hay = c.Title + " " + c.Category + " " + string.Join(" ", keys);
                // Every word has to be found, without regard to case; a single missing word drops
                // the row.
                if (!words.All(w => hay.Contains(w, StringComparison.OrdinalIgnoreCase))) continue;
            }
            // Only changed rows mention their built-in keys, or "no keys" when there were none.
            string builtIn = changed ? "Built-in: " + (c.BuiltIn.Count == 0 ? "no keys" : string.Join(", ", c.BuiltIn)) + ". " : "";
            // The keys column gets "● " in front when changed, and "(none)" when a changed command
            // has no keys left. An unchanged command with no keys shows an empty cell.
            rows.Add(new SettingsTableRow([c.Title, c.Category, (changed ? "● " : "") + (shown.Length == 0 ? changed ? "(none)" : "" : shown)], c,
                null, false, builtIn + "Enter records new keys for the command (they replace the ones it has)."));
        }
        // Rebuilt on every call, so a new filter or a recorded key shows the current map.
        return rows;
    }

    // –– External tools ———————————————————————————————————————————————————————————

    private IReadOnlyList<SettingsElement> Tools()
    {
        // Used by the table actions to edit, add, remove or discover tools; the rows themselves
        // read S.Current.ExternalTools.
        var tools = _window.Tools;
        return [
            new SettingsNote("Programs of your own for the files in the panes. They run from the command list (F1, \"Tool: name\"), "
                           + "can get keys of their own under Keyboard Shortcuts, and show in the right-click menu when ticked."),
            new SettingsTable([new SettingsColumn("Name"), new SettingsColumn("Program and arguments", Width: 0, Star: 1.7),
                               new SettingsColumn("File types", Width: 0, Star: 0.8), new SettingsColumn("Menu", 52)],
                _ => S.Current.ExternalTools.Select(t => new SettingsTableRow(
                         [t.Name, (t.Program + " " + t.Arguments).Trim(), t.Extensions.Trim().Length == 0 ? "all" : t.Extensions, t.InContextMenu ? "yes" : ""],
                         t, null, false,
                         "In the arguments: %p cursor item · %n its name · %d this folder · %s marked items (each quoted) · %o the other pane's folder · %% a percent sign")).ToList())
            {
                // Five rows are reserved. Passing null as the tool to EditAsync means a new one,
                // as the Add button does; the row actions pass the row's own tool.
                MinRows = 5,
                Activate = async r => await tools.EditAsync((ExternalTool)r.Tag!, null),
                Delete = r => { tools.Remove((ExternalTool)r.Tag!); return Task.CompletedTask; },
                Help = "Enter edits the tool, Del removes it.",
                EmptyText = "No tools yet. \"Add…\" takes any program; \"Discover Tools…\" looks for well-known ones on this PC.",
                Buttons = [
                    new SettingsTableButton("Add…", async _ => await tools.EditAsync(null, null), false,
                        Help: "A program, its arguments, and the file types it is for."),
                    new SettingsTableButton("Edit…", async r => await tools.EditAsync((ExternalTool)r.Tag!, null), true),
                    new SettingsTableButton("Remove", r => { tools.Remove((ExternalTool)r.Tag!); return Task.CompletedTask; }, true),
                    new SettingsTableButton("Discover Tools…", _ => tools.DiscoverAsync(), false,
                        Help: "Looks for well-known editors, compare tools and viewers on this PC and offers them as tools."),
                ]},

            new SettingsSection("Default apps"),
            Text("Editor (F4)", () => string.IsNullOrWhiteSpace(S.Current.Editor)
                                      ? "automatic: " + Path.GetFileNameWithoutExtension(FileOpsController.ResolveEditor(""))
                                      : S.Current.Editor,
                 () => EditProgramAsync("Editor for F4", "Program name or full path. Leave empty for automatic (VS Code if installed, else Notepad).",
                     S.Current.Editor, v => S.Current.Editor = v)),
            Text("Editors by file type", () => string.IsNullOrWhiteSpace(S.Current.EditorsByExtension) ? "none" : S.Current.EditorsByExtension,
                 () => EditText("Editors by file type", "Extensions = program, separated by ;\ne.g.  md, markdown = C:\\Tools\\Typora.exe; psd = photoshop.exe\nOther files use the editor above.",
                     S.Current.EditorsByExtension, v => S.Current.EditorsByExtension = v)),
            new SettingItem("Terminal", () => ExternalApps.NameOf(ExternalApps.Terminals, S.Current.ExternalTerminal),
                d => { S.Current.ExternalTerminal = ExternalApps.Step(ExternalApps.Terminals, S.Current.ExternalTerminal, d); S.SaveSoon(); },
                Edit: () => EditText("External terminal", "A command line of your own, with {folder} where the folder goes, e.g.\n  wt -p \"Ubuntu\" -d {folder}\n"
                                                        + "Leave empty for automatic (Windows Terminal if installed, else PowerShell).",
                    ExternalApps.Terminals.Any(t => t.Item1 == S.Current.ExternalTerminal) ? "" : S.Current.ExternalTerminal,
                    v => S.Current.ExternalTerminal = v.Trim()),
                Help: "The terminal that \"Open in external terminal\" (Ctrl+Shift+`) starts in the current folder. Enter: a command line of your own.",
                Options: () => [.. ExternalApps.Terminals.Select(t => t.Item2)],
                EditLabel: "Command of your own…"),
            new SettingItem("Compare tool", () => ExternalApps.NameOf(ExternalApps.CompareTools, S.Current.CompareTool),
                d => { S.Current.CompareTool = ExternalApps.Step(ExternalApps.CompareTools, S.Current.CompareTool, d); S.SaveSoon(); },
                Edit: () => EditText("Compare tool", "A command line of your own, with {left} and {right} where the two files go, e.g.\n  \"C:\\Tools\\merge.exe\" {left} {right}\n"
                                                   + "Leave empty for the built-in view.",
                    ExternalApps.CompareTools.Any(t => t.Item1 == S.Current.CompareTool) ? "" : S.Current.CompareTool,
                    v => S.Current.CompareTool = v.Trim()),
                Help: "What \"Compare two files\" (Ctrl+Alt+C) opens. Enter: a command line of your own.",
                Options: () => [.. ExternalApps.CompareTools.Select(t => t.Item2)],
                EditLabel: "Command of your own…"),
        ];
    }

    // –– Choices ——————————————————————————————————————————————————————————————————

    private static readonly (string Name, string Hex)[] s_borderColors =
    [
        ("theme accent", ""), ("blue", "4C9AFF"), ("green", "3FB950"), ("yellow", "E3B341"), ("orange", "F0883E"),
        ("red", "F85149"), ("pink", "DB61A2"), ("purple", "A371F7"), ("teal", "39C5CF"), ("white", "E6E6E6"),
    ];
    /// <summary>
    /// Each index is stored in the settings and cast to PaneView.FolderSizeMode, so the order must
    /// match that enum and the saved values.
    /// </summary>
    private static readonly string[] s_folderSizes = ["when asked (Alt+Shift+Enter)", "on hover", "always"];
    /// <summary>
    /// Choice clamps a stored index into range before stepping and wraps in both directions. With
    /// these three entries, a stored 2 plus a step of +1 gives (2 + 1) % 3 = 0, "First"; a stored 7
    /// is read as 2. The index is cast to FolderPlacement, so the order must match that enum.
    /// </summary>
    private static readonly string[] s_placements = ["First", "Mixed with files", "Last"];
    /// <summary>
    /// Five entries; Transfers clamps the stored policy to 0..4 so that it always names one of
    /// them.
    /// </summary>
    private static readonly string[] s_filePolicies = ["Ask", "Replace", "Replace if newer", "Skip", "Keep both"];
    /// <summary>
    /// The order differs from the file list: here index 0 is Merge and "Ask" is 1, since the stored
    /// index is interpreted against this list.
    /// </summary>
    private static readonly string[] s_folderPolicies = ["Merge", "Ask", "Skip", "Keep both", "Merge and replace files"];
    /// <summary>
    /// Index 0 maps to RestoreSession being true and index 1 to false.
    /// </summary>
    private static readonly string[] s_start = ["Last session's tabs", "The folders below"];
    /// <summary>
    /// Index 1 means stacked panes, passed to SetStackedPanes as a bool.
    /// </summary>
    private static readonly string[] s_split = ["Side by side", "One above the other"];
    /// <summary>
    /// Index 1 stores ActiveBorderFrame as true.
    /// </summary>
    private static readonly string[] s_frames = ["A line on top", "A frame all round"];
    /// <summary>
    /// The cursor is stored as the word itself, not as an index; a stored word not in this list
    /// shows as "block", because IndexOf returns -1 and Math.Max lifts it to 0.
    /// </summary>
    private static readonly string[] s_cursors = ["block", "bar", "underline"];
}
