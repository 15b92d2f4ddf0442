/*
 * Opens an SFTP connection to one remote endpoint, optionally through a chain of SSH hops where
 * each hop is reached by a local port forward over the hop before it, and serves listing,
 * transfer, resumable copy, permission and delete operations on it. Connect builds the hop clients
 * and tunnels first, then the SFTP client, while Info assembles each client's authentication
 * methods and TrustCheck decides host-key trust before each one connects. Every SFTP call goes
 * through Locked, which holds the session gate and checks the link, so Connect must have succeeded
 * first. Run and RunWatched open a second SSH client from the same saved connection info on first
 * use, and Dispose tears everything down innermost first.
 */
using System.Net;
using System.Text;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;

namespace CaptainsDeck.Providers.Remote;

/// <summary>
/// SFTP over SSH.NET, optionally through a ProxyJump chain. Keys and agent are
/// honored, host keys are verified, and commands run over a lazily opened SSH channel.
/// </summary>
internal sealed class SftpSession : IRemoteSession, IRemotePermissions, IRemoteExec, IStreamCopy, IResumableTransfer {
    /// <summary>
    /// Set only after a successful connect, so a failed Connect leaves Client throwing "Not
    /// connected".
    /// </summary>
    private SftpClient? _client;
    private SshClient? _shell;   // lazy SSH channel for exec
    /// <summary>
    /// Saved by Connect so the exec channel dials the same address, port and credentials as the
    /// SFTP client, including a tunnel's local port when hops are used.
    /// </summary>
    private ConnectionInfo? _info;
    private string _password;
    private readonly List<SshClient> _jumps = new();   // through-the-host chain, in connect order
    private readonly List<ForwardedPortLocal> _tunnels = new();
    /// <summary>
    /// Guards the SFTP client, the exec channel and the reconnect in EnsureConnected; a stream copy
    /// takes two of these in the order set by the creation counter.
    /// </summary>
    private readonly object _gate = new();
    // Sessions in the order they were made; a copy between two takes the older one's gate first.
    private static long s_made;
    private readonly long _order = Interlocked.Increment(ref s_made);
    public SftpSession(RemoteEndpoint endpoint, string password) {
        _password = password; Endpoint = endpoint;
    }
    public RemoteEndpoint Endpoint { get; }

    /// <summary>
    /// The copy holds the same endpoint and password but is not connected until its own Connect
    /// call.
    /// </summary>
    public IRemoteSession Fork() => new SftpSession(Endpoint, _password);

    public bool IsConnected => _client?.IsConnected == true;

