/*
 * Tests folder comparison, sync planning, line diff and merge, and git status parsing on small
 * inputs. F builds FileItems under "/x/" with times offset from one fixed base, so each test
 * varies only names, sizes and offsets. The PlanSync test builds real files in a temporary folder
 * and compares the plan as sorted "source>target" strings relative to that folder. The diff tests
 * trace rows, counts and hunks on inputs of a few lines.
 */
using CaptainsDeck.Core.Compare;
using CaptainsDeck.Core.Diff;
using CaptainsDeck.Core.Git;
using CaptainsDeck.Core.Models;

namespace CaptainsDeck.Tests.Core;

public class CompareDiffGitTests
{
    /// <summary>
    /// A fixed UTC base time that every timestamp in these tests is offset from.
    /// </summary>
    static readonly DateTime s_t = new(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Folders get the Directory attribute and files Normal.
    /// </summary>
    static FileItem F(string name, long size, DateTime t, bool dir = false)
        => new(name, "/x/" + name, dir, size, t, dir ? FileAttributes.Directory : FileAttributes.Normal);

    [Fact]
    public void FolderCompare_PairsByNameAndDropsTheParentRow()
    {
        // a.txt is 3 seconds newer on the left, past the tolerance; same.txt differs by only 1
        // second, within it.
        var left = new[] { FileItem.ParentEntry("/"), F("a.txt", 5, s_t.AddSeconds(3)), F("same.txt", 5, s_t), F("only.txt", 1, s_t), F("sub", 0, s_t, true) };
        // "A.TXT" pairs with "a.txt", so names match regardless of case; sub is newer on the right
        // yet expected Equal, so folder times don't decide the state.
        var right = new[] { F("A.TXT", 5, s_t), F("same.txt", 5, s_t.AddSeconds(1)), F("new.txt", 1, s_t), F("sub", 0, s_t.AddDays(1), true) };

        // Keys are lowercased so the casing of the paired name doesn't matter; the parent entry
        // doesn't appear in the expected result.
        var states = FolderCompare.Compare(left, right).ToDictionary(e => e.Name.ToLowerInvariant(), e => e.State);

        Assert.Equal(new Dictionary<string, CompareState>
        {
            ["a.txt"] = CompareState.LeftNewer, ["same.txt"] = CompareState.Equal, ["only.txt"] = CompareState.OnlyLeft,
            ["sub"] = CompareState.Equal, ["new.txt"] = CompareState.OnlyRight,
        }, states);
    }

    [Theory]
    [InlineData(2, 5, CompareState.Equal)]        // exactly the tolerance is not newer
    [InlineData(2, 6, CompareState.SizeDiffers)]
    [InlineData(3, 5, CompareState.LeftNewer)]
    [InlineData(-3, 5, CompareState.RightNewer)]
    public void FileState_HasATwoSecondTolerance(int leftAheadSeconds, long rightSize, CompareState expected)
        => Assert.Equal(expected, FolderCompare.FileState(5, s_t.AddSeconds(leftAheadSeconds), rightSize, s_t));

    [Theory]
    [InlineData(SyncDirection.LeftToRight, "L/newer.txt>R/newer.txt L/only.txt>R/only.txt L/tree>R/tree/ L/tree/x.txt>R/tree/x.txt")]
    [InlineData(SyncDirection.RightToLeft, "R/older.txt>L/older.txt R/right.txt>L/right.txt")]
    [InlineData(SyncDirection.Both, "L/newer.txt>R/newer.txt L/only.txt>R/only.txt R/older.txt>L/older.txt L/tree>R/tree/ L/tree/x.txt>R/tree/x.txt R/right.txt>L/right.txt")]
    public void PlanSync_CopiesNewerAndOneSidedByDirection(SyncDirection dir, string expected)
    {
        using var tmp = new TempDir();
        tmp.File("L/newer.txt", "new", s_t.AddMinutes(1));
        tmp.File("R/newer.txt", "old", s_t);
        tmp.File("L/older.txt", "old", s_t);
        tmp.File("R/older.txt", "new", s_t.AddMinutes(1));
        tmp.File("L/same.txt", "x", s_t);
        tmp.File("R/same.txt", "x", s_t);
        tmp.File("L/size.txt", "x", s_t);
        tmp.File("R/size.txt", "xy", s_t);
        // Files with only a name get default content and time, and have no partner on the other
        // side.
        tmp.File("L/only.txt");
        tmp.File("L/tree/x.txt");
        tmp.File("R/right.txt");
        // A file on one side and a folder on the other yield a conflict, never an action.
        tmp.File("L/clash");
        Directory.CreateDirectory(Path.Combine(tmp.Path, "R/clash"));

        // same.txt (same time, same size) gives neither an action nor a conflict.
        var (actions, conflicts) = FolderCompare.PlanSync(Path.Combine(tmp.Path, "L"), Path.Combine(tmp.Path, "R"), dir);

        string Rel(string p) => Path.GetRelativePath(tmp.Path, p);
        // Both sides are sorted, so the order of the planned actions doesn't matter.
        Assert.Equal(expected.Split(' ').Order(), actions.Select(a => Rel(a.Source) + ">" + Rel(a.Target) + (a.CreatesFolder ? "/" : "")).Order());
        Assert.Equal(new[] { "clash: file on one side, folder on the other", "size.txt: same time, different size" }, conflicts.Order());
    }

    [Fact]
    public void LineDiff_PairsEditsIntoHunksAndMergeTakesASidePerHunk()
    {
        // The input mixes CRLF, CR and LF line ends, and its trailing newline adds no empty last
        // line.
        var a = LineDiff.SplitLines("a\r\nb\rc\nd\n");
        // This side ends without a newline and still yields "e".
        var b = LineDiff.SplitLines("a\nx\nc\nd\ne");
        Assert.Equal(new[] { "a", "b", "c", "d" }, a);

        var diff = LineDiff.Compare(a, b);

        // b against x is one Changed row; the extra "e" is an Added row.
        Assert.Equal(new[] { DiffKind.Same, DiffKind.Changed, DiffKind.Same, DiffKind.Same, DiffKind.Added }, diff.Rows.Select(r => r.Kind));
        Assert.Equal((1, 0, 1, false), (diff.Added, diff.Removed, diff.Changed, diff.Approximate));
        // Hunks hold the row index where each hunk starts: row 1 for the change and row 4 for the
        // addition.
        Assert.Equal(new[] { 1, 4 }, diff.Hunks);
        Assert.Equal(5, diff.Rows[4].RightNo);

        // Hunk 0 takes the left "b" and hunk 1 takes the right "e", so both sides become a b c d
        // e.
        var (left, right) = LineMerge.Apply(diff, new Dictionary<int, MergeChoice> { [0] = MergeChoice.TakeLeft, [1] = MergeChoice.TakeRight });
        Assert.Equal(new[] { "a", "b", "c", "d", "e" }, left);
        Assert.Equal(new[] { "a", "b", "c", "d", "e" }, right);

        // Without a choice for any hunk, both sides stay as they were.
        var (keptLeft, keptRight) = LineMerge.Apply(diff, new Dictionary<int, MergeChoice>());
        Assert.Equal(a, keptLeft);
        Assert.Equal(b, keptRight);
    }

    [Fact]
    public void LineDiff_FindsTheShortestScriptAndFallsBackPastTheBudget()
    {
        // Myers must keep the common middle "c" rather than replacing everything.
        var exact = LineDiff.Compare(["a", "b", "c", "d"], ["x", "c", "y", "z"]);
        Assert.Contains(exact.Rows, r => r.Kind == DiffKind.Same && r.LeftText == "c");
        Assert.False(exact.Approximate);

        // With a budget of one edit the search gives up, the result is marked Approximate, and all
        // four rows come out Changed.
        var rough = LineDiff.Compare(["a", "b", "c", "d"], ["x", "c", "y", "z"], maxEdits: 1);
        Assert.True(rough.Approximate);
        Assert.Equal(4, rough.Changed);

        // All whitespace is ignored, not just collapsed, so "a  b" equals "ab".
        Assert.True(LineDiff.Compare(["a  b"], ["ab"], ignoreWhitespace: true).Identical);
    }

    [Fact]
    public void GitStatus_ParsesPorcelainV2AndMarksRows()
    {
        // Records are separated by NUL. A rename record carries its original path as the next NUL
        // field, and paths keep their spaces.
        const string z = "# branch.oid 0123\0# branch.head main\0# branch.ab +2 -1\0"
            + "1 .M N... 100644 100644 100644 h1 h2 src/a/b c.cs\0"
            + "2 R. N... 100644 100644 100644 h1 h2 R100 new.txt\0old.txt\0"
            + "u UU N... 100644 100644 100644 100644 h1 h2 h3 conf.txt\0"
            + "? tmp dir/\0! bin/\0";

        var s = GitRepoStatus.Parse("/repo", z);

        // "+2 -1" reads as 2 ahead and 1 behind.
        Assert.Equal(("main", 2, 1), (s.Branch, s.Ahead, s.Behind));
        Assert.Equal(GitMark.Modified, s.MarkFor("src/a", "b c.cs", false));
        // A folder holding a changed file gets that file's mark.
        Assert.Equal(GitMark.Modified, s.MarkFor("", "src", true));
        Assert.Equal("old.txt", s.Changes.Single(c => c.Path == "new.txt").OriginalPath);
        Assert.Equal(GitMark.Renamed, s.MarkFor("", "new.txt", false));
        Assert.Equal(GitMark.Conflict, s.MarkFor("", "conf.txt", false));
        // An untracked folder "tmp dir/" marks everything beneath it.
        Assert.Equal(GitMark.Untracked, s.MarkFor("tmp dir/deep", "f.txt", false));
        Assert.Equal(GitMark.Ignored, s.MarkFor("", "bin", true));
        Assert.Equal(GitMark.None, s.MarkFor("", "clean.txt", false));
        Assert.Equal('!', GitMarks.Badge(s.MarkFor("", "conf.txt", false)));
        // Five records follow the headers (modified, renamed, conflict, untracked, ignored), and
        // all five count as changed.
        Assert.Equal("main ↑2 ↓1 · 5 changed", s.Describe());
    }

    [Theory]
    [InlineData("1 AD N... 100644 100644 000000 h1 h2 f", GitMark.Added)]
    [InlineData("1 .D N... 100644 100644 000000 h1 h2 f", GitMark.Deleted)]
    public void GitStatus_ReadsTheXyPair(string record, GitMark expected)
        => Assert.Equal(expected, GitRepoStatus.Parse("/r", record + "\0").MarkFor("", "f", false));
}
