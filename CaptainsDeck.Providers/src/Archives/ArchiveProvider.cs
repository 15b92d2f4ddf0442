using System.Collections.Concurrent;
using System.IO;
using CaptainsDeck.Core.Models;
using CaptainsDeck.Core.Vfs;

namespace CaptainsDeck.Providers.Archives;

/// <summary>
/// A .zip / .rar / .7z as a browsable place. Paths are <c>&lt;Scheme&gt;&lt;archive&gt;|&lt;inner/path&gt;</c> —
/// the index is built once from the central directory (no extraction), so listing a 2 GB zip is instant.
/// Encrypted entries prompt for a password (<see cref="PasswordPrompt"/>) and retry; nested archives are extracted
/// and recursed. Resolve/open wrap <see cref="Extract"/> in a progress dialog in the shell.
/// </summary>
public abstract class ArchiveProviderBase : IZenithProvider
{
    private readonly Dictionary<string, Index> _cache = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lock = new();

    public abstract string Id { get; }
    public abstract string Scheme { get; }

    /// <summary>Raised on a wrong/empty password for an encrypted archive: (archivePath, isRetry).
    /// Return null to cancel. The answer is remembered for the session.</summary>
    public delegate string? PasswordRequest(string archive, bool retry);

    /// <summary>
    /// Static so that all providers share it. Keys are archive paths compared without case.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> s_passwords = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The shell's prompt: returns the password, or null. True on <paramref name="retry"/> = wrong last time.</summary>
    public static PasswordRequest? PasswordPrompt { get; set; }

    /// <summary>The archive's password: the session cache first (retrying silently until it's wrong),
    /// then a cancellable prompt (which caches). A cancelled prompt throws — a read fails, never empties.</summary>
    protected static string AskPassword(string archive, bool retry)
    {
        // A retry bypasses the cache so a password that just failed is not handed back again.
        if (!retry && s_passwords.TryGetValue(archive, out var cached)) return cached;
        var pass = PasswordPrompt?.Invoke(archive, retry);
        // A missing prompt or a cancelled one throws, so the caller's read fails instead of
        // returning an empty result.
        if (pass is null) throw new OperationCanceledException("No password given");
        s_passwords[archive] = pass;
        return pass;
    }

    /// <summary>The session password for an archive, if we have one (never prompts).</summary>
    protected static string? KnownPassword(string archive) =>
        s_passwords.TryGetValue(archive, out var pass) ? pass : null;

    /// <summary>Drop a cached password (a background enumeration proved it wrong).</summary>
    protected static void ForgetPassword(string archive) => s_passwords.TryRemove(archive, out _);

    /// <summary>Pre-register the decrypted outer archive for a nested temp file.</summary>
    public static void RegisterNested(string tempArchive,
        string outerFolder, IReadOnlyList<(string Name, string Path)> outerCrumbs) =>
        s_nested[Path.GetFullPath(tempArchive)] = (outerFolder, outerCrumbs);

    private sealed record Index(DateTime Stamp, long Length, Dictionary<string, List<FileItem>> Folders);

    /// <summary>Entries of the archive file on disk, names normalised later (\ → /, no . or .. segments).</summary>
    protected abstract IEnumerable<ArchiveEntryInfo> ReadEntries(string archive);

    /// <summary>Extract selected entries: called with each entry's bare name, returns where to write it,
    /// or null to skip (entries the caller didn't ask for).</summary>
    protected abstract void ExtractEntries(
        string archive, Func<string, string?> destFor, IProgress<long>? bytes, CancellationToken ct);