    public void Connect(CancellationToken ct) {
        // The HostName value, with %h replaced by the endpoint host, becomes the dialed address;
        // without one the endpoint host is dialed as is.
        var address = (SshKeys.ConfigValue(Endpoint.Host, "HostName", null) ?? Endpoint.Host).Replace("%h", Endpoint.Host, StringComparison.Ordinal);
        var opts = RemoteSessions.SftpOptionsFor(Endpoint.Authority);
        // A Jump set in the per-authority options wins over the ProxyJump value; the word "none"
        // in either disables hopping.
        var jump = string.IsNullOrWhiteSpace(opts?.Jump)
            ? SshKeys.ConfigValue(Endpoint.Host, "ProxyJump", null) : opts!.Jump!.Trim();
        string dialHost;
        int dialPort;
        // The looked-up Port only applies when the endpoint kept port 22, so a port the user typed
        // is never overridden; a non-numeric or non-positive value is ignored.
        var port = Endpoint.Port == 22 && int.TryParse(SshKeys.ConfigValue(Endpoint.Host, "Port", null), out var cfgPort) && cfgPort > 0
            ? cfgPort : Endpoint.Port;
        var user = Endpoint.User.Length > 0 ? Endpoint.User : SshKeys.ConfigValue(Endpoint.Host, "User", null) ?? "";
        dialPort = port;
        if (jump != null && !jump.Equals("none", StringComparison.OrdinalIgnoreCase)) {
            // ProxyJump: dial each hop (comma chain, in order), tunnel each through the one
            // before it, and finally tunnel the real target through the last hop. Every hop
            // verifies its own host key and authenticates with its own stored key / agent /
            // Jump key — the target password is never forwarded to them.
            var chain = jump.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(h => ParseJump(Endpoint, h)).ToList();
            // The entry point for the next client: empty before the first hop, then the local end
            // of the newest tunnel; via names the last hop for error messages.
            string entryHost = ""; var entryPort = 0; var via = "";
            for (var k = 0; k < chain.Count; k++) {
                var hop = chain[k];
                ct.ThrowIfCancellationRequested();
                var hopAddr = (SshKeys.ConfigValue(hop.Host, "HostName", null) ?? hop.Host).Replace("%h", hop.Host, StringComparison.Ordinal);
                // Hop clients never offer the password or keyboard-interactive login; only the
                // first hop is dialed directly, later ones through the previous tunnel.
                var ssh = k == 0
                    ? new SshClient(Info(hop.Host, Resolve(hopAddr), hop.Port, hop.User, usePassword: false, keyFile: opts?.JumpKey))
                    : new SshClient(Info(hop.Host, entryHost, entryPort, hop.User, usePassword: false, keyFile: opts?.JumpKey));
                // Added before connecting, so Dispose still closes this hop if a later step
                // throws.
                _jumps.Add(ssh);
                // With no key at all the hop's only method would be none, so this fails early with
                // a clear message instead of a login refusal.
                if (!ssh.ConnectionInfo.AuthenticationMethods.OfType<PrivateKeyAuthenticationMethod>().Any())
                    throw new SshAuthenticationException($"The jump host {hop.Host} needs an SSH key (~/.ssh, or \"Jump key\" in the Connect dialog); your password is only sent to {Endpoint.Host}.");
                TrustCheck(ssh, hop);
                try { ssh.Connect(); }
                catch (Exception ex) when (ex is SshException or System.Net.Sockets.SocketException) {
                    throw new SshConnectionException($"Couldn't reach the jump host {hop.Host}{(via.Length > 0 ? " through " + via : "")}: {ex.Message}");
                }
                var last = k == chain.Count - 1;
                // The tunnel leads to the next hop's HostName, or to the final target address and
                // port after the last hop.
                var nextHost = last ? address : (SshKeys.ConfigValue(chain[k + 1].Host, "HostName", null) ?? chain[k + 1].Host).Replace("%h", chain[k + 1].Host, StringComparison.Ordinal);
                var nextPort = (uint)(last ? port : chain[k + 1].Port);
                var tunnel = new ForwardedPortLocal("127.0.0.1", 0, nextHost, nextPort);
                ssh.AddForwardedPort(tunnel);
                tunnel.Start();
                _tunnels.Add(tunnel);
                // BoundPort is read after Start, when port 0 has been replaced by the one actually
                // bound.
                entryHost = "127.0.0.1"; entryPort = (int)tunnel.BoundPort; via = hop.Host;
            }
            dialHost = entryHost; dialPort = entryPort;
        }
        else dialHost = Resolve(address);
        _info = Info(Endpoint.Host, dialHost, dialPort, user, keyFile: opts?.KeyFile);
        // A 60-second limit per SFTP operation and a keep-alive every 30 seconds.
        var client = new SftpClient(_info) { OperationTimeout = TimeSpan.FromSeconds(60), KeepAliveInterval = TimeSpan.FromSeconds(30) };
        // The handler must be attached before Connect, since host-key trust is decided during the
        // handshake.
        TrustCheck(client, Endpoint);
        ct.ThrowIfCancellationRequested();
        client.Connect();                         // throws on failure
        _client = client;
    }

