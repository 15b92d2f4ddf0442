using System.Globalization;
using System.IO;
using System.Security.Cryptography;

namespace CaptainsDeck.Core.Split;

/// <summary>
/// Split a file into numbered parts and join it back. Each is a single stream
/// copy with a running SHA-256, so memory use stays at one buffer and only one
/// part is open at a time.
///
/// Wire format: fixed chunks `name.001`, `name.002`… (three digits).
/// `name.sha256` holds the digest in sha256sum's own format, verifiable on
/// any OS, plus a `size` and a `parts` line. A join checks itself against it,
/// and a split removes stale leftovers from a previous, larger split.
/// </summary>
public static class FileSplitter
{
    /// <summary>
    /// One 1 MiB buffer is reused for every read and write, so memory stays flat whatever the file
    /// size.
    /// </summary>
    private const int Buffer = 1 << 20;

    /// <summary>"512", "512M", "1.5gb", "2 MB" → bytes (binary multiples). null if unparseable.</summary>
    public static long? ParseSize(string text)
    {
        // Spaces are removed and the text upper-cased, so "2 mb", "2MB" and "2M" all end up as
        // "2M".
        string t = text.Trim().Replace(" ", "").ToUpperInvariant();
        if (t.Length == 0)
        {
            return null;
        }

        // With no unit suffix the number is taken as bytes.
        long multiple = 1;
        (string suffix, long m)[] units =
        [
            ("GB", 1L << 30), ("G", 1L << 30), ("MB", 1L << 20), ("M", 1L << 20),
            ("KB", 1L << 10), ("K", 1L << 10), ("B", 1),
        ];
        // Longer suffixes come before their one-letter forms and "B" comes last, so "1.5GB" strips
        // "GB" rather than just "B".
        foreach ((string suffix, long m) in units)
        {
            if (t.EndsWith(suffix, StringComparison.Ordinal))
            {
                multiple = m;
                t = t[..^suffix.Length];
                break;
            }
        }

        // A comma also counts as the decimal point: "1,5G" gives 1.5 × 2^30 = 1610612736. Zero and
        // negative sizes return null. Fractions are truncated, so "0.5K" gives 512.
        return double.TryParse(t.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double n) && n > 0
            ? (long)(n * multiple)
            : null;
    }

    /// <summary>The numbered part's name (`name.012`) — the one on-disk naming rule all of this uses.</summary>
    public static string PartName(string fileName, int index) => $"{fileName}.{index:D3}";

    /// <summary>
    /// The consecutive parts of a split beginning at <c>name.001</c>, found by
    /// probing each part name directly and stopping at the first gap.
    /// </summary>
    public static List<string> ExistingParts(string dir, string fileName)
    {
        var parts = new List<string>();
        // The cap keeps part numbers within the three digits PartName writes.
        for (int index = 1; index <= 999; index++)
        {
            string part = Path.Combine(dir, PartName(fileName, index));
            if (!File.Exists(part))
            {
                // Parts after a missing number are not returned. Combine's check against the
                // manifest's part count reports that case.
                break;
            }
            parts.Add(part);
        }
        return parts;
    }

    /// <summary>Every numbered part in a folder, in order: <c>.001</c>, <c>.002</c>, … For tools that accept a directory.</summary>
    public static List<string> PartsInFolder(string dir, string fileName) =>
        Directory.Exists(dir)
            ? Directory
                .EnumerateFiles(dir, fileName + ".???")
                // Exactly three digits — a glob alone would also match other
                // three-character extensions.
                .Where(p =>
                    Path.GetFileName(p).Length == fileName.Length + 4
                    && Path.GetExtension(p).Skip(1).All(char.IsAsciiDigit))
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                .ToList()
            : [];

