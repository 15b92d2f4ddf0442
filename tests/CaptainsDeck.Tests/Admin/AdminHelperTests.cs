/*
 * Runs the admin helper server inside the test process and drives it through a client over a named
 * pipe. StartAsync builds the helper's arguments with HelperArguments and a fresh pipe name,
 * starts AdminServer.MainAsync on a pool task, then connects. The tests copy, create folders,
 * rename, delete, ping and answer conflicts through a recording Prompt. They then dispose the
 * client, which ends the server, and check the audit log it wrote. The last test starts the built
 * app as a real child process instead.
 */
using CaptainsDeck.Core.Operations;
using CaptainsDeck.Providers.Admin;
using CaptainsDeck.Tests.Core;

namespace CaptainsDeck.Tests.Admin;

/// <summary>
/// The helper runs in this process with the arguments StartElevatedAsync gives it, unelevated, and the
/// client connects the way StartElevatedAsync does.
/// </summary>
public class AdminHelperTests
{
    static async Task<(Task<int> Server, AdminClient Client)> StartAsync(string logPath)
    {
        // A new GUID per call keeps tests that run at the same time from sharing a pipe.
        var pipe = "CaptainsDeck.Admin.Test." + Guid.NewGuid().ToString("N");
        var args = AdminClient.HelperArguments(pipe, logPath);
        var server = Task.Run(() => AdminServer.MainAsync(args));
        return (server, await AdminClient.ConnectAsync(pipe, Environment.ProcessId, CancellationToken.None));
    }

    /// <summary>
    /// Records every conflict it is asked about and answers with the given delegate; every error is
    /// answered with Skip.
    /// </summary>
    sealed class Prompt(Func<ConflictInfo, CancellationToken, Task<ConflictDecision>> conflict) : IOperationPrompt
    {
        public readonly List<ConflictInfo> Asked = new();

        public Task<ConflictDecision> ResolveConflictAsync(ConflictInfo c, CancellationToken ct) { Asked.Add(c); return conflict(c, ct); }

        public Task<ErrorDecision> ResolveErrorAsync(string path, Exception error, CancellationToken ct)
            => Task.FromResult(new ErrorDecision(ErrorChoice.Skip));
    }

