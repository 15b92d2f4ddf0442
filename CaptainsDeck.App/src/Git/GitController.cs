/*
 * Runs Git against the repository that holds the active tab's local folder, through GitService,
 * then re-reads status and the file panes. ShowAsync and CursorActionsAsync each set _root first.
 * The private actions they hand out read that stored root, so they rely on one of those two having
 * run. Stage, revert and commit go through Git, which reports a nonzero exit code in a dialog and
 * then returns fresh status for the panel to redraw. Diffs are written to a temporary folder and
 * opened in the diff viewer, which can reopen the panel when it closes.
 */
using CaptainsDeck.App.Controls;
using CaptainsDeck.Core.Git;
using CaptainsDeck.Core.Licensing;
using CaptainsDeck.Core.Models;

namespace CaptainsDeck.App.Git;

/// <summary>
/// Git integration: a panel to stage, diff, commit, push, pull and revert changes, and a
/// menu of Git actions for the item under the cursor.
/// </summary>
public sealed class GitController
{
    private readonly MainWindow _w;
    /// <summary>
    /// Repository root for the current operation. Every private action reads it with ! and gets no
    /// root of its own.
    /// </summary>
    private string? _root;

    public GitController(MainWindow window) => _w = window;

    public async Task ShowAsync()
    {
        if (!_w.License.Require(ProFeature.Git)) return;

        var pane = _w.ActivePane;
        // With no active tab, or a provider that gives no local path, dir is null and the user
        // sees the not-in-a-repository hint.
        string? dir = pane.ActiveTab?.Provider.GetLocalPath(pane.ActiveTab!.Path);
        _root = dir is null ? null : GitService.FindRoot(dir);
        if (_root is null)
        {
            pane.ShowHint("Not in a Git repository", false);
            return;
        }
        if (GitService.GitExe is null)
        {
            pane.ShowHint("Git for Windows isn't installed", false);
            return;
        }

        var status = await GitService.GetAsync(_root, true);
        if (status is null)
        {
            pane.ShowHint("git status failed", false);
            return;
        }
        // The panel gets the action callbacks plus the first status. Once it closes, both panes
        // are re-read so their listings match the repository.
        await _w.Dialogs.ShowGitPanelAsync(new DialogHost.GitPanelBox.Actions(
            Stage, StageAll, DiffAsync, Revert, Commit, Refresh, Reveal, PullPush), status);
        await RefreshPanesAsync();
    }

