using System.Text;
using System.Text.Json;

namespace CaptainsDeck.Providers.Remote;

/// <summary>
/// One open connection. CaptainsDeck never streams itself; it asks this for a local
/// file to download or upload, and the provider uses whatever it already has for that.
/// </summary>
public interface IRemoteSession : IDisposable
{
	RemoteEndpoint Endpoint { get; }
	bool IsConnected { get; }

	void Connect(CancellationToken ct);
	IReadOnlyList<RemoteEntry> List(string path, CancellationToken ct);

	/// <summary>
	/// Copies to a file the caller names. Progress is how many bytes have gone, and may
	/// be absent.
	/// </summary>
	void Download(string remotePath, string localFile, Action<long>? progress, CancellationToken ct);
	void Upload(string localFile, string remotePath, Action<long>? progress, CancellationToken ct);

	bool Exists(string remotePath);
	void CreateDirectory(string remotePath);

	/// <summary>Deletes a file.</summary>
	void DeleteFile(string remotePath);
	void DeleteDirectory(string remotePath);

	void Rename(string from, string to);

	/// <summary>
	/// A second connection to the same place, or null where the protocol needs none.
	/// FTP's and SFTP's channel cannot carry anything else while they are open, so a
	/// copy past a listing needs one of its own.
	/// </summary>
	IRemoteSession? Fork() => null;

	// The app's calls, off its UI thread. A path may come as a full address too, as a pane's
	// item holds it; the session works on the part after the authority.

	Task<IReadOnlyList<RemoteEntry>> ListAsync(string path) => Task.Run(() => List(OnServer(path), CancellationToken.None));

	/// <summary>
	/// Whether a listing already held here answers for the path without a round trip, or null
	/// when none does. No session keeps listings, so the server is asked.
	/// </summary>
	bool? ExistsKnown(string path) => null;

	Task<bool> ExistsAsync(string path) => Task.Run(() => Exists(OnServer(path)));

	/// <summary>Returns the path the item has now.</summary>
	Task<string> RenameAsync(string from, string to) => Task.Run(() =>
	{
		var target = OnServer(to);
		Rename(OnServer(from), target);
		return target;
	});

	/// <summary>Drops a held listing of the folder; with none held there is nothing to drop.</summary>
	void InvalidateListing(string folder) { }

	private static string OnServer(string path)
		=> path.Contains("://", StringComparison.Ordinal) ? RemoteEndpoint.SplitPath(path).Path : path;
}

/// <summary>
/// Whichever connection a transfer should carry: its own where the protocol needs one,
/// the shared one where it does not. The dispose only closes what was opened here.
/// </summary>
public sealed class TransferConnection : IDisposable
{
	public TransferConnection(IRemoteSession session, bool own)
	{
		Session = session;
		IsOwn = own;
	}

	public IRemoteSession Session   { get; }
	public bool           IsOwn     { get; }
	/// <summary>
	/// Only a connection opened for this transfer is closed, and the shared one is left open.
	/// </summary>
	public void Dispose() { if (IsOwn) Session.Dispose(); }
}

public sealed record RemoteEntry(
	string Name, bool IsDirectory, long Size, DateTime ModifiedUtc, bool IsLink);

/// <summary>
/// Open connections, keyed by authority.
/// </summary>
public static class RemoteSessions
{
	/// <summary>
	/// Keyed by authority without regard to case. Connect and Disconnect replace and remove entries
	/// under s_lock.
	/// </summary>
	private static readonly Dictionary<string, IRemoteSession> s_sessions =
		new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Guards both dictionaries and the read-modify-write of the known-hosts file.
	/// </summary>
	private static readonly object s_lock = new();

	/// <summary>Per host, on the authority the connection is kept under.</summary>
	private static readonly Dictionary<string, SftpOptions> s_sftpOptions = new(StringComparer.Ordinal);

