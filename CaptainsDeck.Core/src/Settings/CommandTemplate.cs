namespace CaptainsDeck.Core.Settings;

/// <summary>
/// Builds command lines from templates with {name} placeholders, each filled in
/// with a quoted path.
///
/// Pure text, with no Windows Forms dependency.
/// </summary>
public static class CommandTemplate
{
    /// <summary>
    /// For example, D:\ becomes "D:\\" and C:\a becomes "C:\a".
    /// </summary>
    public static string Quote(string path)
    {
        // "D:\" followed by a closing quote is read by the program as an escaped
        // quote character, so a trailing backslash has to be doubled.
        string inner = path.EndsWith('\\') ? path + "\\" : path;
        return $"\"{inner}\"";
    }

    /// Substitutes every {name} of the given values with the quoted value, in any
    /// letter case.
    public static string Fill(string template, IReadOnlyDictionary<string, string> values)
    {
        string s = template;
        // The quoted form must be replaced before the bare one. With src = C:\a, the template
        // "{src}" in quotes gives "C:\a" rather than ""C:\a"".
        foreach ((string name, string path) in values)
        {
            string p = Quote(path);
            // A word already between quotes is replaced together with them, so the
            // value is not quoted twice.
            s = s.Replace("\"{" + name + "}\"", p, StringComparison.OrdinalIgnoreCase)
                 .Replace("{" + name + "}", p, StringComparison.OrdinalIgnoreCase);
        }
        return s;
    }

    /// True when {name} occurs in the template, in any letter case.
    public static bool Mentions(string template, string name)
        => template.Contains("{" + name + "}", StringComparison.OrdinalIgnoreCase);

    /// Splits a command line into program and argument string, honouring a
    /// leading quote.
    public static (string Program, string Args) Split(string commandLine)
    {
        string s = commandLine.Trim();
        // An empty or all-blank line gives an empty program and empty arguments.
        if (s.Length == 0)
            return ("", "");
        if (s[0] == '"')
        {
            int end = s.IndexOf('"', 1);
            // A leading quote that is never closed makes the rest of the line the program.
            // "C:\Program Files\x.exe" -a gives (C:\Program Files\x.exe, -a).
            return end < 0 ? (s[1..], "") : (s[1..end], s[(end + 1)..].Trim());
        }
        int sp = s.IndexOf(' ');
        return sp < 0 ? (s, "") : (s[..sp], s[(sp + 1)..].Trim());
    }
}
