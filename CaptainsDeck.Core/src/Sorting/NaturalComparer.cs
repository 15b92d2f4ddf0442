namespace CaptainsDeck.Core.Sorting;

/// <summary>
/// Compares strings so embedded numbers sort by value rather than character by character: "file10"
/// after "file9". Non-digit characters fold by ordinal uppercasing, the same fold the folded-name
/// columns got at load. Strings that are equal up to case or leading zeros do not come out equal:
/// the first such difference decides between them.
///
/// The split comparison is <c>Compare(ReadOnlySpan&lt;char&gt;, ReadOnlySpan&lt;char&gt;)</c>, over spans,
/// so callers can compare text in place instead of slicing a substring per key. The string overload
/// is a null guard and one call.
/// </summary>
public sealed class NaturalComparer : IComparer<string>
{
    public static readonly NaturalComparer Instance = new();

    public int Compare(string? x, string? y)
    {
        if (ReferenceEquals(x, y)) return 0; // and null comes back equal to null
        if (x is null) return -1;
        if (y is null) return 1;
        return Compare(x.AsSpan(), y.AsSpan());
    }

    public static int Compare(ReadOnlySpan<char> a, ReadOnlySpan<char> b)
    {
        // tieBreak holds the first difference in case or in leading zeros. It is returned only
        // when nothing else separates the strings, so "File" and "file" still order.
        int i = 0, j = 0;
        int tieBreak = 0;
        while (i < a.Length && j < b.Length)
        {
            var ca = a[i];
            var cb = b[j];
            if (IsDigit(ca) && IsDigit(cb))
            {
                // A run of zeros alone strips to length zero, so "0" and "000" are equal in value
                // and differ only in the tie break.
                int startA = i;
                int startB = j;
                while (startA < a.Length && a[startA] == '0') startA++; // leading zeros, to compare values
                while (startB < b.Length && b[startB] == '0') startB++;
                int endA = startA;
                while (endA < a.Length && IsDigit(a[endA])) endA++;
                int endB = startB;
                while (endB < b.Length && IsDigit(b[endB])) endB++;
                int lenA = endA - startA;
                int lenB = endB - startB;
                if (lenA != lenB) return lenA < lenB ? -1 : 1; // longer digit run, larger value
                for (int k = 0; k < lenA; k++)
                {
                    var da = a[startA + k];
                    var db = b[startB + k];
                    if (da != db) return da < db ? -1 : 1;
                }
                int zerosA = startA - i;
                int zerosB = startB - j;
                // Equal values put fewer leading zeros first, so "a7" sorts before "a007", unless
                // an earlier difference already set the tie break.
                if (tieBreak == 0 && zerosA != zerosB) tieBreak = zerosA < zerosB ? -1 : 1;
                i = endA;
                j = endB;
                continue;
            }
            if (ca != cb)
            {
                // Fold maps 'a' to 'A' (65), so "a_" against "_a" compares 65 with '_' (95), and
                // the letter sorts first.
                var fa = Fold(ca);
                var fb = Fold(cb);
                if (fa != fb) return fa < fb ? -1 : 1;
                if (tieBreak == 0) tieBreak = ca < cb ? -1 : 1; // folds alike, so the original characters decide
            }
            i++;
            j++;
        }
        // When one string runs out, it sorts first, as a prefix after folding: "file" before
        // "file1".
        if (i < a.Length) return 1;
        if (j < b.Length) return -1;
        return tieBreak;
    }

    /// <summary>
    /// The same natural order over pre-folded text, comparing digit runs without converting them to
    /// numbers: "007" ties "7", and the longer digit run has the larger value. Names compare through
    /// here too, folded once when the listing is built.
    /// </summary>
    public static int CompareFolded(string a, string b)
    {
        if (ReferenceEquals(a, b)) return 0;
        int i = 0, j = 0;
        int lenA = a.Length, lenB = b.Length;
        while (i < lenA && j < lenB)
        {
            var ca = a[i];
            var cb = b[j];
            // Subtracting '0' wraps characters below it to a large unsigned value, so one
            // comparison checks both ends of the digit range.
            bool da = (uint)(ca - '0') <= 9;
            bool db = (uint)(cb - '0') <= 9;
            if (da && db)
            {
                int startA = i, startB = j;
                while (startA < lenA && a[startA] == '0') startA++; // leading zeros, to compare values
                while (startB < lenB && b[startB] == '0') startB++;
                int endA = startA;
                while (endA < lenA && (uint)(a[endA] - '0') <= 9) endA++;
                int endB = startB;
                while (endB < lenB && (uint)(b[endB] - '0') <= 9) endB++;
                int lenDigitsA = endA - startA;
                int lenDigitsB = endB - startB;
                if (lenDigitsA != lenDigitsB) return lenDigitsA.CompareTo(lenDigitsB); // longer run, larger value
                for (int k = 0; k < lenDigitsA; k++)
                {
                    if (a[startA + k] != b[startB + k]) return a[startA + k] < b[startB + k] ? -1 : 1;
                }
                i = endA;
                j = endB;
            }
            else
            {
                if (ca != cb) return ca < cb ? -1 : 1;
                i++;
                j++;
            }
        }
        // If both run out together this gives 0, so "007" and "7" tie here and the caller breaks
        // the tie. Otherwise the side with text left sorts later.
        return (lenA - i).CompareTo(lenB - j);
    }

    private static bool IsDigit(char c) => (uint)(c - '0') <= 9;

    // Folded the way loading folds the column, so the tie break agrees with the cached text.
    private static char Fold(char c) => c < 128 ? (c >= 'a' && c <= 'z' ? (char)(c - 32) : c)
        : char.ToUpperInvariant(c);
}
