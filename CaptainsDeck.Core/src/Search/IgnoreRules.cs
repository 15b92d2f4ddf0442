using System.Text;
using System.Text.RegularExpressions;

namespace CaptainsDeck.Core.Search;

/// <summary>
/// The patterns of one folder's <c>.gitignore</c> and <c>.cdignore</c>, in gitignore syntax: <c>#</c> comments,
/// <c>!</c> to re-include, a trailing <c>/</c> for folders only, a <c>/</c> elsewhere anchoring the pattern to
/// this folder, and <c>*</c>, <c>?</c>, <c>[...]</c>, <c>**</c> wildcards.
/// </summary>
public sealed class IgnoreRules
{
    /// <summary>The ignore files read from each folder, in the order their patterns apply.</summary>
    static readonly string[] s_fileNames = { ".gitignore", ".cdignore" };

    readonly string _dir;
    readonly List<(Regex Match, bool Negated, bool DirectoryOnly)> _patterns;

    IgnoreRules(string dir, List<(Regex, bool, bool)> patterns)
    {
        _dir = dir;
        _patterns = patterns;
    }

    /// <summary>The rules of <paramref name="dir"/>, or null when it holds no ignore file with a pattern.</summary>
    public static IgnoreRules? Load(string dir)
    {
        var patterns = new List<(Regex, bool, bool)>();
        foreach (var name in s_fileNames)
        {
            string[] lines;
            try { lines = File.ReadAllLines(Path.Combine(dir, name)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            foreach (var raw in lines)
                if (Parse(raw) is { } p) patterns.Add(p);
        }
        return patterns.Count == 0 ? null : new IgnoreRules(dir, patterns);
    }

    /// <summary>
    /// Whether <paramref name="fullPath"/> is ignored under <paramref name="rules"/>, outermost folder first:
    /// the last pattern that matches decides, so a deeper file or a later line can re-include.
    /// </summary>
    public static bool IsIgnored(IReadOnlyList<IgnoreRules> rules, string fullPath, bool isDirectory)
    {
        bool ignored = false;
        foreach (var r in rules)
        {
            var relative = Path.GetRelativePath(r._dir, fullPath).Replace(Path.DirectorySeparatorChar, '/');
            if (relative == ".." || relative.StartsWith("../", StringComparison.Ordinal)) continue;
            foreach (var (match, negated, directoryOnly) in r._patterns)
                if ((isDirectory || !directoryOnly) && match.IsMatch(relative))
                    ignored = !negated;
        }
        return ignored;
    }

    static (Regex, bool, bool)? Parse(string line)
    {
        var p = line.TrimEnd();
        if (p.Length == 0 || p[0] == '#') return null;
        bool negated = p[0] == '!';
        if (negated) p = p[1..];
        else if (p.StartsWith("\\#", StringComparison.Ordinal) || p.StartsWith("\\!", StringComparison.Ordinal)) p = p[1..];
        bool directoryOnly = p.EndsWith('/');
        p = p.TrimEnd('/');
        if (p.Length == 0) return null;
        // A slash at the start or in the middle ties the pattern to this folder; otherwise it
        // matches a name at any depth.
        bool anchored = p.Contains('/');
        p = p.TrimStart('/');

        var rx = new StringBuilder(anchored ? "^" : "^(?:.*/)?");
        for (int i = 0; i < p.Length; i++)
        {
            char c = p[i];
            if (c == '*' && i + 1 < p.Length && p[i + 1] == '*')
            {
                bool slashAfter = i + 2 < p.Length && p[i + 2] == '/';
                rx.Append(slashAfter ? "(?:.*/)?" : ".*");
                i += slashAfter ? 2 : 1;
            }
            else if (c == '*') rx.Append("[^/]*");
            else if (c == '?') rx.Append("[^/]");
            else if (c == '[' && p.IndexOf(']', i + 1) is var end and > 0)
            {
                var set = p[(i + 1)..end];
                rx.Append('[').Append(set.Length > 0 && set[0] is '!' or '^' ? "^" + Regex.Escape(set[1..]) : Regex.Escape(set)).Append(']');
                i = end;
            }
            else if (c == '\\' && i + 1 < p.Length) rx.Append(Regex.Escape(p[++i].ToString()));
            else rx.Append(Regex.Escape(c.ToString()));
        }
        rx.Append('$');
        return (new Regex(rx.ToString(), RegexOptions.CultureInvariant), negated, directoryOnly);
    }
}
