namespace CaptainsDeck.Core.Settings;

/// <summary>
/// Editor rules by file extension.
///
/// Rules are separated by ';' and each reads "txt,log,man,reg=notepad.exe"; a later
/// rule for the same extension wins over an earlier one.
/// </summary>
public static class EditorRules
{
    public static Dictionary<string, string> Parse(string? rules)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string rule in (rules ?? "").Split(';',
                     StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            int eq = rule.IndexOf('=');
            // This skips a rule with no '=' or with nothing before it.
            if (eq <= 0)
                continue;

            // The quotes around a program path are stripped, so "C:\Tools\ed.exe" in quotes is
            // stored without them.
            string program = rule[(eq + 1)..].Trim().Trim('"');
            string[] extensions = rule[..eq].Split(',',
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            // A rule naming no program is skipped.
            if (program.Length == 0)
                continue;

            foreach (string ext in extensions)
                result[ext.TrimStart('*').TrimStart('.')] = program;
        }
        return result;
    }

    /// <summary>
    /// Default editor for a file — by extension only, which is what a rule can name.
    /// </summary>
    public static string EditorFor(string file, IReadOnlyDictionary<string, string> rules, string fallback)
    {
        // Only the last extension counts: archive.tar.gz looks up gz. A file with no extension
        // always gets the fallback.
        string ext = Path.GetExtension(file).TrimStart('.');
        return ext.Length > 0 && rules.TryGetValue(ext, out string? program) ? program : fallback;
    }
}
