using System.Text.Json;

namespace CaptainsDeck.Core.Settings;

/// <summary>
/// A Windows Terminal color scheme, normalized to our own property names.
/// </summary>
public sealed record ImportedScheme(
    string Id, string Name,
    string Bg, string Fg, string Cursor, string Sel,
    List<string> Ansi);

/// <summary>
/// Reads color schemes out of Windows Terminal's settings.json.
///
/// settings.json is JSONC (comments + trailing commas), which
/// System.Text.Json won't parse unless told to allow both.
/// </summary>
public static class WindowsTerminalSchemes
{
    /// <summary>
    /// Order is the ANSI palette order 0-15. Ansi follows it index for index, and the selection
    /// fallback reads index 8, brightBlack.
    /// </summary>
    private static readonly string[] Keys =
    {
        "black", "red", "green", "yellow", "blue", "purple", "cyan", "white",
        "brightBlack", "brightRed", "brightGreen", "brightYellow",
        "brightBlue", "brightPurple", "brightCyan", "brightWhite",
    };

    /// <summary>The settings files worth checking, in priority order.</summary>
    public static IEnumerable<string> SettingsFiles()
    {
        // Paths are yielded whether or not they exist, so the caller has to check each one.
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        // Packaged builds (the Store release + Preview) keep their data
        // under a package folder; unpackaged builds don't.
        yield return Path.Combine(local, "Packages",
            "Microsoft.WindowsTerminal_8wekyb3d8bbwe", "LocalState", "settings.json");
        yield return Path.Combine(local, "Packages",
            "Microsoft.WindowsTerminalPreview_8wekyb3d8bbwe", "LocalState", "settings.json");
        yield return Path.Combine(local, "Microsoft", "Windows Terminal", "settings.json");
    }

    /// <summary>
    /// Parse schemes out of one settings.json (JSONC) document. Schemes
    /// missing any of the 16 colors are skipped rather than half-imported.
    /// </summary>
    public static List<ImportedScheme> Parse(string json)
    {
        // Malformed JSON still throws JsonException; only comments and trailing commas are
        // tolerated.
        var result = new List<ImportedScheme>();
        using JsonDocument doc = JsonDocument.Parse(json, new JsonDocumentOptions
        {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        });

        // A missing or non-array "schemes" gives an empty list, not an error.
        if (!doc.RootElement.TryGetProperty("schemes", out JsonElement schemes)
            || schemes.ValueKind != JsonValueKind.Array)
        {
            return result;
        }

        foreach (JsonElement scheme in schemes.EnumerateArray())
        {
            string? name = scheme.TryGetProperty("name", out JsonElement n)
                && n.ValueKind == JsonValueKind.String ? n.GetString() : null;
            string? bg = Str(scheme, "background");
            string? fg = Str(scheme, "foreground");

            if (name is null || bg is null || fg is null)
            {
                continue; // not a color scheme we can use
            }

            var ansi = Keys.Select(k => Str(scheme, k)).ToList();
            if (ansi.Any(x => x is null))
            {
                continue; // incomplete palette: skip, do not guess
            }

            // An id derived from the scheme name, marked as imported.
            string slug = new string(name.ToLowerInvariant()
                .Select(c => char.IsAsciiLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');

            // The Id keeps ASCII letters and digits and turns everything else into '-', so "One
            // Half Dark" becomes "wt-one-half-dark". Names differing only in case or punctuation
            // share an Id.
            result.Add(new ImportedScheme(
                Id: "wt-" + slug,
                Name: name,
                Bg: bg,
                Fg: fg,
                Cursor: Str(scheme, "cursorColor") ?? fg,
                Sel: Str(scheme, "selectionBackground") ?? ansi[8]!,
                Ansi: ansi!));
        }

        return result;
    }

    /// Only #RRGGBB (7 chars) values are accepted.
    private static string? Str(JsonElement e, string key)
    {
        if (e.TryGetProperty(key, out JsonElement v)
            && v.ValueKind == JsonValueKind.String)
        {
            string? raw = v.GetString();
            // Only the length and the leading '#' are checked, so "#RGB" and "#RRGGBBAA" come back
            // null. A null background, foreground or palette color drops the whole scheme.
            if (raw is { Length: 7 } && raw[0] == '#')
            {
                return raw;
            }
        }
        return null;
    }
}