    public bool CanHandle(string path) => path.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase);

    /// <summary>Full path into an archive: <paramref name="inner"/> uses '/' separators, e.g. "docs/a.pdf".</summary>
    public string PathFor(string archive, string inner = "") => Scheme + archive + "|" + inner.Trim('/');

    public (string Archive, string Inner) Split(string path)
    {
        // Assumes the path begins with Scheme, which CanHandle checks.
        var body = path[Scheme.Length..];
        var bar = body.IndexOf('|');
        // With no '|', the whole body is the archive and the inner path is its root.
        return bar < 0 ? (body, "") : (body[..bar], body[(bar + 1)..].Trim('/'));
    }

    public IReadOnlyList<FileItem> List(string path, CancellationToken cancellationToken)
    {
        var (archive, inner) = Split(path);
        return GetIndex(archive).Folders.TryGetValue(inner, out var items)
            ? items
            : throw new DirectoryNotFoundException($"'{inner}' is not a folder in {Path.GetFileName(archive)}");
    }

    private Index GetIndex(string archive)
    {
        var fi = new FileInfo(archive);
        if (!fi.Exists) throw new FileNotFoundException("Archive not found", archive);
        // Reuses the cached index only if the file's write time and length are unchanged. The
        // rebuild runs outside the lock, so concurrent callers may each build one, and the last
        // stored wins.
        lock (_lock)
            if (_cache.TryGetValue(archive, out var hit) && hit.Stamp == fi.LastWriteTimeUtc && hit.Length == fi.Length)
                return hit;

        // The root "" is pre-seeded in both collections so the EnsureFolders walk always stops
        // there.
        var folders = new Dictionary<string, List<FileItem>>(StringComparer.OrdinalIgnoreCase) { [""] = [] };
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "" };
        var fileSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in ReadEntries(archive))
        {
            var full = Normalize(entry.FullName);
            // Empty names and any name with a ".." segment are left out of the listing.
            if (full.Length == 0 || full.Split('/').Any(seg => seg == "..")) continue;
            EnsureFolders(entry.IsDirectory ? full : ParentOf(full), folders, seen, archive, entry.ModifiedUtc);
            // For a repeated file path, only the first entry is listed.
            if (entry.IsDirectory || !fileSeen.Add(full)) continue;
            var parent = ParentOf(full);
            var name = full[(parent.Length == 0 ? 0 : parent.Length + 1)..];
            folders[parent].Add(new FileItem(name, PathFor(archive, full), false, entry.Size, entry.ModifiedUtc,
                entry.Hidden ? FileAttributes.Hidden : FileAttributes.Normal));
        }
        var index = new Index(fi.LastWriteTimeUtc, fi.Length, folders);
        lock (_lock) _cache[archive] = index;
        return index;
    }

    /// <summary>Every file in the archive (for flatten-search).</summary>
    public IEnumerable<FileItem> AllFiles(string archive) =>
        GetIndex(archive).Folders.Values.SelectMany(f => f).Where(i => !i.IsDirectory);

    /// <summary>One entry path, '/'-separated, no empty / "." segments.</summary>
    public static string Normalize(string name) =>
        string.Join('/', name.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries).Where(s => s != "."));

    /// <summary>Register every folder on the way down (zips without directory entries still get them).</summary>
    private void EnsureFolders(string dir, Dictionary<string, List<FileItem>> folders,
        HashSet<string> seen, string archive, DateTime modified)
    {
        var chain = new Stack<string>();
        // Walks up until it reaches a folder already known and pushes each level, so parents pop
        // first. For "a/b/c" with only "" seen, "a" is added before "b" and "b" before "c", so
        // folders[parent] always exists.
        for (var d = dir; !seen.Contains(d); d = ParentOf(d)) chain.Push(d);
        while (chain.Count > 0)
        {
            var d = chain.Pop();
            seen.Add(d);
            folders[d] = [];
            var parent = ParentOf(d);
            var name = d[(parent.Length == 0 ? 0 : parent.Length + 1)..];
            folders[parent].Add(new FileItem(name, PathFor(archive, d), true, 0, modified,
                FileAttributes.Directory));
        }
    }

    protected static string ParentOf(string p)
    {
        var slash = p.LastIndexOf('/');
        return slash < 0 ? "" : p[..slash];
    }

    /// <summary>When archive Outer is decrypted to a temp file and browsed from there, remember Outer's own breadcrumbs
    /// and folder so the temp path still fits into Outer's chain.</summary>
    private static readonly ConcurrentDictionary<string, (string Folder, IReadOnlyList<(string Name, string Path)> Crumbs)> s_nested = new(StringComparer.OrdinalIgnoreCase);

    public string? GetParent(string path)
    {
        var (archive, inner) = Split(path);
        if (inner.Length == 0)
            // The archive root's parent is its folder — for a registered temp copy, the outer archive's folder.
            return s_nested.TryGetValue(archive, out var meta) ? meta.Folder
                : Path.GetDirectoryName(archive);
        return PathFor(archive, ParentOf(inner));
    }

    public string GetDisplayName(string path)
    {
        var (archive, inner) = Split(path);
        if (inner.Length == 0) return Path.GetFileName(archive);
        var slash = inner.LastIndexOf('/');
        return slash < 0 ? inner : inner[(slash + 1)..];
    }

    public IReadOnlyList<(string Name, string Path)> GetBreadcrumbs(string path)
    {
        var (archive, inner) = Split(path);

        var crumbs = new List<(string, string)>();

        // If this archive is a temp extraction of an encrypted nested archive, show the *outer* archive's own chain first.
        if (s_nested.TryGetValue(archive, out var meta))
            crumbs.AddRange(meta.Crumbs);
        else
        {
            var chain = new Stack<string>();
            for (var f = Path.GetDirectoryName(archive); f != null; f = Path.GetDirectoryName(f)) chain.Push(f);
            // Drive roots such as "C:\" have no file name, so they are shown as "C:".
            foreach (var f in chain) crumbs.Add((f.Length <= 3 ? f.TrimEnd('\\') : Path.GetFileName(f), f));
        }

        crumbs.Add((Path.GetFileName(archive), PathFor(archive, "")));

        var acc = "";
        // acc accumulates the inner path, so "docs/a" yields crumbs for "docs" and then "docs/a".
        foreach (var seg in inner.Split('/', StringSplitOptions.RemoveEmptyEntries))
            crumbs.Add((seg, PathFor(archive, acc = acc.Length == 0 ? seg : acc + "/" + seg)));

        return crumbs;
    }

    public string? GetLocalPath(string path) => null; // archive entries have no local path — opens extract first

    public IReadOnlyList<string> Extract(IReadOnlyList<string> itemPaths, string targetDir,
        IProgress<long>? bytes = null, CancellationToken ct = default)
    {
        // With no items, nothing is opened and nothing is returned.
        if (itemPaths.Count == 0) return [];
        var archive = Split(itemPaths[0]).Archive;
        var roots = new List<(string Full, int Strip)>();
        var dests = new List<string>();
        foreach (var p in itemPaths)
        {
            var (a, inner) = Split(p);
            // Every item must share the first item's archive, because only one archive is opened.
            if (!string.Equals(a, archive, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Items must come from one archive");
            var parent = ParentOf(inner);
            // Strip drops the selection's parent folder, so the selection lands directly in
            // targetDir. For "docs/a", Strip is 5, and "docs/a/b.txt" is written as "a\b.txt".
            roots.Add((inner, parent.Length == 0 ? 0 : parent.Length + 1));
            dests.Add(Path.Combine(targetDir, inner[(parent.Length == 0 ? 0 : parent.Length + 1)..].Replace('/', Path.DirectorySeparatorChar)));
        }
        // The trailing backslash makes the prefix test match whole folder names, so "C:\out" does
        // not accept "C:\outer\x".
        var safeRoot = Path.GetFullPath(targetDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; // zip-slip guard
        var written = 0;
        ExtractEntries(archive, name =>
        {
            foreach (var (full, strip) in roots)
            {
                // An entry matches a selection if it is that exact path or lies under it. The
                // appended "/" keeps "doc" from matching "docs/a".
                if (!name.Equals(full, StringComparison.OrdinalIgnoreCase)
                    && !name.StartsWith(full + "/", StringComparison.OrdinalIgnoreCase)) continue;
                // GetFullPath collapses any ".." in the entry name before the prefix test. An
                // entry resolving outside the target folder gets null, is skipped, and is not
                // counted.
                var dest = Path.GetFullPath(Path.Combine(targetDir, name[strip..].Replace('/', Path.DirectorySeparatorChar)));
                if (!dest.StartsWith(safeRoot, StringComparison.OrdinalIgnoreCase)) return null;
                written++;
                return dest;
            }
            return null;
        }, bytes, ct);

        // A selected directory with no explicit entry still exists (created empty)
        for (var r = 0; r < roots.Count; r++)
        {
            var dest = Path.Combine(targetDir, roots[r].Full[roots[r].Strip..].Replace('/', Path.DirectorySeparatorChar));
            // Selections already written as files are left alone. Any other selection is created
            // as a directory.
            if (File.Exists(dest)) continue;
            // If no entry was written at all, a selection that isn't a file on disk is reported as
            // missing rather than created as an empty folder.
            if (written == 0) throw new FileNotFoundException(
                $"'{roots[r].Full}' not found in {Path.GetFileName(archive)}");
            Directory.CreateDirectory(dest);
        }
        return dests;
    }
}

/// <summary>Router + shared leaf predicates.</summary>
public static class Archives
{
    /// <summary>The provider that browses this file, or null if it isn't an archive (or is a bad one).</summary>
    public static ArchiveProviderBase? ProviderFor(string localPath)
    {
        var ext = FileItem.GetExtension(Path.GetFileName(localPath));
        if (ZipProvider.ArchiveExtensions.Contains(ext))
            return LooksLikeZip(localPath) ? Zip : Sharp;
        return SharpArchiveProvider.ArchiveExtensions.Contains(ext) ? Sharp : null;
    }

    private static bool LooksLikeZip(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 16);
            Span<byte> b = stackalloc byte[2];
            // Files shorter than two bytes, and files that can't be opened, are treated as zip.
            // Only readable content without the "PK" signature goes to Sharp.
            return fs.Read(b) < 2 || (b[0] == 'P' && b[1] == 'K');
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return true; }
    }

    public static readonly ZipProvider Zip = new();
    public static readonly SharpArchiveProvider Sharp = new();
    public static bool IsArchive(string localPath) => ProviderFor(localPath) != null;

    /// <summary>The Browse path for a local archive, e.g. <c>archive://C:\x\a.zip|</c>; null if not an archive.</summary>
    public static string? BrowsePath(string localPath) => ProviderFor(localPath)?.PathFor(localPath, "");

    /// <summary>The local archive file a path lives in (<c>archive://C:\x\a.zip|docs/a</c> → <c>C:\x\a.zip</c>), or null.</summary>
    public static string? ArchiveOf(string path) =>
        Zip.CanHandle(path) ? Zip.Split(path).Archive
        : Sharp.CanHandle(path) ? Sharp.Split(path).Archive : null;
}
