/*
 * Gives the user ways to reach a folder: bookmarks (toggle, jump by number, manage), a
 * drive-and-places picker, and a Go to box with live suggestions. Each picker is built from
 * `_settings.Current` (bookmarks, recent folders) or from the machine's drives. Text and picked
 * items end up in `GoAsync`. `GoAsync` runs the text through `Expand` and then either opens a
 * file's folder with the file selected, hands a server address to `_window.Servers`, or navigates
 * the active pane. Every bookmark edit here changes `_settings.Current` and then calls
 * `_settings.NotifyPlacesChanged()`.
 */
using CaptainsDeck.App.Controls;
using CaptainsDeck.Core.Models;
using CaptainsDeck.Core.Search;
using CaptainsDeck.Core.Settings;
using CaptainsDeck.Core.Sorting;
using CaptainsDeck.App.Settings;
using CaptainsDeck.Providers.Remote;

namespace CaptainsDeck.App.Operations;

/// <summary>
/// Places: bookmarks, the drive picker, go-to path and the manage-bookmarks dialog.
/// </summary>
public sealed class PlacesController
{
    /// <summary>
    /// Set once by the constructor and shared by every instance method; `_window` supplies the
    /// panes, which are looked up again on each call rather than cached.
    /// </summary>
    private MainWindow _window;
    private DialogHost _dialogs;
    private SettingsService _settings;

    public PlacesController(MainWindow window, DialogHost dialogs, SettingsService settings)
    {
        _window = window; _dialogs = dialogs; _settings = settings;
    }
    public void ToggleBookmark()
    {
        var pane = _window.ActivePane;
        var path = pane.ActiveTab?.Path;
        // Only real local folders — never a search surface, a tag listing or a
        // virtual root, which point nowhere stable and would navigate to nothing.
        if (path is null || path.StartsWith("::", StringComparison.Ordinal)) return;
        var settings = _settings.Current;
        if (settings.IsBookmarked(path))
        {
            settings.RemoveBookmark(path);
            pane.ShowHint("Bookmark removed", important: false);
        }
        else
        {
            var n = settings.AddBookmark(path);
            // `n` is treated as a zero-based position, matching the Ctrl+digit slots in the
            // bookmarks picker. For example, `n = 2` shows "Bookmarked as 3 (Ctrl+3)". Positions
            // from 9 upward have no shortcut, so only "Bookmarked" is shown.
            pane.ShowHint(n < 9 ? $"Bookmarked as {n + 1} (Ctrl+{n + 1})" : "Bookmarked", important: false);
        }
        _settings.NotifyPlacesChanged();
    }

    public async Task JumpToBookmarkAsync(int number)
    {
        var bookmarks = _settings.Current.Bookmarks;
        // `number` is one-based: 1 opens `bookmarks[0]`. A value of 0 or above the count shows an
        // important hint instead of navigating.
        if (number < 1 || number > bookmarks.Count) { _window.ActivePane.ShowHint($"No bookmark {number}", important: true); return; }
        await GoAsync(bookmarks[number - 1].Path);
    }

    public async Task ShowBookmarksAsync()
    {
        // After a delete or rename the picker reopens, so the list is rebuilt from the changed
        // settings. Only a pick, a dismissal or an unhandled action leaves the loop.
        while (true)
        {
            var items = _settings.Current.Bookmarks.Select((b, i) => new PickerItem(
                b.Name, b.Path, b, i < 9 ? $"Ctrl+{i + 1}" : null)).ToList();
            var result = await _dialogs.PickAsync(new PickerSpec("Bookmarks")
            {
                Items = items, Placeholder = "Type to filter",
                Hint = "Enter go · Shift+Del remove · F2 rename · Ctrl+Shift+D bookmarks the current folder",
                EmptyText = "No bookmarks yet. Press Ctrl+Shift+D in a folder to add it.",
                AllowDelete = true, AllowRename = true,
            });
            // A result with no item, such as a cancel, carries no bookmark tag and ends the loop.
            if (result.Item?.Tag is not Bookmark bm) break;
            switch (result.Action)
            {
                case PickerAction.Pick:
                    await GoAsync(bm.Path); return;
                case PickerAction.Delete:
                    _settings.Current.RemoveBookmark(bm.Path);
                    _settings.NotifyPlacesChanged(); break;
                case PickerAction.Rename:
                    var r = await _dialogs.ShowAsync(new DialogSpec("Rename bookmark", bm.Path)
                    {
                        Input = bm.Name, Buttons = new[] { "Rename", "Cancel" }, CancelButton = 1,
                    });
                    // The change applies only for button 0 ("Rename") with non-blank input. Cancel
                    // or an empty name leaves the bookmark untouched.
                    if (r.Button == 0 && !string.IsNullOrWhiteSpace(r.Input))
                    {
                        _settings.Current.AddBookmark(bm.Path, r.Input);
                        _settings.NotifyPlacesChanged();
                    }
                    break;
                // Any other picker action closes the manager without changing anything.
                default:
                    return;
            }
        }
    }

