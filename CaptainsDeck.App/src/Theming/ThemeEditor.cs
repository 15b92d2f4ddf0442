/*
 * Lists, creates, edits and deletes the user's own themes, which are stored as JSON files in
 * ThemeManager.ThemesDirectory, and every entry point except deletion first passes the
 * CustomThemes license check. The entry points work out which theme to start from and then call
 * EditAsync, whose flag says whether to begin from a copy of the current theme. Deleting a theme
 * removes its file first and then drops it from win.Themes. Helpers build unique ids, map a
 * definition to its file, save, ask for a bounded number and report errors.
 */
#nullable enable

using CaptainsDeck.App.Controls;
using CaptainsDeck.Core.Licensing;
using CaptainsDeck.Core.Themes;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CaptainsDeck.App.Theming;

/// <summary>Create and maintain your own themes. Themes live as JSON files; the built-in ones never change.</summary>
public sealed partial class ThemeEditor
{
    /// <summary>
    /// The main window; every theme list, dialog, license check and hint in this class goes through
    /// it.
    /// </summary>
    private MainWindow win;
    private const string RenameTag = "\u0001rename", DeleteTag = "\u0001delete", SizeTag = "\u0001size", RowTag = "\u0001row", BaseTag = "\u0001base";
    /// <summary>
    /// Tag of the "New theme" picker row; because it is a string and not a ThemeDefinition, a pick
    /// of that row starts a copy.
    /// </summary>
    private const string CopyTag = "\u0001copy";

    public ThemeEditor(MainWindow window) => win = window;