    /// <summary>
    /// The Git menu for the cursor item: stage and unstage this change, open its diff,
    /// or discard it. Works on a file or a folder; for everything else — commit, push,
    /// pull, the whole list — it offers the panel.
    /// </summary>
    public async Task CursorActionsAsync()
    {
        if (!_w.License.Require(ProFeature.Git)) return;

        var pane = _w.ActivePane;
        var item = pane.Model?.CursorItem;
        string? dir = pane.ActiveTab?.Provider.GetLocalPath(pane.ActiveTab!.Path);
        if (item is null || item.IsParentEntry || dir is null) return;

        _root = GitService.FindRoot(dir);
        if (_root is null || GitService.GitExe is null)
        {
            pane.ShowHint("Not in a Git repository", false);
            return;
        }
        var status = await GitService.GetAsync(_root, true);
        if (status is null) return;

        // Git reports paths with forward slashes relative to the root. For example, root C:\repo
        // and item C:\repo\src\a.cs give "src/a.cs".
        string rel = Path.GetRelativePath(_root, item.FullPath).Replace('\\', '/');
        // A change matches in three ways. Its path equals the item (after trimming a trailing
        // slash, as on a folder entry like "src/new/"). Or it lies under the item's folder. Or it
        // is a folder entry that contains the item, so "src/new/" matches "src/new/x.txt" but not
        // "src/newer".
        var changes = status.Changes.Where(c =>
                c.Path.TrimEnd('/') == rel || c.Path.StartsWith(rel + "/", StringComparison.Ordinal) ||
                (c.Path.EndsWith('/') && rel.StartsWith(c.Path, StringComparison.Ordinal)))
            .ToList();
        if (changes.Count == 0)
        {
            pane.ShowHint($"No changes in {item.Name}", false);
            return;
        }
        // Diff and discard are offered only for a file with exactly one change at exactly its own
        // path. A file inside an untracked folder entry matches that entry's path instead, so it
        // gets neither.
        var one = changes.Count == 1 && !item.IsDirectory && changes[0].Path == rel ? changes[0] : null;

        var items = new List<PickerItem>();
        if (changes.Any(c => c.HasUnstaged))
            items.Add(new PickerItem("Stage",
                item.IsDirectory ? $"{changes.Count(c => c.HasUnstaged)} change(s) in this folder" : null, "stage"));
        if (changes.Any(c => c.HasStaged))
            items.Add(new PickerItem("Unstage", null, "unstage"));
        if (one is not null && !item.IsDirectory)
            items.Add(new PickerItem("Show changes (side by side with HEAD)", null, "diff"));
        if (one is not null)
            items.Add(new PickerItem("Discard changes…", "Can't be undone", "discard"));
        items.Add(new PickerItem("Open the Git panel", "Ctrl+Shift+G", "panel"));

        // The hint shows the branch and up to three changes, each with its two status letters.
        var pick = await _w.Dialogs.PickAsync(new PickerSpec("Git: " + item.Name)
        {
            Items = items, Rows = items.Count + 1,
            Hint = status.Branch + " · " + string.Join(", ",
                changes.Take(3).Select(c => $"{c.X}{c.Y} {c.Path}")),
        });
        if (pick.Action != PickerAction.Pick) return;

        switch (pick.Item?.Tag as string)
        {
            case "stage":
                // Uses rel, so on a folder this stages every change under it. Because of -A, that
                // includes deletions.
                await Git(["add", "-A", "--", rel]);
                break;
            case "unstage":
                await Git(["restore", "--staged", "--", rel]);
                break;
            case "diff":
                // one is non-null here because the "diff" entry is added only when it is.
                await DiffAsync(one!, reopenPanel: false);
                return; // the diff viewer owns the screen now
            case "discard":
                await Revert(one!);
                break;
            case "panel":
                // ShowAsync refreshes the panes itself, so this case skips the refresh below.
                await ShowAsync();
                return;
        }
        await RefreshPanesAsync();
    }

    /// <summary>
    /// Shows the first three arguments and the trimmed stderr when the exit code is nonzero. It
    /// returns freshly read status whether or not the command succeeded.
    /// </summary>
    private async Task<GitRepoStatus?> Git(params string[] args)
    {
        var (code, _, err) = await GitService.RunGitAsync(_root!, args);
        if (code != 0)
            await _w.Dialogs.ShowAsync(new DialogSpec("Git",
                    $"git {string.Join(' ', args.Take(3))} failed:\n{Trim(err)}")
                { Buttons = new[] { "OK" }, Danger = true, Width = 680 });
        return await Refresh();
    }

    /// <summary>
    /// Drops carriage returns and empty lines, then keeps the first eight lines, each indented by
    /// two spaces. For example, "a\r\n\r\nb" becomes "  a\n  b".
    /// </summary>
    private static string Trim(string s)
    {
        var lines = s.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        return string.Join('\n', lines.Take(8).Select(l => "  " + l));
    }

    private Task<GitRepoStatus?> Refresh() => GitService.GetAsync(_root!, true);

    private Task<GitRepoStatus?> Stage(GitChange c, bool stage) =>
        Git(stage ? ["add", "-A", "--", c.Path] : ["restore", "--staged", "--", c.Path]);

    /// <summary>
    /// Unstaging everything uses git reset, which resets the index to HEAD and leaves the working
    /// tree alone.
    /// </summary>
    private Task<GitRepoStatus?> StageAll(bool stage) =>
        Git(stage ? ["add", "-A"] : ["reset", "-q"]);

