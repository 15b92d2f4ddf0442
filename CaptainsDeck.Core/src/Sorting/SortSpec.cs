using CaptainsDeck.Core.Models;

namespace CaptainsDeck.Core.Sorting;

/// <summary>What the listing is ordered by, and the grouping that decides where the folders sit.</summary>
public readonly record struct SortSpec(
    SortColumn Column,
    bool Descending = false,
    GroupBy Group = GroupBy.None)
{
    /// <summary>By name, ascending, ungrouped.</summary>
    public static SortSpec Default => new(SortColumn.Name, false, GroupBy.None);

    /// <summary>Round-trips through parsing. Column then direction then group, colon-joined.</summary>
    public string Format() => $"{Column}:{(Descending ? "desc" : "asc")}"
        + (Group == GroupBy.None ? "" : $":{Group}");

    public static SortSpec? Parse(string? text)
    {
        // Null or empty text means no saved sort, and the caller picks the fallback.
        if (string.IsNullOrEmpty(text)) return null;
        var parts = text.Split(':');
        // TryParse also accepts numeric text, and IsDefined turns away numbers that name no
        // column.
        if (!Enum.TryParse<SortColumn>(parts[0], out var column) || !Enum.IsDefined(column)) return null;
        var group = parts.Length > 2
            && Enum.TryParse<GroupBy>(parts[2], out var g) && Enum.IsDefined(g) ? g : GroupBy.None;
        // Any direction other than exactly "desc" is ascending, and a missing or unknown group is
        // none. So "Size:desc:Kind" parses, while "Size:down" gives an ascending size sort.
        return new SortSpec(column, parts.Length > 1 && parts[1] == "desc", group);
    }

    /// <summary>
    /// A click on a header. The same column again flips the direction; a different one starts it
    /// where that column means going to: biggest first for size, newest first for the dates,
    /// ascending for the rest.
    /// </summary>
    public SortSpec Toggle(SortColumn column) => column == Column
        ? this with { Descending = !Descending }
        : this with { Column = column, Descending = column is SortColumn.Size
            or SortColumn.Modified or SortColumn.Created or SortColumn.Accessed };

    /// <summary>
    /// Each call builds a new comparer, which takes the current time for grouping when it is made.
    /// </summary>
    public IComparer<FileItem> CreateComparer() => new FileItemComparer(this);
}
