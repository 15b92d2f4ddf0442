using System.Collections.Concurrent;
using CaptainsDeck.Core.Search;

namespace CaptainsDeck.Tests.Core;

public class SearchTests
{
    /// <summary>A tree with a root .gitignore, a nested .cdignore and a binary file that holds the search text.</summary>
    static TempDir Tree()
    {
        var tmp = new TempDir();
        tmp.File(".gitignore", "# build output\n*.log\n!keep.log\nbuild/\n/top.txt\n");
        tmp.File("a.txt", "say hello world\n");
        tmp.File("top.txt", "hello");
        tmp.File("b.log", "hello");
        tmp.File("keep.log", "line one\nHello again\n");
        tmp.File("build/c.txt", "hello");
        tmp.File("src/top.txt", "nothing");
        tmp.File("src/.cdignore", "secret.*\n");
        tmp.File("src/secret.txt", "hello");
        tmp.File("src/e.txt", "HELLO there");
        File.WriteAllBytes(Path.Combine(tmp.Path, "src/blob.bin"), [.. "hello"u8, 0, 0, 1, 2, 0, 7]);
        return tmp;
    }

    static async Task<List<string>> Find(TempDir tmp, SearchOptions o)
    {
        var hits = new ConcurrentBag<string>();
        await FileSearch.RunAsync(o with { Root = tmp.Path },
            h => hits.Add(Path.GetRelativePath(tmp.Path, h.Item.FullPath) + (h.Line > 0 ? ":" + h.Line : "")), _ => { }, CancellationToken.None);
        return [.. hits.Order()];
    }

    [Fact]
    public async Task FindByName_HonoursIgnoreFilesUnlessToldNot()
    {
        using var tmp = Tree();
        Assert.Equal(new[] { "a.txt", "src/e.txt", "src/top.txt" }, await Find(tmp, new SearchOptions { Names = "*.txt" }));
        Assert.Equal(new[] { "a.txt", "build/c.txt", "src/e.txt", "src/secret.txt", "src/top.txt", "top.txt" },
            await Find(tmp, new SearchOptions { Names = "*.txt", RespectIgnoreFiles = false }));
        Assert.Equal(new[] { "keep.log" }, await Find(tmp, new SearchOptions { Names = "*.log" }));
    }

    [Fact]
    public async Task FindByContent_ReportsTheFirstMatchingLineAndSkipsBinaries()
    {
        using var tmp = Tree();
        Assert.Equal(new[] { "a.txt:1", "keep.log:2", "src/e.txt:1" }, await Find(tmp, new SearchOptions { Text = "hello" }));
        Assert.Equal(new[] { "a.txt:1" }, await Find(tmp, new SearchOptions { Text = "hello", MatchCase = true }));
        Assert.Equal(new[] { "keep.log:2", "src/e.txt:1" }, await Find(tmp, new SearchOptions { Text = "^h.*(again|there)$", Regex = true }));
    }

    [Theory]
    [InlineData("*.cs;!*.g.cs", "a.g.cs", false)]
    [InlineData("*.cs;!*.g.cs", "A.CS", true)]
    [InlineData("read", "README.md", true)]
    [InlineData("!*.tmp", "x.tmp", false)]
    public void NameMatcher_IncludesAndExcludes(string names, string name, bool expected)
        => Assert.Equal(expected, FileSearch.NameMatcher(names)(name));

    [Theory]
    [InlineData("doc/*.md", "doc/a.md", true)]
    [InlineData("doc/*.md", "x/doc/a.md", false)]     // a middle slash anchors to the folder
    [InlineData("**/gen/*.cs", "a/b/gen/x.cs", true)]
    [InlineData("[ab].txt", "sub/b.txt", true)]
    [InlineData("[!ab].txt", "c.txt", true)]
    [InlineData("*.txt", "..x.txt", true)]
    [InlineData("out/", "out", false)]                  // folders only; "out" is a file here
    public void IgnoreRules_FollowGitignoreSyntax(string pattern, string relative, bool ignored)
    {
        using var tmp = new TempDir();
        tmp.File(".cdignore", pattern + "\n");
        var rules = IgnoreRules.Load(tmp.Path)!;
        Assert.Equal(ignored, IgnoreRules.IsIgnored([rules], Path.Combine(tmp.Path, relative), false));
    }

    [Fact]
    public void FileIndex_SkipsBuildFoldersAndRanksFuzzyMatches()
    {
        using var tmp = new TempDir();
        tmp.File("src/MainWindow.xaml.cs");
        tmp.File("src/Main.cs");
        tmp.File("docs/deep/more/main.md");
        tmp.File("node_modules/x/main.js");
        tmp.File("obj/main.g.cs");
        var index = new FileIndex(tmp.Path);

        index.Build(CancellationToken.None);

        char sep = Path.DirectorySeparatorChar;
        var entries = index.Snapshot();
        Assert.True(index.IsComplete);
        Assert.Contains("src" + sep, entries);
        Assert.DoesNotContain(entries, e => e.StartsWith("node_modules") || e.StartsWith("obj"));
        var hits = FileIndex.Search(entries, "main", 10, CancellationToken.None);
        Assert.Equal("src" + sep + "Main.cs", hits[0]);
        Assert.Equal("src" + sep + "MainWindow.xaml.cs", FileIndex.Search(entries, "mwx", 10, CancellationToken.None)[0]);
        Assert.Equal(new[] { "docs" + sep + "deep" + sep + "more" + sep + "main.md" }, FileIndex.Search(entries, "docs/main", 10, CancellationToken.None));
    }

    [Fact]
    public void FuzzyMatcher_RanksPrefixThenWordStartThenScattered()
    {
        string[] names = ["xbyaxr", "foo_bar", "barfoo", "fbq", "abar"];
        Assert.Equal(new[] { "barfoo", "foo_bar", "abar", "xbyaxr" }, FuzzyMatcher.Rank(names, "bar", s => s));
        Assert.Equal(new[] { "foo_bar", "barfoo" }, FuzzyMatcher.Rank(names, "foo bar", s => s));
    }
}
