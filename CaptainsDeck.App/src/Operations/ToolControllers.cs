/*
 * Four controllers share one pattern: each holds the MainWindow, opens a picker through its
 * Dialogs, and acts on the row the user picked or deleted, with each row's Tag carrying the object
 * to act on. ProcessViewer rebuilds a process list on every refresh and reopens itself after
 * ending a process, so a kill leaves the user in the list. QuickOpen keeps one background file
 * index per root folder, reusing it for a short time, and shows bookmarks and recent folders until
 * something is typed. RecycleBinController lists recycled items, then restores or purges the
 * chosen one and refreshes the sidebar. TipsController cycles a saved index through a fixed tip
 * list.
 */
using System.Diagnostics;
using Microsoft.UI.Dispatching;
using CaptainsDeck.App.Controls;
using CaptainsDeck.App.Diagnostics;
using CaptainsDeck.Core.Models;
using CaptainsDeck.Core.Search;
using CaptainsDeck.Core.Settings;
using CaptainsDeck.Providers;
using CaptainsDeck.Providers.Local;

namespace CaptainsDeck.App.Operations;

/// <summary>
/// The running programs, largest memory first; Enter goes to the program's folder.
/// </summary>
public sealed class ProcessViewer
{
    /// <summary>
    /// The window supplies the dialogs, the folder navigation used on Enter, and the logger
    /// context.
    /// </summary>
    private MainWindow _window;

    public ProcessViewer(MainWindow window)
    {
        _window = window;
    }

    /// <summary>
    /// Each pass of the loop opens a new picker; only Shift+Del on a process row loops back, and
    /// every other outcome returns after at most one navigation.
    /// </summary>
    public async Task ShowAsync()
    {
        // Shift+Del ends a process and comes back to the list; Enter and Esc leave it.
        while (true)
        {
            // KeepRefreshing always returns true, and Source takes a fresh Snapshot on each call,
            // so the rows are never cached. The hint counts Process.GetProcesses separately, so it
            // can be higher than the row count when Snapshot skips processes that exit or refuse
            // access.
            var result = await _window.Dialogs.PickAsync(new PickerSpec("Processes") {
                AllowDelete = true,
                Placeholder = "Type to find a program by name or number",
                DynamicHint = () => $"{Process.GetProcesses().Length} processes · largest memory first · Enter go to the program's folder · Shift+Del end the process",
                Rows = 18,
                Width = 880,
                KeepRefreshing = () => true,
                Source = (text, ct) =>
                {
                    // Each row carries the Proc as its Tag. The label "name · pid" lets typing a
                    // pid match, and the detail falls back to a fixed text when ImagePath returned
                    // null. Rows are sorted by working set, biggest first, before any filtering.
                    var all = Snapshot().OrderByDescending(p => p.Memory).Select(p =>
                        new PickerItem($"{p.Name}  ·  {p.Pid}", p.Path ?? "(path not available)", p,
                            CaptainsDeck.Core.Models.Formatting.FormatSize(p.Memory))).ToList();
                    // Blank text keeps the full sorted list. Otherwise FuzzyMatcher ranks rows on
                    // label plus path and keeps at most 300, so a program can be found by a folder
                    // in its path.
                    return string.IsNullOrWhiteSpace(text) ? all
                        : CaptainsDeck.Core.Search.FuzzyMatcher.Rank(all,
                            text, i => i.Label + " " + i.Detail, 300).ToList();
                },
            });
            // Only a Delete on a row whose Tag is a Proc ends a process; a Delete with no row
            // falls through to the return.
            if (result.Action == PickerAction.Delete && result.Item?.Tag is Proc victim)
            {
                // The dialog loop waits for the confirmation and kill to finish before the list is
                // rebuilt.
                await EndAsync(victim);
                continue;
            }
            // Enter: open the program's folder in this pane with the program selected.
            if (result.Action == PickerAction.Pick &&
                result.Item?.Tag is Proc { Path: { } path })
                await _window.Places.ShowFileAsync(path);
            // Esc, a Pick whose process has no readable path, and any other action all leave the
            // viewer.
            return;
        }
    }

