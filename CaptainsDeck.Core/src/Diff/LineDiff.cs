namespace CaptainsDeck.Core.Diff;

/// One row in a side-by-side diff. Line numbers refer to the opened versions on each side.
public sealed record DiffRow(DiffKind Kind, int? LeftNo, string LeftText, int? RightNo, string RightText);

public sealed record DiffResult(IReadOnlyList<DiffRow> Rows, int Added, int Removed, int Changed,
                                bool Approximate)
{
    /// <summary>
    /// Identical looks only at counts, so with ignoreWhitespace two texts that differ only in
    /// whitespace report as identical.
    /// </summary>
    public bool Identical => Added == 0 && Removed == 0 && Changed == 0;

    /// Row index of the start of each change hunk (run of non-Same rows) — for ↑/↓ navigation.
    public IReadOnlyList<int> Hunks { get; } = Rows.Select((r, i) => (r, i))
        .Where(x => x.r.Kind != DiffKind.Same && (x.i == 0 || Rows[x.i - 1].Kind == DiffKind.Same))
        .Select(x => x.i).ToList();
}

/// <summary>
/// Line-based diff: Myers' O(ND) algorithm — the same one git uses — with common prefix/suffix
/// trimmed first and a runtime guard: past <see cref="Compare"/>'s edit budget it falls back to
/// "everything changed" rather than stalling on enormous files.
/// </summary>
public static class LineDiff
{
    /// Normalizes CRLF/CR to LF and drops the phantom empty line after a trailing newline.
    public static string[] SplitLines(string text)
    {
        // CRLF is replaced before lone CR, so each Windows line ending becomes one LF, not two.
        string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        // Empty text yields no lines rather than one empty line, and "a\nb\n" yields ["a", "b"].
        return lines.Length > 0 && lines[^1].Length == 0 && text.Length > 0 ? lines[..^1]
            : text.Length == 0 ? [] : lines;
    }

    public static DiffResult Compare(IReadOnlyList<string> a, IReadOnlyList<string> b,
                                     bool ignoreWhitespace = false, int maxEdits = 5000)
    {
        // Whitespace is stripped everywhere, so "a b" matches "ab"; rows still show the original
        // text.
        Func<string, string> norm = ignoreWhitespace ? s => new string(s.Where(c => !char.IsWhiteSpace(c)).ToArray()) : s => s;

        // Trim the common prefix/suffix — usually most of the input.
        int pre = 0;
        while (pre < a.Count && pre < b.Count && norm(a[pre]) == norm(b[pre])) pre++;
        int suf = 0;
        // The suffix scan is bounded by what the prefix left, so the two never overlap: a=[x],
        // b=[x,x] gives pre=1, suf=0.
        while (suf < a.Count - pre && suf < b.Count - pre &&
               norm(a[a.Count - 1 - suf]) == norm(b[b.Count - 1 - suf])) suf++;

        // x and y hold normalized text for matching only; rows read from a and b.
        var x = a.Skip(pre).Take(a.Count - pre - suf).Select(norm).ToArray();
        var y = b.Skip(pre).Take(b.Count - pre - suf).Select(norm).ToArray();

        // Script: characters 'S' (same), 'I' (added), 'D' (removed), in output order.
        List<char> script = Myers(x, y, maxEdits, out bool approximate);

        var rows = new List<DiffRow>(Math.Max(a.Count, b.Count));
        for (int i = 0; i < pre; i++) rows.Add(new DiffRow(DiffKind.Same, i + 1, a[i], i + 1, b[i]));

        int li = pre, ri = pre, added = 0, removed = 0, changed = 0;
        for (int s = 0; s < script.Count;)
        {
            if (script[s] == 'S') { rows.Add(new DiffRow(DiffKind.Same, ++li, a[li - 1], ++ri, b[ri - 1])); s++; continue; }

            // A maximal run of edits — pair its deletes and inserts positionally into Changed rows.
            int dels = 0, ins = 0;
            while (s < script.Count && script[s] != 'S')
            {
                if (script[s] == 'D') dels++; else ins++;
                s++;
            }
            // Three deletes and two inserts become two Changed rows and one Removed row.
            int paired = Math.Min(dels, ins);
            for (int k = 0; k < paired; k++)
            { rows.Add(new DiffRow(DiffKind.Changed, ++li, a[li - 1], ++ri, b[ri - 1])); changed++; }
            for (int k = paired; k < dels; k++) { rows.Add(new DiffRow(DiffKind.Removed, ++li, a[li - 1], null, "")); removed++; }
            for (int k = paired; k < ins; k++) { rows.Add(new DiffRow(DiffKind.Added, null, "", ++ri, b[ri - 1])); added++; }
        }

        // After the middle, li equals a.Count - suf and ri equals b.Count - suf, so numbering
        // continues without gaps.
        for (int i = 0; i < suf; i++) rows.Add(new DiffRow(DiffKind.Same, ++li, a[li - 1], ++ri, b[ri - 1]));
        return new DiffResult(rows, added, removed, changed, approximate);
    }