    [Fact]
    public async Task CopyNewFolderRenameDeleteAndPing_RunInTheHelper_ThenItEndsAndItsLogVerifies()
    {
        using var tmp = new TempDir();
        // "hello" is 5 bytes, which is the BytesDone checked below.
        var src = tmp.File("src/a.txt", "hello");
        var dst = Directory.CreateDirectory(Path.Combine(tmp.Path, "dst")).FullName;
        var log = Path.Combine(tmp.Path, "log", "admin-audit.log");
        var (server, client) = await StartAsync(log);
        bool dropped = false;
        // The flag shows the Disconnected event fires when the client is disposed.
        client.Disconnected += () => dropped = true;

        await client.PingAsync();
        var copied = await client.CopyAsync([src], dst);
        Assert.True(copied.Succeeded);
        Assert.Equal(1, copied.FilesDone);
        Assert.Equal(5, copied.BytesDone);
        Assert.Equal([Path.Combine(dst, "a.txt")], copied.TopLevelTargets);
        Assert.Equal("hello", File.ReadAllText(Path.Combine(dst, "a.txt")));
        Assert.Equal(1, client.Snapshot.DoneFiles);

        var made = await client.CreateDirectoryAsync(dst, "made");
        Assert.Equal(Path.Combine(dst, "made"), made);
        Assert.True(Directory.Exists(made));
        // A refusal comes back as the exception the app catches.
        await Assert.ThrowsAsync<IOException>(() => client.CreateDirectoryAsync(dst, "made"));
        // WaitAsync caps the wait at 10 seconds, so a stuck helper fails the test instead of
        // hanging it.
        Assert.Equal(Path.Combine(dst, "renamed"), await client.RenameAsync(made, "renamed").WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.True(Directory.Exists(Path.Combine(dst, "renamed")));

        var deleted = await client.DeleteAsync([src], permanently: true);
        Assert.True(deleted.Succeeded);
        Assert.False(File.Exists(src));

        Assert.True(client.IsConnected);
        await client.DisposeAsync();
        // Disposing the client ends the helper, and MainAsync must return exit code 0.
        Assert.Equal(0, await server.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.True(dropped);
        Assert.False(client.IsConnected);

        // Verify reports 0 for a log that checks out.
        Assert.Equal(0, AdminAudit.Verify(log));
        // The kind is the third tab-separated field; the refused second MKDIR is logged too, which
        // is why it appears twice.
        var kinds = File.ReadAllLines(log).Select(l => l.Split('\t')[2]).ToArray();
        Assert.Equal(["START", "COPY", "MKDIR", "MKDIR", "RENAME", "DELETE", "END"], kinds);
    }

    [Fact]
    public async Task Conflict_IsAnsweredByTheClientsPrompt()
    {
        using var tmp = new TempDir();
        var src = tmp.File("src/a.txt", "new");
        var old = tmp.File("dst/a.txt", "old");
        var (server, client) = await StartAsync(Path.Combine(tmp.Path, "audit.log"));
        // KeepBoth with NewName "b.txt" keeps the old file and writes the incoming one as b.txt.
        var prompt = new Prompt((_, _) => Task.FromResult(new ConflictDecision(ConflictChoice.KeepBoth, NewName: "b.txt")));
        client.Prompt = prompt;

        var r = await client.CopyAsync([src], Path.GetDirectoryName(old)!).WaitAsync(TimeSpan.FromSeconds(10));

        var asked = Assert.Single(prompt.Asked);
        // The target size 3 is the length of "old".
        Assert.Equal((src, old, 3L), (asked.SourcePath, asked.TargetPath, asked.TargetSize));
        Assert.Equal("old", File.ReadAllText(old));
        Assert.Equal("new", File.ReadAllText(Path.Combine(Path.GetDirectoryName(old)!, "b.txt")));
        Assert.True(r.Succeeded);
        await client.DisposeAsync();
        await server;
    }

    [Fact]
    public async Task Cancelling_WhileThePromptWaits_EndsTheOperationInTheHelper()
    {
        using var tmp = new TempDir();
        var src = tmp.File("src/a.txt", "new");
        var old = tmp.File("dst/a.txt", "old");
        var log = Path.Combine(tmp.Path, "audit.log");
        var (server, client) = await StartAsync(log);
        using var cts = new CancellationTokenSource();
        // The prompt stands for a dialog the user closes by cancelling the job.
        client.Prompt = new Prompt(async (_, ct) =>
        {
            // The job is cancelled while the helper is still waiting on this prompt; the delay
            // then ends only through its token.
            cts.Cancel();
            await Task.Delay(Timeout.Infinite, ct);
            // Never reached: the delay can only end by cancellation.
            return default;
        });

        var r = await client.CopyAsync([src], Path.GetDirectoryName(old)!, cts.Token).WaitAsync(TimeSpan.FromSeconds(10));

        Assert.True(r.Cancelled);
        Assert.Equal("old", File.ReadAllText(old));
        await client.DisposeAsync();
        await server;
        // The audit line for the copy records that it was cancelled.
        Assert.Contains(File.ReadAllLines(log), l => l.Contains("\tCOPY\t") && l.Contains(", cancelled\t"));
    }

    /// <summary>The helper as the app starts it: the built app's own program in --admin-helper mode, as a child process.</summary>
    [Fact]
    public async Task TheBuiltAppStartsTheHelperAndServesACopy()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "CaptainsDeck.sln"))) root = Path.GetDirectoryName(root)!;
        // Single requires exactly one built app assembly under bin.
        var app = Directory.GetFiles(Path.Combine(root, "CaptainsDeck.App", "bin"), "CaptainsDeck.App.dll", SearchOption.AllDirectories).Single();
        using var tmp = new TempDir();
        var src = tmp.File("src/a.txt", "hello");
        var log = Path.Combine(tmp.Path, "audit.log");

        // elevate: false starts the helper without elevation while still going through the app's
        // own start path.
        var client = await AdminClient.StartElevatedAsync(app, CancellationToken.None, elevate: false, log);
        // The process is taken before any work, so its exit can be waited on after the client is
        // disposed.
        using var helper = System.Diagnostics.Process.GetProcessById(client.ServerProcessId);
        await client.PingAsync();
        var copied = await client.CopyAsync([src], Directory.CreateDirectory(Path.Combine(tmp.Path, "dst")).FullName);
        await client.DisposeAsync();

        Assert.True(copied.Succeeded);
        // The helper must exit within 10 seconds of the client going away.
        Assert.True(helper.WaitForExit(10_000));
        Assert.Equal(0, AdminAudit.Verify(log));
    }
}