    private static string Resolve(string host) {
        // The first IPv4 address is dialed; with none, or when lookup fails, the name is passed on
        // unchanged for the SSH library to resolve.
        try { return Dns.GetHostAddresses(host).FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)?.ToString() ?? host; }
        catch (System.Net.Sockets.SocketException) { return host; }
    }

    /// <summary>
    /// Builds the login for one client: key authentication first, then password and
    /// keyboard-interactive when usePassword is set, falling back to the none method when nothing
    /// else is on offer.
    /// </summary>
    private ConnectionInfo Info(string configHost, string address, int port, string user,
        bool usePassword = true, string? keyFile = null) {
        var methods = new List<AuthenticationMethod>();
        // Without usePassword an empty string is passed, so the target password is never used to
        // open keys for a hop.
        var keys = SshKeys.Load(configHost, usePassword ? _password : "");
        if (!string.IsNullOrWhiteSpace(keyFile)) {          // the session's pinned key goes first
            var key = SshKeys.LoadFile(keyFile!, usePassword ? _password : "", out var why);
            if (key != null) keys.Insert(0, key);
            else if (!usePassword || _password.Length == 0 || !File.Exists(SshKeys.ExpandPath(keyFile!)))
                throw new SshAuthenticationException(why ?? "The key file couldn't be opened.");
        }
        // Agent keys go to the front, or right after the pinned key when one was loaded; with a
        // pinned key the order is pinned, agent, then the keys from Load.
        keys.InsertRange(string.IsNullOrWhiteSpace(keyFile) ? 0 : Math.Min(1, keys.Count), SshAgent.Keys(configHost));
        if (keys.Count > 0) methods.Add(new PrivateKeyAuthenticationMethod(user, keys.ToArray()));
        if (usePassword) {
            if (_password.Length > 0) methods.Add(new PasswordAuthenticationMethod(user, _password));
            methods.Add(new KeyboardInteractiveAuthenticationMethod(user));   // PAM / OTP fronts
        }
        if (methods.Count == 0) methods.Add(new NoneAuthenticationMethod(user));
        var ssh = new ConnectionInfo(address, port, user, methods.ToArray()) { Timeout = TimeSpan.FromSeconds(20) };
        // Each keyboard-interactive method answers its prompts from this handler; a prompt with no
        // resolver set gets an empty answer.
        foreach (var kbd in ssh.AuthenticationMethods.OfType<KeyboardInteractiveAuthenticationMethod>())
            kbd.AuthenticationPrompt += (_, e) => {
                foreach (var prompt in e.Prompts)
                    // The stored login password answers password-shaped prompts;
                    // OTP/verification codes come from the resolver.
                    prompt.Response = _password.Length > 0 && SshPrompts.IsPassword(prompt.Request)
                        ? _password : RemoteSessions.InteractivePrompt?.Invoke(configHost, e.Instruction, prompt.Request, prompt.IsEchoed) ?? "";
            };
        return ssh;
    }

    /// <summary>
    /// Attaches the host-key decision to a client; the first matching rule below decides and the
    /// rest are skipped.
    /// </summary>
    private static void TrustCheck(BaseClient client, RemoteEndpoint ep) {
        client.HostKeyReceived += (_, e) => {
            var fp = "SHA256:" + e.FingerPrintSHA256;
            var known = RemoteSessions.KnownFingerprint(ep);
            // A stored fingerprint equal to the one offered is trusted without consulting anything
            // else.
            if (known == fp) { e.CanTrust = true; return; }
            // Cross-check OpenSSH's known_hosts — under the configured HostName too, since the
            // entry is usually keyed by the real address while this host is the dialer alias.
            var address = (SshKeys.ConfigValue(ep.Host, "HostName", null) ?? ep.Host).Replace("%h", ep.Host, StringComparison.Ordinal);
            var kh = OpenSshKnownHosts.Check([ep.Host, address], ep.Port, e.HostKey);
            if (kh == OpenSshKnownHosts.Verdict.Revoked) {
                e.CanTrust = false;
                RemoteSessions.LastRefusal = "This server's key is marked @revoked in ~/.ssh/known_hosts.";
                return;
            }
            // A key vouched for by known_hosts is taken and stored only when nothing is stored
            // yet; with a different stored key the checks below still apply.
            if (kh == OpenSshKnownHosts.Verdict.Trusted && known == null) {
                e.CanTrust = true;                                // silently accepted
                RemoteSessions.RememberFingerprint(ep, fp);
                return;
            }
            // On a known_hosts mismatch with nothing stored, that file's key becomes the expected
            // one, so strict mode refuses and the prompt shows both keys.
            if (kh == OpenSshKnownHosts.Verdict.Mismatch && known == null)
                known = OpenSshKnownHosts.LastKnownFingerprint;   // prompt shows the known_hosts key
            if (RemoteSessions.StrictHostKeys && known != null && known != fp) {
                e.CanTrust = false;
                RemoteSessions.LastRefusal = $"{ep.Host}'s key changed ({fp}; expected {known}) and strict host-key checking is on.";
                return;
            }
            if (RemoteSessions.StrictHostKeys && known == null) {
                e.CanTrust = false;
                RemoteSessions.LastRefusal = $"Strict host-key checking is on and {ep.Host} isn't known yet ({fp}). Add it to ~/.ssh/known_hosts (e.g. connect once with ssh) or turn strict checking off in Settings.";
                return;
            }
            // With no prompt handler the answer is no; a declined key is not stored.
            var accept = RemoteSessions.HostKeyPrompt?.Invoke(ep, fp, known) ?? false;
            e.CanTrust = accept;
            if (accept) RemoteSessions.RememberFingerprint(ep, fp);   // only on a real accept
        };
    }

    /// <summary>Parse one ProxyJump spec ("user@host:port" or "[ipv6]:port"), defaulting
    /// anything omitted from the target session. The hop's ssh config Port and User
    /// fill in what the spec itself leaves out.</summary>
    public static RemoteEndpoint ParseJump(RemoteEndpoint target, string spec, string? configText = null) {
        var user = target.User;
        var rest = spec.Trim();
        var port = 22;
        var explicitPort = false;
        int at;
        // The last '@' splits the user, so a user name may itself contain '@'.
        if ((at = rest.LastIndexOf('@')) >= 0) { user = rest[..at]; rest = rest[(at + 1)..]; }
        var bracketed = false;
        if (rest.StartsWith('[')) {                                  // [ipv6]:port (or a bare [host])
            int close;
            if ((close = rest.IndexOf(']')) > 0) {
                // "[fe80::1]:2222" gives host fe80::1 and port 2222; "[h]:x" fails to parse and
                // leaves port 0, which falls back to 22 below.
                if (close + 2 < rest.Length && rest[close + 1] == ':') explicitPort = int.TryParse(rest[(close + 2)..], out port);
                rest = rest[1..close];
                bracketed = true;
            }
        }
        // "bastion:2200" splits into host and port, while "fe80::1" has two colons and is kept
        // whole as the host.
        if (!bracketed && rest.Count(c => c == ':') == 1) {          // host:port (an unbracketed IPv6 keeps its colons)
            var colon = rest.IndexOf(':');
            explicitPort = int.TryParse(rest[(colon + 1)..], out port);
            rest = rest[..colon];
        }
        var entryPort = SshKeys.ConfigValue(rest, "Port", configText) ?? "";
        // A configured Port only fills in when the spec gave none that parsed.
        if (!explicitPort && int.TryParse(entryPort, out var cfgPort)) port = cfgPort;
        // at is still -1 only when the spec had no user, so a configured User cannot override one
        // written in the spec.
        if (at < 0) {
            var cfgUser = SshKeys.ConfigValue(rest, "User", configText);
            if (cfgUser is { Length: > 0 }) user = cfgUser;
        }
        // For "bastion" with no Port or User found, the hop is bastion:22 with the target
        // session's user.
        return target with { Host = rest, Port = port <= 0 ? 22 : port, User = user };
    }

    private SftpClient Client => _client ?? throw new InvalidOperationException("Not connected");

    /// <summary>Serialize every SFTP operation on the one client, so callers on
    /// different threads and a concurrent <see cref="EnsureConnected"/> reconnect
    /// never race mid-call.</summary>
    private T Locked<T>(Func<SftpClient, T> f) { lock (_gate) { EnsureConnected(); return f(Client); } }
    private void Locked(Action<SftpClient> f) { lock (_gate) { EnsureConnected(); f(Client); } }

    /// <summary>
    /// A lost hop cannot be revived here, since its tunnels are gone, so only the SFTP client
    /// itself is reconnected in place.
    /// </summary>
    private void EnsureConnected() {
        if (_jumps.Any(j => !j.IsConnected))
            throw new SshConnectionException("The connection through the jump host was lost. Connect again (Ctrl+K).");
        if (_client != null && !_client.IsConnected) _client.Connect();
    }

    /// <summary>
    /// Dot entries are dropped; folders report size 0, and a link reports as a folder only when its
    /// target is one.
    /// </summary>
    public IReadOnlyList<RemoteEntry> List(string path, CancellationToken ct) => Locked(c => c.ListDirectory(path)
        .Where(f => f.Name is not "." and not "..")
        .Select(f => new RemoteEntry(f.Name, f.IsSymbolicLink ? LinksToFolder(c, f.FullName) : f.IsDirectory,
            f.IsDirectory ? 0 : f.Length, f.LastWriteTimeUtc, f.IsSymbolicLink))
        .ToList());

    /// <summary>A link counts as a folder when its target is one; a dangling link is no folder.</summary>
    private static bool LinksToFolder(SftpClient c, string path)
    {
        // GetAttributes is asked on the link path itself, and a target that does not exist counts
        // as no folder.
        try { return c.GetAttributes(path).IsDirectory; }
        catch (SftpPathNotFoundException) { return false; }
    }

    public void Download(string remotePath, string localFile, Action<long>? progress, CancellationToken ct) =>
        Locked(c => { using var raw = File.Create(localFile); using var stream = new Core.IO.GatedStream(raw, ct);
            // A failure while the token is cancelled is reported as a cancellation, not as the I/O
            // error the interrupted stream caused.
            try { c.DownloadFile(remotePath, stream, SafeProgress(progress)); }
            catch (Exception ex) when (ex is not OperationCanceledException && ct.IsCancellationRequested) { throw new OperationCanceledException(ct); } });

    public void Upload(string localFile, string remotePath, Action<long>? progress, CancellationToken ct) =>
        Locked(c => { using var raw = File.OpenRead(localFile); using var stream = new Core.IO.GatedStream(raw, ct);
            try { c.UploadFile(stream, remotePath, true, SafeProgress(progress)); }
            catch (Exception ex) when (ex is not OperationCanceledException && ct.IsCancellationRequested) { throw new OperationCanceledException(ct); } });

    /// <summary>
    /// -1 marks a missing file, so a resume can tell "absent" from "empty".
    /// </summary>
    public long RemoteSize(string remotePath) => Locked(c => c.Exists(remotePath) ? c.GetAttributes(remotePath).Size : -1L);

    public void DownloadFrom(string remotePath, string localFile, long offset, Action<long>? progress, CancellationToken ct) =>
        Locked(c => {
            // Resuming download: the remote file is read from offset and the local file, which
            // must already exist, is cut back to offset and appended to.
            using var src = c.Open(remotePath, FileMode.Open, FileAccess.Read);
            src.Seek(offset, SeekOrigin.Begin);
            using var dst = new FileStream(localFile, FileMode.Open, FileAccess.Write, FileShare.Read);
            // Truncating first drops any partial bytes beyond offset, so the result is the first
            // offset bytes followed by the rest of the remote file.
            dst.SetLength(offset); dst.Seek(offset, SeekOrigin.Begin);
            using var sink = new Core.IO.GatedStream(dst, ct);
            CopyFrom(src, sink, offset, progress, ct);
        });

    public void UploadFrom(string localFile, string remotePath, long offset, Action<long>? progress, CancellationToken ct) =>
        Locked(c => {
            using var raw = File.OpenRead(localFile);
            using var src = new Core.IO.GatedStream(raw, ct);
            src.Seek(offset, SeekOrigin.Begin);
            // The remote file must already exist; it is cut back to offset before the local bytes
            // from offset on are written after it.
            using var dst = c.Open(remotePath, FileMode.Open, FileAccess.Write);
            dst.SetLength(offset); dst.Seek(offset, SeekOrigin.Begin);
            CopyFrom(src, dst, offset, progress, ct);
        });

    /// <summary>
    /// Copies in 256 KiB reads and reports absolute positions: resuming at 1,000,000, the first
    /// full read reports 1,262,144.
    /// </summary>
    private static void CopyFrom(Stream from, Stream to, long start, Action<long>? progress, CancellationToken ct) {
        var buffer = new byte[256 * 1024];
        var total = start;
        try {
            int n;
            while ((n = from.Read(buffer, 0, buffer.Length)) > 0) {
                to.Write(buffer, 0, n);
                total += n; progress?.Invoke(total);
            }
            to.Flush();
        } catch (Exception ex) when (ex is not OperationCanceledException && ct.IsCancellationRequested) { throw new OperationCanceledException(ct); }
    }

    /// <summary>Wrap a throughput callback so progress only ever moves forward and
    /// an exception thrown by the callback never aborts the transfer.</summary>
    public static Action<ulong>? SafeProgress(Action<long>? progress) {
        if (progress == null) return null;
        var gate = new object(); var seen = 0L;
        return n => { try {
            lock (gate) {
                // Counts above long.MaxValue are clamped, so the cast cannot wrap to a negative
                // value.
                var v = (long)Math.Min(n, (ulong)long.MaxValue);
                // A repeated or smaller count is dropped, so 100, 80, 100 reports 100 once.
                if (v > seen) { seen = v; progress(v); }
            }
        } catch (Exception) { /* progress never fails a transfer */ } };
    }

    public bool Exists(string remotePath) => Locked(c => c.Exists(remotePath));
    public void CreateDirectory(string remotePath) => Locked(c => c.CreateDirectory(remotePath));
    public void DeleteFile(string remotePath) => Locked(c => c.DeleteFile(remotePath));
    // Recursive walk; on permission denial the directory is chmod'd to owner rwx and
    // the step retried (once per directory per delete, confined to the path being deleted).
    public void DeleteDirectory(string remotePath) => Locked(c => {
        var fixedDirs = new HashSet<string>(StringComparer.Ordinal);
        // Chmods a directory only when it is the root being deleted or lies under it, and only
        // once; the root without its trailing slash is compared whole or with a "/" added, so a
        // sibling like "/a2" does not pass for "/a".
        bool TryFixBelowRoot(string dir) {
            var root = remotePath.TrimEnd('/');
            if (dir != root && !dir.StartsWith(root + "/", StringComparison.Ordinal)) return false;
            if (!fixedDirs.Add(dir)) return false;                 // already tried this directory once
            try { c.ChangePermissions(dir, 700); return true; }
            catch (SshException) { return false; }                 // read-only mount, not our dir, ...
        }
        // Runs an operation, and on permission denial tries one chmod of dir and one retry; any
        // remaining denial becomes an IOException naming what.
        T Shielded<T>(string dir, string what, Func<T> op) {
            try { return op(); }
            catch (SftpPermissionDeniedException) when (TryFixBelowRoot(dir)) {
                try { return op(); }
                catch (SftpPermissionDeniedException) { throw new IOException("Permission denied: " + what); }
            }
            catch (SftpPermissionDeniedException) { throw new IOException("Permission denied: " + what); }
        }
        void Walk(string p) {
            var entries = Shielded(p, p, () => c.ListDirectory(p).ToList());
            foreach (var f in entries) {
                if (f.Name is "." or "..") continue;
                // Only real directories are descended into; other entries, links included, are
                // removed with DeleteFile.
                if (f.IsDirectory && f.IsSymbolicLink == false) Walk(f.FullName);
                else Shielded(p, f.FullName, () => { c.DeleteFile(f.FullName); return 0; });
            }
            // Removing p needs rights on its parent; for the root that parent lies outside the
            // subtree, so it is never chmod'd.
            Shielded(ParentOf(p), p, () => { c.DeleteDirectory(p); return 0; });
        }
        Walk(remotePath);
    });
    public void Rename(string from, string to) => Locked(c => c.RenameFile(from, to));

    /// <summary>
    /// Streaming needs a second, distinct SFTP session; a copy within one session is refused.
    /// </summary>
    public bool CanStreamTo(IRemoteSession target) => target is SftpSession && target != this;

    public void StreamTo(string remotePath, IRemoteSession target, string targetPath, bool replace,
                         Action<long>? progress, CancellationToken ct) {
        if (target is not SftpSession to || ReferenceEquals(to, this)) throw new NotSupportedException("Only between two SFTP connections");
        var dir = targetPath.LastIndexOf('/');
        var parent = dir < 0 ? "" : targetPath[..(dir + 1)];
        var name = targetPath[(dir + 1)..];
        // For "/srv/a.txt" the upload goes to "/srv/.a.txt.cdpart-" plus six hex characters, and
        // only a finished copy is renamed to the real name.
        var temp = parent + "." + name + ".cdpart-" + Guid.NewGuid().ToString("N")[..6];
        try {
            ct.ThrowIfCancellationRequested();
            // Both sessions stay locked for the whole copy: this one while reading, and the target
            // while writing. The older session's gate goes first, so copies in opposite directions
            // between the same two sessions wait for each other instead of each holding one gate.
            lock (_order < to._order ? _gate : to._gate)
            Locked(c => {
                using var rawSource = c.OpenRead(remotePath);            // reads stop with ct too
                using var src = new Core.IO.GatedStream(rawSource, ct);
                to.Locked(d => {
                    // The temp name is fresh, so the upload is asked not to overwrite.
                    try { d.UploadFile(src, temp, false, SafeProgress(progress)); }
                    catch (Exception ex) when (ex is not OperationCanceledException && ct.IsCancellationRequested) { throw new OperationCanceledException(ct); }
                });
            });
            ct.ThrowIfCancellationRequested();
            to.Locked(d => {
                // Checked only after the full upload, so a name taken meanwhile still fails; the
                // outer catch then removes the temp file.
                if (!replace && d.Exists(targetPath)) throw new RemoteExistsException("'" + name + "' already exists there");
                try { d.RenameFile(temp, targetPath, true); }
                catch (SshException) when (replace && d.Exists(targetPath)) { d.DeleteFile(targetPath); d.RenameFile(temp, targetPath); }
            });
        } catch {
            // Any failure, cancellation included, removes the temp file if it can and then
            // rethrows the original exception.
            try { to.Locked(d => { if (d.Exists(temp)) d.DeleteFile(temp); }); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { /* connection already gone */ }
            throw;
        }
    }

    /// <summary>
    /// Opens the exec channel on first use, or again after it dropped, under the gate; the command
    /// itself runs outside the gate, so file operations are not held up.
    /// </summary>
    public RemoteCommandResult Run(string command, CancellationToken ct) {
        SshClient? ssh;
        lock (_gate) {
            if (_info == null) throw new InvalidOperationException("Not connected");
            if (_shell == null || !_shell.IsConnected) {
                _shell?.Dispose();
                _shell = new SshClient(_info);
                TrustCheck(_shell, Endpoint);
                _shell.Connect();
            }
            ssh = _shell;
        }
        using var cmd = ssh!.CreateCommand(command);
        cmd.CommandTimeout = TimeSpan.FromHours(6);            // a generous cap; cancellation is the real brake
        var pending = cmd.BeginExecute();
        // Polls every 200 ms; once cancelled it asks the server to stop the command and throws,
        // without waiting for it to end.
        while (!pending.AsyncWaitHandle.WaitOne(200)) {
            if (!ct.IsCancellationRequested) continue;
            try { cmd.CancelAsync(); } catch { /* command already gone on its own */ }
            ct.ThrowIfCancellationRequested();
        }
        cmd.EndExecute(pending);
        // A missing exit status is reported as -1.
        return new RemoteCommandResult(cmd.ExitStatus ?? -1, cmd.Result ?? "", cmd.Error ?? "");
    }
    public RemoteCommandResult RunWatched(string command, Action<string> onLine, CancellationToken ct) {
        SshClient ssh;
        lock (_gate) {
            if (_info == null) throw new InvalidOperationException("Not connected");
            if (_shell == null || !_shell.IsConnected) {
                _shell?.Dispose();
                _shell = new SshClient(_info);
                TrustCheck(_shell, Endpoint);
                _shell.Connect();
            }
            ssh = _shell;
        }
        using var cmd = ssh.CreateCommand(command);
        cmd.CommandTimeout = System.Threading.Timeout.InfiniteTimeSpan;       // an install streams for as long as it streams
        var pending = cmd.BeginExecute();
        var output = new StringBuilder();
        // Output is read line by line while the command runs, both for the live callback and for
        // the returned text.
        var pump = Task.Run(() => Core.IO.QuietLines.Pump(cmd.OutputStream, ln => {
            lock (output) output.AppendLine(ln);
            onLine(ln);
        }));
        while (!pending.AsyncWaitHandle.WaitOne(200)) {
            if (!ct.IsCancellationRequested) continue;
            try { cmd.CancelAsync(); } catch { /* install already gone */ }
            ct.ThrowIfCancellationRequested();
        }
        cmd.EndExecute(pending);
        // The captured text is whatever the reader collected by the time this wait ends.
        pump.Wait(TimeSpan.FromSeconds(3));                                  // a peer that kept its pipe open must not freeze the UI
        string captured; lock (output) captured = output.ToString();
        return new RemoteCommandResult(cmd.ExitStatus ?? -1, captured, cmd.Error ?? "");
    }


    /// <summary>
    /// Builds the classic permission bits: rw-r--r-- gives 0x100|0x80|0x20|0x4 = 420, which is 0644
    /// in octal.
    /// </summary>
    public int? GetMode(string path) => Locked(c => {
        var a = c.GetAttributes(path);
        var mode = 0;
        if (a.OwnerCanRead) mode |= 0x100; if (a.OwnerCanWrite) mode |= 0x80; if (a.OwnerCanExecute) mode |= 0x40;
        if (a.GroupCanRead) mode |= 0x20; if (a.GroupCanWrite) mode |= 0x10; if (a.GroupCanExecute) mode |= 0x8;
        if (a.OthersCanRead) mode |= 0x4; if (a.OthersCanWrite) mode |= 0x2; if (a.OthersCanExecute) mode |= 0x1;
        return mode;
    });

    /// <summary>
    /// The library takes permissions as decimal digits that read like octal: 493 becomes "755" and
    /// then 755, meaning rwxr-xr-x.
    /// </summary>
    public void SetMode(string path, int mode) => Locked(c => c.ChangePermissions(path, Convert.ToInt16(Convert.ToString(mode, 8))));

    /// <summary>
    /// "/a/b/" gives "/a"; "/a" and a name with no slash both give "/".
    /// </summary>
    internal static string ParentOf(string p) {
        var i = p.TrimEnd('/').LastIndexOf('/');
        return i > 0 ? p[..i] : "/";
    }

    /// <summary>
    /// Tears down in reverse of Connect: the SFTP client and exec channel, then tunnels and hops
    /// from the last one back, since each rides on the one before; failures to disconnect or stop
    /// are ignored.
    /// </summary>
    public void Dispose() {
        try { _client?.Disconnect(); } catch { }
        _client?.Dispose(); _client = null;
        try { _shell?.Disconnect(); } catch { }
        _shell?.Dispose(); _shell = null;
        for (var i = _tunnels.Count - 1; i >= 0; i--) { try { _tunnels[i].Stop(); } catch { } _tunnels[i].Dispose(); }
        _tunnels.Clear();
        for (var i = _jumps.Count - 1; i >= 0; i--) { try { _jumps[i].Disconnect(); } catch { } _jumps[i].Dispose(); }
        _jumps.Clear();
    }
}