    // ---------------------------------------------------------------- entry points
    /// <summary>Your themes — the ones you saved, with the built-ins tucked away — as a quick-picker: type to filter, Enter to
    /// edit, Shift+Delete to delete. "New theme" copies the current one.</summary>
    public async Task ShowAsync()
    {
        if (!win.License.Require(ProFeature.CustomThemes)) return;
        var themes = win.Themes;
        var deletedAny = false;
        // Each deletion loops back here so the list is rebuilt from the current themes; every
        // other path returns.
        while (true)
        {
            var own = themes.Themes.Where(t => !themes.IsBuiltIn(t.Id)).ToList();
            // With no own themes left after a deletion this shows a hint and stops; with none to
            // begin with it opens the editor on a copy.
            if (own.Count == 0)
            {
                if (deletedAny) { win.ActivePane.ShowHint("No themes of your own left"); return; }
                await EditAsync(copyCurrent: true);     // nothing of your own yet → start one from the current theme
                return;
            }

            // The copy row always comes first. Rows is items plus one, capped at 14: three own
            // themes give four items and five rows, while twenty give 14.
            var items = new List<PickerItem> { new("New theme: a copy of " + themes.Current.Def.Name + "…", null, CopyTag, "new") };
            items.AddRange(own.Select(t => new PickerItem(t.Name, t.Id == themes.Current.Def.Id ? "in use" : null, t)));
            var pick = await win.Dialogs.PickAsync(new PickerSpec("Your themes")
            {
                Items = items, Placeholder = "Type to filter", AllowDelete = true, Rows = Math.Min(14, items.Count + 1),
                Hint = "Enter edit (and use it) · Shift+Del delete · built-in themes are edited as a copy",
            });
            // Only rows tagged with a ThemeDefinition can be deleted; Shift+Del on the copy row
            // falls through and closes the picker.
            if (pick.Action == PickerAction.Delete && pick.Item?.Tag is ThemeDefinition gone)
            {
                var confirm = await win.Dialogs.ShowAsync(new DialogSpec("Delete theme", $"Delete the theme \"{gone.Name}\"?") { Buttons = ["Delete", "Cancel"], CancelButton = 1, Danger = true });
                // If deleting the file fails, the error is shown but the theme is still removed
                // from the list and counts as deleted.
                if (confirm.Button == 0) { try { File.Delete(PathFor(gone)); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { await Problem(ex.Message); } themes.Remove(gone.Id); deletedAny = true; }
                continue;                                // back to the list
            }
            if (pick.Action != PickerAction.Pick) return;
            // A JSON round trip gives Upsert a fresh ThemeDefinition rather than the picked
            // instance. EditAsync then edits it in place, or starts a copy for the first row.
            if (pick.Item?.Tag is ThemeDefinition def) themes.Upsert(ThemeDefinition.FromJson(def.ToJson()));
            await EditAsync(copyCurrent: pick.Item?.Tag is not ThemeDefinition);
            return;
        }
    }

    /// <summary>Edit the current theme.</summary>
    public Task EditCurrentAsync() { if (!win.License.Require(ProFeature.CustomThemes)) return Task.CompletedTask; return EditAsync(copyCurrent: false); }

    /// <summary>Start a new theme as a copy of the current one.</summary>
    public Task NewFromCurrentAsync() { if (!win.License.Require(ProFeature.CustomThemes)) return Task.CompletedTask; return EditAsync(copyCurrent: true); }

    /// <summary>Delete the current theme — only your own ones can be deleted. Returns true if it was deleted.</summary>
    public async Task<bool> DeleteCurrentAsync()
    {
        var def = win.Themes.Current.Def;
        // Built-in themes are refused without a prompt. Unlike the picker, a failed file deletion
        // here returns false and keeps the theme.
        if (win.Themes.IsBuiltIn(def.Id)) return false;
        var ok = await win.Dialogs.ShowAsync(new DialogSpec("Delete theme", $"Delete the theme \"{def.Name}\"?") { Buttons = ["Delete", "Cancel"], CancelButton = 1, Danger = true });
        if (ok.Button != 0) return false;
        try { File.Delete(PathFor(def)); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { await Problem(ex.Message); return false; }
        win.Themes.Remove(def.Id);
        return true;
    }

    // ---------------------------------------------------------------- the editor dialog
    private static readonly Field[] Colors =
    [
        new("Background",                  d => d.BackgroundHex,         (d, v) => d.BackgroundHex = v),
        new("Text",                        d => d.ForegroundHex,         (d, v) => d.ForegroundHex = v),
        new("Cursor bar",                  d => d.SelectionHex,          (d, v) => d.SelectionHex = v),
        new("Text on the cursor bar",      d => d.SelectedTextHex,       (d, v) => d.SelectedTextHex = v),
        new("Marked items",                d => d.CursorHex,             (d, v) => d.CursorHex = v),
        new("Folders",                     d => d.DirectoryHex,          (d, v) => d.DirectoryHex = v),
        new("Programs",                    d => d.ExecutableHex,         (d, v) => d.ExecutableHex = v),
        new("Links",                       d => d.SymlinkHex,            (d, v) => d.SymlinkHex = v),
        new("Hidden files",                d => d.HiddenFileHex,         (d, v) => d.HiddenFileHex = v),
        new("Header text",                 d => d.HeaderHex,             (d, v) => d.HeaderHex = v),
        new("Header background",           d => d.HeaderBackgroundHex,   (d, v) => d.HeaderBackgroundHex = v),
        new("Lines and borders",           d => d.BorderHex,             (d, v) => d.BorderHex = v),
        new("Status bar background",       d => d.StatusBarBackgroundHex,(d, v) => d.StatusBarBackgroundHex = v),
        new("Status bar text",             d => d.StatusBarForegroundHex,(d, v) => d.StatusBarForegroundHex = v),
        new("Active tab / accent",         d => d.ActiveTabHex,          (d, v) => d.ActiveTabHex = v),
        new("Inactive tab",                d => d.InactiveTabHex,        (d, v) => d.InactiveTabHex = v),
        new("Every other row (empty = off)", d => d.UsesAlternatingRowsValue ? d.AlternateRowHex : null,
            (d, v) => { d.AlternateRowHex = v; d.UsesAlternatingRowsValue = v is not null; }, Optional: true),
        new("F-key numbers (empty = accent)", d => d.FunctionKeyHex, (d, v) => d.FunctionKeyHex = v, Optional: true),
    ];

    /// <summary>
    /// One editable color: Get reads a hex string from a definition and Set writes it back. For the
    /// alternating-row entry, Get gives null when the feature is off, and setting null turns it
    /// off.
    /// </summary>
    private sealed record Field(string Label, Func<ThemeDefinition, string?> Get, Action<ThemeDefinition, string?> Set, bool Optional = false);

    // ---------------------------------------------------------------- helpers
    private string UniqueId(string name)
    {
        // Lowercases the name, turns each run of other characters into one hyphen and trims
        // hyphens at the ends, so "My Theme!" becomes "my-theme". A name made only of symbols
        // gives an empty slug, which is replaced by eight random hex digits.
        var slug = Slug().Replace(name.ToLowerInvariant(), "-").Trim('-');
        if (slug.Length == 0) slug = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(4));
        var id = "user-" + slug;
        // Checks both the loaded themes and the files on disk, then tries suffixes from 2 upward:
        // "user-my-theme", then "user-my-theme-2", then "-3".
        for (var n = 2; win.Themes.Themes.Any(t => t.Id == id) || File.Exists(Path.Combine(ThemeManager.ThemesDirectory, id + ".json")); n++)
            id = $"user-{slug}-{n}";
        return id;
    }

    /// <summary>
    /// The id passes through ThemeManager.SafeId before it becomes a file name.
    /// </summary>
    private static string PathFor(ThemeDefinition d) => Path.Combine(ThemeManager.ThemesDirectory, ThemeManager.SafeId(d.Id) + ".json");

    private bool Save(ThemeDefinition d)
    {
        // Creates the folder if needed and overwrites any existing file. An I/O or permission
        // failure shows a message and returns false.
        try { Directory.CreateDirectory(ThemeManager.ThemesDirectory); File.WriteAllText(PathFor(d), d.ToJson()); return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Problem("Couldn't save the theme: " + ex.Message); return false; }
    }

    private async Task<double?> Number(string what, double current, double min, double max)
    {
        // The current value is shown in invariant culture with at most one decimal, so 14 shows as
        // "14" and 12.5 as "12.5".
        var ask = new DialogSpec(what, $"{what} in pixels ({min:0}–{max:0}):") { Input = current.ToString("0.#", CultureInfo.InvariantCulture), Buttons = ["Apply", "Cancel"], CancelButton = 1 };
        var answer = await win.Dialogs.ShowAsync(ask);
        if (answer.Button != 0) return null;
        // Commas become dots, so "12,5" reads as 12.5. Both bounds are inclusive, and input that
        // is unparsable or out of range gives null, just as Cancel does.
        if (double.TryParse((answer.Input ?? "").Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v >= min && v <= max) return v;
        await Problem($"Give a number from {min:0} to {max:0}."); return null;
    }

    /// <summary>
    /// A one-button error dialog with danger styling, used for every failure in this class.
    /// </summary>
    private Task Problem(string msg) => win.Dialogs.ShowAsync(new DialogSpec("Theme editor", msg) { Buttons = ["OK"], Danger = true });

    /// <summary>
    /// Matches exactly six hex digits with no leading '#'.
    /// </summary>
    [GeneratedRegex("^[0-9A-Fa-f]{6}$")] private static partial Regex Hex();
    /// <summary>
    /// Matches each run of characters other than lowercase letters and digits; UniqueId uses it
    /// after lowercasing.
    /// </summary>
    [GeneratedRegex("[^a-z0-9]+")] private static partial Regex Slug();
}
