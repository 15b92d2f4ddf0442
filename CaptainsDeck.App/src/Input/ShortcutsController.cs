/*
 * Edits keyboard bindings through a ShortcutMap, then asks settings to save soon. The map is built
 * on each call from the palette's commands and the settings' custom and removed keys. Captured
 * keys become text through CommandPalette.Format, and a chord is two such strings joined by a
 * space. Recording and chords both end in AssignAsync, which warns before taking a key that
 * another command already owns. RecordAsync, ChordAsync and RemoveAsync check the CustomShortcuts
 * license; Reset and ResetAllAsync do not.
 */
using CaptainsDeck.App.Controls;
using CaptainsDeck.Core.Licensing;
using CaptainsDeck.Core.Settings;
using Windows.System;

namespace CaptainsDeck.App.Input;

/// <summary>
/// Customizing keyboard shortcuts: record a new key or a two-key chord for a named
/// command, add a key without dropping the ones it has, take a key off, and put a
/// command back to its built-in keys.
/// </summary>
public sealed class ShortcutsController
{
    private readonly MainWindow _w;
    public ShortcutsController(MainWindow window) => _w = window;

    public Task ShowAsync() => _w.ShowSettingsAsync("Keyboard Shortcuts");

    /// <summary>
    /// A new map on every call means each method sees the settings as they are at that moment.
    /// </summary>
    public ShortcutMap Map() => new(_w.Palette.ShortcutCommands(), _w.Settings.Current.CustomKeys,
        _w.Settings.Current.RemovedKeys);

    private bool Allowed() => _w.License.Require(ProFeature.CustomShortcuts);

    /// <summary>
    /// Titles compare case-insensitively, so giving a command a key it already has is not treated
    /// as a clash.
    /// </summary>
    private static bool Same(string? a, string? b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    public async Task RecordAsync(string title, bool replace)
    {
        if (!Allowed()) return;
        var key = await _w.CaptureKeyAsync(replace
            ? $"Press the new keys for \"{title}\".\nThey replace the keys it has now. Esc cancels."
            : $"Press one more key combination for \"{title}\".\nThe keys it has stay. Esc cancels.");
        // A null capture, as from Esc, matches no tuple and nothing is assigned.
        if (key is (var vk, var m)) await AssignAsync(title, CommandPalette.Format(vk, m), replace);
    }

    /// <summary>Captures one key, then a second, and binds the pair as a chord.</summary>
    public async Task ChordAsync(string title)
    {
        if (!Allowed()) return;
        var first = await _w.CaptureKeyAsync(
            $"Two-key sequence for \"{title}\".\nPress the first key. Esc cancels.");
        if (first is not (var vk1, var m1)) return;
        string k1 = CommandPalette.Format(vk1, m1);
        var second = await _w.CaptureKeyAsync(
            $"{k1}, then… press the second key. Esc cancels.");
        if (second is not (var vk2, var m2)) return;
        string k2 = CommandPalette.Format(vk2, m2);
        string chord = k1 + " " + k2;

        // A key that already runs a command on its own becomes a sequence prefix, and that command
        // no longer fires from it, so the user is asked first.
        string? owner = Map().OwnerOf(k1);
        if (owner is not null)
        {
            var warn = await _w.Dialogs.ShowAsync(new DialogSpec("Keyboard shortcuts",
                    $"{k1} runs \"{owner}\" now.\nAs the first key of a sequence it waits for the second key and no longer runs that on its own.\n\nUse {k1} {k2} for \"{title}\"?")
                { Buttons = new[] { "Use it", "Cancel" }, CancelButton = 1 });
            if (warn.Button != 0) return;
        }
        // A chord is always added beside the command's existing keys, never replacing them.
        await AssignAsync(title, chord, replace: false);
    }

    private async Task AssignAsync(string title, string key, bool replace)
    {
        var map = Map();
        string? owner = map.OwnerOf(key);
        // A key owned by the same command, compared by Same, skips the question.
        if (owner is not null && !Same(owner, title))
        {
            var clash = await _w.Dialogs.ShowAsync(new DialogSpec("Keyboard shortcuts",
                    $"{key} is used by \"{owner}\".\nUse it for \"{title}\" instead?")
                { Buttons = new[] { "Use it", "Cancel" }, CancelButton = 1 });
            if (clash.Button != 0) return;
        }
        // Record replaces the command's keys with this one, while Add keeps the ones it has.
        if (replace) map.Record(title, key);
        else map.Add(title, key);
        _w.Settings.SaveSoon();
        _w.ActivePane.ShowHint($"{key} → {title}", true);
    }

    public async Task RemoveAsync(string title)
    {
        if (!Allowed()) return;
        var map = Map();
        var keys = map.KeysOf(title);
        if (keys.Count == 0)
        {
            await _w.Dialogs.ShowAsync(new DialogSpec("Keyboard shortcuts", $"\"{title}\" has no keys to remove.")
                { Buttons = new[] { "OK" } });
            return;
        }

        // With a single key, that key is removed without asking.
        string? chosen = keys[0];
        if (keys.Count > 1)
        {
            // Several keys — let the user say which one to take off.
            var items = keys.Select(k => new PickerItem("Remove " + k, null, k)).ToList();
            var ask = await _w.Dialogs.PickAsync(new PickerSpec($"Remove a key from \"{title}\"")
            {
                Items = items, Hint = "Enter removes the key · Esc keeps them all",
                Rows = Math.Min(8, keys.Count), Width = 560,
            });
            // Esc, or an item without a string tag, leaves every key in place.
            if (ask.Action != PickerAction.Pick || ask.Item?.Tag is not string pick) return;
            chosen = pick;
        }
        map.Remove(title, chosen!);
        _w.Settings.SaveSoon();
    }

    /// <summary>
    /// Puts one command back to its built-in keys with no confirmation.
    /// </summary>
    public void Reset(string title)
    {
        Map().Reset(title);
        _w.Settings.SaveSoon();
    }

    public async Task ResetAllAsync()
    {
        var map = Map();
        if (!map.AnythingChanged)
        {
            _w.ActivePane.ShowHint("The shortcuts are the built-in ones already", true);
            return;
        }
        // Counts entries in both lists. For example, 2 custom keys and 1 removed key read as "3
        // changes".
        int n = _w.Settings.Current.CustomKeys.Count + _w.Settings.Current.RemovedKeys.Count;
        var ask = await _w.Dialogs.ShowAsync(new DialogSpec("Reset all shortcuts",
                $"Put every command back to its built-in keys?\nThis undoes {n} change{(n == 1 ? "" : "s")} of yours.")
            { Buttons = new[] { "Reset all", "Cancel" }, CancelButton = 1, DefaultButton = 1 });
        if (ask.Button != 0) return;
        map.ResetAll();
        _w.Settings.SaveSoon();
    }
}