    /// <summary>Ends a process once confirmed; work not saved in it is lost.</summary>
    private async Task EndAsync(Proc p)
    {
        // Cancel is both the default and the cancel button, so Enter or Esc in this box keeps the
        // process running.
        var answer = await _window.Dialogs.ShowAsync(new DialogSpec("End process",
            $"End {p.Name} ({p.Pid})? Whatever it hasn't saved is lost.")
        { Buttons = ["End it", "Cancel"], CancelButton = 1, DefaultButton = 1, Danger = true });
        // Button 0 is "End it"; every other answer, including closing the box, returns without
        // touching the process.
        if (answer.Button != 0) return;
        try
        {
            // The process is looked up again by pid because the snapshot held no Process object. A
            // pid that is gone raises ArgumentException, which is caught below.
            using var process = Process.GetProcessById(p.Pid);
            // Only this process is ended; any child processes it started keep running.
            process.Kill(entireProcessTree: false);
            Diagnostics.AppLog.Info($"ended process {p.Pid} {p.Name}");
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            // The error dialog replaces a crash; afterwards ShowAsync reopens the refreshed list
            // as usual.
            await _window.Dialogs.ShowAsync(new DialogSpec("End process", $"{p.Name} couldn't be ended:\n{ex.Message}") { Buttons = ["OK"], Danger = true });
        }
    }

    /// <summary>
    /// Memory is the working set in bytes. Path is null when the image name could not be queried,
    /// and such rows cannot be opened with Enter.
    /// </summary>
    private sealed record Proc(int Pid, string Name, long Memory, string? Path);

    /// <summary>
    /// Returns every process whose id, name and working set can be read. The order is whatever
    /// GetProcesses returns, and ShowAsync sorts it.
    /// </summary>
    private static List<Proc> Snapshot()
    {
        var list = new List<Proc>();
        // Each Process from GetProcesses is disposed right after its properties are copied into a
        // Proc.
        foreach (var p in Process.GetProcesses())
            using (p)
                // Another process may exit or refuse access between GetProcesses and
                // the property read: skip that one.
                try { list.Add(new Proc(p.Id, p.ProcessName, p.WorkingSet64, ImagePath(p.Id))); }
                catch (Exception ex) when (ex is InvalidOperationException
                                               or System.ComponentModel.Win32Exception) { }
        return list;
    }

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool QueryFullProcessImageNameW(IntPtr h, int flags, System.Text.StringBuilder name, ref int size);
    [System.Runtime.InteropServices.DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);

    /// <summary>
    /// Reads the executable's full path, returning null when the process cannot be opened or the
    /// query fails, so Snapshot never fails on a protected process.
    /// </summary>
    private static string? ImagePath(int pid)
    {
        // Limited query access is the right asked for here, so this can succeed for more processes
        // than a full query right would.
        var h = OpenProcess(0x1000 /* QUERY_LIMITED */, false, pid);
        if (h == IntPtr.Zero) return null;                       // system-owned process: no access
        try
        {
            // Size goes in as the buffer capacity in characters and comes back as the length
            // written, which is why the string is cut to size.
            var sb = new System.Text.StringBuilder(1024);
            var size = sb.Capacity;
            // Flag 0 asks for the Win32 form of the path, e.g. a drive-letter path rather than a
            // device path.
            return QueryFullProcessImageNameW(h, 0, sb, ref size) ? sb.ToString(0, size) : null;
        }
        finally { CloseHandle(h); }
    }
}

/// <summary>
/// Ctrl+P: every file below the active folder, by a few letters of its name, anywhere
/// below. The index is built in the background and kept for a minute.
/// </summary>
public sealed class QuickOpen
{
    private MainWindow _window;
    /// <summary>
    /// Keyed by root folder, ignoring case, so differently cased spellings of one folder share an
    /// index. The token source is kept so that replacing an entry cancels the build it replaces.
    /// </summary>
    private readonly Dictionary<string, (FileIndex Index, CancellationTokenSource Cts)> _cache = new(StringComparer.OrdinalIgnoreCase);

