using System.Diagnostics;
using CaptainsDeck.Core.Git;
using CaptainsDeck.Core.Rename;

namespace CaptainsDeck.Tests.CoreApp;

public class GitServiceTests
{
    [Fact]
    public async Task Status_of_a_repository_made_with_the_git_cli()
    {
        Assert.NotNull(GitService.GitExe);
        using var dir = new TempDir();
        Git(dir.Root, "init", "-q", "-b", "main");
        dir.File("a.txt", "one");
        dir.File("src/b.txt", "two");
        Git(dir.Root, "add", "-A");
        Git(dir.Root, "-c", "user.name=t", "-c", "user.email=t@t", "commit", "-q", "-m", "first");
        dir.File("a.txt", "changed");
        dir.File("src/new file.txt", "new");

        string? root = GitService.FindRoot(dir.Path("src"));
        Assert.Equal(dir.Root, root);

        var status = await GitService.GetAsync(root!, untracked: true);
        Assert.NotNull(status);
        Assert.Equal("main", status.Branch);
        Assert.Contains(status.Changes, c => c.Path == "a.txt" && c.HasUnstaged && !c.HasStaged);
        Assert.Contains(status.Changes, c => c.Path == "src/new file.txt" && c.IsUntracked);
        Assert.Equal(GitMark.Untracked, status.MarkFor("src", "new file.txt", false));

        var (code, _, _) = await GitService.RunGitAsync(root!, ["add", "--", "a.txt"]);
        Assert.Equal(0, code);
        Assert.Contains((await GitService.GetAsync(root!, false))!.Changes, c => c.Path == "a.txt" && c.HasStaged);
        var (bad, _, err) = await GitService.RunGitAsync(root!, ["show", "HEAD:missing.txt"]);
        Assert.NotEqual(0, bad);
        Assert.NotEmpty(err);
    }

    private static void Git(string dir, params string[] args)
    {
        var psi = new ProcessStartInfo("git") { WorkingDirectory = dir, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, p.StandardError.ReadToEnd());
    }
}

public class BatchRenamerTests
{
    [Fact]
    public void Preview_and_apply_with_a_counter_a_regex_and_collisions()
    {
        using var dir = new TempDir();
        var when = new DateTime(2024, 5, 6, 7, 8, 9);
        var items = new[] { "IMG_0001.JPG", "IMG_0002.JPG", "notes.txt" }
            .Select(n => new RenameSource(dir.File(n), false, when)).ToList();
        dir.File("holiday-03.jpg");    // outside the batch: notes.txt would land on it
        bool Exists(string p) => File.Exists(p) || Directory.Exists(p);

        var rules = new RenameRules
        {
            NameMask = "[N]-[C]", ExtMask = "[E]", Find = @"^img_\d+", Replace = "holiday",
            UseRegex = true, Case = RenameCase.Lower, CounterDigits = 2,
        };
        var plan = BatchRenamer.Preview(items, rules, Exists);
        Assert.Equal(["holiday-01.jpg", "holiday-02.jpg", "notes-03.txt"], plan.Select(p => p.NewName));
        Assert.All(plan, p => Assert.True(p.Changes));

        // Without the find, all three IMG names become equal and notes takes a name already there.
        var clash = BatchRenamer.Preview(items, rules with { NameMask = "holiday", ExtMask = "jpg", Find = "" }, Exists);
        Assert.Null(clash[0].Problem);
        Assert.NotNull(clash[1].Problem);
        Assert.NotNull(clash[2].Problem);
        Assert.NotNull(BatchRenamer.Preview(items, rules with { Find = "(" }, Exists)[0].Problem);
        Assert.NotNull(BatchRenamer.Preview(items, rules with { NameMask = "", ExtMask = "", Find = "" }, Exists)[0].Problem);

        var (done, errors) = BatchRenamer.Apply(plan, (from, to, isDir) => { File.Move(from, to); return to; });
        Assert.Equal(3, done);
        Assert.Empty(errors);
        Assert.True(File.Exists(dir.Path("holiday-02.jpg")));
        Assert.False(File.Exists(dir.Path("IMG_0001.JPG")));
    }

    [Fact]
    public void A_chain_of_renames_goes_in_the_order_that_frees_each_name()
    {
        using var dir = new TempDir();
        var items = new[] { "f1.txt", "f2.txt" }.Select(n => new RenameSource(dir.File(n, n), false, DateTime.Now)).ToList();
        var plan = BatchRenamer.Preview(items, new RenameRules { NameMask = "f[C]", CounterStart = 2 },
            p => File.Exists(p));
        Assert.All(plan, p => Assert.True(p.Changes));   // f2 is taken only by an item that moves on

        var (done, errors) = BatchRenamer.Apply(plan, (from, to, isDir) => { File.Move(from, to); return to; });
        Assert.Equal(2, done);
        Assert.Empty(errors);
        Assert.Equal("f1.txt", File.ReadAllText(dir.Path("f2.txt")));
        Assert.Equal("f2.txt", File.ReadAllText(dir.Path("f3.txt")));
    }
}
