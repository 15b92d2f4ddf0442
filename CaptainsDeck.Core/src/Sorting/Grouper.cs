using System.Globalization;
using CaptainsDeck.Core.Models;

namespace CaptainsDeck.Core.Sorting;

/// <summary>
/// What "Date", "Size" and "Type" mean, once: the bucket an entry belongs in,
/// the title its section heading wears, and where the sections begin in a sorted
/// list.
///
/// Folders order first in Kind and Size groupings; in Date they land where their
/// own timestamp says, like their files.
///
/// Boundaries are whole days in the viewer's own zone, compared in UTC since
/// that's what modification times are stored in. Today/yesterday/previous 7 days/
/// previous 30 days/earlier this year, then one group per earlier year.
/// </summary>
public sealed class Grouper
{
    /// <summary>Far past any kind, size or year order, so it's free.</summary>
    private const int NoDate = int.MaxValue - 1;

    private readonly GroupBy _by;

    private readonly DateTime _today;

    private readonly DateTime _yesterday;

    private readonly DateTime _week;

    private readonly DateTime _month;

    private readonly DateTime _year;

    private readonly int _thisYear;

    /// <param name="nowLocal">"Now" in the viewer's zone.</param>
    public Grouper(GroupBy by, DateTime nowLocal)
    {
        _by = by;
        // The date is marked Local so ToUniversalTime converts from the viewer's zone even when
        // the caller passed an Unspecified time.
        DateTime today = DateTime.SpecifyKind(nowLocal.Date, DateTimeKind.Local);
        _today = today.ToUniversalTime();
        _yesterday = today.AddDays(-1).ToUniversalTime();
        // This boundary is seven local midnights back. If now is a Wednesday at 15:00, it is the
        // previous Wednesday at 00:00.
        _week = today.AddDays(-7).ToUniversalTime();
        _month = today.AddDays(-30).ToUniversalTime();
        _year = new DateTime(today.Year, 1, 1, 0, 0, 0, DateTimeKind.Local).ToUniversalTime();
        _thisYear = today.Year;
    }

    /// <summary>The bucket an entry files under — smaller shows first.</summary>
    public int OrderOf(FileItem item) => _by switch
    {
        GroupBy.Kind => item.IsDirectory ? (int)FileKind.Folder : (int)FileKinds.Of(item.FoldedExtension),
        GroupBy.Size => item.IsDirectory ? 0 : SizeOrder(item.Size),
        GroupBy.Date => DateOrder(item.ModifiedUtc),
        _ => 0,
    };

    /// <summary>
    /// The comparisons are strict, so exactly 16 KB counts as Tiny and exactly 1 MB as Small. Zero
    /// or negative sizes land in 7, "Empty".
    /// </summary>
    private static int SizeOrder(long size) => size switch
    {
        > 4L * 1024 * 1024 * 1024 => 1,
        > 1024 * 1024 * 1024 => 2,
        > 128 * 1024 * 1024 => 3,
        > 1024 * 1024 => 4,
        > 16 * 1024 => 5,
        > 0 => 6,
        _ => 7,
    };

    private int DateOrder(DateTime utc)
    {
        // Zero or garbage metadata gets its own group at the end.
        if (utc.Year < 1971)
        {
            return NoDate;
        }

        // Boundaries are tested newest first, so each bucket holds what is newer than its boundary
        // but not in a newer bucket. Future times count as Today.
        if (utc >= _today)
        {
            return 0;
        }
        if (utc >= _yesterday)
        {
            return 1;
        }
        if (utc >= _week)
        {
            return 2;
        }
        if (utc >= _month)
        {
            return 3;
        }
        if (utc >= _year)
        {
            return 4;
        }

        // One group per earlier year, most recent first.
        return 5 + Math.Max(0, _thisYear - 1 - utc.ToLocalTime().Year);
    }

    /// <summary>The heading a bucket wears.</summary>
    public string TitleOf(int order) => _by switch
    {
        GroupBy.Kind => order == 0 ? "Folders" : FileKinds.Title((FileKind)order),
        GroupBy.Size => order switch
        {
            0 => "Folders",
            1 => "Gigantic (over 4 GB)",
            2 => "Huge (1 GB to 4 GB)",
            3 => "Large (128 MB to 1 GB)",
            4 => "Medium (1 MB to 128 MB)",
            5 => "Small (16 KB to 1 MB)",
            6 => "Tiny (up to 16 KB)",
            _ => "Empty",
        },
        GroupBy.Date => order switch
        {
            0 => "Today",
            1 => "Yesterday",
            2 => "Previous 7 days",
            3 => "Previous 30 days",
            4 => "Earlier this year",
            NoDate => "No date",
            _ => (_thisYear - 1 - (order - 5)).ToString(CultureInfo.InvariantCulture),
        },
        _ => "",
    };

    /// <summary>
    /// The sections of a list that is already in this grouping's order. A
    /// consumer can tell whether the sections changed by comparing results.
    /// </summary>
    public IReadOnlyList<ItemGroup> Build(IReadOnlyList<FileItem> sorted)
    {
        // Items with equal orders must sit next to each other. Otherwise the same heading appears
        // as separate groups.
        var groups = new List<ItemGroup>();
        int start = -1;
        int order = 0;
        for (int i = 0; i < sorted.Count; i++)
        {
            // ".." belongs to no group.
            if (sorted[i].IsParentEntry)
            {
                // With ".." first, the first group starts at index 1. A ".." between items is
                // counted inside the group around it.
                continue;
            }

            if (start < 0 || OrderOf(sorted[i]) != order)
            {
                if (start >= 0)
                {
                    groups.Add(new ItemGroup(start, i - start, TitleOf(order)));
                }

                start = i;
                order = OrderOf(sorted[i]);
            }
        }

        if (start >= 0)
        {
            // The last group runs to the end of the list.
            groups.Add(new ItemGroup(start, sorted.Count - start, TitleOf(order)));
        }

        return groups;
    }
}