    /// <summary>
    /// Asks first, with Cancel as both the default and the cancel button, and returns null on
    /// Cancel. There are three cases. Untracked paths are removed with clean. A change whose index
    /// letter is 'A' has no HEAD version, so git rm -f removes it from the index and the disk.
    /// Anything else is restored from HEAD in both the index and the working tree.
    /// </summary>
    private async Task<GitRepoStatus?> Revert(GitChange c)
    {
        string what = c.IsUntracked ? $"Delete the untracked '{c.Path}'?\nIt isn't in Git, so this can't be undone."
            : $"Discard all changes to '{c.Path}' (staged and unstaged)?\nThis can't be undone.";
        var ask = await _w.Dialogs.ShowAsync(new DialogSpec("Revert", what)
        { Buttons = new[] { "Revert", "Cancel" }, DefaultButton = 1, CancelButton = 1, Danger = true });
        if (ask.Button != 0) return null;
        if (c.IsUntracked) return await Git(["clean", "-f", "-d", "--", c.Path]);
        if (c.X == 'A') return await Git(["rm", "-f", "-q", "--", c.Path]);
        return await Git(["restore", "--source=HEAD", "--staged", "--worktree", "--", c.Path]);
    }

    private async Task<GitRepoStatus?> Commit()
    {
        // Reads status again rather than trusting the panel's copy, so the staged count reflects
        // the repository now.
        var status = await Refresh();
        if (status is null) return null;
        int staged = status.Changes.Count(c => c.HasStaged);
        bool all = false;
        if (staged == 0)
        {
            if (status.Changes.Count == 0)
            {
                await _w.Dialogs.ShowAsync(new DialogSpec("Commit", "Nothing to commit.") { Buttons = new[] { "OK" } });
                return status;
            }
            var ask = await _w.Dialogs.ShowAsync(new DialogSpec("Commit",
                    "Nothing is staged. Stage all changes and commit them?")
                { Buttons = new[] { "Stage all", "Cancel" }, CancelButton = 1 });
            if (ask.Button != 0) return null;
            all = true;
        }
        var msg = await _w.Dialogs.ShowAsync(new DialogSpec("Commit",
                $"Commit {(all ? "all changes" : $"{staged} staged change{(staged == 1 ? "" : "s")}")} on {status.Branch}. Message:")
            { Input = "", Buttons = new[] { "Commit", "Cancel" }, CancelButton = 1, Width = 680 });
        // A blank or whitespace-only message counts as Cancel. The message is trimmed before
        // committing.
        if (msg.Button != 0 || string.IsNullOrWhiteSpace(msg.Input)) return null;
        if (all)
        {
            // The first add -A runs silently. Only if it fails is it run again through Git, to
            // show the error. That path returns without committing.
            var (addCode, _, _) = await GitService.RunGitAsync(_root!, ["add", "-A"]);
            if (addCode != 0) return await Git(["add", "-A"]);
        }
        return await Git(["commit", "-q", "-m", msg.Input.Trim()]);
    }

