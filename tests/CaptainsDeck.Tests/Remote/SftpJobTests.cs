using System.Text.Json;
using CaptainsDeck.Core.Search;
using CaptainsDeck.Providers;
using CaptainsDeck.Providers.Remote;
using CaptainsDeck.Providers.Search;

namespace CaptainsDeck.Tests.Remote;

/// <summary>
/// Jobs against the OpenSSH server test.sh starts. RemoteSessions keeps one session per
/// authority and its settings are static, so every class that connects shares one collection.
/// </summary>
[Collection("servers")]
public sealed class SftpJobTests : IDisposable
{
    private readonly string _local = TestServers.TempDir();
    private readonly int _port = TestServers.Port("CD_TEST_SSH_PORT");
    private readonly string _user = TestServers.Env("CD_TEST_SSH_USER");
    private readonly List<(string Host, string? Previous)> _asked = [];
    private string _remote = "";   // the test's own folder on the server (this same machine)
    private IRemoteSession? _session;

    public SftpJobTests()
    {
        // A ~/.ssh of the test's own: the key, and a config with an alias and a jump through it.
        var ssh = Directory.CreateDirectory(Path.Combine(_local, "ssh")).FullName;
        File.Copy(TestServers.Env("CD_TEST_SSH_KEY"), Path.Combine(ssh, "id_ed25519"));
        File.WriteAllText(Path.Combine(ssh, "config"),
            $"Host deckalias\n  HostName 127.0.0.1\n  Port {_port}\nHost deckjump\n  HostName 127.0.0.1\n  Port {_port}\n  ProxyJump deckalias\n");
        SshKeys.SshDir = ssh;
        RemoteSessions.KnownHostsPath = Path.Combine(_local, "known_hosts.json");
        RemoteSessions.StrictHostKeys = false;
        // A key seen for the first time is accepted, as a user would; a changed one is declined.
        RemoteSessions.HostKeyPrompt = (e, _, previous) => { _asked.Add((e.Host, previous)); return previous is null; };
    }

    public void Dispose()
    {
        try { if (_remote.Length > 0) _session?.DeleteDirectory(_remote); } catch (IOException) { }
        foreach (var e in RemoteSessions.Open.ToList()) RemoteSessions.Disconnect(e.Authority);
        RemoteSessions.HostKeyPrompt = null;
        Directory.Delete(_local, true);
    }

    private string Url(string host = "127.0.0.1") => $"sftp://{_user}@{host}:{_port}";

    /// <summary>Connects with no password (the key logs in) and makes the test's server folder.</summary>
    private IRemoteSession Open()
    {
        Assert.True(RemoteEndpoint.TryParse(Url() + "/", out var endpoint, out _));
        _session = RemoteSessions.Connect(endpoint, null, CancellationToken.None);
        _remote = "/tmp/cd-sftp-" + Guid.NewGuid().ToString("N")[..8];
        _session.CreateDirectory(_remote);
        return _session;
    }

    private string LocalTree()
    {
        var tree = Path.Combine(_local, "tree");
        Directory.CreateDirectory(Path.Combine(tree, "sub"));
        File.WriteAllText(Path.Combine(tree, "a.txt"), "alpha");
        File.WriteAllText(Path.Combine(tree, "sub", "b.txt"), "beta and the needle");
        return tree;
    }

    [Fact]
    public async Task Sftp_with_a_key_lists_transfers_renames_deletes_and_sets_modes()
    {
        var session = Open();
        var kept = new List<string>();
        using (var conn = RemoteSessions.ForTransfer(session, CancellationToken.None))
            RemoteTransfer.UploadTree(conn.Session, LocalTree(), true, _remote + "/tree", (_, _) => { }, CancellationToken.None,
                false, false, kept);
        Assert.Empty(kept);

        var folder = Url() + _remote + "/tree";
        var listed = ProvidersInfo.CreateDefaultRegistry().Resolve(folder).List(folder, CancellationToken.None);
        Assert.Equal(["a.txt", "sub"], listed.Select(i => i.Name).Order());
        Assert.Equal(5, listed.Single(i => i.Name == "a.txt").Size);

        // A link to a folder (made beside the server's files: the server is this machine) is left out and named.
        Directory.CreateSymbolicLink(_remote + "/tree/to-sub", "sub");
        var down = Path.Combine(_local, "down");
        var omitted = new List<string>();
        RemoteTransfer.DownloadTree(session, _remote + "/tree", true, down, (_, _) => { }, CancellationToken.None, omitted);
        Assert.Equal("beta and the needle", File.ReadAllText(Path.Combine(down, "sub", "b.txt")));
        Assert.EndsWith("to-sub  (link to a folder)", Assert.Single(omitted));
        Assert.False(Path.Exists(Path.Combine(down, "to-sub")));
        File.Delete(_remote + "/tree/to-sub");

        // The app's move on the server: the item's full address, the target as a server path.
        var moved = await session.RenameAsync(folder + "/a.txt", RemotePath.Child(_remote + "/tree/sub", "a.txt"));
        Assert.Equal(_remote + "/tree/sub/a.txt", moved);
        Assert.False(await session.ExistsAsync(folder + "/a.txt"));
        Assert.True(await session.ExistsAsync(RemotePath.Parent(folder + "/sub/a.txt") + "/a.txt"));

        session.CreateDirectory(_remote + "/tree/made");
        var modes = Assert.IsAssignableFrom<IRemotePermissions>(session);
        modes.SetMode(moved, 0x1C0);   // rwx------
        Assert.Equal(0x1C0, modes.GetMode(moved));

        session.DeleteFile(moved);
        session.DeleteDirectory(_remote + "/tree/sub");
        Assert.Equal(["made"], (await session.ListAsync(folder)).Select(e => e.Name));

        // Straight from server to server, as when the transfer shares both connections: copies in
        // opposite directions between the same two sessions at once both finish.
        using var other = session.Fork()!;
        other.Connect(CancellationToken.None);
        File.WriteAllBytes(_remote + "/one", new byte[1 << 20]);
        File.WriteAllText(_remote + "/two", "two");
        for (var round = 0; round < 5; round++)
            await Task.WhenAll(
                Task.Run(() => ((IStreamCopy)session).StreamTo(_remote + "/one", other, _remote + "/one-copy", true, null, CancellationToken.None)),
                Task.Run(() => ((IStreamCopy)other).StreamTo(_remote + "/two", session, _remote + "/two-copy", true, null, CancellationToken.None)))
                .WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(1 << 20, new FileInfo(_remote + "/one-copy").Length);
        Assert.Equal("two", File.ReadAllText(_remote + "/two-copy"));
    }