    /// Forward Myers: explores edit counts d = 0..max, tracking the farthest-reaching path per
    /// diagonal, then walks the recorded frontiers backwards to recover the 'S'/'I'/'D' script.
    private static List<char> Myers(string[] x, string[] y, int maxEdits, out bool approximate)
    {
        approximate = false;
        int n = x.Length, m = y.Length, max = n + m;
        var script = new List<char>(max);
        if (n == 0) { script.AddRange(Enumerable.Repeat('I', m)); return script; }
        if (m == 0) { script.AddRange(Enumerable.Repeat('D', n)); return script; }

        // The search stops after maxEdits edits even when the true distance is larger.
        int cap = Math.Min(max, maxEdits);
        // With off = max + 2, reading k±1 for any k in [-max, max] stays inside the array.
        var v = new int[2 * max + 4];
        var trace = new List<int[]>();
        int off = max + 2, reached = -1;

        for (int d = 0; d <= cap; d++)
        {
            // Offsets the scan can read this step — copy the neighbourhood of the frontier.
            var snap = new int[2 * d + 3];
            // The copy is taken before this step writes v, so trace[d] holds the d-1 frontier that
            // backtracking at step d reads.
            Array.Copy(v, off - d - 1, snap, 0, 2 * d + 3);
            trace.Add(snap);

            for (int k = -d; k <= d; k += 2)
            {
                // Take the insert from diagonal k+1 when it reaches farther, else the delete from
                // diagonal k-1.
                int xr = k == -d || (k != d && v[off + k - 1] < v[off + k + 1])
                    ? v[off + k + 1] : v[off + k - 1] + 1;
                int yr = xr - k;
                while (xr < n && yr < m && x[xr] == y[yr]) { xr++; yr++; }
                v[off + k] = xr;
                if (xr >= n && yr >= m) { reached = d; break; }
            }
            if (reached >= 0) break;
        }

        if (reached < 0)
        {
            approximate = true; // past the budget: report the whole file as replaced
            script.AddRange(Enumerable.Repeat('D', n));
            script.AddRange(Enumerable.Repeat('I', m));
            return script;
        }

        int xi = n, yi = m;
        for (int d = reached; d > 0; d--)
        {
            int[] vv = trace[d];
            // trace[d] covers diagonals -d-1..d+1, so kk maps to index kk + d + 1.
            int V(int kk) => vv[kk + d + 1]; // stored at offset off - d - 1 == index kk + d + 1

            int k = xi - yi;
            int kp = k == -d || (k != d && V(k - 1) < V(k + 1)) ? k + 1 : k - 1;
            int xp = V(kp), yp = xp - kp;

            // Steps are emitted end-first; the script is reversed once at the end.
            while (xi > xp && yi > yp) { script.Add('S'); xi--; yi--; } // the snake
            if (xi == xp) { script.Add('I'); yi--; }                    // insert
            else { script.Add('D'); xi--; }                             // delete
        }
        // What remains is the leading snake of step d = 0.
        for (; xi > 0 && yi > 0; xi--, yi--) script.Add('S');
        script.Reverse();
        return script;
    }
}
