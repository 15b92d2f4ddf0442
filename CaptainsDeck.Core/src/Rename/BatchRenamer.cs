using System.Globalization;
using System.Text.RegularExpressions;
using CaptainsDeck.Core.Operations;

namespace CaptainsDeck.Core.Rename;

/// <summary>Builds a batch-rename plan from <see cref="RenameRules"/> and carries it out.</summary>
public static partial class BatchRenamer
{
    /// <summary>
    /// The new name of every item, in order. A row gets a problem when its name isn't allowed, when
    /// an earlier row already takes that name in the same folder, or when something outside the
    /// batch already has it (<paramref name="exists"/> is asked about full paths).
    /// </summary>
    public static IReadOnlyList<RenamePreview> Preview(IReadOnlyList<RenameSource> items, RenameRules rules,
        Func<string, bool> exists)
    {
        Regex? regex = null;
        string? patternProblem = null;
        if (rules.UseRegex && rules.Find.Length > 0)
        {
            try { regex = new Regex(rules.Find, rules.MatchCase ? RegexOptions.None : RegexOptions.IgnoreCase); }
            catch (ArgumentException ex) { patternProblem = "Invalid regular expression: " + ex.Message; }
        }

        var rows = new List<RenamePreview>(items.Count);
        // Windows folders don't tell names apart by case, so neither do collisions.
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < items.Count; i++)
        {
            var src = items[i];
            string oldName = Path.GetFileName(src.FullPath.TrimEnd('\\', '/'));
            if (patternProblem != null) { rows.Add(new(src, oldName, oldName, patternProblem)); continue; }
            string newName = NewName(src, oldName, rules, regex, rules.CounterStart + i * rules.CounterStep);
            string? problem = null;
            try { FileOperationEngine.ValidateName(newName, allowSeparators: false); }
            catch (ArgumentException ex) { problem = ex.Message; }
            string dir = Path.GetDirectoryName(src.FullPath) ?? "";
            if (problem == null && !taken.Add(Path.Combine(dir, newName)))
                problem = "Same name as another item above";
            rows.Add(new(src, oldName, newName, problem));
        }

        // A name held by an item that is itself renamed away is free by the time it is needed.
        var leaving = new HashSet<string>(rows.Where(r => r.Changes).Select(r => r.Source.FullPath), StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            if (!r.Changes) continue;
            string target = Path.Combine(Path.GetDirectoryName(r.Source.FullPath) ?? "", r.NewName);
            // A change of case only finds the item itself on disk.
            bool self = string.Equals(target, r.Source.FullPath, StringComparison.OrdinalIgnoreCase);
            if (!self && !leaving.Contains(target) && exists(target))
                rows[i] = r with { Problem = $"'{r.NewName}' already exists" };
        }
        return rows;
    }

    /// <summary>
    /// Renames every changing row through <paramref name="rename"/> (from, to, isDirectory → new
    /// path). A row whose new name still belongs to another pending row waits for it, so chains such
    /// as a→b, b→c go in the order that works. Failures are collected by source path.
    /// </summary>
    public static (int Done, List<(string path, string message)> Errors) Apply(IReadOnlyList<RenamePreview> plan,
        Func<string, string, bool, string> rename)
    {
        var pending = plan.Where(p => p.Changes).ToList();
        var errors = new List<(string path, string message)>();
        int done = 0;
        while (pending.Count > 0)
        {
            var busy = new HashSet<string>(pending.Select(p => p.Source.FullPath), StringComparer.OrdinalIgnoreCase);
            var ready = pending.Where(p => !busy.Contains(TargetOf(p)) || IsSelf(p)).ToList();
            // A cycle (a→b, b→a) has no free start; its renames are tried anyway and report why.
            if (ready.Count == 0) ready = pending;
            foreach (var p in ready)
            {
                try { rename(p.Source.FullPath, TargetOf(p), p.Source.IsDirectory); done++; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
                { errors.Add((p.Source.FullPath, ex.Message)); }
                pending.Remove(p);
            }
        }
        return (done, errors);

        static string TargetOf(RenamePreview p) => Path.Combine(Path.GetDirectoryName(p.Source.FullPath) ?? "", p.NewName);
        static bool IsSelf(RenamePreview p) => string.Equals(TargetOf(p), p.Source.FullPath, StringComparison.OrdinalIgnoreCase);
    }

    private static string NewName(RenameSource src, string oldName, RenameRules rules, Regex? regex, int counter)
    {
        // Folders and dot-files (".bashrc") have no extension: all of the name is [N].
        string ext = src.IsDirectory ? "" : Path.GetExtension(oldName).TrimStart('.');
        string stem = ext.Length == 0 ? oldName : oldName[..^(ext.Length + 1)];
        if (stem.Length == 0) { stem = oldName; ext = ""; }
        string parent = Path.GetFileName(Path.GetDirectoryName(src.FullPath)?.TrimEnd('\\', '/') ?? "");

        string Expand(string mask) => Token().Replace(mask, m =>
        {
            string range = m.Groups[2].Value;
            return m.Groups[1].Value.ToUpperInvariant() switch
            {
                "N" => Slice(stem, range),
                "E" => Slice(ext, range),
                "C" => counter.ToString(CultureInfo.InvariantCulture).PadLeft(Math.Max(1, rules.CounterDigits), '0'),
                "D" => src.ModifiedLocal.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                "T" => src.ModifiedLocal.ToString("HH.mm.ss", CultureInfo.InvariantCulture),
                "P" => parent,
                _ => m.Value,
            };
        });

        string name = Expand(rules.NameMask);
        string newExt = Expand(rules.ExtMask);
        string result = newExt.Length > 0 ? name + "." + newExt : name;
        if (rules.Find.Length > 0)
            result = regex != null ? regex.Replace(result, rules.Replace)
                : result.Replace(rules.Find, rules.Replace, rules.MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
        return rules.Case switch
        {
            RenameCase.Lower => result.ToLowerInvariant(),
            RenameCase.Upper => result.ToUpperInvariant(),
            RenameCase.Title => CultureInfo.InvariantCulture.TextInfo.ToTitleCase(result.ToLowerInvariant()),
            _ => result,
        };
    }

    /// <summary>
    /// "" is all of it, "2" the 2nd character, "2-5" characters 2 to 5, "2-" from the 2nd on, "-3" the
    /// last three; counting starts at 1 and ranges past the end are cut short.
    /// </summary>
    private static string Slice(string s, string range)
    {
        if (range.Length == 0) return s;
        int dash = range.IndexOf('-');
        string a = dash < 0 ? range : range[..dash], b = dash < 0 ? a : range[(dash + 1)..];
        if (a.Length == 0) return int.TryParse(b, out int last) ? s[Math.Max(0, s.Length - last)..] : s;
        if (!int.TryParse(a, out int from)) return s;
        int to = b.Length > 0 && int.TryParse(b, out int end) ? end : s.Length;
        from = Math.Max(1, from);
        to = Math.Min(to, s.Length);
        return from > to ? "" : s[(from - 1)..to];
    }

    [GeneratedRegex(@"\[([NECDTPnecdtp])(\d*-?\d*)\]")]
    private static partial Regex Token();
}
