using CaptainsDeck.Core.Models;

namespace CaptainsDeck.Core.Sorting;

/// <summary>
/// The listing's comparator: group first (<see cref="Grouper"/>), and within a group the main sort
/// column, then the name as it always breaks a tie.
///
/// Directions are what someone reading a sorted listing sees: a descending size list has the
/// biggest file at the top, the newest first in the dates, and Z-A in the names. For size, the
/// dates and the extension the name tie break stays A-Z either way; for kind and attributes it
/// follows the direction.
///
/// The comparison ends on the full path, so two entries with distinct paths never come out equal
/// and the order is the same however the runtime sorts.
/// </summary>
public sealed class FileItemComparer(
    SortSpec spec,
    FolderPlacement? folders = null,
    DateTime? now = null) : IComparer<FileItem>
{
    /// <summary>
    /// The time is taken once here, so every comparison in one sort groups against the same
    /// instant. A time read per call could move an item across a group boundary during the sort and
    /// make the order inconsistent.
    /// </summary>
    private readonly Grouper? _grouper = spec.Group == GroupBy.None
        ? null
        : new Grouper(spec.Group, now ?? DateTime.Now);

    /// <summary>
    /// With no placement of its own, the comparer reads the shared setting on every comparison.
    /// </summary>
    private FolderPlacement Placement => folders ?? Folders;

    /// <summary>Where folders gather when a comparer is not given its own placement.</summary>
    public static FolderPlacement Folders { get; set; } = FolderPlacement.First;

    public int Compare(FileItem? x, FileItem? y)
    {
        if (ReferenceEquals(x, y)) return 0; // and null comes back equal to null
        if (x is null) return -1;
        if (y is null) return 1;

        // "..", always on top, ahead of any group.
        if (x.IsParentEntry != y.IsParentEntry) return x.IsParentEntry ? -1 : 1;

        int ord;

        // Grouping comes before everything; the order between groups does not follow the
        // direction, only the order inside them does.
        if (_grouper is not null)
        {
            int gx = _grouper.OrderOf(x), gy = _grouper.OrderOf(y);
            // Groups stay ascending even when the sort is descending.
            if (gx != gy) return gx.CompareTo(gy);
        }

        // Folders pulled out of the mix, first or last by placement.
        if ((x.IsDirectory != y.IsDirectory) && Placement != FolderPlacement.Mixed)
            return (x.IsDirectory ? -1 : 1) * (Placement == FolderPlacement.Last ? -1 : 1);

        // Two folders by extension, or by size with neither measured, order by name alone.
        if (x.IsDirectory && y.IsDirectory && (spec.Column == SortColumn.Extension
            || spec.Column == SortColumn.Size && !x.HasFolderSize && !y.HasFolderSize))
            return CompareNames(x, y);

        // Name, and Kind when a folder is involved, give 0 and fall through to the name. Attribute
        // weights add: read-only plus archive is 9, which sorts above hidden, system and archive
        // at 7.
        int main = spec.Column switch
        {
            SortColumn.Extension => NaturalComparer.CompareFolded(x.FoldedExtension, y.FoldedExtension),
            SortColumn.Size => x.Size.CompareTo(y.Size),
            SortColumn.Modified => x.ModifiedUtc.CompareTo(y.ModifiedUtc),
            SortColumn.Created => x.CreatedUtc.CompareTo(y.CreatedUtc),
            SortColumn.Accessed => x.AccessedUtc.CompareTo(y.AccessedUtc),
            // Only files have a kind; equal kinds tie-break on the folded extension text.
            SortColumn.Kind when !x.IsDirectory && !y.IsDirectory
                => ((int)FileKinds.Of(x.FoldedExtension)).CompareTo((int)FileKinds.Of(y.FoldedExtension)) is { } tie && tie != 0
                    ? tie : NaturalComparer.CompareFolded(x.FoldedExtension, y.FoldedExtension),
            SortColumn.Attributes => AttributeOrder(x).CompareTo(AttributeOrder(y)),
            _ => 0,
        };
        // Only the main result is negated; the parent entry, groups and folder placement above
        // have already returned.
        if (spec.Descending) main = -main;
        if (main != 0) return main;
        // The name tie break follows the direction only for Name, Kind and Attributes.
        ord = CompareNames(x, y);
        if ((spec.Column is SortColumn.Name or SortColumn.Kind or SortColumn.Attributes) && spec.Descending)
            ord = -ord;
        return ord;
    }

    // Read-only weighs most, then hidden, then system, then archive.
    private static int AttributeOrder(FileItem i)
        => ((i.Attributes & FileAttributes.ReadOnly) != 0 ? 8 : 0)
            | ((i.Attributes & FileAttributes.Hidden) != 0 ? 4 : 0)
            | ((i.Attributes & FileAttributes.System) != 0 ? 2 : 0)
            | ((i.Attributes & FileAttributes.Archive) != 0 ? 1 : 0);

    // Digit runs read as numbers, so "10" comes after "9" where ordinal order would not.
    // After the fold: "file2" before "FILE10".
    private static int CompareNames(FileItem x, FileItem y)
    {
        // This ties for names equal up to case or leading zeros, such as "a007" and "A7".
        int ord = NaturalComparer.CompareFolded(x.FoldedName, y.FoldedName);
        if (ord != 0) return ord;
        // Then the original name, for what the folded text does not settle, and last the full path.
        ord = NaturalComparer.Compare(x.Name.AsSpan(), y.Name.AsSpan());
        // The ordinal path comparison gives 0 only for identical paths, so paths that differ only
        // in case still order.
        return ord != 0 ? ord : string.CompareOrdinal(x.FullPath, y.FullPath);
    }
}
