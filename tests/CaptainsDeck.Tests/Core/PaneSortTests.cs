using CaptainsDeck.Core.Models;
using CaptainsDeck.Core.Panes;
using CaptainsDeck.Core.Sorting;

namespace CaptainsDeck.Tests.Core;

public class PaneSortTests
{
    static readonly DateTime s_t = new(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc);

    static FileItem F(string name, long size = 0, bool dir = false, bool hidden = false)
        => new(name, "/p/" + name, dir, size, s_t, dir ? FileAttributes.Directory : FileAttributes.Normal, hidden);

    static FileListModel Model(out FileItem[] raw)
    {
        raw = [F("file10.txt", 100), F("b.log", 7), FileItem.ParentEntry("/"), F("Docs", 0, true), F("file9.txt", 50), F(".secret", 1, hidden: true)];
        var m = new FileListModel();
        m.SetItems(raw);
        return m;
    }

    static string Names(FileListModel m) => string.Join(" ", m.Items.Select(i => i.Name));

    [Fact]
    public void ListModel_SortsFiltersMarksAndFindsByTypeAhead()
    {
        var m = Model(out _);
        Assert.Equal(".. Docs b.log file9.txt file10.txt", Names(m));

        m.SetCursor(3);
        m.SetSort(SortSpec.Default.Toggle(SortColumn.Size));
        Assert.Equal(".. Docs file10.txt file9.txt b.log", Names(m));
        Assert.Equal("file9.txt", m.CursorItem!.Name);

        m.SetFilter("*.TXT");
        Assert.Equal(".. file10.txt file9.txt", Names(m));
        m.MarkAll();
        Assert.Equal((2, 150L), (m.MarkedCount, m.MarkedBytes));
        m.SetFilter("file1");                          // marks the filter hides are dropped
        Assert.Equal((1, 100L), (m.MarkedCount, m.MarkedBytes));
        Assert.Equal("file10.txt", Assert.Single(m.GetOperationTargets()).Name);

        m.SetFilter(null);
        Assert.Equal(2, m.FindTypeAhead("fi", 0));     // prefix first, ring from the start
        Assert.Equal(3, m.FindTypeAhead("fi", 3));
        Assert.Equal(4, m.FindTypeAhead("LOG", 0));    // then anywhere in the name
        Assert.Equal(-1, m.FindTypeAhead("zz", 0));
    }

    [Fact]
    public void ListModel_MarksByCrossingAndInVisualMode()
    {
        var m = Model(out _);
        m.SetCursor(0);
        m.SetCursor(3, mark: true);                    // ".." is passed over but never marked
        Assert.Equal(new[] { "b.log", "Docs" }, m.Marked.Select(i => i.Name).Order());
        Assert.Equal(7, m.MarkedBytes);                // folders add no bytes

        m.ClearMarks();
        m.ToggleVisualMode();
        m.MoveCursor(1);
        Assert.Equal(new[] { "file10.txt", "file9.txt" }, m.Marked.Select(i => i.Name).Order());
        m.MoveCursor(-1);
        Assert.Equal("file9.txt", Assert.Single(m.Marked).Name);
    }

    [Fact]
    public void ListModel_ReplacingAMarkedFolderLeavesMarkedBytesAlone()
    {
        var m = Model(out var raw);
        m.SetMark(1, true);
        var measured = new FileItem("Docs", "/p/Docs", true, 4096, s_t, FileAttributes.Directory) { HasFolderSize = true };

        Assert.Equal(1, m.ReplaceItems(new Dictionary<string, FileItem> { ["Docs"] = measured }));
        Assert.True(m.IsMarked(measured));
        m.SetMark(1, false);
        Assert.Equal((0, 0L), (m.MarkedCount, m.MarkedBytes));
    }

    [Fact]
    public void NaturalComparer_OrdersNumbersByValueThenCaseAndZeros()
    {
        string[] names = ["a10", "a9", "a009", "A9", "a"];
        Array.Sort(names, NaturalComparer.Instance);
        Assert.Equal(new[] { "a", "A9", "a9", "a009", "a10" }, names);
    }

