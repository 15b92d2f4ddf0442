using CaptainsDeck.App.Diagnostics;
using CaptainsDeck.Core.Themes;

namespace CaptainsDeck.App.Theming;

/// <summary>
/// The built-in themes plus the user's theme files, and the one in use. Switching goes through the
/// licence gate the window sets (<see cref="IsAllowed"/>/<see cref="Denied"/>) and raises
/// <see cref="Changed"/> with fresh brushes.
/// </summary>
public sealed class ThemeManager
{
    /// <summary>Where the user's own themes live, one JSON file per theme.</summary>
    public static string ThemesDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CaptainsDeck", "Themes");

    private readonly List<ThemeDefinition> _themes = [];
    private readonly HashSet<string> _builtIn = new(StringComparer.OrdinalIgnoreCase);

    public ThemeManager()
    {
        foreach (var d in BuiltInThemes.All()) { _themes.Add(d); _builtIn.Add(d.Id); }
        LoadUserThemes();
        Current = new ThemeBrushes(_themes[0]);
    }

    public ThemeBrushes Current { get; private set; }
    public event Action<ThemeBrushes>? Changed;

    /// <summary>Whether a theme may be switched to; null allows every theme.</summary>
    public Func<ThemeDefinition, bool>? IsAllowed { get; set; }
    /// <summary>Told about a theme that <see cref="IsAllowed"/> refused (the upgrade prompt).</summary>
    public Action<ThemeDefinition>? Denied { get; set; }

    public IReadOnlyList<ThemeDefinition> Themes => _themes;

    /// <summary>Whether the change <see cref="Changed"/> announces is the user's own choice, to be
    /// recorded (<see cref="Select"/>'s persist); a fallback or a re-apply is not.</summary>
    public bool Persisting { get; private set; }

    public bool IsBuiltIn(string id) => _builtIn.Contains(id);

    /// <summary>A file name made from a theme id: characters a file name can't hold become '_'.</summary>
    public static string SafeId(string id)
    {
        var bad = Path.GetInvalidFileNameChars();
        var s = new string(id.Select(c => Array.IndexOf(bad, c) >= 0 ? '_' : c).ToArray()).Trim('.', ' ');
        return s.Length == 0 ? "theme" : s;
    }

    /// <summary>Switches to the theme with this id. An unknown id falls back to the first built-in
    /// theme; a theme the gate refuses keeps the current one. <paramref name="persist"/> says the
    /// choice is the user's own: the window's <see cref="Changed"/> handler records it.</summary>
    public void Select(string? id, bool persist = true)
    {
        var def = _themes.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase)) ?? _themes[0];
        if (IsAllowed is { } allowed && !allowed(def))
        {
            Denied?.Invoke(def);
            // At start the saved theme may be locked now; the free default stands in for it.
            if (!allowed(Current.Def)) Apply(_themes[0]);
            return;
        }
        Apply(def, persist);
    }

    /// <summary>Ctrl+Alt+T: the next theme in the list that the gate allows, wrapping round.</summary>
    public void Next()
    {
        int i = _themes.FindIndex(t => t.Id == Current.Def.Id);
        for (int step = 1; step < _themes.Count; step++)
        {
            var next = _themes[(i + step) % _themes.Count];
            if (IsAllowed is { } allowed && !allowed(next)) continue;
            Select(next.Id);
            return;
        }
    }

    /// <summary>Rebuilds the brushes of the current theme, after a setting they read (text size,
    /// row spacing, active border …) changed.</summary>
    public void Reapply() => Apply(Current.Def);

    /// <summary>Adds a theme, or replaces the one with the same id, and switches to it.</summary>
    public void Upsert(ThemeDefinition def)
    {
        int i = _themes.FindIndex(t => t.Id == def.Id);
        if (i >= 0 && !IsBuiltIn(def.Id)) _themes[i] = def;
        else if (i < 0) _themes.Add(def);
        Select(def.Id);
    }

    /// <summary>Drops one of the user's themes from the list; the file is the caller's. Removing the
    /// theme in use switches to the first built-in one.</summary>
    public void Remove(string id)
    {
        if (IsBuiltIn(id)) return;
        _themes.RemoveAll(t => t.Id == id);
        if (Current.Def.Id == id) Apply(_themes[0]);
    }

    /// <summary>Reads the theme files again, e.g. after one was added or edited by hand.</summary>
    public void ReloadUserThemes()
    {
        _themes.RemoveAll(t => !IsBuiltIn(t.Id));
        LoadUserThemes();
        var now = _themes.FirstOrDefault(t => t.Id == Current.Def.Id);
        Apply(now ?? _themes[0]);
    }

    private void LoadUserThemes()
    {
        if (!Directory.Exists(ThemesDirectory)) return;
        foreach (var file in Directory.EnumerateFiles(ThemesDirectory, "*.json").Order(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var def = ThemeDefinition.FromJson(File.ReadAllText(file));
                // A file may not take over a built-in theme's id, nor repeat one already read.
                if (IsBuiltIn(def.Id) || _themes.Any(t => t.Id == def.Id)) continue;
                // Every colour is read once here, so one that isn't hex leaves the file out as a file
                // that doesn't parse is, instead of throwing when the theme is drawn.
                foreach (var colour in typeof(ThemeDefinition).GetProperties().Where(p => p.Name.EndsWith("Hex", StringComparison.Ordinal)))
                    if (colour.GetValue(def) is string hex) ThemeDefinition.ParseHex(hex);
                _themes.Add(def);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException
                                          or FormatException or OverflowException)
            {
                AppLog.Info($"theme file {Path.GetFileName(file)} skipped: {e.Message}");
            }
        }
    }

    private void Apply(ThemeDefinition def, bool persist = false)
    {
        Persisting = persist;
        Current = new ThemeBrushes(def);
        Changed?.Invoke(Current);
    }
}
