using System.Globalization;
using System.Text.RegularExpressions;

namespace CaptainsDeck.Plugins;

/// <summary>
/// Evaluates a small command-palette DSL modelled on the VS Code "when clause contexts" page:
/// https://code.visualstudio.com/api/references/when-clause-contexts. Supports the subset that
/// makes sense for command entries: selection-state keys (<c>isFile</c>, <c>isDirectory</c>,
/// <c>hasFile</c>, <c>hasDirectory</c>, <c>filesOnly</c>, <c>true</c>, <c>false</c>),
/// selection-count comparisons, extension/name in-list checks, extension equality, and the
/// logical operators <c>&amp;&amp;</c>, <c>||</c>, <c>!</c>.
///
/// Unknown identifiers evaluate to <c>false</c> rather than throwing — plugin authors often
/// probe keys that Captains Deck doesn't expose, and silently excluding the entry is safer
/// than crashing the palette open.
/// </summary>
public static partial class WhenClause
{
    /// <summary>Facts the evaluator needs about the current selection.</summary>
    public readonly record struct Selection(
        int Count,
        bool FirstIsDirectory,
        bool AnyDirectory,
        bool AnyFile,
        string? FirstExtension,
        string? FirstName = null);

    public static bool Matches(string? when, Selection s)
    {
        // A null, empty or whitespace-only condition always matches, so a command without a
        // condition is always shown.
        if (string.IsNullOrWhiteSpace(when)) return true;

        // Split OR first, then AND within each alternative. Grouping parens are not supported.
        foreach (var alt in when.Split("||"))
        {
            var allOf = true;
            // The first false term ends this alternative; the first alternative whose terms all
            // hold returns true.
            foreach (var term in alt.Split("&&"))
            {
                if (!Term(term.Trim(), s)) { allOf = false; break; }
            }
            if (allOf) return true;
        }
        return false;
    }

    private static bool Term(string t, Selection s)
    {
        // Negation applies to one term only; repeated marks nest, so "!!isFile" behaves like
        // "isFile".
        if (t.StartsWith('!')) return !Term(t[1..].Trim(), s);

        switch (t)
        {
            case "isFile": return s.Count == 1 && !s.FirstIsDirectory;
            case "isDirectory": return s.Count == 1 && s.FirstIsDirectory;
            case "hasFile": return s.AnyFile;
            case "hasDirectory": return s.AnyDirectory;
            case "filesOnly": return s.AnyFile && !s.AnyDirectory;
            case "true": return true;
            case "false": return false;
        }

        // In-list: `extension:a,b` or `name:a`.
        foreach (var prop in new[] { "extension:", "name:" })
        {
            if (t.StartsWith(prop, StringComparison.Ordinal))
            {
                // Both list forms require exactly one selected item that is not a directory.
                if (s.Count != 1 || s.FirstIsDirectory) return false;
                // The extension loses its leading dot first, so ".md" matches "extension:md,txt";
                // names are compared as stored, ignoring case.
                var value = prop == "name:" ? s.FirstName : s.FirstExtension?.TrimStart('.');
                return value is not null
                    && t[prop.Length..].Split(',').Any(w => w.Trim().Equals(value, StringComparison.OrdinalIgnoreCase));
            }
        }

        // selectedCount <op> value
        var compare = Compare().Match(t);
        if (compare.Success && compare.Groups[1].Value == "selectedCount")
        {
            // The regex guarantees digits but not range; int.Parse throws OverflowException above
            // int.MaxValue.
            var n = int.Parse(compare.Groups[3].Value, CultureInfo.InvariantCulture);
            return compare.Groups[2].Value switch
            {
                ">" => s.Count > n,
                ">=" => s.Count >= n,
                "<" => s.Count < n,
                "<=" => s.Count <= n,
                "==" or "===" => s.Count == n,
                "!=" or "!==" => s.Count != n,
                _ => true
            };
        }

        // extension == '.md'  /  extension === "md"
        var eq = Ext().Match(t);
        if (eq.Success)
        {
            // This form skips the count and directory checks and compares FirstExtension without its
            // leading dot, ignoring case.
            return string.Equals(s.FirstExtension?.TrimStart('.'), eq.Groups[1].Value, StringComparison.OrdinalIgnoreCase);
        }

        // Unknown identifier/expression — default false.
        return false;
    }

    [GeneratedRegex(@"^(\w+)\s*(>=|<=|===|!==|==|!=|>|<)\s*(\d+)$")]
    private static partial Regex Compare();

    /// <summary>
    /// Accepts == or ===, either quote type, and drops one leading dot from the capture: extension
    /// === ".md" captures "md".
    /// </summary>
    [GeneratedRegex(@"^extension\s*===?\s*['""]\.?([\w.-]+)['""]$")]
    private static partial Regex Ext();
}
