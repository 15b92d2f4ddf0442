using System.Diagnostics;
using System.Text;

namespace CaptainsDeck.Core.Git;

/// <summary>Runs the git command line for the Git panel and the pane marks.</summary>
public static class GitService
{
    private static readonly Lazy<string?> s_gitExe = new(FindGit);

    /// <summary>The git program found on PATH or in Git for Windows' usual place; null without one.</summary>
    public static string? GitExe => s_gitExe.Value;

    /// <summary>The working tree holding <paramref name="dir"/>: the nearest folder up the tree with a
    /// .git folder (or, for worktrees and submodules, a .git file); null outside a repository.</summary>
    public static string? FindRoot(string dir)
    {
        for (var d = new DirectoryInfo(dir); d != null; d = d.Parent)
        {
            string git = Path.Combine(d.FullName, ".git");
            if (Directory.Exists(git) || File.Exists(git)) return d.FullName;
        }
        return null;
    }

    /// <summary>The repository's branch and changes, or null when git can't say.</summary>
    public static async Task<GitRepoStatus?> GetAsync(string root, bool untracked)
    {
        var (code, stdout, _) = await RunGitAsync(root,
            ["status", "--porcelain=v2", "-z", "--branch", untracked ? "--untracked-files=all" : "--untracked-files=no"]);
        return code == 0 ? GitRepoStatus.Parse(root, stdout) : null;
    }

    /// <summary>
    /// Runs git in <paramref name="root"/> and returns its exit code and output. A run past
    /// <paramref name="timeoutSec"/> is killed and reported as code -1. Only a
    /// <paramref name="allowCredentialPrompt"/> run (push, pull) may bring up a credential window; other runs fail
    /// rather than wait for an answer nobody sees.
    /// </summary>
    public static async Task<(int Code, string StdOut, string StdErr)> RunGitAsync(string root, string[] args,
        int timeoutSec = 30, bool allowCredentialPrompt = false)
    {
        if (GitExe is not { } exe) return (-1, "", "git isn't installed");
        var psi = new ProcessStartInfo(exe)
        {
            WorkingDirectory = root, UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
        };
        // Paths come back as UTF-8 text instead of octal escapes.
        foreach (var a in (string[])["-c", "core.quotepath=false", .. args]) psi.ArgumentList.Add(a);
        psi.Environment["GIT_TERMINAL_PROMPT"] = "0";
        if (!allowCredentialPrompt) psi.Environment["GCM_INTERACTIVE"] = "never";
        using var p = Process.Start(psi) ?? throw new IOException("Couldn't start git");
        p.StandardInput.Close();
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSec));
        try { await p.WaitForExitAsync(timeout.Token); }
        catch (OperationCanceledException)
        {
            try { p.Kill(true); } catch (InvalidOperationException) { }
            return (-1, await stdout, $"git {args.FirstOrDefault()} took longer than {timeoutSec} s and was stopped");
        }
        return (p.ExitCode, await stdout, await stderr);
    }

    private static string? FindGit()
    {
        string exe = OperatingSystem.IsWindows() ? "git.exe" : "git";
        var dirs = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries).ToList();
        if (OperatingSystem.IsWindows())
            foreach (var pf in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
                dirs.Add(Path.Combine(Environment.GetFolderPath(pf), "Git", "cmd"));
        return dirs.Select(d => Path.Combine(d.Trim('"'), exe)).FirstOrDefault(File.Exists);
    }
}