    public QuickOpen(MainWindow window)
    {
        _window = window;
    }

    /// <summary>
    /// An entry is reused only when its hidden-files setting matches and it is still building or
    /// finished less than 60 seconds ago. For example, a complete index built 45 seconds ago is
    /// returned as is, one built 90 seconds ago is rebuilt, and switching hidden files on rebuilds
    /// it at once.
    /// </summary>
    private FileIndex IndexFor(string root, bool hidden)
    {
        if (_cache.TryGetValue(root, out var e) && e.Index.IncludeHidden == hidden &&
            (!e.Index.IsComplete || DateTime.UtcNow - e.Index.BuiltAt < TimeSpan.FromSeconds(60)))
            return e.Index;

        // When the root was not cached, e is the default tuple and Cts is null, so nothing is
        // cancelled.
        e.Cts?.Cancel();
        var idx = new FileIndex(root, hidden, 300000);
        var cts = new CancellationTokenSource();
        _cache[root] = (idx, cts);
        // The build is started but not awaited; the picker reads the index while it grows.
        idx.BuildAsync(cts.Token);

        // Forget complete indexes built more than ten minutes ago.
        foreach (var stale in _cache.Where(kv => kv.Value.Index.IsComplete &&
                 DateTime.UtcNow - kv.Value.Index.BuiltAt > TimeSpan.FromMinutes(10)).Select(kv => kv.Key).ToList())
            _cache.Remove(stale);
        return idx;
    }

    public async Task ShowAsync()
    {
        // The root comes from the active tab's provider, so a null tab or a provider without a
        // local path stops here with a hint.
        var pane = _window.ActivePane;
        string? root = pane.ActiveTab?.Provider.GetLocalPath(pane.ActiveTab.Path);
        if (root is null)
        {
            pane.ShowHint("Quick Open works in local folders", false);
            return;
        }
        // A pane with no model counts as hidden files off, which also selects which cached index
        // matches.
        var idx = IndexFor(root, pane.Model?.ShowHidden ?? false);
        var settings = _window.Settings.Current;

        // Bookmarks and recent folders are shown while nothing is typed.
        var places = settings.Bookmarks
            .Select(b => new PickerItem(b.Name, b.Path, b.Path, "bookmark"))
            .Concat(settings.RecentFolders.Take(15)
                .Select(p => new PickerItem(AppSettings.DefaultBookmarkName(p), p, p, "recent")))
            .ToList();

        // KeepRefreshing stays true only while indexing, so the result list and the item count in
        // the hint keep updating until the build completes.
        var result = await _window.Dialogs.PickAsync(new PickerSpec("Quick Open") {
            Placeholder = "File or folder name (fuzzy; use \\ to match a path)",
            KeepRefreshing = () => !idx.IsComplete,
            DynamicHint = () => $"{(idx.IsComplete ? "" : "Indexing… ")}{idx.Count:#,0} items in {idx.Root.TrimEnd('\\')}{(idx.HitLimit ? " (limit reached)" : "")} · Enter go · Esc close",
            Rows = 16,
            Width = 820,
            Source = (text, ct) =>
            {
                // With nothing typed, the same bookmarks and recent folders list is returned each
                // time.
                if (string.IsNullOrWhiteSpace(text)) return places;
                // Search works on a snapshot, so a build still running cannot change the list
                // mid-search; it returns at most 200 relative paths and honours the picker's
                // cancellation token.
                return FileIndex.Search(idx.Snapshot(), text, 200, ct).Select(rel =>
                {
                    // Folders are stored with a trailing backslash. For example "src\App\" gives a
                    // folder named "App" shown under "src", and "readme.md" gives "readme.md"
                    // shown under ".".
                    bool dir = rel.EndsWith('\\');
                    string trimmed = rel.TrimEnd('\\');
                    int slash = trimmed.LastIndexOf('\\');
                    string name = slash >= 0 ? trimmed[(slash + 1)..] : trimmed;
                    string where = slash >= 0 ? trimmed[..slash] : ".";
                    // The Tag is the full path, Root followed by the relative path, which is what
                    // the Pick branch navigates to.
                    return new PickerItem(name, where, idx.Root + trimmed, dir ? "folder" : null);
                }).ToList();
            },
        });
        // Bookmark and recent rows carry a path Tag too, so every picked row goes through the same
        // navigation.
        if (result.Action == PickerAction.Pick && result.Item?.Tag is string path)
            await _window.Places.GoAsync(path);
    }
}