    /// <summary>Cuts a file into its numbered parts in <paramref name="targetDir"/> and writes the checksum record beside them.</summary>
    /// <remarks>
    /// `progress` receives the bytes copied since the last call, from this same thread, so it must be cheap.
    /// `ct` stops a long job between chunks; the parts written so far stay behind.
    /// </remarks>
    public static List<string> Split(
        string file,
        long partSize,
        string targetDir,
        Action<long>? progress = null,
        CancellationToken ct = default)
    {
        // A size of zero or less would never use up a part's quota.
        if (partSize <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(partSize));
        }

        string name = Path.GetFileName(file);
        var parts = new List<string>();
        using IncrementalHash mainHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using FileStream source = File.OpenRead(file);
        long size = source.Length;
        var buffer = new byte[Buffer];
        int index = 0;
        bool ended = false;

        // This is a do-while so an empty file still produces one empty `.001` and a manifest with
        // `parts 1`.
        do
        {
            ct.ThrowIfCancellationRequested();
            string partPath = Path.Combine(targetDir, PartName(name, ++index));
            if (string.Equals(Path.GetFullPath(partPath), Path.GetFullPath(file), StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException($"'{name}' would be overwritten by its own part {Path.GetFileName(partPath)}.");
            }

            parts.Add(partPath);
            using FileStream dest = File.Create(partPath);
            // Every part gets exactly partSize bytes except the last, which takes whatever
            // remains.
            long want = partSize;
            while (want > 0)
            {
                // The read never goes past this part's remaining quota. Math.Min with the buffer
                // length keeps the int cast in range.
                int n = source.Read(buffer, 0, (int)Math.Min(buffer.Length, want));
                if (n <= 0)
                {
                    ended = true;
                    break; // the file reported a size it no longer holds; the manifest vouches for what's joinable
                }
                dest.Write(buffer, 0, n);
                // One hash runs across all the parts in order, so it matches sha256sum of the
                // original file.
                mainHash.AppendData(buffer, 0, n);
                want -= n;
                progress?.Invoke(n);
                // A cancellation here leaves the current part half written.
                ct.ThrowIfCancellationRequested();
            }
        } while (!ended && source.Position < size);

        // Lower-case hex matches what sha256sum prints.
        string digest = Convert.ToHexString(mainHash.GetHashAndReset()).ToLowerInvariant();
        // The first line is in sha256sum's "digest, two spaces, name" form. `size` is the length
        // read when the source was opened.
        File.WriteAllText(
            Path.Combine(targetDir, name + ".sha256"),
            $"{digest}  {name}\nsize {size}\nparts {parts.Count}\n");

        // A smaller split replacing a larger one leaves higher-numbered parts
        // behind; remove the consecutive ones, never the source itself.
        for (int extra = parts.Count + 1; extra <= 999; extra++)
        {
            string stale = Path.Combine(targetDir, PartName(name, extra));
            // Deletion stops at the first missing number, and never touches a source file whose
            // name matches a part name.
            if (!File.Exists(stale) || string.Equals(Path.GetFullPath(stale), Path.GetFullPath(file), StringComparison.OrdinalIgnoreCase))
            {
                break;
            }

            File.Delete(stale);
        }

        return parts;
    }

    /// <summary>
    /// Verified is true when the digest matched and null when there was no manifest. It is false
    /// whenever Problem says why.
    /// </summary>
    public sealed record CombineResult(string Output, long Size, int Parts, bool? Verified, string? Problem);

