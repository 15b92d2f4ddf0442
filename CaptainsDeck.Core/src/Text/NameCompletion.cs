namespace CaptainsDeck.Core.Text;

/// <summary>Tab completion: completes what's typed toward the names at hand.</summary>
public static class NameCompletion
{
    /// <summary>The longest common run of names starting with <paramref name="typed"/>,
    /// longer than what's typed; null when nothing matches, wins no ground, or the
    /// text is a glob.</summary>
    public static string? Complete(string typed, IEnumerable<string> names)
    {
        if (typed.Length == 0 || typed.IndexOfAny(['*', '?']) >= 0) return null;
        string? run = null;
        foreach (string name in names)
        {
            if (!name.StartsWith(typed, StringComparison.OrdinalIgnoreCase)) continue;
            if (run == null) { run = name; continue; }
            int i = 0;
            for (; i < run.Length && i < name.Length; i++)
            {
                // Per-character case folding, the same rule StartsWith matches by.
                if (char.ToUpperInvariant(run[i]) != char.ToUpperInvariant(name[i])) break;
            }
            run = run[..i];
        } return run is not null && run.Length > typed.Length ? typed + run[typed.Length..] : null;
    }
}
