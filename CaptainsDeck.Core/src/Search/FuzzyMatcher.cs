namespace CaptainsDeck.Core.Search;

public static class FuzzyMatcher
{
    /// <summary>
    /// Subsequence score: higher is better, 0 means no match. Rewards consecutive runs, matches at the start
    /// of words (after separator, underscore or camelCase boundary), and shorter candidates.
    /// </summary>
    public static int Score(string pattern, string text)
    {
        // A blank pattern scores every text 1, so Rank keeps all items in input order.
        if (string.IsNullOrWhiteSpace(pattern)) return 1;
        int total = 0;
        foreach (string term in pattern.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            int s = ScoreTerm(term, text);
            if (s == 0) return 0;           // every term must match (AND semantics)
            total += s;
        }
        return total;
    }

    private static int ScoreTerm(string p, string t)
    {
        if (p.Length > t.Length) return 0;
        // Contiguous match outranks scattered subsequences at the same text.
        int at = t.IndexOf(p, StringComparison.OrdinalIgnoreCase);
        // A prefix hit scores highest: "doc" in "docs.txt" gives 1000 + 300 - 8 = 1292.
        if (at == 0) return 1000 + 100 * p.Length - t.Length;
        // An interior hit scores more at a word start: "bar" in "foo_bar" gives 700 + 150 - 7 =
        // 843.
        if (at > 0) return (IsBoundary(t, at) ? 700 : 500) + 50 * p.Length - t.Length;

        // Greedy leftmost subsequence from a base of 100. Each matched char adds 15 at a boundary
        // or 3 otherwise, plus twice the current run, and a skipped char resets the run. "fb" in
        // "foo_bar" gives 134 - 7/4 = 133.
        int score = 100, ti = 0, run = 0;
        foreach (char pc in p)
        {
            char c = char.ToLowerInvariant(pc);
            bool found = false;
            while (ti < t.Length)
            {
                if (char.ToLowerInvariant(t[ti]) == c)
                {
                    score += IsBoundary(t, ti) ? 15 : 3;
                    run++;
                    score += run * 2;
                    ti++;
                    found = true;
                    break;
                }
                run = 0;
                ti++;
            }
            if (!found) return 0;
        }
        // The score is floored at 1 so a matched term is never read as no match.
        return Math.Max(1, score - t.Length / 4);
    }

    private static bool IsBoundary(string t, int i) =>
        i == 0 || " -._/\\".Contains(t[i - 1]) || (char.IsUpper(t[i]) && char.IsLower(t[i - 1]));

    /// <summary>Filters and orders candidates by score, best first; stable among equal scores.</summary>
    public static List<T> Rank<T>(IEnumerable<T> items, string pattern, Func<T, string> text, int max = int.MaxValue) =>
        items.Select((item, i) => (item, i, score: Score(pattern, text(item))))
             .Where(x => x.score > 0)
             .OrderByDescending(x => x.score).ThenBy(x => x.i)
             .Take(max)
             .Select(x => x.item)
             .ToList();
}
