namespace CaptainsDeck.Core.Settings;

/// <param name="BuiltIn">
/// The command's built-in shortcuts.
/// </param>
public sealed record ShortcutCommand(
    string Title, string Category, IReadOnlyList<string> BuiltIn);


/// <summary>
/// Which keys run each command of the catalogue, and what the user changed. A user
/// shortcut is added to the command rather than set in place of its built-in ones,
/// and resetting a command gives it back its defaults.
///
/// The custom dictionary maps the user's own keys to their command; the removed
/// collection holds the built-in shortcuts switched off.
/// </summary>
public sealed class ShortcutMap
{
    private IReadOnlyList<ShortcutCommand> commands;
    private IDictionary<string, string> custom;
    private ICollection<string> removed;

    public ShortcutMap(IReadOnlyList<ShortcutCommand> commands, IDictionary<string, string> custom, ICollection<string> removed)
    {
        this.commands = commands;
        this.custom = custom;
        this.removed = removed;
    }

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// This gives null when no command has that title; callers check for it.
    /// </summary>
    private ShortcutCommand Find(string title)
        => commands.FirstOrDefault(c => Same(c.Title, title))!;

    private bool IsRemovedKey(string key) => removed.Any(r => Same(r, key));

    /// <summary>
    /// The dictionary's own comparer is unknown, so keys are compared case-insensitively by
    /// scanning.
    /// </summary>
    private string CustomOwner(string key)
    {
        foreach (var kv in custom)
        {
            if (Same(kv.Key, key))
                return kv.Value;
        }
        return null;
    }

    /// <summary>The keys to draw for a command's row, in order: the built-in ones
    /// not switched off, then its own — but any shortcut owned by another command is
    /// left out: assigning a key displaces whatever it ran, so the row must not keep
    /// drawing it from that command's default list.</summary>
    public IReadOnlyList<string> KeysOf(string title)
    {
        var keys = new List<string>();
        // A built-in key that is switched off, or taken by another command's custom binding, is
        // not drawn. A key listed twice appears once.
        foreach (string k in Find(title)?.BuiltIn ?? [])
        {
            if (IsRemovedKey(k))
                continue;

            string owner = CustomOwner(k);
            if (owner == null || Same(owner, title))
            {
                if (!keys.Any(x => Same(x, k)))
                    keys.Add(k);
            }
        }
        foreach (var kv in custom)
        {
            if (Same(kv.Value, title) && !keys.Any(x => Same(x, kv.Key)))
                keys.Add(kv.Key);
        }
        return keys;
    }

    /// <summary>The command owning a key, or null when none.</summary>
    public string OwnerOf(string key)
    {
        // A custom binding outranks a switched-off or built-in one. If two commands share a
        // built-in key, the first in the catalogue owns it.
        string owner = CustomOwner(key);
        if (owner != null)
            return owner;

        if (IsRemovedKey(key))
            return null;

        return commands.FirstOrDefault(
            c => c.BuiltIn.Any(k => Same(k, key)))?.Title;
    }

    /// <summary>True when this built-in shortcut has been switched off.</summary>
    public bool IsSwitchedOff(string key) => IsRemovedKey(key) && CustomOwner(key) == null;

    /// <summary>
    /// A command whose built-in key was taken by another command shows fewer keys, so it counts as
    /// changed.
    /// </summary>
    public bool IsDefault(string title)
    {
        IReadOnlyList<string> nowKeys = KeysOf(title);
        IReadOnlyList<string> baseKeys = Find(title)?.BuiltIn ?? [];
        // Switching a built-in key off counts as a change.
        return nowKeys.Count == baseKeys.Count
            && baseKeys.All(k => nowKeys.Any(x => Same(x, k)))
            && !custom.Any(kv => Same(kv.Value, title));
    }

    /// <summary>Adds a shortcut — to the row, not in place of the built-in ones.</summary>
    public void Add(string title, string key)
    {
        // Dropping any existing custom binding first keeps each key with at most one custom owner.
        ShortcutCommand cmd = Find(title);

        // The key moves to the row it was added to.
        foreach (string k in custom.Keys.Where(k => Same(k, key)).ToList())
            custom.Remove(k);

        // A command's own built-in key is only switched back on, never stored as custom. It may
        // have been taken from another command's custom entry just above.
        if (cmd != null && cmd.BuiltIn.Any(k => Same(k, key)))
        {
            // Given back to the command it belonged to.
            foreach (string r in removed.Where(r => Same(r, key)).ToList())
                removed.Remove(r);
        }
        else
            custom[key] = title;
    }

    /// <summary>Removes one shortcut from the row. A built-in one is switched off rather
    /// than forgotten.</summary>
    public void Remove(string title, string key)
    {
        foreach (string k in custom.Where(kv => Same(kv.Key, key) && Same(kv.Value, title))
                                   .Select(kv => kv.Key).ToList())
            custom.Remove(k);

        ShortcutCommand cmd = Find(title);
        // A built-in key goes into removed at most once.
        if (cmd != null && cmd.BuiltIn.Any(k => Same(k, key)) && !IsRemovedKey(key))
            removed.Add(key);
    }

    /// <summary>Records a key pressed in the assign box. Whatever the command held
    /// is dropped in its favour.</summary>
    public void Record(string title, string key)
    {
        // Each Remove changes custom and removed, so the keys are copied first. For a command with
        // built-in Ctrl+C, recording Ctrl+K leaves removed = {Ctrl+C} and custom = {Ctrl+K:
        // title}.
        foreach (string k in KeysOf(title).ToList())
            Remove(title, k);
        Add(title, key);
    }

    /// <summary>Takes the command back to its original shortcut.</summary>
    public void Reset(string title)
    {
        // Built-in keys of this command that another command holds through a custom binding stay
        // with that command.
        foreach (string k in custom.Where(kv => Same(kv.Value, title)).Select(kv => kv.Key).ToList())
            custom.Remove(k);

        foreach (string k in Find(title)?.BuiltIn ?? [])
        {
            foreach (string r in removed.Where(r => Same(r, k)).ToList())
                removed.Remove(r);
        }
    }

    public void ResetAll()
    {
        custom.Clear();
        removed.Clear();
    }

    public bool AnythingChanged => custom.Count > 0 || removed.Count > 0;

    /// <summary>
    /// A shortcut caption, its keys joined with " / ", split back into its keys; an
    /// empty caption gives no keys.
    /// </summary>
    public static IReadOnlyList<string> SplitLabel(string label)
        => string.IsNullOrWhiteSpace(label)
            ? []
            : label.Split(" / ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