/// <summary>
/// "Put back" and "Delete forever" for the items Captain's Deck put in its Recycle Bin.
/// </summary>
public sealed class RecycleBinController
{
    private MainWindow _window;

    private const string ExplorerTag = "\u0001explorer";

    public RecycleBinController(MainWindow window)
    {
        _window = window;
    }

    /// <summary>
    /// The listing runs off the UI thread because it reads the recycle folders from disk.
    /// </summary>
    public async Task ShowAsync()
    {
        // RecycleBinStore.List already returns newest first: keep that order.
        var recycled = await Task.Run(() => RecycleBinStore.List(RecycleBinStore.UserFolders()));
        // An empty bin gets a message box instead of an empty picker.
        if (recycled.Count == 0)
        {
            await _window.Dialogs.ShowAsync(new DialogSpec("Recycle Bin", "The Recycle Bin is empty.")
                { Buttons = new[] { "OK" } });
            return;
        }
        // Detail shows the original folder, "folder, " for directories, the size, and the deletion
        // time from When; the Tag is the RecycledItem itself.
        var items = recycled.Select(c => new PickerItem(c.Name, $"{Path.GetDirectoryName(c.OriginalPath)}  ·  {(c.IsDirectory ? "folder, " : "")}{CaptainsDeck.Core.Models.Formatting.FormatSize(c.Size)}  ·  {When(c.DeletedUtc)}", c, c.IsDirectory ? "folder" : null)).ToList();
        var result = await _window.Dialogs.PickAsync(new PickerSpec("Recycle Bin") {
            Items = items,
            Placeholder = "Type to find a deleted item by its name",
            Hint = "Enter put back · Shift+Del that one forever",
            AllowDelete = true,
            Rows = 16,
            Width = 900,
        });
        // Enter restores and Shift+Del purges; Esc ends with neither branch taken.
        switch (result.Action)
        {
            case PickerAction.Pick:
                if (result.Item?.Tag is RecycledItem put)
                    await PutBackAsync(put);
                break;
            case PickerAction.Delete:
                if (result.Item?.Tag is RecycledItem gone)
                {
                    try
                    {
                        // The purge runs on a worker thread; only IO and access errors are turned
                        // into a message, and any other error propagates.
                        await Task.Run(() => RecycleBinStore.Purge(gone));
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        await _window.Dialogs.ShowAsync(new DialogSpec("Recycle Bin",
                            $"Couldn't delete \"{gone.Name}\":\n{ex.Message}")
                        { Buttons = new[] { "OK" }, Danger = true });
                    }
                    // The sidebar is refreshed whether or not the purge succeeded.
                    _window.Sidebar.RefreshRecycleBin();
                }
                break;
        }
    }