    [Fact]
    public void FileItemComparer_KeepsParentFirstAndPlacesFolders()
    {
        var items = new[] { F("b.txt", 1), F("Docs", 0, true), FileItem.ParentEntry("/"), F("a.txt", 9) };
        Array.Sort(items, new FileItemComparer(new SortSpec(SortColumn.Size, Descending: true), FolderPlacement.Last));
        Assert.Equal(new[] { "..", "a.txt", "b.txt", "Docs" }, items.Select(i => i.Name));
    }

    [Fact]
    public void ListModel_GroupsByKindAndLaysOutHeadings()
    {
        var m = Model(out var raw);
        m.SetItems([.. raw, F("photo.png", 3)]);
        m.SetSort(new SortSpec(SortColumn.Name, Group: GroupBy.Kind));

        Assert.Equal(".. Docs photo.png b.log file9.txt file10.txt", Names(m));
        Assert.Equal(new[] { (1, 1, "Folders"), (2, 1, "Images"), (3, 3, "Documents") },
            m.Layout.Groups.Select(g => (g.Start, g.Count, g.Title)));
        Assert.Equal(9, m.Layout.RowCount(m.Count));
        Assert.Equal(0, m.Layout.ItemAtRow(0, out _));  // ".." sits above every heading
        Assert.Equal(-1, m.Layout.ItemAtRow(5, out int heading));
        Assert.Equal(2, heading);
        Assert.Equal(3, m.Layout.FirstItemFromRow(5));
        Assert.Equal(8, m.Layout.RowOfItem(5));
    }

    [Fact]
    public void Grouper_FilesDatesIntoDayAndYearBuckets()
    {
        var now = new DateTime(2025, 6, 15, 12, 0, 0);
        var g = new Grouper(GroupBy.Date, now);
        string Title(DateTime local) => g.TitleOf(g.OrderOf(new FileItem("f", "/f", false, 1,
            local.Year < 1971 ? local : DateTime.SpecifyKind(local, DateTimeKind.Local).ToUniversalTime(), FileAttributes.Normal)));

        Assert.Equal("Today", Title(now.Date.AddHours(1)));
        Assert.Equal("Yesterday", Title(now.Date.AddMinutes(-1)));
        Assert.Equal("Previous 7 days", Title(now.AddDays(-3)));
        Assert.Equal("Previous 30 days", Title(now.AddDays(-20)));
        Assert.Equal("Earlier this year", Title(new DateTime(2025, 2, 1)));
        Assert.Equal("2023", Title(new DateTime(2023, 5, 1)));
        Assert.Equal("No date", Title(DateTime.MinValue));
    }

    [Theory]
    [InlineData("Size:desc:Kind", SortColumn.Size, true, GroupBy.Kind, "Size:desc:Kind")]
    [InlineData("Modified", SortColumn.Modified, false, GroupBy.None, "Modified:asc")]
    [InlineData("Name:down:Nope", SortColumn.Name, false, GroupBy.None, "Name:asc")]
    public void SortSpec_ParsesAndFormats(string text, SortColumn column, bool desc, GroupBy group, string formatted)
    {
        var spec = SortSpec.Parse(text);
        Assert.Equal(new SortSpec(column, desc, group), spec);
        Assert.Equal(formatted, spec!.Value.Format());
    }

    [Theory]
    [InlineData("")]
    [InlineData("99:desc")]
    [InlineData("Colour")]
    public void SortSpec_RejectsUnknownColumns(string text) => Assert.Null(SortSpec.Parse(text));

    [Fact]
    public void SortSpec_ToggleStartsDatesDescendingAndFlipsTheSameColumn()
    {
        var modified = SortSpec.Default.Toggle(SortColumn.Modified);
        Assert.True(modified.Descending);
        Assert.False(modified.Toggle(SortColumn.Modified).Descending);
        Assert.False(modified.Toggle(SortColumn.Extension).Descending);
    }
}
