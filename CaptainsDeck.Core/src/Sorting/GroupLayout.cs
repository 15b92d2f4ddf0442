namespace CaptainsDeck.Core.Sorting;

/// <summary>
/// Maps a grouped entry list onto display rows: each group's heading takes a
/// row just above its first item, so an item's row is its index plus the
/// headings above it. With no groups every row is one entry.
/// </summary>
public sealed class GroupLayout
{
    private readonly int[] _starts;

    public GroupLayout(IReadOnlyList<ItemGroup> groups)
    {
        Groups = groups;
        // Group starts must be ascending for the binary searches below. Build produces them in
        // list order.
        _starts = new int[groups.Count];
        for (int g = 0; g < groups.Count; g++)
        {
            _starts[g] = groups[g].Start;
        }
    }

    /// <summary>A layout without groups: rows and items coincide.</summary>
    public static readonly GroupLayout None = new(Array.Empty<ItemGroup>());

    /// <summary>The sections, in order — rows are these plus the items.</summary>
    public IReadOnlyList<ItemGroup> Groups { get; }

    /// <summary>True when there are no groups.</summary>
    public bool IsEmpty => _starts.Length == 0;

    /// <summary>The number of rows for a list of items: the items plus one heading per group.</summary>
    public int RowCount(int itemCount) => itemCount + _starts.Length;

    private int HeadingsUpTo(int index)
    {
        // Headings above an item: those whose group starts at or before it.
        int lo = 0;
        int hi = _starts.Length;
        while (lo < hi)
        {
            int mid = (lo + hi) >> 1;
            if (_starts[mid] <= index)
            {
                lo = mid + 1;
            }
            else
            {
                hi = mid;
            }
        }

        return lo;
    }

    /// <summary>The row an item renders at.</summary>
    public int RowOfItem(int index) => index + HeadingsUpTo(index);

    /// <summary>The row a group's heading renders at.</summary>
    public int RowOfHeading(int group) => _starts[group] + group;

    /// <summary>The group an item belongs to, or -1 when there are no groups.</summary>
    public int GroupOfItem(int index) => HeadingsUpTo(index) - 1;

    /// <summary>True when an item is the first under its heading.</summary>
    public bool IsGroupStart(int index) => !IsEmpty && Array.BinarySearch(_starts, index) >= 0;

    private int HeadingAtOrAbove(int row)
    {
        // The last heading whose own row is at or before `row`.
        int lo = 0;
        int hi = _starts.Length;
        while (lo < hi)
        {
            int mid = (lo + hi) >> 1;
            if (_starts[mid] + mid <= row)
            {
                lo = mid + 1;
            }
            else
            {
                hi = mid;
            }
        }

        return lo - 1;
    }

    /// <summary>The item a row renders, or -1 with <paramref name="heading"/> set when the row is a heading.</summary>
    public int ItemAtRow(int row, out int heading)
    {
        heading = -1;
        if (IsEmpty)
        {
            return row;
        }

        // The last heading whose row is at or before this one, if any.
        int g = HeadingAtOrAbove(row);
        if (g < 0)
        {
            // Rows above the first heading are items that belong to no group, such as a leading
            // "..".
            return row;
        }

        if (_starts[g] + g == row)
        {
            heading = g;
            return -1;
        }

        // Subtract the g+1 headings above. With starts [0,3,7], row 5 finds heading 1 at row 4,
        // giving item 5 − 2 = 3.
        return row - (g + 1);
    }

    /// <summary>The item at a row, or for a heading row the first item under that heading.</summary>
    public int FirstItemFromRow(int row)
        => ItemAtRow(row, out int heading) >= 0 ? ItemAtRow(row, out heading) : _starts[heading];

    /// <summary>The item at a row, or for a heading row the last item before that heading.</summary>
    public int LastItemToRow(int row)
        => ItemAtRow(row, out int heading) >= 0 ? ItemAtRow(row, out heading) : _starts[heading] - 1;

    /// <summary>The heading at a row if it is one, else the next heading below it.</summary>
    public int FirstHeadingFromRow(int row)
    {
        int g = HeadingAtOrAbove(row);
        // Past the last heading this returns Groups.Count.
        return g >= 0 && _starts[g] + g == row ? g : g + 1;
    }
}
