using FluentFTP;

namespace CaptainsDeck.Providers.Remote;

/// <summary>
/// Plain FTP and FTPS, over FluentFTP (implicit TLS on port 990, explicit otherwise). A single control connection carries
/// one operation at a time, so the public methods serialise on it.
/// </summary>
internal sealed class FtpSession : IRemoteSession
{
    /// <summary>
    /// Every use of the client goes through Locked on this gate.
    /// </summary>
    private readonly object _gate = new();

    public FtpSession(RemoteEndpoint endpoint, string password)
    {
        Endpoint = endpoint;
        this._password = password;
    }

    public RemoteEndpoint Endpoint { get; }
    private string _password;

    /// <summary>
    /// The fork has its own client and is not connected yet, so it can run beside this session.
    /// </summary>
    public IRemoteSession Fork() => new FtpSession(Endpoint, _password);

    public bool IsConnected => _client?.IsConnected == true;

    public void Connect(CancellationToken ct)
    {
        string user = string.IsNullOrEmpty(Endpoint.User) ? "anonymous" : Endpoint.User;
        // Anonymous FTP asks for an e-mail address as the password; this one is used when none is given.
        string password = user == "anonymous" && string.IsNullOrEmpty(_password) ? "ftp@example.com" : _password;
        var c = new FluentFTP.FtpClient(Endpoint.Host, user, password, Endpoint.Port);
        // Milliseconds: 20 s to connect, 60 s to read.
        c.Config.ConnectTimeout = 20000;
        c.Config.ReadTimeout = 60000;
        c.Config.DataConnectionConnectTimeout = 20000;
        c.Config.DataConnectionReadTimeout = 60000;
        if (RemoteSessions.FtpEncodingFor(Endpoint.Host) is { } hostEncoding)
        {
            // A host whose names are written in an encoding of their own.
            c.Encoding = hostEncoding;
        }
        if (Endpoint.Scheme == "ftps")
        {
            // Port 990 means implicit TLS; FTPS on any other port starts plain and upgrades.
            c.Config.EncryptionMode = Endpoint.Port == 990 ? FtpEncryptionMode.Implicit : FtpEncryptionMode.Explicit;
            c.Config.ValidateAnyCertificate = false;
        }
        // Checked before the connect, which blocks.
        ct.ThrowIfCancellationRequested();
        // IPv4 first; when that cannot connect, let the library try any address family.
        c.Config.InternetProtocolVersions = FtpIpVersion.IPv4;
        try { c.Connect(); }
        catch (Exception ex) when (ex is System.Net.Sockets.SocketException or TimeoutException
            or FluentFTP.Exceptions.FtpException or IOException)
        {
            // A cancelled connect is not retried. A second failure propagates.
            ct.ThrowIfCancellationRequested();
            c.Config.InternetProtocolVersions = FtpIpVersion.ANY;
            c.Connect();
        }
        // Set only after a successful connect, so a failed Connect leaves IsConnected false and Client
        // throwing.
        _client = c;
    }

    private FluentFTP.FtpClient? _client;
    private FluentFTP.FtpClient Client => _client ?? throw new InvalidOperationException("Not connected");

    private TimeSpan? _listOffset;
    private bool _offsetTried;

    private T Locked<T>(Func<FluentFTP.FtpClient, T> f)
    {
        lock (_gate)
        {
            // Reconnecting inside the lock keeps it from racing another operation.
            this.EnsureConnected();
            return f(this.Client);
        }
    }

    /// <summary>Reconnects a client whose control connection was dropped, e.g. after a cancelled transfer.</summary>
    private void EnsureConnected()
    {
        // Before the first successful Connect the client is null: nothing reconnects and Client throws.
        if (_client != null && !_client.IsConnected)
        {
            _client.Connect();
        }
    }

    private void Locked(Action<FluentFTP.FtpClient> f)
    {
        lock (_gate)
        {
            this.EnsureConnected();
            f(this.Client);
        }
    }

    public IReadOnlyList<RemoteEntry> List(string path, CancellationToken ct)
    {
        return this.Locked(c =>
        {
            // "." and ".." entries are dropped.
            var items = c.GetListing(path).Where(i => i.Name is not ("." or "..")).ToList();
            // Directories report size 0, and negative sizes clamp to 0.
            return items.Select(i => new RemoteEntry(i.Name, i.Type == FtpObjectType.Directory,
                i.Type == FtpObjectType.Directory ? 0 : Math.Max(0, i.Size),
                this.ToUtc(c, i, items),
                i.Type == FtpObjectType.Link)).ToList();
        });
    }

