using CaptainsDeck.Core;
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Readers;
using System.IO;
using System.Collections.Concurrent;

namespace CaptainsDeck.Providers.Archives;

/// <summary>
/// Archives read through SharpCompress: 7z, rar, tar and the single-stream
/// compressors.
/// </summary>
public sealed class SharpArchiveProvider : ArchiveProviderBase
{
	/// <summary>
	/// The scheme prefix under which this provider's paths are addressed.
	/// </summary>
	public const string ArcScheme = "arc://";

	// Extensions the root listing shows as expandable folders.
	public static readonly HashSet<string> ArchiveExtensions
		= new(StringComparer.OrdinalIgnoreCase)
		{
			"7z", "rar", "tar", "tgz", "tbz", "tbz2", "txz", "tzst", "gz", "bz2", "xz", "zst", "lz",
			"cbr", "cb7"
		};

	public override string Id => "arc";
	public override string Scheme => ArcScheme;

	// From now on the archive is read as a plain entry stream, and a stream that
	// ends early after at least one entry ends the listing or extraction.
	public static void ReadAsStream(string archive)
		=> s_forcedStream[Path.GetFullPath(archive)] = true;

	/// <summary>
	/// Keyed by full path, case-insensitively, so differently spelled paths to one file match.
	/// Nothing in this class removes a key, so a forced archive stays forced for the rest of the
	/// process.
	/// </summary>
	private static readonly ConcurrentDictionary<string, bool> s_forcedStream
		= new(StringComparer.OrdinalIgnoreCase);

	// True for the single-stream containers and for archives forced to stream:
	// those are read entry by entry instead of being opened for random access.
	private static bool IsStreamOnly(string archive)
	{
		if (s_forcedStream.ContainsKey(Path.GetFullPath(archive)))
			return true;
		// Only the name's suffix counts. "logs.tar.gz" streams because it ends in ".gz". A plain
		// ".tar" is not listed here, so it is opened for random access.
		var name = Path.GetFileName(archive).ToLowerInvariant();
		return name.EndsWith(".tgz") || name.EndsWith(".tbz") || name.EndsWith(".tbz2")
			|| name.EndsWith(".txz") || name.EndsWith(".tzst") || name.EndsWith(".gz")
			|| name.EndsWith(".bz2") || name.EndsWith(".xz") || name.EndsWith(".zst")
			|| name.EndsWith(".lz");
	}

	private static bool IsPasswordProblem(Exception ex, bool triedPassword)
		=> ex is SharpCompress.Common.CryptographicException
			|| ex.Message.Contains("password", StringComparison.OrdinalIgnoreCase)
			|| ex.Message.Contains("encrypt", StringComparison.OrdinalIgnoreCase)
			// A wrong password gives no distinct exception: a 7z or rar decrypts
			// to garbage that looks like a broken file — so treat a CRC failure
			// raised while a password was supplied as the password.
			|| triedPassword && (ex is InvalidFormatException || ex is InvalidDataException)
				&& ex.Message.Contains("CRC", StringComparison.OrdinalIgnoreCase);

	// The stored password first, then asks and retries — a bad one is forgotten and
	// asked again, so a user can correct it. Cancellation passes through untouched.
	private static T WithPassword<T>(string archive, Func<ReaderOptions, T> work)
	{
		var password = ArchiveProviderBase.KnownPassword(archive);
		// Attempts 0 to 2 can be caught and retried, so the work runs at most four times. After
		// that the last failure propagates.
		for (var attempt = 0; ; attempt++)
		{
			try
			{
				return work(new ReaderOptions { Password = password, LeaveStreamOpen = false });
			}
			catch (Exception ex) when (ex is not OperationCanceledException && attempt < 3
				&& (IsPasswordProblem(ex, password != null)
					|| password != null && ex.GetType().Name == "DataErrorException"))
			{
				if (password != null)
					ArchiveProviderBase.ForgetPassword(archive);
				// The second argument is evaluated before the assignment, so it tells whether the
				// password that just failed was non-null.
				password = ArchiveProviderBase.AskPassword(archive, password != null);
			}
		}
	}

	protected override IEnumerable<ArchiveEntryInfo> ReadEntries(string archive)
	{
		return WithPassword(archive, opts =>
		{
			var list = new List<ArchiveEntryInfo>();
			if (IsStreamOnly(archive))
			{
				// A single-stream container holds one item named for the file.
				using var fs = File.OpenRead(archive);
				using var reader = ReaderFactory.OpenReader(fs, opts);
				// Only archives forced to stream put up with an early end of file. Naturally
				// single-stream files do not.
				var tolerant = s_forcedStream.ContainsKey(Path.GetFullPath(archive));
				while (true)
				{
					try { if (!reader.MoveToNextEntry()) break; }
					catch (EndOfStreamException) when (tolerant && list.Count > 0)
					{
						// A mid-file EOF ends the entry list and is not an error —
						// but only once something was already read: a file cut off
						// before its first entry is broken.
						break;
					}
					var e = reader.Entry;
					list.Add(Info(e.Key, e.IsDirectory, e.Size, e.LastModifiedTime, archive));
				}
				return list;
			}
			var arch = ArchiveFactory.OpenArchive(archive, opts);
			try
			{
				foreach (var e in arch.Entries)
					list.Add(Info(e.Key, e.IsDirectory, e.Size, e.LastModifiedTime, archive));
				return list;
			}
			finally
			{
				arch?.Dispose();
			}
		});
	}

