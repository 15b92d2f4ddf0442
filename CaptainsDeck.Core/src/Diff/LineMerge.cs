namespace CaptainsDeck.Core.Diff;

/// <summary>
/// Applies per-hunk choices to a <see cref="DiffResult"/>: TakeLeft copies a hunk's left lines
/// over the right side, TakeRight copies its right lines over the left side, and any other value
/// keeps each side as it was. A hunk missing from the choices gets the default choice.
/// </summary>
public static class LineMerge
{
    public static (List<string> Left, List<string> Right) Apply(DiffResult diff,
        IReadOnlyDictionary<int, MergeChoice> choices)
    {
        var left = new List<string>();
        var right = new List<string>();
        var rows = diff.Rows;

        // Hunks are numbered from 0 in row order, matching the indices of DiffResult.Hunks.
        int hunk = -1;
        for (int i = 0; i < rows.Count; i++)
        {
            if (rows[i].Kind == DiffKind.Same)
            {
                left.Add(rows[i].LeftText);
                right.Add(rows[i].RightText);
                continue;
            }

            hunk++;
            var leftLines = new List<string>();
            var rightLines = new List<string>();
            for (; i < rows.Count && rows[i].Kind != DiffKind.Same; i++)
            {
                // A Changed row feeds both sides, an Added row only the right, a Removed row only
                // the left.
                if (rows[i].LeftNo is not null) leftLines.Add(rows[i].LeftText);
                if (rows[i].RightNo is not null) rightLines.Add(rows[i].RightText);
            }
            i--; // the for-loop's own i++ leaves the run's terminating Same row to be handled next
            // A hunk absent from choices gets default(MergeChoice).
            MergeChoice choice = choices.TryGetValue(hunk, out MergeChoice c) ? c : default;
            left.AddRange(choice == MergeChoice.TakeRight ? rightLines : leftLines);
            right.AddRange(choice == MergeChoice.TakeLeft ? leftLines : rightLines);
        }
        return (left, right);
    }
}