    /// <summary>
    /// Returns the path the item was restored to, or null when the user cancels or the restore
    /// fails; ShowAsync does not use the value.
    /// </summary>
    private async Task<string?> PutBackAsync(RecycledItem item)
    {
        string target = item.OriginalPath;
        // When the original path is taken by a file or folder, the user is offered a free name
        // from RecycleBinStore instead of overwriting.
        if (File.Exists(target) || Directory.Exists(target))
        {
            string free = RecycleBinStore.FreeName(target);
            var ask = await _window.Dialogs.ShowAsync(new DialogSpec("Put back",
                $"\"{target}\" exists now.\nPut the deleted one back as \"{Path.GetFileName(free)}\"?")
            { Buttons = new[] { "Put back", "Cancel" }, CancelButton = 1 });
            // Button 0 is "Put back"; any other answer leaves the item in the bin.
            if (ask.Button != 0) return null;
            target = free;
        }
        try
        {
            await Task.Run(() => RecycleBinStore.Restore(item, target));
            AppLog.Info($"recycle bin: put back {item.Name}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            await _window.Dialogs.ShowAsync(new DialogSpec("Put back",
                $"Couldn't put \"{item.Name}\" back:\n{ex.Message}")
            { Buttons = new[] { "OK" }, Danger = true });
            return null;
        }
        // The sidebar and all panes are refreshed only after a successful restore, so the item
        // shows up where it went back.
        _window.Sidebar.RefreshRecycleBin();
        await _window.RefreshAllAsync();
        return target;
    }

    /// <summary>
    /// Returns an empty string for DateTime.MinValue, which stands for an unknown deletion time.
    /// Otherwise the local time is shown with the time only for today, day, month and time within
    /// the current year, and day, month and year before that.
    /// </summary>
    private static string When(DateTime utc)
    {
        if (utc == DateTime.MinValue) return "";
        var local = utc.ToLocalTime();
        return local.Date == DateTime.Today ? "today " + local.ToString("HH:mm")
             : local.Year == DateTime.Today.Year ? local.ToString("d MMM HH:mm")
             : local.ToString("d MMM yyyy");
    }
}

/// <summary>
/// Holds the fixed tip texts, shows the next one in turn at startup and lists them all on request.
/// </summary>
public sealed class TipsController
{
    private MainWindow _window;

    /// <summary>Short tips, one shown at each startup in turn; ShowAllAsync lists them all.</summary>
    public static readonly string[] Tips =
    [
        "F1 lists every command with its key; type to search, Enter runs it. F9 opens the menu (File, Edit, View…).",
        "Ctrl+P finds any file below this folder by a few letters of its name.",
        "Alt+F7 searches names and text inside files, also inside PDFs and Office documents, and on servers.",
        "Alt+F9 (or Ctrl+Shift+E) extracts the archive under the cursor right here.",
        "Enter opens .zip, .7z, .rar and .tar files like folders; F5 copies out of them.",
        "Ctrl+K connects to SFTP, FTP, WebDAV, S3 and Windows shares; save a server there to find it in the sidebar.",
        "In the Connect form (Ctrl+K), paste a whole address like sftp://me@host:2222/var/www into Host: the fields fill themselves. Ctrl+T tests before you connect.",
        "When a file already exists, Rename… lets you give the incoming one another name; for folders, Merge and replace replaces the files that exist in both without asking.",
        "F4 on a server file edits it: every save in your editor uploads it again.",
        "Pause a big copy: the Pause button in the copy window (or P) stops it until you press Resume; the clock stops too.",
        "Web-friendly file names: uploads turn accented and Greek letters stored the Mac way into the usual form, so web links find the files (Settings ▸ Transfers).",
        "Terminal on a server: on an SFTP tab, ` asks whether to open an ssh session there or stay on this PC; tick \"Remember for this server\" to stop the question.",
        "Ctrl+Q shows the preview panel: text, images, thumbnails, folder sizes.",
        "Ctrl+Shift+G opens the Git panel: stage, unstage, diff and commit without leaving the keyboard.",
        "` shows the terminal; with \"follow each other\" on, cd in the shell moves the pane.",
        "Ctrl+Shift+R renames many files at once with masks like [N]_[C:3].[E] and a live preview.",
        "Shift+F2 compares the two panes; Ctrl+Shift+Y synchronizes them.",
        "Ctrl+Alt+D shows which folders take the most space.",
        "Ctrl+Alt+W saves both panes' tabs as a workspace you can switch back to.",
        "Ctrl+Shift+K collects files from different folders; Ctrl+Alt+K copies or moves them all here.",
        "Ctrl+= and Ctrl+- change the text size; right-click a column title to show or hide columns.",
        "Ctrl+Shift+H (or Ctrl+Shift+S) puts the keyboard in the sidebar: arrows, Enter, Esc.",
        "Right-click a drive in the sidebar for Eject; right-click the Recycle Bin to empty it.",
        "\"Keyboard shortcuts…\" in the command list gives any command your own keys.",
        "\"External tools…\" in the command list runs your own programs with %p (file), %d (folder), %s (marked files).",
        "Ctrl+Alt+2 shows icons and thumbnails; Ctrl+Alt+3 shows columns (folders above | folder | preview); Ctrl+Alt+4 lists names in several columns, as Norton Commander.",
        "When Windows says access denied, the message offers \"Retry as administrator\".",
        "Settings (Ctrl+,) can remember sort order, view and hidden files for each folder.",
        "Settings → Keyboard Shortcuts lists every command with its keys: Enter records new ones, and a layout preset switches between Vim, Explorer-style, Total Commander and Emacs keys.",
        "Settings → Appearance can put the two panes one above the other, and choose the font for the lists and the terminal.",
        "Settings → External Tools: add your own programs, give them keys, and tick the ones you want in the right-click menu.",
        "The mouse's back and forward buttons move back and forward in the pane under the pointer.",
        "Plugins from the Mac version work here too: command list → Plugins.",
        "Ctrl+Z takes back the last copy, move, rename, new folder or delete (Edit menu shows what it would undo).",
        "Num + (or Ctrl+M) selects by pattern, e.g. *.jpg;*.png; Num − (Ctrl+Shift+M) deselects; ↑ recalls earlier patterns.",
        "Shift+F5 copies one item to the other pane under a new name.",
        "View → Group by puts headings in the list: by kind, by date (Today, Yesterday…) or by size. The sort still works inside each group.",
        "Press B in a progress box to let a copy go on in the background and start the next one; Settings → Transfers says how many run at once.",
        "More transfers than the limit wait their turn in the panel at the bottom right: right-click one to take it out of the queue.",
        "Ctrl+Alt+N makes a new folder and moves the selected items into it; Ctrl+Shift+N (or F7) makes an empty one.",
        "Alt+= shows this folder in the other pane too; Ctrl+Alt+X swaps the two panes; Ctrl+Alt+E duplicates the selection.",
        "File → Duplicate makes \"name - Copy\" next to the original.",
        "In a question box, the underlined letter of each button presses it: O overwrite, S skip, A for \"all\".",
        "Settings → Transfers decides what happens when a file or folder already exists, so big copies don't stop to ask.",
        "Settings → Transfers can try again by itself when a file is busy or the network drops, and continue an interrupted large copy.",
        "Alt+F5 packs; tick the options box for the compression level and a password for .7z archives.",
        "Right-click a server in the sidebar → Edit details: group, color, note, a local folder that opens with it, and a Base URL for \"Copy URL\".",
        "Ctrl+Shift+` opens a terminal window of its own in this folder; Settings → External Tools chooses which terminal.",
        "View → Use as default view makes the current sort the one new tabs start with."
    ];

