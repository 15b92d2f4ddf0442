using System.Formats.Tar;
using System.IO.Compression;

namespace CaptainsDeck.Core.Packing;

/// <summary>Packs files and folders into a new .zip, .tar, .tar.gz, or .7z (through 7-Zip).</summary>
public static class ArchiveWriter
{
    /// <summary>The format a target's name asks for, or null when it names none of them.</summary>
    public static PackFormat? FormatFor(string path)
    {
        string name = Path.GetFileName(path).ToLowerInvariant();
        return name.EndsWith(".tar.gz", StringComparison.Ordinal) || name.EndsWith(".tgz", StringComparison.Ordinal) ? PackFormat.TarGz
            : name.EndsWith(".tar", StringComparison.Ordinal) ? PackFormat.Tar
            : name.EndsWith(".zip", StringComparison.Ordinal) ? PackFormat.Zip
            : name.EndsWith(".7z", StringComparison.Ordinal) ? PackFormat.SevenZip
            : null;
    }

    /// <summary>
    /// Packs <paramref name="sources"/>, each under its own name at the top of the archive, into
    /// <paramref name="target"/>, replacing it. The archive is written beside the target and moved into
    /// place only when complete, so a cancel or a failure leaves no partial archive. A password is
    /// honoured for .7z only. <paramref name="progress"/> gets each file's name and the bytes packed since
    /// the last call. Returns the entry names written (for .7z, the sources' names).
    /// </summary>
    public static List<string> Write(PackFormat format, IReadOnlyList<string> sources, string target,
        CompressionLevel level, string? password, string? sevenZipExe, int sevenLevel,
        Action<string, long>? progress = null, CancellationToken cancellationToken = default)
    {
        var written = new List<string>();
        if (format == PackFormat.SevenZip)
        {
            if (sevenZipExe is null) throw new InvalidOperationException("7-Zip isn't installed.");
            SevenZipCli.Create(sevenZipExe, sources, target, null, cancellationToken, sevenLevel, password);
            written.AddRange(sources.Select(s => Path.GetFileName(Path.TrimEndingDirectorySeparator(s))));
            return written;
        }

        string temp = target + "." + Guid.NewGuid().ToString("N")[..8] + ".cd-partial";
        try
        {
            using (var file = File.Create(temp))
            {
                if (format == PackFormat.Zip)
                {
                    using var zip = new ZipArchive(file, ZipArchiveMode.Create);
                    foreach (var (path, name, isDir) in Entries(sources, cancellationToken))
                    {
                        // Zip has no links: a linked folder is left out rather than read as a file.
                        if (!isDir && Directory.Exists(path)) continue;
                        if (isDir) zip.CreateEntry(name + "/");
                        else
                        {
                            zip.CreateEntryFromFile(path, name, level);
                            progress?.Invoke(name, new FileInfo(path).Length);
                        }
                        written.Add(name);
                    }
                }
                else
                {
                    using Stream outer = format == PackFormat.TarGz ? new GZipStream(file, level) : file;
                    using var tar = new TarWriter(outer, TarEntryFormat.Pax, leaveOpen: false);
                    foreach (var (path, name, isDir) in Entries(sources, cancellationToken))
                    {
                        tar.WriteEntry(path, isDir ? name + "/" : name);
                        if (!isDir) progress?.Invoke(name, new FileInfo(path).Length);
                        written.Add(name);
                    }
                }
            }
            File.Move(temp, target, overwrite: true);
        }
        finally
        {
            try { if (File.Exists(temp)) File.Delete(temp); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return written;
    }

    /// <summary>
    /// Every item under the sources, folders before their contents, named relative to the sources'
    /// folder with '/' as archives want. A linked folder is written as itself and not entered, so a
    /// link back up the tree can't loop.
    /// </summary>
    private static IEnumerable<(string Path, string Name, bool IsDirectory)> Entries(IReadOnlyList<string> sources, CancellationToken ct)
    {
        var stack = new Stack<(string Path, string Name)>();
        foreach (var s in sources.Reverse())
        {
            string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(s));
            stack.Push((full, Path.GetFileName(full)));
        }
        while (stack.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var (path, name) = stack.Pop();
            var info = new DirectoryInfo(path);
            bool isDir = info.Exists && info.LinkTarget == null;
            yield return (path, name, isDir);
            if (!isDir) continue;
            foreach (var child in info.EnumerateFileSystemInfos().OrderByDescending(c => c.Name, StringComparer.Ordinal))
                stack.Push((child.FullName, name + "/" + child.Name));
        }
    }
}