    /// <summary>Any one part joins its siblings; the sha256 record verifies the join when the split left one.</summary>
    /// <remarks>progress/ct: see Split's remarks.</remarks>
    public static CombineResult Combine(
        string anyPart,
        string targetDir,
        Action<long>? progress = null,
        CancellationToken ct = default)
    {
        string? sourceDir = Path.GetDirectoryName(anyPart);
        // "movie.mkv.003" gives "movie.mkv".
        string fileName = Path.GetFileNameWithoutExtension(anyPart);
        // Any integer extension is accepted, but the join always starts again from `.001`.
        if (!int.TryParse(Path.GetExtension(anyPart).TrimStart('.'), out _))
        {
            throw new ArgumentException("Not a numbered part (name.001)");
        }

        List<string> parts = ExistingParts(sourceDir, fileName);
        if (parts.Count == 0)
        {
            throw new FileNotFoundException(PartName(fileName, 1) + " not found");
        }

        // Joining into a path that is one of the parts would destroy it.
        string output = Path.Combine(targetDir, fileName);
        if (parts.Any(part => string.Equals(Path.GetFullPath(part), Path.GetFullPath(output), StringComparison.OrdinalIgnoreCase)))
        {
            throw new IOException($"'{fileName}' is one of the parts itself.");
        }

        string manifest = Path.Combine(sourceDir, fileName + ".sha256");
        string? expected = null;
        if (File.Exists(manifest))
        {
            string[] lines = File.ReadAllLines(manifest);
            // The digest is the first whitespace-separated field of the first line, as sha256sum
            // writes it.
            expected = lines.FirstOrDefault()?.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
            // The part count and size are compared as text, exactly as written after their
            // prefixes.
            string? partsLine = lines.FirstOrDefault(l => l.StartsWith("parts ", StringComparison.Ordinal))?[6..].Trim();
            string? sizeLine = lines.FirstOrDefault(l => l.StartsWith("size ", StringComparison.Ordinal))?[5..].Trim();
            long onDisk = parts.Sum(p => new FileInfo(p).Length);

            // A part count or total size that differs from the record is
            // reported before any bytes are joined.
            if (partsLine is not null && partsLine != parts.Count.ToString(CultureInfo.InvariantCulture))
            {
                // When there are more parts than listed, parts[n] is the first extra one.
                // Zero-based index n is part n+1.
                return new CombineResult(output, onDisk, parts.Count, false,
                    $"The manifest lists {partsLine} parts, but {parts.Count} are here"
                    + (int.TryParse(partsLine, out int n) && parts.Count > n
                        ? $" ({Path.GetFileName(parts[n])} and later are left from another split)"
                        : " (a part is missing)"));
            }
            if (sizeLine is not null && sizeLine != onDisk.ToString(CultureInfo.InvariantCulture))
            {
                return new CombineResult(output, onDisk, parts.Count, false,
                    $"The parts add up to {onDisk:#,0} bytes, the manifest says {sizeLine}");
            }
        }

        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long size = 0;
        var buffer = new byte[Buffer];

        Directory.CreateDirectory(targetDir);

        // The join goes to a scratch file and is hashed in the same pass; only
        // a verified result replaces the output.
        string joining = Path.Combine(targetDir, fileName + ".joining-" + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            // The writer is closed at the end of this block, before the hash check, the move and
            // the cleanup in finally.
            using (FileStream writer = File.Create(joining))
            {
                foreach (string part in parts)
                {
                    using FileStream inPart = File.OpenRead(part);
                    int n;
                    while ((n = inPart.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // Cancelling here throws. The finally block removes the scratch file and
                        // leaves any existing output untouched.
                        ct.ThrowIfCancellationRequested();
                        writer.Write(buffer, 0, n);
                        hash.AppendData(buffer, 0, n);
                        size += n;
                        progress?.Invoke(n);
                    }
                }
            }

            string digest = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
            // Comparing without case means an upper-case digest in the manifest also matches.
            if (expected is not null && !string.Equals(expected, digest, StringComparison.OrdinalIgnoreCase))
            {
                // Returning from inside try still runs finally, so the unverified join is deleted.
                return new CombineResult(output, size, parts.Count, false,
                    "The joined data's SHA-256 doesn't match the manifest (a part is damaged or from another split)");
            }

            // Existing output is replaced only after a verified (or unchecked) join. Once moved,
            // the scratch file no longer exists, so finally has nothing to delete.
            File.Move(joining, output, overwrite: true);
        }
        finally
        {
            // A mismatch or a raised error mustn't leave a scratch file behind.
            try
            {
                if (File.Exists(joining))
                {
                    File.Delete(joining);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }

        // Verified is null, meaning unchecked, when no manifest was found.
        return new CombineResult(output, size, parts.Count, expected is not null ? true : null, null);
    }
}
