using CaptainsDeck.Providers;
using CaptainsDeck.Providers.Remote;

namespace CaptainsDeck.Tests.Remote;

/// <summary>FTP, FTPS, S3, WebDAV and Swift, each against the server test.sh starts.</summary>
[Collection("servers")]
public sealed class ServerJobTests : IDisposable
{
    private readonly string _local = TestServers.TempDir();
    private readonly string _name = "t" + Guid.NewGuid().ToString("N")[..8];

    public void Dispose()
    {
        foreach (var e in RemoteSessions.Open.ToList()) RemoteSessions.Disconnect(e.Authority);
        Directory.Delete(_local, true);
    }

    private static RemoteEndpoint Endpoint(string url)
    {
        Assert.True(RemoteEndpoint.TryParse(url, out var endpoint, out _));
        return endpoint;
    }

    private static IRemoteSession Connect(string url, string? password)
        => RemoteSessions.Connect(Endpoint(url + "/"), password, CancellationToken.None);

    /// <summary>
    /// The round trip every server job makes, as the panes and the copy dialog do it: a tree up
    /// (a file of the given size and one in a folder), listed, down again, a file renamed on the
    /// server, and the lot deleted. The tree goes under <paramref name="root"/>, which must exist.
    /// </summary>
    private async Task RoundTrip(IRemoteSession session, string root, int bigSize)
    {
        var tree = Directory.CreateDirectory(Path.Combine(_local, "tree")).FullName;
        var big = new byte[bigSize];
        new Random(7).NextBytes(big);
        File.WriteAllBytes(Path.Combine(tree, "big.bin"), big);
        Directory.CreateDirectory(Path.Combine(tree, "sub"));
        File.WriteAllText(Path.Combine(tree, "sub", "note.txt"), "hello");
        var remote = root.TrimEnd('/') + "/" + _name;
        using (var conn = RemoteSessions.ForTransfer(session, CancellationToken.None))
            RemoteTransfer.UploadTree(conn.Session, tree, true, remote, (_, _) => { }, CancellationToken.None, false, false, []);

        // Full addresses as the panes hold them: the session's authority, user name escaped.
        var folder = session.Endpoint.PathFor(remote);
        var listed = ProvidersInfo.CreateDefaultRegistry().Resolve(folder).List(folder, CancellationToken.None);
        Assert.Equal([("big.bin", false, (long)bigSize), ("sub", true, 0L)],
            listed.OrderBy(i => i.Name).Select(i => (i.Name, i.IsDirectory, i.IsDirectory ? 0 : i.Size)));

        var down = Path.Combine(_local, "down");
        var omitted = new List<string>();
        RemoteTransfer.DownloadTree(session, remote, true, down, (_, _) => { }, CancellationToken.None, omitted);
        Assert.Empty(omitted);
        Assert.Equal(big, File.ReadAllBytes(Path.Combine(down, "big.bin")));
        Assert.Equal("hello", File.ReadAllText(Path.Combine(down, "sub", "note.txt")));

        await session.RenameAsync(folder + "/big.bin", remote + "/sub/moved.bin");
        Assert.Equal(["sub"], (await session.ListAsync(remote)).Select(e => e.Name));
        Assert.Equal(["moved.bin", "note.txt"], (await session.ListAsync(remote + "/sub")).Select(e => e.Name).Order());

        session.DeleteFile(remote + "/sub/note.txt");
        session.DeleteDirectory(remote);
        Assert.False(await session.ExistsAsync(remote));
    }

    [Fact]
    public Task Ftp_round_trip() => RoundTrip(Connect($"ftp://{TestServers.Env("CD_TEST_FTP_USER")}@127.0.0.1:{TestServers.Env("CD_TEST_FTP_PORT")}",
        TestServers.Env("CD_TEST_FTP_PASS")), "/", 70_000);