    /// <summary>
    /// A listing time as a UTC instant. UTC times (MLSD) and day-only times pass through; a wall-clock time is shifted by
    /// the server's offset, found once per session from one file's MDTM, or taken as local time when none could be found.
    /// </summary>
    private DateTime ToUtc(FluentFTP.FtpClient c, FtpListItem i, List<FtpListItem> all)
    {
        DateTime wall = i.Modified;
        // MinValue means no time is known and is passed through.
        if (wall == DateTime.MinValue) return DateTime.MinValue;
        if (wall.Kind == DateTimeKind.Utc) return wall;
        if (FtpDates.IsDayOnly(wall)) return DateTime.SpecifyKind(wall, DateTimeKind.Utc);
        if (!_offsetTried)
        {
            // Set before the lookup, so a null result is not retried; later listings reuse the
            // first answer.
            _offsetTried = true;
            _listOffset = FindOffset(c, all);
        }
        if (_listOffset is not { } off) return DateTime.SpecifyKind(wall, DateTimeKind.Local).ToUniversalTime();
        // E.g. 14:00 on the listing with offset +2 h gives 12:00 UTC.
        return DateTime.SpecifyKind(wall - off, DateTimeKind.Utc);
    }

    /// <summary>
    /// The server's offset from UTC, from the first file whose listing names a time of day: the difference between that
    /// time and the file's MDTM time, or null when there is no such file or the server does not answer.
    /// </summary>
    private static TimeSpan? FindOffset(FluentFTP.FtpClient c, List<FtpListItem> items)
    {
        // Only files are used, and only ones whose listing shows a time of day.
        if (items.FirstOrDefault(i => i.Type is FtpObjectType.File && i.Modified != DateTime.MinValue && !FtpDates.IsDayOnly(i.Modified)) is not { } f)
            return null;
        try
        {
            DateTime modified = c.GetModifiedTime(f.FullName);
            // The MDTM time is read as UTC. MinValue means the server gave none.
            return modified == DateTime.MinValue ? null : FtpDates.Offset(f.Modified, DateTime.SpecifyKind(modified, DateTimeKind.Utc));
        }
        catch (Exception ex) when (ex is FluentFTP.Exceptions.FtpException or IOException or TimeoutException)
        {
            return null;
        }
    }

    /// <summary>A download resumes into an existing local file where the server allows it.</summary>
    public void Download(string remotePath, string localFile, Action<long>? progress, CancellationToken ct)
    {
        this.Locked(c =>
        {
            long moved = 0;
            // Resume continues into an existing local file instead of starting over.
            FtpStatus r = c.DownloadFile(localFile, remotePath, FtpLocalExists.Resume, FtpVerify.None, p =>
            {
                // Throwing here aborts the transfer; the next Locked call reconnects if the
                // control connection dropped.
                ct.ThrowIfCancellationRequested();
                progress?.Invoke(p.TransferredBytes);
                // TransferredBytes is a running total, so the throttle is given only the bytes
                // since the last callback.
                CaptainsDeck.Core.IO.TransferControl.Wait(p.TransferredBytes - moved, ct, CaptainsDeck.Core.IO.TransferKind.Download);
                moved = p.TransferredBytes;
            });
            if (r == FtpStatus.Failed) throw new IOException("Download failed: " + remotePath);
        });
    }

    public void Upload(string localFile, string remotePath, Action<long>? progress, CancellationToken ct)
    {
        this.Locked(c =>
        {
            // Plain FTP carries names and contents in the clear, so a key or credentials file is not sent over it.
            if (Endpoint.Scheme == "ftp" && SensitiveFiles.IsSensitive(localFile))
            {
                throw new IOException("Not sent over plain FTP (unencrypted): " + Path.GetFileName(localFile)
                    + " looks like a key or credentials file. Use SFTP or FTPS.");
            }
            long moved = 0;
            // true creates missing remote folders.
            FtpStatus r = c.UploadFile(localFile, remotePath, FtpRemoteExists.Overwrite, true, FtpVerify.None, p =>
            {
                ct.ThrowIfCancellationRequested();
                progress?.Invoke(p.TransferredBytes);
                CaptainsDeck.Core.IO.TransferControl.Wait(p.TransferredBytes - moved, ct, CaptainsDeck.Core.IO.TransferKind.Upload);
                moved = p.TransferredBytes;
            });
            if (r == FtpStatus.Failed) throw new IOException("Upload failed: " + remotePath);
        });
    }

    /// <summary>
    /// True for a file or a folder; it can take two round trips.
    /// </summary>
    public bool Exists(string remotePath) => this.Locked(c => c.FileExists(remotePath) || c.DirectoryExists(remotePath));

    public void CreateDirectory(string remotePath)
    {
        this.Locked(c => c.CreateDirectory(remotePath));
    }

    public void DeleteFile(string remotePath)
    {
        this.Locked(c => c.DeleteFile(remotePath));
    }

    public void DeleteDirectory(string remotePath)
    {
        this.Locked(c => c.DeleteDirectory(remotePath));
    }

    public void Rename(string from, string to)
    {
        this.Locked(c => c.Rename(from, to));
    }

    public void Dispose()
    {
        try { _client?.Disconnect(); }
        catch (Exception) { /* closing is allowed to fail */ }
        _client?.Dispose();
        // Cleared so IsConnected reads false after disposal.
        _client = null;
    }
}
