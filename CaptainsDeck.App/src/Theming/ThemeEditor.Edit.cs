/*
 * Edits the current theme in a loop until the user leaves. It works on a copy of the current
 * definition made by a JSON round trip. If asked, or if the current theme is built in, it first
 * turns that copy into a new theme of the user's own. Each pass shows a picker of the theme's
 * properties, and a pick opens a value dialog or flips a setting. The change goes into the working
 * definition, which is saved and then upserted as another JSON copy so the app shows it at once.
 * Esc or a delete that goes through ends the loop.
 */
using CaptainsDeck.App.Controls;
using CaptainsDeck.Core.Themes;

namespace CaptainsDeck.App.Theming;

public sealed partial class ThemeEditor
{
    /// <summary>
    /// The editor: the theme's name, colours, font size, row height and light or dark controls as a
    /// list; picking one asks for its new value, which is saved and shown at once. A built-in
    /// theme (or, with <paramref name="copyCurrent"/>, any theme) is edited as a copy of your own.
    /// </summary>
    private async Task EditAsync(bool copyCurrent)
    {
        var themes = win.Themes;
        var current = themes.Current.Def;
        // The JSON round trip gives a separate object, so edits to def don't touch the definition
        // the theme list holds until it is upserted.
        var def = ThemeDefinition.FromJson(current.ToJson());
        if (copyCurrent || themes.IsBuiltIn(current.Id))
        {
            // For example "Dark" becomes "Dark (copy)", and UniqueId derives the new id from that
            // name.
            def.Name = current.Name + " (copy)";
            def.Id = UniqueId(def.Name);
            // If the copy can't be saved, editing stops before the copy ever enters the theme
            // list.
            if (!Save(def)) return;
            themes.Upsert(def);
        }
        while (true)
        {
            // The list is rebuilt on every pass so it shows the latest values; each item's Tag
            // picks the branch of the switch below.
            var items = new List<PickerItem> { new("Name", def.Name, RenameTag) };
            // A colour without a value shows "off"; any other is shown with a leading "#".
            items.AddRange(Colors.Select(f => new PickerItem(f.Label, f.Get(def) is { } hex ? "#" + hex : "off", f)));
            // The "0.#" format keeps at most one decimal: 13 shows as "13 px" and 12.5 as "12.5
            // px".
            items.Add(new("Font size", $"{def.FontSizeValue:0.#} px", SizeTag));
            items.Add(new("Row height", $"{def.RowHeightValue:0.#} px", RowTag));
            // Any base theme other than "Light", null included, shows as dark.
            items.Add(new("Controls and scrollbars", def.BaseTheme == "Light" ? "light" : "dark", BaseTag));
            items.Add(new("Delete this theme…", null, DeleteTag));
            var pick = await win.Dialogs.PickAsync(new PickerSpec("Theme: " + def.Name)
            {
                Items = items, Placeholder = "Type to filter", Rows = 14,
                Hint = "Enter change · every change shows at once and is saved · Esc done",
            });
            // Esc, any other non-pick action, or an item without a tag ends editing; earlier
            // changes were already saved.
            if (pick.Action != PickerAction.Pick || pick.Item?.Tag is not { } tag) return;
            switch (tag)
            {
                case Field field:
                    var answer = await win.Dialogs.ShowAsync(new DialogSpec(field.Label,
                        "Six hex digits, red green blue (RRGGBB)" + (field.Optional ? "; empty switches it off" : "") + ":")
                        { Input = field.Get(def) ?? "", Buttons = ["Apply", "Cancel"], CancelButton = 1 });
                    // Any button other than Apply goes back to the list with nothing changed.
                    if (answer.Button != 0) continue;
                    // Surrounding spaces and a leading "#" are dropped, so " #1e1e1e " is stored
                    // as "1E1E1E".
                    var value = (answer.Input ?? "").Trim().TrimStart('#');
                    // Only an optional field can be cleared; an empty value for a required field
                    // fails the Hex test and shows the problem.
                    if (value.Length == 0 && field.Optional) field.Set(def, null);
                    else if (Hex().IsMatch(value)) field.Set(def, value.ToUpperInvariant());
                    else { await Problem("A color is six hex digits, for example 1E1E1E."); continue; }
                    break;
                case SizeTag:
                    // If Number gives no value, the loop goes back to the list unchanged; 8 and 40
                    // are the bounds passed to it.
                    if (await Number("Font size", def.FontSizeValue, 8, 40) is not { } size) continue;
                    def.FontSizeValue = size;
                    break;
                case RowTag:
                    if (await Number("Row height", def.RowHeightValue, 12, 64) is not { } row) continue;
                    def.RowHeightValue = row;
                    break;
                case BaseTag:
                    // Anything that isn't "Light" flips to "Light", so an unset base theme shown
                    // as dark becomes light on the first toggle.
                    def.BaseTheme = def.BaseTheme == "Light" ? "Dark" : "Light";
                    break;
                case RenameTag:
                    var named = await win.Dialogs.ShowAsync(new DialogSpec("Theme name", "Name:")
                        { Input = def.Name, Buttons = ["Rename", "Cancel"], CancelButton = 1 });
                    // A blank or cancelled name leaves the theme as it was; a kept name is
                    // trimmed.
                    if (named.Button != 0 || string.IsNullOrWhiteSpace(named.Input)) continue;
                    def.Name = named.Input.Trim();
                    break;
                case DeleteTag:
                    // When DeleteCurrentAsync reports true the editor ends; otherwise the list is
                    // shown again without saving.
                    if (await DeleteCurrentAsync()) return;
                    continue;
            }
            // Saved first, so what is shown is what the file holds.
            if (Save(def)) themes.Upsert(ThemeDefinition.FromJson(def.ToJson()));
        }
    }
}