	public static string KnownHostsPath { get; set; } = Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
		"CaptainsDeck", "known_hosts.json");

	/// <summary>
	/// The encoding an FTP server names for file names, per host. A server without one
	/// keeps the default.
	/// </summary>
	public static Dictionary<string, string> FtpEncodings { get; set; } =
		new(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// A static constructor runs before any member is used, so the code pages are registered before
	/// FtpEncodingFor first looks one up.
	/// </summary>
	static RemoteSessions()
	{
		// .NET's list of encodings is its own; CP437 and the single-byte ones the old servers
		// still use are not in it out of the box.
		Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
	}

	/// <summary>Asks whether to accept a host whose key has not been seen before.</summary>
	public static HostKeyPrompt? HostKeyPrompt { get; set; }

	/// <summary>
	/// Asks the way a terminal would: <c>(kind, name, prompt, echo) => reply</c>, or null.
	/// An SSH command hit a password prompt, or keyboard-interactive answered with a
	/// round of questions. Null means there is nowhere to ask.
	/// </summary>
	public static Func<string, string, string, bool, string>? InteractivePrompt { get; set; }

	/// <summary>The encoding an FTP server is spoken to in, or null for the default.</summary>
	public static Encoding? FtpEncodingFor(string host)
	{
		if (!FtpEncodings.TryGetValue(host, out var name) || string.IsNullOrEmpty(name)) return null;
		// A name .NET does not know throws ArgumentException, and the server then keeps the
		// default encoding.
		try { return Encoding.GetEncoding(name); }
		catch (ArgumentException) { return null; }
	}

	/// <summary>
	/// Whether keys are checked at all.
	/// </summary>
	public static bool StrictHostKeys { get; set; }

	/// <summary>The answer that would not write.</summary>
	public static string? LastRefusal { get; set; }

	public static IRemoteSession? Get(string authority)
	{
		lock (s_lock) return s_sessions.TryGetValue(authority, out var s) ? s : null;
	}

	public static IReadOnlyList<RemoteEndpoint> Open
	{
		// A copy taken under the lock, so the caller can enumerate it while connections open and
		// close.
		get { lock (s_lock) return [.. s_sessions.Values.Select(s => s.Endpoint)]; }
	}

	/// <summary>
	/// What to do about a host's key and its version rules, for one authority. Held
	/// aside from the session so it survives a reconnect and is there before the first one.
	/// </summary>
	public static void SetSftpOptions(string authority, SftpOptions options)
	{
		lock (s_lock)
		{
			// Null or empty options leave nothing behind, so SftpOptionsFor then returns null.
			if (options == null || options.IsEmpty) s_sftpOptions.Remove(authority);
			else s_sftpOptions[authority] = options;
		}
	}

	public static SftpOptions? SftpOptionsFor(string authority)
	{
		lock (s_lock) return s_sftpOptions.TryGetValue(authority, out var o) ? o : null;
	}

	/// <summary>
	/// Opens a connection, replacing one already held for the same host. Throws what the
	/// protocol throws on a host it cannot reach or a password it will not take, which is
	/// what the caller shows.
	/// </summary>
	public static IRemoteSession Connect(RemoteEndpoint e, string? password, CancellationToken ct)
	{
		// A refusal belongs to the connect that met it, so an earlier one is forgotten here.
		LastRefusal = null;
		// Any scheme not named here opens as FTP.
		IRemoteSession s = e.Scheme switch
		{
			// Null is "no password": the sessions read it as the empty one.
			"sftp"                 => new SftpSession(e, password ?? ""),
			"webdav" or "webdavs"  => new WebDavSession(e, password),
			"s3+http" or "s3"      => new S3Session(e, password),
			"swift" or "swift+http" or "rackspace" => new SwiftSession(e, password ?? ""),
			_                      => new FtpSession(e, password ?? ""),
		};

		// Connected outside the lock, so a slow host holds up no other lookup. On failure nothing
		// is stored and the connection already held stays.
		try { s.Connect(ct); }
		catch { s.Dispose(); throw; }

		lock (s_lock)
		{
			// The old connection is closed only once the new one is up. A caller still holding it
			// is left with a disposed session.
			if (s_sessions.Remove(e.Authority, out var old)) old.Dispose();
			s_sessions[e.Authority] = s;
		}

		return s;
	}

	/// <summary>
	/// A connection to carry a transfer: a second one where the protocol shares its
	/// channel, and the shared one where it does not or a second could not be opened.
	/// </summary>
	public static TransferConnection ForTransfer(IRemoteSession shared, CancellationToken ct)
	{
		IRemoteSession? own = null;
		try
		{
			// Fork returns null by default, and then the shared connection carries the transfer.
			own = shared.Fork();
			own?.Connect(ct);
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			// It is only there to carry the bytes; the listing holds up without it.
			own?.Dispose();
			// Any failure but cancellation falls back to the shared connection. Cancellation
			// closes the half-open one and goes up.
			own = null;
		}
		catch (OperationCanceledException)
		{
			own?.Dispose();
			throw;
		}

		// IsOwn is true only for a second connection that connected, so disposing the result never
		// closes the shared one.
		return new TransferConnection(own ?? shared, own != null);
	}

	/// <summary>Closes a connection by its authority, if there is one.</summary>
	public static void Disconnect(string authority)
	{
		lock (s_lock)
		{
			if (s_sessions.Remove(authority, out var s)) s.Dispose();
		}
	}

	/// <summary>
	/// The fingerprint known for this host, if one has been accepted.
	/// </summary>
	internal static string? KnownFingerprint(RemoteEndpoint e)
	{
		try
		{
			if (!File.Exists(KnownHostsPath)) return null;
			var json = File.ReadAllText(KnownHostsPath);
			var map = JsonSerializer.Deserialize<Dictionary<string, string>>(
				json, Core.CoreJson.Default.DictionaryStringString);
			// Entries are keyed "host:port", for example "example.org:22", the same key
			// RememberFingerprint writes. A file that cannot be read or parsed counts as no key
			// known.
			return map?.TryGetValue($"{e.Host}:{e.Port}", out var f) == true ? f : null;
		}
		catch (IOException) { return null; }
		catch (JsonException) { return null; }
		catch (UnauthorizedAccessException) { return null; }
	}

	internal static void RememberFingerprint(RemoteEndpoint e, string fingerprint)
	{
		lock (s_lock)
		{
			var map = new Dictionary<string, string>();
			try
			{
				if (File.Exists(KnownHostsPath))
				{
					var json = File.ReadAllText(KnownHostsPath);
					map = JsonSerializer.Deserialize<Dictionary<string, string>>(
							json, Core.CoreJson.Default.DictionaryStringString)
						?? new();
				}
			}
			catch (IOException) { } catch (JsonException) { }

			// A file that could not be read or parsed leaves map empty, and the write below
			// replaces it with this one host.
			map[$"{e.Host}:{e.Port}"] = fingerprint;
			// The folder is made on the first write and left as it is when it exists.
			Directory.CreateDirectory(Path.GetDirectoryName(KnownHostsPath)!);
			File.WriteAllText(KnownHostsPath,
				JsonSerializer.Serialize(map, Core.CoreJson.Default.DictionaryStringString));
		}
	}
}