    public TipsController(MainWindow window)
    {
        _window = window;
    }

    /// <summary>A tip each startup, in order, starting over after the last one.</summary>
    public void ShowStartupTip()
    {
        var settings = _window.Settings.Current;
        if (!settings.ShowTips) return;
        // Math.Abs and the modulo keep a negative or out-of-range saved index inside the list;
        // when TipIndex equals Tips.Length, i becomes 0 and the tips start over.
        int i = Math.Abs(settings.TipIndex) % Tips.Length;
        // The next index is stored and a save is scheduled before the hint is shown, so the
        // following startup shows the next tip.
        settings.TipIndex = i + 1;
        _window.Settings.SaveSoon();
        _window.ActivePane.ShowHint("Tip: " + Tips[i], true);
    }

    public async Task ShowAllAsync()
    {
        // Each tip is the label with no detail, and its index is the Tag.
        var items = Tips.Select((t, i) => new PickerItem(t, null, i)).ToList();
        // The result is ignored: this list is only for reading, and Enter runs nothing.
        await _window.Dialogs.PickAsync(new PickerSpec("Tips") {
            Items = items,
            Placeholder = "Type to search the tips",
            Hint = "Esc closes · a tip shows at start (" + (_window.Settings.Current.ShowTips ? "on" : "off") + "; Settings to change)",
            Rows = 14,
            Width = 860 });
    }
}