    /// <summary>Explicit TLS; the certificate is checked against the trust test.sh set up.</summary>
    [Fact]
    public Task Ftps_round_trip() => RoundTrip(Connect($"ftps://{TestServers.Env("CD_TEST_FTP_USER")}@127.0.0.1:{TestServers.Env("CD_TEST_FTPS_PORT")}",
        TestServers.Env("CD_TEST_FTP_PASS")), "/", 70_000);

    [Fact]
    public Task WebDav_round_trip() => RoundTrip(Connect($"webdav://{TestServers.Env("CD_TEST_WEBDAV_USER")}@127.0.0.1:{TestServers.Env("CD_TEST_WEBDAV_PORT")}",
        TestServers.Env("CD_TEST_WEBDAV_PASS")), "/", 70_000);

    /// <summary>moto checks every signature; a file over the threshold goes up in parts.</summary>
    [Fact]
    public async Task S3_round_trip_with_a_multipart_upload()
    {
        var url = $"s3+http://{TestServers.Env("CD_TEST_S3_KEY")}@127.0.0.1:{TestServers.Env("CD_TEST_S3_PORT")}";
        var secret = TestServers.Env("CD_TEST_S3_SECRET");
        var ex = Assert.Throws<UnauthorizedAccessException>(() => Connect(url, secret + "x"));
        Assert.Contains("signature", ex.Message);

        var session = Connect(url, secret);
        session.CreateDirectory("/" + _name);
        Assert.Contains(session.List("/", CancellationToken.None), e => e.Name == _name && e.IsDirectory);
        var (threshold, part) = (S3Session.MultipartThreshold, S3Session.PartSize);
        try
        {
            (S3Session.MultipartThreshold, S3Session.PartSize) = (5 << 20, 5 << 20);
            await RoundTrip(session, "/" + _name, (6 << 20) + 123);
        }
        finally { (S3Session.MultipartThreshold, S3Session.PartSize) = (threshold, part); }
        session.DeleteDirectory("/" + _name);
        Assert.DoesNotContain(session.List("/", CancellationToken.None), e => e.Name == _name);
    }

    /// <summary>Sign-in, folders as prefixes, a segmented upload, and rename as a server-side copy.</summary>
    [Fact]
    public async Task Swift_round_trip_with_a_segmented_upload()
    {
        var url = $"swift+http://{TestServers.Env("CD_TEST_SWIFT_USER")}@127.0.0.1:{TestServers.Env("CD_TEST_SWIFT_PORT")}";
        var key = TestServers.Env("CD_TEST_SWIFT_KEY");
        var session = Connect(url, key);
        session.CreateDirectory("/" + _name);
        var (threshold, size) = (SwiftSession.SegmentThreshold, SwiftSession.SegmentSize);
        try
        {
            (SwiftSession.SegmentThreshold, SwiftSession.SegmentSize) = (4096, 4096);
            await RoundTrip(session, "/" + _name, 10_000);
        }
        finally { (SwiftSession.SegmentThreshold, SwiftSession.SegmentSize) = (threshold, size); }
        // The pieces went with the file when it was deleted.
        Assert.Empty(session.List("/" + _name + "_segments", CancellationToken.None));
        session.DeleteDirectory("/" + _name + "_segments");
        session.DeleteDirectory("/" + _name);
    }

    [Fact]
    public void A_wrong_password_is_refused_in_the_programs_own_words()
    {
        var dav = Assert.Throws<IOException>(() => Connect(
            $"webdav://{TestServers.Env("CD_TEST_WEBDAV_USER")}@127.0.0.1:{TestServers.Env("CD_TEST_WEBDAV_PORT")}", "wrong"));
        Assert.Equal("The server refused the user name or password.", dav.Message);
        var swift = Assert.Throws<IOException>(() => Connect(
            $"swift+http://{TestServers.Env("CD_TEST_SWIFT_USER")}@127.0.0.1:{TestServers.Env("CD_TEST_SWIFT_PORT")}", "wrong"));
        Assert.Equal("The server refused the user name or key.", swift.Message);
        Assert.Empty(RemoteSessions.Open);
    }
}
