using CaptainsDeck.Core;
using System.IO.Compression;

namespace CaptainsDeck.Providers.Archives;

/// <summary>
/// Zip archives (.zip, .jar, .war, .ear, .nupkg, .vsix, .apk, .whl, …)
/// via .Net's own <see cref="ZipArchive"/> — encrypted entries go to the
/// SharpCompress path.
/// </summary>
public sealed class ZipProvider : ArchiveProviderBase
{
	public const string ZipScheme = "zip://";

	// Extensions the root listing shows as archives.
	public static readonly HashSet<string> ArchiveExtensions
		= new(StringComparer.OrdinalIgnoreCase)
		{
			"zip", "jar", "war", "ear", "nupkg", "snupkg", "vsix", "whl", "apk", "xpi", "cbz"
		};

	public override string Id => "zip";
	public override string Scheme => ZipScheme;

	protected override IEnumerable<ArchiveEntryInfo> ReadEntries(string archive)
	{
		using var zip = System.IO.Compression.ZipFile.OpenRead(archive);
		var list = new List<ArchiveEntryInfo>(zip.Entries.Count);
		foreach (var e in zip.Entries)
		{
			// A zip marks a folder entry only by a trailing separator.
			var isDir = e.FullName.EndsWith('/') || e.FullName.EndsWith('\\');
			list.Add(new ArchiveEntryInfo(
				e.FullName, isDir, e.Length,
				e.LastWriteTime.UtcDateTime,
				Encrypted: e.IsEncrypted));
		}
		return list;
	}

	protected override void ExtractEntries(string archive, Func<string, string?> destFor,
		IProgress<long>? bytes, CancellationToken ct)
	{
		// ZipArchive cannot decrypt entries, so a single encrypted entry sends the whole archive
		// through SharpCompress.
		if (HasEncryptedEntries(archive))
		{
			SharpArchiveProvider.Extract(archive, destFor, bytes, ct);
			return;
		}
		using var zip = System.IO.Compression.ZipFile.OpenRead(archive);
		foreach (var entry in zip.Entries)
		{
			ct.ThrowIfCancellationRequested();
			var rel = ArchiveProviderBase.Normalize(entry.FullName);
			if (rel.Length == 0) continue;
			var dest = destFor(rel);
			if (dest == null) continue;
			if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
			{
				Directory.CreateDirectory(dest);
				continue;
			}
			Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
			entry.ExtractToFile(dest, overwrite: true);
			File.SetLastWriteTimeUtc(dest, entry.LastWriteTime.UtcDateTime);
			bytes?.Report(entry.Length);
		}
	}

	/// <summary>
	/// Whether any entry has the encryption bit of its general-purpose flag set,
	/// read straight from the archive's central directory.
	///
	/// A zip64 central directory cannot be located without decoding the zip64
	/// locator, so an archive that puts its directory at an offset it cannot
	/// represent reports no encryption.
	/// </summary>
	internal static bool HasEncryptedEntries(string archive)
	{
		using var input = File.OpenRead(archive);
		var maxDirectorySize = 67108864L; // largest central directory that is read
		// The end record is 22 bytes and may be followed by a comment of up to 65535 bytes: 65557
		// bytes at most. A file shorter than 22 bytes skips the scan and reports false.
		var tail = (int)Math.Min(input.Length, 66000L); // longest comment, plus the record and a little margin
		var data = new byte[tail];
		input.Seek(input.Length - tail, SeekOrigin.Begin);
		input.ReadExactly(data);

		var end = -1;
		// The scan runs backwards from the last offset where a whole 22-byte record fits, so the
		// record nearest the end wins.
		for (var i = tail - 22; i >= 0; i--)
			if (data[i] == 0x50 && data[i + 1] == 0x4B && data[i + 2] == 0x05 && data[i + 3] == 0x06)
			{ end = i; break; }
		if (end < 0) return false; // not a zip — let .Net name the problem
		// At offset 16 is the central directory's start, and at offset 12 its size.
		long directoryOffset = BitConverter.ToUInt32(data, end + 16);
		long length = BitConverter.ToUInt32(data, end + 12);
		// A start of 0xFFFFFFFF means the real offset is in the zip64 records.
		if (directoryOffset == 0xFFFFFFFF || length > maxDirectorySize || directoryOffset + length > input.Length) return false;

		var cd = new byte[length];
		input.Seek(directoryOffset, SeekOrigin.Begin);
		input.ReadExactly(cd);
		// Each central header is 46 fixed bytes, followed by a name, an extra field and a comment
		// whose lengths sit at offsets 28, 30 and 32.
		for (var at = 0; at + 46 <= cd.Length;)
		{
			// An unexpected signature ends the walk with "not encrypted".
			if (BitConverter.ToUInt32(cd, at) != 0x02014b50) return false;
			if ((BitConverter.ToUInt16(cd, at + 8) & 1) != 0) return true;
			at += 46 + BitConverter.ToUInt16(cd, at + 28) + BitConverter.ToUInt16(cd, at + 30)
				+ BitConverter.ToUInt16(cd, at + 32);
		}
		return false;
	}
}