	/// <summary>
	/// An empty key falls back to the archive's name without its last extension: "notes.txt.gz"
	/// lists as "notes.txt". A negative size becomes 0, and a missing time falls back to the
	/// archive's own write time, in UTC.
	/// </summary>
	private static ArchiveEntryInfo Info(string? key, bool isDir, long size,
		DateTime? modified, string archive)
		=> new(string.IsNullOrEmpty(key) ? Path.GetFileNameWithoutExtension(archive) : key!,
			isDir, Math.Max(0L, size),
			(modified ?? File.GetLastWriteTime(archive)).ToUniversalTime());

	protected override void ExtractEntries(string archive, Func<string, string?> destFor,
		IProgress<long>? bytes, CancellationToken ct)
		=> Extract(archive, destFor, bytes, ct);

	internal static void Extract(string archive, Func<string, string?> destFor,
		IProgress<long>? bytes, CancellationToken ct)
		=> WithPassword(archive, opts => { Extract(archive, destFor, bytes, ct, opts); return 0; });

	private static void Extract(string archive, Func<string, string?> destFor,
		IProgress<long>? bytes, CancellationToken ct, ReaderOptions opts)
	{
		if (IsStreamOnly(archive))
		{
			using var fs = File.OpenRead(archive);
			using var reader = ReaderFactory.OpenReader(fs, opts);
			ReadAll(reader, archive, destFor, bytes, ct);
			return;
		}
		var arch = ArchiveFactory.OpenArchive(archive, opts);
		try
		{
			// A solid archive shares a compression run across its entries, so
			// per-entry random access decompresses far too many bytes. Stream it
			// instead, touching each compression block once; 7z always goes this way.
			if (arch.IsSolid || arch.Type == ArchiveType.SevenZip)
			{
				using var reader = arch.ExtractAllEntries();
				ReadAll(reader, archive, destFor, bytes, ct);
				return;
			}
			foreach (var entry in arch.Entries)
			{
				ct.ThrowIfCancellationRequested();
				var rel = ArchiveProviderBase.Normalize(string.IsNullOrEmpty(entry.Key) ? Path.GetFileNameWithoutExtension(archive) : entry.Key!);
				// An entry whose path normalizes to nothing is skipped. So is one for which
				// destFor returns null.
				if (rel.Length == 0) continue;
				var dest = destFor(rel);
				if (dest == null) continue;
				if (entry.IsDirectory) { Directory.CreateDirectory(dest); continue; }
				// An archive need not list a file's folders as entries, so each file's parent
				// folder is created here.
				Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
				try
				{
					using var src = entry.OpenEntryStream();
					using var outFs = File.Create(dest);
					src.CopyTo(outFs);
				}
				catch
				{
					// No truncated file is left behind. The rethrow may reach WithPassword, which
					// then starts the whole extraction over.
					TryDelete(dest);
					throw;
				}
				// The time is set only after the output stream is closed, so closing cannot move
				// it again.
				if (entry.LastModifiedTime is { } entryModified)
					File.SetLastWriteTime(dest, entryModified);
				// Progress is counted per finished entry, as its whole size at once.
				bytes?.Report(entry.Size);
			}
		}
		finally
		{
			arch?.Dispose();
		}
	}

	private static void ReadAll(IReader reader, string archive, Func<string, string?> destFor,
		IProgress<long>? bytes, CancellationToken ct)
	{
		var tolerant = s_forcedStream.ContainsKey(Path.GetFullPath(archive));
		var written = 0; // entries whose files are on disk and will keep
		while (true)
		{
			try { if (!reader.MoveToNextEntry()) break; }
			catch (EndOfStreamException) when (tolerant && written > 0)
			{
				// The archive ends early: the entries already extracted are kept.
				break;
			}
			// Cancellation is checked only between entries; an entry already being written
			// finishes first.
			ct.ThrowIfCancellationRequested();
			var e = reader.Entry;
			var rel = ArchiveProviderBase.Normalize(string.IsNullOrEmpty(e.Key) ? Path.GetFileNameWithoutExtension(archive) : e.Key!);
			if (rel.Length == 0) continue;
			var dest = destFor(rel);
			if (dest == null) continue;
			if (e.IsDirectory) { Directory.CreateDirectory(dest); continue; }
			Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
			try
			{
				using var outFs = File.Create(dest);
				reader.WriteEntryTo(outFs);
			}
			catch (EndOfStreamException) when (tolerant && written > 0)
			{
				// The same early end, hit while writing this entry: its partial
				// file is removed and extraction stops.
				TryDelete(dest);
				break;
			}
			catch
			{
				TryDelete(dest);
				throw;
			}
			// Counted only after the entry's file is complete, so a stream that ends during the
			// first entry still fails.
			written++;
			if (e.LastModifiedTime is { } modified)
				File.SetLastWriteTime(dest, modified);
			bytes?.Report(e.Size);
		}
	}

	// Removes a partly written file; a file that cannot be removed is left behind.
	private static void TryDelete(string path)
	{
		try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
	}
}