    /// <summary>
    /// Alt+F1/F2: drives and places in one picker, the way Total Commander's drive combo
    /// behaves — type a letter, Enter, done. <paramref name="rightPane"/> selects which pane
    /// navigates; Alt+F1/F2 target the *active*-opposite, so the caller passes the side it means.
    /// </summary>
    public async Task ShowDriveMenuAsync(bool rightPane)
    {
        // The navigating pane comes from `InactivePaneFor(rightPane)`, not from the active pane.
        var pane = _window.InactivePaneFor(rightPane);
        var items = new List<PickerItem>();
        foreach (var drive in SafeDrives())
        {
            var letter = drive.Name.TrimEnd('\\');
            var status = "";
            var detail = "";
            // Reading readiness, label or sizes can throw for a drive that disappears or refuses
            // access. In that case the row falls back to showing just the drive type with no
            // detail.
            try
            {
                if (drive.IsReady)
                {
                    status = string.IsNullOrEmpty(drive.VolumeLabel) ? drive.DriveType.ToString() : drive.VolumeLabel;
                    detail = $"{Formatting.FormatSize(drive.AvailableFreeSpace)} free of {Formatting.FormatSize(drive.TotalSize)}";
                }
                else status = drive.DriveType + " (not ready)";
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                status = drive.DriveType.ToString();
            }
            // The tag is the drive root name, such as "C:\", which `InstantPick` matches and
            // `NavigateAsync` receives.
            items.Add(new PickerItem($"{letter}  {status}", detail, drive.Name,
                drive.DriveType == DriveType.Network ? "network" : null));
        }
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        foreach (var (name, p) in new[]
        {
            ("Home", home),
            ("Desktop", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)),
            ("Documents", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)),
            ("Downloads", Path.Combine(home, "Downloads")),
            ("This PC", "::drives"),
        })
        {
            // The virtual "::drives" root is always listed. Real folders appear only if they exist
            // now.
            if (p.StartsWith("::", StringComparison.Ordinal) || Directory.Exists(p))
                items.Add(new PickerItem(name, p.StartsWith("::", StringComparison.Ordinal) ? "all drives" : p, p, "place"));
        }
        foreach (var b in _settings.Current.Bookmarks)
            items.Add(new PickerItem(b.Name, b.Path, b.Path, "bookmark"));

        // `InstantPick` fires on a single letter, picking the first item whose tag is exactly like
        // "D:\". Drives are added first, so a drive wins over a bookmark to the same root. Rows
        // are capped at 16.
        var result = await _dialogs.PickAsync(new PickerSpec(rightPane ? "Right pane: drive" : "Left pane: drive")
        {
            Items = items, Placeholder = "Type a letter or name",
            Hint = "Enter go · Esc cancel",
            Rows = Math.Min(16, items.Count), Width = 560,
            // One letter, one drive — Total Commander's instant pick.
            InstantPick = text => text.Length == 1 && char.IsLetter(text[0])
                ? items.FirstOrDefault(i => i.Tag is string p && p.Length == 3
                    && char.ToUpperInvariant(p[0]) == char.ToUpperInvariant(text[0]) && p.EndsWith(":\\", StringComparison.Ordinal))
                : null,
        });
        if (result.Action == PickerAction.Pick && result.Item?.Tag is string path)
        {
            // The target pane is made active before it navigates.
            _window.SetActivePane(pane);
            await pane.NavigateAsync(path);
        }
    }

    private static IEnumerable<DriveInfo> SafeDrives()
    {
        // If drive enumeration fails with `IOException`, the picker still shows places and
        // bookmarks.
        try { return DriveInfo.GetDrives(); }
        catch (IOException) { return Array.Empty<DriveInfo>(); }
    }
    public async Task GoToAsync()
    {
        var pane = _window.ActivePane;
        // The current local path is used only as placeholder text. It is empty when there is no
        // tab or the provider gives no local path.
        var current = pane.ActiveTab?.Provider.GetLocalPath(pane.ActiveTab.Path) ?? "";
        var bookmarks = _settings.Current.Bookmarks.ToList();
        // Recent folders with a "://" scheme are left out of the suggestions.
        var recent = _settings.Current.RecentFolders.Where(p => !p.Contains("://")).ToList();
        var result = await _dialogs.PickAsync(new PickerSpec("Go to")
        {
            InitialText = "",
            Placeholder = string.IsNullOrEmpty(current) ? "Folder or file path" : current,
            Hint = "Enter go · Tab complete · ↑↓ choose · %VARS% and ~ work · a file path opens its folder with the file selected",
            FreeText = true,
            // Bash-style: if what was typed is already a real folder, completing it must not
            // grab a different entry from the list — Tab means "into this one", not "replace".
            PreferText = t => ExistsAsTyped(t),
            Complete = i => i.Tag is not string p ? i.Label
                : Directory.Exists(p) ? WithSlash(p) : p,
            Source = (text, ct) => Suggest(text, bookmarks, recent, ct),
            Rows = 14,
        });
        // A pick supplies the item's tag, free text supplies what was typed, and anything else
        // yields null, so nothing happens.
        var path = result.Action switch
        {
            PickerAction.Pick => result.Item?.Tag as string,
            PickerAction.Free => result.Text,
            _ => null,
        };
        if (!string.IsNullOrWhiteSpace(path)) await GoAsync(path);
    }

    /// <summary>
    /// Normalises typed input. It strips whitespace and surrounding quotes, expands a leading ~,
    /// expands %VARS% and turns "/" into "\". For example, "~/src" becomes the profile folder
    /// followed by "\src".
    /// </summary>
    public static string Expand(string text)
    {
        var t = text.Trim().Trim('"');
        if (t.Contains("://")) return t;                         // scheme paths pass through untouched
        // Only a bare ~ or ~\ at the start means home. Path.GetFullPath would also
        // resolve ~/x and ~file.txt against the *current directory*, which silently
        // created a phantom tree inside whatever folder the pane was in.
        if (t == "~" || t.StartsWith("~\\") || t.StartsWith("~/"))
            t = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + t[1..];
        // This runs after the ~ substitution, so "~\%USERNAME%" is expanded as well.
        t = Environment.ExpandEnvironmentVariables(t);
        return t.Replace('/', '\\');
    }

    /// <summary>True when <paramref name="text"/> already names something that exists.</summary>
    private static bool ExistsAsTyped(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        var p = Expand(text);
        // A backslash is required, so a bare name like "docs" never counts, even if it exists
        // relative to the process's current directory.
        return p.Contains('\\') && (Directory.Exists(p) || File.Exists(p));
    }

    private static string WithSlash(string p) => p.EndsWith('\\') ? p : p + "\\";

    /// <summary>
    /// Empty text returns the bookmarks plus any recent folders not already bookmarked. Text that
    /// does not look like a path is fuzzy-ranked over those items. Path text lists matching
    /// children of its folder, then appends matching fixed items.
    /// </summary>
    private static IReadOnlyList<PickerItem> Suggest(string text,
        List<Bookmark> bookmarks, List<string> recent, CancellationToken ct)
    {
        var fixedItems = bookmarks.Select(b => new PickerItem(b.Name, b.Path, b.Path, "bookmark"))
            .Concat(recent.Where(p => !bookmarks.Exists(b => string.Equals(b.Path, p, StringComparison.OrdinalIgnoreCase)))
                          .Select(p => new PickerItem(AppSettings.DefaultBookmarkName(p), p, p, "recent")))
            .ToList();
        if (string.IsNullOrWhiteSpace(text)) return fixedItems;

        var expanded = Expand(text);
        // Text counts as a path if it contains a backslash or has a colon as its second character,
        // so "C:" and "C:x" qualify.
        var isPath = expanded.Contains('\\') || (expanded.Length >= 2 && expanded[1] == ':');
        if (!isPath)
            return FuzzyMatcher.Rank(fixedItems, text, i => i.Label + " " + i.Detail, max: 200);

        var list = new List<PickerItem>();
        var slash = expanded.LastIndexOf('\\');
        // The folder is everything up to the last backslash and the prefix is the rest: "C:\Us"
        // gives dir "C:\" and prefix "Us". Without a backslash, the whole text is taken as the
        // folder.
        var dir = slash >= 0 ? expanded[..(slash + 1)] : expanded + "\\";
        var prefix = slash >= 0 ? expanded[(slash + 1)..] : "";
        // A bare "C:" is the drive root with no prefix.
        if (expanded.Length == 2 && expanded[1] == ':') { dir = expanded + "\\"; prefix = ""; }
        try
        {
            if (Directory.Exists(dir))
            {
                var options = new EnumerationOptions
                {
                    IgnoreInaccessible = true, MatchCasing = MatchCasing.CaseInsensitive,
                    AttributesToSkip = FileAttributes.System,
                };
                // One counter spans both loops. Folders stop at 300, and files stop once the total
                // reaches 400, so at least 100 files fit even after a full folder list.
                var count = 0;
                foreach (var d in Directory.EnumerateDirectories(dir, prefix + "*", options))
                {
                    // Cancellation throws `OperationCanceledException`, which the catch below does
                    // not handle, so it reaches the caller.
                    ct.ThrowIfCancellationRequested();
                    list.Add(new PickerItem(Path.GetFileName(d) + "\\", d, d));
                    if (++count >= 300) break;
                }
                foreach (var f in Directory.EnumerateFiles(dir, prefix + "*", options))
                {
                    ct.ThrowIfCancellationRequested();
                    // The file itself is a valid answer: Go to navigates to its folder and
                    // selects it (this is how you open a file's folder).
                    list.Add(new PickerItem(Path.GetFileName(f), f, f, "file"));
                    if (++count >= 400) break;
                }
                // `false` sorts before `true`, so folders come before files, each group in natural
                // order.
                list.Sort((a, b) =>
                {
                    var s = (a.Badge == "file").CompareTo(b.Badge == "file");
                    return s != 0 ? s : NaturalComparer.Instance.Compare(a.Label, b.Label);
                });
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { }
        // Trailing backslashes are trimmed on both sides, so "C:\Users\" and "C:\Users" count as
        // the same entry.
        var shown = new HashSet<string>(list.Select(r => ((string)r.Tag!).TrimEnd('\\')), StringComparer.OrdinalIgnoreCase);
        // Bookmarks and recent folders whose path contains the typed text are still appended when
        // the folder is missing or enumeration threw, minus those already listed.
        list.AddRange(fixedItems.Where(p => p.Detail!.Contains(expanded, StringComparison.OrdinalIgnoreCase)
                                         && !shown.Contains(((string)p.Tag!).TrimEnd('\\'))));
        return list;
    }

    /// <summary>Opens the file's folder in the active pane with the cursor on the file.</summary>
    public async Task ShowFileAsync(string path)
    {
        var pane = _window.ActivePane;
        // A path whose directory part is null, such as a root, or whose folder is missing only
        // shows a hint.
        if (Path.GetDirectoryName(path) is not { } dir || !Directory.Exists(dir))
        {
            pane.ShowHint("Not found: " + path, important: true);
            return;
        }
        // With a tab open, the cursor lands on the file. Without one, only the folder is opened.
        if (pane.ActiveTab is { } tab) await tab.NavigateAsync(dir, Path.GetFileName(path));
        else await pane.NavigateAsync(dir);
    }

    /// <summary>
    /// The order of checks matters: an existing file first, then a configured server address, then
    /// a local folder, a scheme path or a "::" path. Anything else shows "Not found" with the
    /// original text.
    /// </summary>
    public async Task GoAsync(string text)
    {
        var pane = _window.ActivePane;
        var path = Expand(text);
        // "D:" becomes "D:\" so it names the drive root, not the drive's current directory.
        if (path.Length == 2 && path[1] == ':') path += "\\";
        if (File.Exists(path))
        {
            var dir = Path.GetDirectoryName(path);
            // With no active tab, a file path falls through to the later checks.
            if (dir is not null && pane.ActiveTab is not null)
            { await pane.ActiveTab.NavigateAsync(dir, Path.GetFileName(path)); return; }
        }
        // An address of a *configured* server browses its open session, or connects.
        var remote = _window.Servers.ResolveTypedAddress(path);
        if (remote is not null)
        {
            // A server address reuses a session that is already connected and browses the
            // remaining path inside it. Otherwise `OpenAddressAsync` connects.
            if (RemoteEndpoint.TryParse(remote, out var ep, out var rest)
                && RemoteSessions.Get(ep.Authority) is { IsConnected: true })
            { await pane.NavigateAsync(ep.PathFor(rest)); return; }
            await _window.Servers.OpenAddressAsync(remote);
            return;
        }
        // Scheme and "::" paths go to the pane without any existence check.
        if (Directory.Exists(path) || path.Contains("://") || path.StartsWith("::"))
            await pane.NavigateAsync(path);
        else pane.ShowHint("Not found: " + text, important: true);
    }
}
