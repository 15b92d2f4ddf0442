/*
 * Drives one pane tab through a real temporary folder tree and packs a folder into three archive
 * formats that are read back through the provider registry. The tab tests go in order, each step
 * building on the tab's path, history, cursor and sort left by the one before. The static sort
 * hooks on PaneTab are set before the first navigation and reset in the finally block, because
 * they outlive the test. The archive test writes each format and reopens it through the browse
 * path the registry resolves.
 */
using System.IO.Compression;
using CaptainsDeck.Core.Packing;
using CaptainsDeck.Core.Panes;
using CaptainsDeck.Core.Sorting;
using CaptainsDeck.Providers;
using CaptainsDeck.Providers.Archives;

namespace CaptainsDeck.Tests.CoreApp;

public class PaneTabTests
{
    [Fact]
    public async Task A_tab_browses_a_local_tree()
    {
        using var dir = new TempDir();
        dir.File("b/x.txt", "12345");
        dir.File("b/y.txt");
        dir.File("c.txt", "123");
        dir.File(".hidden");
        Directory.CreateDirectory(dir.Path("a"));
        // The tab lists through the default provider registry, the same one the app builds, so
        // local paths resolve to the local provider.
        var tab = new PaneTab(ProvidersInfo.CreateDefaultRegistry());
        string[] Names() => tab.Model.Items.Select(i => i.Name).ToArray();
        var remembered = new Dictionary<string, SortSpec>();
        // FolderSorted and SortForFolder are static, so a per-folder sort chosen here is stored in
        // this test's dictionary and later handed back on return to that folder.
        PaneTab.FolderSorted = (path, sort) => remembered[path] = sort;
        PaneTab.SortForFolder = path => remembered.TryGetValue(path, out var s) ? s : null;
        try
        {
            await tab.NavigateAsync(dir.Root);
            Assert.Null(tab.LastError);
            // Folders sort before files, the parent row comes first, and .hidden stays out until
            // hidden files are shown.
            Assert.Equal(["..", "a", "b", "c.txt"], Names());
            Assert.True(tab.Model.Items[0].IsParentEntry);

            // The second argument names the row the cursor should land on once the listing
            // arrives.
            await tab.NavigateAsync(dir.Path("b"), "y.txt");
            Assert.Equal("y.txt", tab.Model.CursorItem?.Name);
            await tab.GoUpAsync();
            // Going up puts the cursor on the folder just left, here b.
            Assert.Equal((dir.Root, "b"), (tab.Path, tab.Model.CursorItem?.Name));
            await tab.GoBackAsync();
            Assert.Equal(dir.Path("b"), tab.Path);
            await tab.GoForwardAsync();
            Assert.Equal(dir.Root, tab.Path);

            // The cursor stays on its entry when rows appear before it, and near its place when it goes.
            tab.Model.SetCursor(3);
            dir.File("a0.txt");
            await tab.RefreshAsync();
            Assert.Equal("c.txt", tab.Model.CursorItem?.Name);
            File.Delete(dir.Path("c.txt"));
            // With c.txt gone, the remembered index 4 is past the end of [.., a, b, a0.txt], so
            // the cursor settles on the nearest row left, a0.txt at index 3.
            await tab.RefreshAsync(null, 4);
            Assert.Equal("a0.txt", tab.Model.CursorItem?.Name);

            await tab.SetSortAsync(new SortSpec(SortColumn.Name, Descending: true));
            // Descending by name still keeps the parent row on top and folders ahead of files.
            Assert.Equal(["..", "b", "a", "a0.txt"], Names());
            await tab.NavigateAsync(dir.Path("b"));
            await tab.SetSortAsync(SortSpec.Default);
            Assert.Equal(["..", "x.txt", "y.txt"], Names());
            await tab.GoUpAsync();
            Assert.Equal(["..", "b", "a", "a0.txt"], Names());    // the folder's own sort came back

            // Sizes are keyed by row name; the next refresh shows 99 on folder b as a folder size.
            tab.SetFolderSizes(new() { ["b"] = 99 });
            await tab.RefreshAsync();
            Assert.Contains(tab.Model.Items, i => i.Name == "b" && i.HasFolderSize && i.Size == 99);

            await tab.SetShowHiddenAsync(true);
            Assert.Contains(".hidden", Names());

            // A missing folder still becomes the tab's path, with the error kept and only the
            // parent row listed.
            await tab.NavigateAsync(dir.Path("gone"));
            Assert.NotNull(tab.LastError);
            Assert.Equal(dir.Path("gone"), tab.Path);
            Assert.Equal([".."], Names());
        }
        finally { PaneTab.FolderSorted = null; PaneTab.SortForFolder = null; }
    }
}

public class ArchiveWriterTests
{
    [Fact]
    public void Pack_a_folder_as_zip_tar_and_tar_gz_and_read_each_back()
    {
        using var dir = new TempDir();
        dir.File("proj/docs/s.txt", "inside");
        dir.File("proj/top.txt", "top");
        Directory.CreateDirectory(dir.Path("proj", "empty"));
        var registry = ProvidersInfo.CreateDefaultRegistry();

        foreach (var name in new[] { "p.zip", "p.tar", "p.tar.gz" })
        {
            string target = dir.Path(name);
            // FormatFor picks the format from the target's extension and gives null for one it
            // cannot write, as p.rar shows below.
            var format = ArchiveWriter.FormatFor(target)!.Value;
            var written = ArchiveWriter.Write(format, [dir.Path("proj")], target, CompressionLevel.Fastest, null, null, 5);
            Assert.Contains("proj/docs/s.txt", written);

            // BrowsePath ends in a separator, so entry paths are built by appending the entry
            // name.
            string root = Archives.BrowsePath(target)!;
            var provider = registry.Resolve(root);
            Assert.Equal(["proj"], provider.List(root, default).Select(i => i.Name));
            // The empty folder survives in every format, so an archive keeps folders that hold no
            // files.
            Assert.Equal(["docs", "empty", "top.txt"], provider.List(root + "proj", default).Select(i => i.Name).Order());
            string outDir = dir.Path("out-" + name);
            ((ArchiveProviderBase)provider).Extract([root + "proj"], outDir);
            Assert.Equal("inside", File.ReadAllText(Path.Combine(outDir, "proj", "docs", "s.txt")));
        }
        Assert.Null(ArchiveWriter.FormatFor(dir.Path("p.rar")));
        // No file with the .cd-partial suffix is left in the folder after all three writes.
        Assert.Empty(Directory.GetFiles(dir.Root, "*.cd-partial"));
    }
}