    [Fact]
    public void Sftp_shell_packs_extracts_and_sizes_folders_on_the_server()
    {
        var session = Open();
        RemoteTransfer.UploadTree(session, LocalTree(), true, _remote + "/tree", (_, _) => { }, CancellationToken.None, false, false, []);
        var exec = Assert.IsAssignableFrom<IRemoteExec>(session);

        var lines = new List<string>();
        var packed = exec.RunWatched(RemoteShell.PackWatched(_remote, ["tree"], "tree.tar.gz")!, lines.Add, CancellationToken.None);
        Assert.Equal(0, packed.ExitCode);
        Assert.StartsWith("pid ", lines[0]);

        // Beside the archive, as the app unpacks: "tree" is there already, so that is refused.
        var into = _remote + "/" + RemoteShell.FolderFor("tree.tar.gz");
        Assert.Equal(17, exec.Run(RemoteShell.Extract(_remote + "/tree.tar.gz", into)!, CancellationToken.None).ExitCode);
        Assert.Equal(0, exec.Run(RemoteShell.Extract(_remote + "/tree.tar.gz", into + "-copy")!, CancellationToken.None).ExitCode);
        Assert.True(session.Exists(_remote + "/tree-copy/tree/sub/b.txt"));

        var du = RemoteFolderSize.Parse(exec.Run(RemoteFolderSize.Command(_remote, ["tree", "tree-copy"])!, CancellationToken.None).Output);
        var walked = RemoteFolderSize.Walk(session, _remote + "/tree", CancellationToken.None);
        Assert.Equal(24, walked);
        Assert.True(du["tree"] >= walked && du["tree-copy"] > du["tree"]);
    }

    [Fact]
    public void Sftp_host_key_is_asked_for_when_new_and_a_changed_one_is_refused()
    {
        Open();
        Assert.Equal([("127.0.0.1", null)], _asked);
        var store = Path.Combine(_local, "known_hosts.json");
        var seen = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(store))![$"127.0.0.1:{_port}"];
        Assert.StartsWith("SHA256:", seen);

        // The same host under another key, as after a reinstall or on a man in the middle.
        var other = "SHA256:" + Convert.ToBase64String(new byte[32]).TrimEnd('=');
        File.WriteAllText(store, JsonSerializer.Serialize(new Dictionary<string, string> { [$"127.0.0.1:{_port}"] = other }));
        Assert.True(RemoteEndpoint.TryParse(Url() + "/", out var endpoint, out _));
        Assert.ThrowsAny<Exception>(() => RemoteSessions.Connect(endpoint, null, CancellationToken.None));
        Assert.Equal(("127.0.0.1", other), _asked[^1]);
        Assert.Contains(other, File.ReadAllText(store));

        // Strict checking refuses the change in the program's words; a later connect that fails for
        // another reason reports its own error, not that refusal.
        RemoteSessions.StrictHostKeys = true;
        Assert.ThrowsAny<Exception>(() => RemoteSessions.Connect(endpoint, null, CancellationToken.None));
        RemoteSessions.StrictHostKeys = false;
        Assert.Contains("key changed", RemoteSessions.LastRefusal);
        Assert.True(RemoteEndpoint.TryParse($"sftp://{_user}@127.0.0.1:1/", out var closed, out _));
        Assert.ThrowsAny<Exception>(() => RemoteSessions.Connect(closed, null, CancellationToken.None));
        Assert.Null(RemoteSessions.LastRefusal);
    }

    [Fact]
    public void Ssh_config_alias_and_ProxyJump_reach_the_server()
    {
        foreach (var host in new[] { "deckalias", "deckjump" })
        {
            Assert.True(RemoteEndpoint.TryParse($"sftp://{_user}@{host}/", out var endpoint, out _));
            using var session = RemoteSessions.Connect(endpoint, null, CancellationToken.None);
            Assert.Contains(session.List("/", CancellationToken.None), e => e.Name == "tmp" && e.IsDirectory);
        }
        // The jump host's key is checked on its own, under the alias the config gives it.
        Assert.Equal(["deckalias", "deckjump"], _asked.Select(a => a.Host).Distinct());
    }

    [Fact]
    public void Remote_search_finds_text_in_a_file_on_the_server()
    {
        var session = Open();
        RemoteTransfer.UploadTree(session, LocalTree(), true, _remote + "/tree", (_, _) => { }, CancellationToken.None, false, false, []);

        var job = SearchProvider.Start(new SearchOptions { Root = Url() + _remote, Text = "needle" });
        using var done = new ManualResetEventSlim();
        job.Finished += done.Set;
        if (!job.Running) done.Set();
        Assert.True(done.Wait(TimeSpan.FromSeconds(60)));

        Assert.Null(job.Error);
        var hit = Assert.Single(job.Hits);
        Assert.Equal(Url() + _remote + "/tree/sub/b.txt", hit.Item.FullPath);
    }
}