    private async Task<GitRepoStatus?> PullPush(bool push)
    {
        // No upstream configured → a friendly note instead of a raw git error.
        var (upstreamCode, _, _) = await GitService.RunGitAsync(_root!,
            ["rev-parse", "--abbrev-ref", "--symbolic-full-name", "@{upstream}"]);
        // A nonzero exit from rev-parse on @{upstream} means the branch has no upstream to pull
        // from or push to.
        if (upstreamCode != 0)
        {
            await _w.Dialogs.ShowAsync(new DialogSpec(push ? "Push" : "Pull",
                    push ? "This branch has no upstream branch on a server yet. Push it once in the terminal: git push -u origin <branch>"
                        : "This branch has no upstream branch. Set one in the terminal: git branch --set-upstream-to=origin/<branch>")
                { Buttons = new[] { "OK" }, Width = 680 });
            return await Refresh();
        }
        // Network operations get a 600-second limit and may prompt for credentials.
        var (code, stdout, stderr) = await GitService.RunGitAsync(_root!,
            push ? new[] { "push" } : new[] { "pull" }, timeoutSec: 600, allowCredentialPrompt: true);
        // stderr goes first, so git's error text is kept within Trim's eight-line limit.
        string combined = (stderr + "\n" + stdout).Trim();
        if (code != 0)
            await _w.Dialogs.ShowAsync(new DialogSpec(push ? "Push" : "Pull",
                    $"git {(push ? "push" : "pull")} failed:\n{Trim(combined)}")
                { Buttons = new[] { "OK" }, Danger = true, Width = 720 });
        else
            _w.ActivePane.ShowHint(push ? "Pushed"
                : stdout.Contains("Already up to date", StringComparison.OrdinalIgnoreCase) ? "Already up to date" : "Pulled", true);
        await RefreshPanesAsync();
        return await Refresh();
    }

    /// <summary>
    /// The panel's diff callback reopens the panel once the viewer closes.
    /// </summary>
    private Task DiffAsync(GitChange c) => DiffAsync(c, reopenPanel: true);

    private async Task DiffAsync(GitChange c, bool reopenPanel)
    {
        // A new folder per diff keeps two diffs of files with the same name from overwriting each
        // other's HEAD copies.
        string dir = Path.Combine(Path.GetTempPath(), "CaptainsDeck", "diff-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string name = Path.GetFileName(c.Path.TrimEnd('/'));

        string left = Path.Combine(dir, "HEAD - " + name);
        // For a renamed file, HEAD holds the content under its original path.
        string headPath = c.OriginalPath is { Length: > 0 } ? c.OriginalPath : c.Path;
        if (!c.IsUntracked && c.X != 'A')
        {
            // If git show fails, the left side is written empty.
            var (code, stdout, _) = await GitService.RunGitAsync(_root!, ["show", "HEAD:" + headPath]);
            await File.WriteAllTextAsync(left, code == 0 ? stdout : "");
        }
        else
            await File.WriteAllTextAsync(left, ""); // new or untracked: no HEAD version

        string workingFile = Path.Combine(_root!, c.Path.TrimEnd('/').Replace('/', '\\'));
        // A file deleted from the working tree is shown against an empty placeholder in the
        // temporary folder.
        string right = File.Exists(workingFile) ? workingFile : Path.Combine(dir, "(deleted) " + name);
        if (!File.Exists(right)) await File.WriteAllTextAsync(right, "");

        _w.Dialogs.CloseAll(); // the panel box above the viewer
        // The callback re-runs ShowAsync, which finds the root and reads status again.
        if (reopenPanel) _w.AfterViewerClosed = () => ShowAsync();
        await _w.Diff.OpenAsync(left, right, headPath + " (HEAD)", c.Path + " (working copy)", wrap: false);
    }

    private async Task Reveal(GitChange c)
    {
        string full = Path.Combine(_root!, c.Path.TrimEnd('/').Replace('/', '\\'));
        // Goes to the changed path when it still exists on disk, and otherwise to its parent
        // folder, for example after a deletion.
        await _w.Places.GoAsync(File.Exists(full) || Directory.Exists(full) ? full : Path.GetDirectoryName(full)!);
    }

    /// <summary>
    /// Re-reads the active tab of both panes, passing each pane's cursor index to RefreshAsync (0
    /// when the pane has no model).
    /// </summary>
    private async Task RefreshPanesAsync()
    {
        // After stage/commit/revert the listing may change — re-read the panes so they
        // match what's now on disk.
        foreach (var pane in new[] { _w.ActivePane, _w.InactivePane })
            if (pane.ActiveTab is not null)
                await pane.ActiveTab.RefreshAsync(null, pane.Model?.CursorIndex ?? 0);
    }
}
