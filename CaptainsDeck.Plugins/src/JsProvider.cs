using System.Text;
using System.Text.Json;
using CaptainsDeck.Core.Models;
using CaptainsDeck.Core.Vfs;

namespace CaptainsDeck.Plugins;

/// <summary>
/// A pane filesystem served by a plugin's JavaScript, over a scheme of the plugin's choice
/// (<c>ssh</c>, <c>box</c>, ...).
///
/// Kept deliberately narrow: the pane only ever lists a directory and copies a file's bytes
/// out, so that is all a plugin has to provide - no writing, renaming or deleting, and nothing
/// here can change a remote tree.
///
/// Copied files are written as real local files, one item at a time.
/// </summary>
public sealed class JsProvider : IZenithProvider
{
    private readonly PluginRuntime _runtime;

    public JsProvider(PluginRuntime runtime, string scheme, string name)
    {
        _runtime = runtime;
        Scheme = scheme;
        Name = name;
    }

    public string Scheme { get; }
    public string Name { get; }
    public string PluginId => _runtime.Manifest.Id;

    public string Id => "plugin:" + Scheme;
    public string Prefix => Scheme + "://";
    public string Root => Prefix + "/";

    /// <summary>Refused: the schemes the app's own providers use.</summary>
    private static readonly HashSet<string> s_reserved = new(StringComparer.Ordinal)
    {
        "file", "http", "https", "ftp", "ftps", "sftp", "webdav", "webdavs",
        "zip", "arc", "flat", "synthetic", "smb", "plugin",
    };

    /// <summary>A scheme the scheme registry can hold: lowercase and free.</summary>
    public static bool IsValidScheme(string scheme) =>
        scheme.Length is >= 2 and <= 32
        && char.IsAsciiLetterLower(scheme[0])
        && scheme.All(static c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c is '+' or '-' or '.')
        && !s_reserved.Contains(scheme);

    public bool CanHandle(string path) =>
        path.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>The path as the plugin sees it: always one leading slash, no trailing one.</summary>
    public string Inner(string path)
    {
        var inner = CanHandle(path) ? path[Prefix.Length..] : path;
        return "/" + inner.Replace('\\', '/').Trim('/');
    }

    public IReadOnlyList<FileItem> List(string path, CancellationToken cancellationToken)
    {
        var inner = Inner(path);
        // The ls handler receives the inner path, never the full address with the scheme.
        var json = _runtime.ProviderCall(Scheme, "ls", inner, cancellationToken, null);

        // Text that isn't JSON makes Parse throw a JsonException, which is not turned into an
        // IOException here.
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind != JsonValueKind.Array)
            throw new IOException($"The plugin's ls handler must return an array (got {doc.RootElement.ValueKind})");

        var items = new List<FileItem>();
        foreach (var entry in doc.RootElement.EnumerateArray())
        {
            // Entries that aren't objects are skipped one by one rather than failing the whole
            // listing.
            if (entry.ValueKind != JsonValueKind.Object) continue;

            var name = Str(entry, "name");
            // A missing or empty name, or "." and "..", is dropped, so the pane never shows a self
            // or parent entry under its own name.
            if (string.IsNullOrEmpty(name) || name is "." or "..") continue;

            // Only a JSON true marks a folder; "true" as a string, or 1, is taken as a file.
            var directory = entry.TryGetProperty("isDirectory", out var d) && d.ValueKind == JsonValueKind.True;
            // The size is read as a double and truncated, so 12.9 becomes 12. A missing or
            // non-numeric size is 0.
            var size = entry.TryGetProperty("size", out var s) && s.ValueKind == JsonValueKind.Number
                ? (long)s.GetDouble()
                : 0L;
            // The date is in milliseconds since the Unix epoch, UTC, so 0 is 1970-01-01. A value
            // outside what DateTimeOffset can hold throws. A missing date is DateTime.MinValue.
            var date = entry.TryGetProperty("modificationDate", out var m) && m.ValueKind == JsonValueKind.Number
                ? DateTimeOffset.FromUnixTimeMilliseconds((long)m.GetDouble()).UtcDateTime
                : DateTime.MinValue;

            // The child's address, so Enter on a folder has somewhere to go. The plugin may give one of
            // ours back whole; otherwise it is the inner path it was given, under this scheme.
            var raw = Str(entry, "path");
            var full = raw is not null && CanHandle(raw) ? raw
                : raw is not null && raw.StartsWith('/') ? Prefix + raw
                : Prefix + (inner == "/" ? "/" : inner + "/") + name;

            // Files are always flagged ReadOnly, since nothing here can write back. No entry is
            // ever hidden.
            items.Add(new FileItem(name, full,
                isDirectory: directory,
                size: size,
                modified: date,
                attributes: directory ? FileAttributes.Directory : FileAttributes.ReadOnly,
                isHidden: false));
        }
        return items;
    }

    /// <summary>
    /// An absent value or one that isn't a string comes back as null, so a numeric name counts as
    /// missing.
    /// </summary>
    private static string? Str(JsonElement e, string prop) =>
        e.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    public string? GetParent(string path)
    {
        var inner = Inner(path);
        if (inner == "/") return null;

        var cut = inner.LastIndexOf('/');
        return Prefix + (cut <= 0 ? "/" : inner[..cut]);
    }

    public string GetDisplayName(string path)
    {
        var inner = Inner(path);
        // The root is shown under the provider's Name; anything else shows its last segment.
        return inner == "/" ? Name : inner[(inner.LastIndexOf('/') + 1)..];
    }

    public IReadOnlyList<(string Name, string Path)> GetBreadcrumbs(string path)
    {
        var crumbs = new List<(string, string)> { (Name, Root) };
        var acc = "";
        foreach (var segment in Inner(path).Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            acc += "/" + segment;
            crumbs.Add((segment, Prefix + acc));
        }
        return crumbs;
    }

    /// <summary>
    /// No path here has a local file behind it, so callers must go through ReadBytes or Fetch.
    /// </summary>
    public string? GetLocalPath(string path) => null;

    public string ReadOnlyMessage =>
        Name + " is read-only: you can view and copy its files, but not change them.";

    /// <summary>
    /// What a file is, for anything that opens one from here (eject, preview, extract): the plugin's
    /// own <c>read</c>, which must return text or <c>{ base64 }</c>.
    /// </summary>
    public byte[] ReadBytes(string path, CancellationToken ct)
    {
        // Reads are given 120 seconds, unlike ls, which passes no timeout of its own.
        var json = _runtime.ProviderCall(Scheme, "read", Inner(path), ct, TimeSpan.FromSeconds(120));
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        byte[] data;
        if (root.ValueKind == JsonValueKind.String)
        {
            // A text result is stored as its UTF-8 bytes, so only text comes through this way
            // intact; binary content needs { base64 }.
            data = Encoding.UTF8.GetBytes(root.GetString()!);
        }
        else if (root.ValueKind == JsonValueKind.Object
                 && root.TryGetProperty("base64", out var b64)
                 && b64.ValueKind == JsonValueKind.String)
        {
            // Bad base64 is turned into an IOException, so callers see the same exception type as
            // for any other failed read.
            try { data = Convert.FromBase64String(b64.GetString()!); }
            catch (FormatException)
            {
                throw new IOException($"The plugin '{_runtime.Manifest.Name}' sent data that isn't valid base64");
            }
        }
        else
        {
            throw new IOException($"The plugin '{_runtime.Manifest.Name}' can't read files here (its read handler must return text or {{ base64 }})");
        }

        // The limit is applied to the decoded bytes, after the whole result has already been
        // received.
        if (data.Length > MaxFileBytes)
            throw new IOException("The file is too large (over 64 MB)");

        return data;
    }

    /// <summary>
    /// The biggest single file brought down from here: the whole file is held in memory, so it stays
    /// small for the same reason the preview caps what it reads.
    /// </summary>
    public const long MaxFileBytes = 64L * 1024 * 1024;

    /// <summary>
    /// How many items one action can bring down. A plugin's tree is served on demand by whatever is on the other end,
    /// so this is the lid on a folder that recurses into itself through a link, or just has more in it than anyone meant
    /// to take.
    /// </summary>
    private const int MaxItems = 20_000;

    /// <summary>
    /// Returns the local path of each top-level item, in order. A failure or cancellation stops the
    /// whole call, and anything already written stays on disk. Every item shares one count of seen
    /// items, so MaxItems limits the action as a whole.
    /// </summary>
    public IReadOnlyList<string> Fetch(
        IReadOnlyList<FileItem> items,
        string targetDir,
        IProgress<long>? bytes = null,
        CancellationToken ct = default)
    {
        var copied = new List<string>();
        var seen = 0;

        foreach (var item in items)
        {
            ct.ThrowIfCancellationRequested();
            // The name is checked before anything is fetched, so a refused name throws before its
            // item writes anything.
            var local = LocalChild(targetDir, item.Name);

            if (item.IsDirectory)
                FetchFolder(item.FullPath, local, bytes, ct, ref seen, 0);
            else
                FetchFile(item.FullPath, local, bytes, ct, ref seen);

            copied.Add(local);
        }
        return copied;
    }

    private void FetchFolder(
        string path,
        string local,
        IProgress<long>? bytes,
        CancellationToken ct,
        ref int seen,
        int depth)
    {
        // The folder passed in by Fetch is at depth 0. Folders down to depth 40 are copied; one at
        // depth 41 stops the whole copy.
        if (depth > 40) throw new IOException("The folders here are nested too deeply to copy");

        // Made before the first listing, so an empty folder still arrives.
        Directory.CreateDirectory(local);

        foreach (var child in List(path, ct))
        {
            ct.ThrowIfCancellationRequested();
            // Each child's name goes through the same check as the top-level items.
            var dest = LocalChild(local, child.Name);

            if (child.IsDirectory)
            {
                // Subfolders count as items alongside files, so a tree made only of folders still
                // reaches the limit.
                if (++seen > MaxItems) throw TooMany();
                FetchFolder(child.FullPath, dest, bytes, ct, ref seen, depth + 1);
            }
            else
            {
                FetchFile(child.FullPath, dest, bytes, ct, ref seen);
            }
        }
    }

    private void FetchFile(
        string path,
        string local,
        IProgress<long>? bytes,
        CancellationToken ct,
        ref int seen)
    {
        // The count is taken before the read, so item 20,001 throws before its bytes are asked
        // for.
        if (++seen > MaxItems) throw TooMany();

        var data = ReadBytes(path, ct);
        // An existing file at this path is overwritten. Progress is reported only once the bytes
        // are on disk.
        File.WriteAllBytes(local, data);
        bytes?.Report(data.Length);
    }

    /// <summary>
    /// MaxItems is written with group separators, as 20,000.
    /// </summary>
    private static IOException TooMany() =>
        new($"More than {MaxItems:#,0} items: copy fewer at a time");

    /// <summary>
    /// Where a remote entry lands, by its name alone. <c>FileItem.Name</c> is whatever the other end
    /// called it, so a name carrying <c>..</c>, a control character or a reserved character would land
    /// outside the folder that was chosen or not be writable at all; such a name is refused with an error.
    /// </summary>
    public static string LocalChild(string dir, string name)
    {
        // A usable name is non-empty, not "." or "..", at most 255 characters, does not end in a
        // space or dot, and has no control characters and none of < > : " / \ | ? *.
        var ok = !string.IsNullOrEmpty(name)
                 && name is not ("." or "..")
                 && name.Length <= 255
                 && name[^1] is not (' ' or '.')
                 && name.All(c => c >= ' ' && c is not ('<' or '>' or ':' or '"' or '/' or '\\' or '|' or '?' or '*'));

        // The resolved position has to be inside the folder named, and stay a direct child of it.
        var root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // The root always ends in exactly one backslash, so "C:\dl" becomes "C:\dl\". The name is
        // combined only once it has passed the check above.
        var local = ok ? Path.GetFullPath(Path.Combine(root, name)) : "";
        // Besides starting under the root, the result must have no further backslash after it, so
        // it stays one level down. Control characters are shown as '?' in the message.
        if (!ok || !local.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                || local.IndexOf(Path.DirectorySeparatorChar, root.Length) >= 0)
            throw new IOException("A name here can't be used on Windows: " + new string(name.Select(c => c < ' ' ? '?' : c).ToArray()));

        return local;
    }
}

/// <summary>
/// Decides which paths a plugin's JavaScript may ask for.
///
/// <para>
/// The file system API is the one capability that reaches outside the sandbox at all, so this is the
/// wall. It refuses: credential stores, browser profiles, saved keys, and the app's own state, both as
/// written and as resolved through any links.
/// </para>
/// </summary>
public sealed class PathGuard
{
    private readonly List<string> _blocked;
    private readonly List<string> _allowed;

    /// <summary>
    /// Extra blocked entries join the built-in ones. Entries of three characters or fewer, such as
    /// the drive root "C:\", are dropped from both lists, so a whole drive is never blocked or
    /// allowed.
    /// </summary>
    public PathGuard(IEnumerable<string>? extraBlocked = null, IEnumerable<string>? allowed = null)
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

        var blocked = new List<string>
        {
            // Credential stores.
            Path.Combine(profile, ".ssh"),
            Path.Combine(profile, ".gnupg"),
            Path.Combine(profile, ".gpg"),
            Path.Combine(profile, ".aws"),
            Path.Combine(profile, ".azure"),
            Path.Combine(profile, ".kube"),
            Path.Combine(profile, ".docker"),
            Path.Combine(profile, ".config", "gcloud"),
            Path.Combine(profile, ".git-credentials"),
            Path.Combine(profile, ".netrc"),

            // Windows' own secret store and its master keys.
            Path.Combine(appData, "Microsoft", "Credentials"),
            Path.Combine(localAppData, "Microsoft", "Credentials"),
            Path.Combine(appData, "Microsoft", "Protect"),
            Path.Combine(appData, "Microsoft", "Crypto"),
            Path.Combine(appData, "Microsoft", "SystemCertificates"),

            // Browser profiles - cookies and saved passwords.
            Path.Combine(localAppData, "Google", "Chrome", "User Data"),
            Path.Combine(localAppData, "Microsoft", "Edge", "User Data"),
            Path.Combine(localAppData, "BraveSoftware"),
            Path.Combine(appData, "Mozilla", "Firefox", "Profiles"),
            Path.Combine(appData, "Opera Software"),

            // The app's own state.
            Path.Combine(appData, "CaptainsDeck"),
            Path.Combine(localAppData, "CaptainsDeck"),

            // Windows itself: a plugin has no business moving or deleting here.
            Path.Combine(windows, "System32", "config"),
            Path.Combine(windows, "System32"),
            Path.Combine(windows, "SysWOW64"),
        };
        if (extraBlocked is not null) blocked.AddRange(extraBlocked);
        // Blocked entries are stored in resolved form, so the as-written and resolved checks in
        // Check compare against the same targets.
        _blocked = blocked.Where(p => p.Length > 3).Select(Normalize).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        _allowed = (allowed ?? []).Where(p => p.Length > 3).Select(Normalize).ToList();
    }

    private static string Normalize(string p) => Canonical(Path.GetFullPath(p).TrimEnd('\\', '/'));

    /// <summary>
    /// Checks a path and returns the normalized, absolute form.
    ///
    /// <para>
    /// Only a fully qualified drive path is accepted. A colon after the drive letter, characters Windows
    /// doesn't allow and names ending with a dot or a space are refused outright.
    /// </para>
    /// </summary>
    public string Check(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new PluginException("A path is required");

        // "~" stands for the user profile, so "~/x" becomes the profile path followed by "/x", and
        // the next line turns that slash into a backslash.
        if (path.StartsWith('~'))
            path = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + path[1..];
        // Because of this, "C:/x" passes the shape check below.
        path = path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);

        // This refuses relative paths, drive-relative ones such as "C:x", and UNC paths.
        if (OperatingSystem.IsWindows() ? path.Length < 3 || !char.IsAsciiLetter(path[0]) || path[1] != ':' || path[2] != '\\'
                                        : !Path.IsPathRooted(path))
            throw new PluginException("Use a full path like C:\\folder\\file: " + path);

        // The search starts after the drive colon, so a second colon, as in "file:stream", is
        // refused.
        if (path.IndexOf(':', 2) >= 0)
            throw new PluginException("Access denied: ':' is only allowed after the drive letter");

        // Slashes and colons are not listed here because the steps above have already dealt with
        // them.
        if (path.Any(c => c < ' ' || c is '"' or '*' or '<' or '>' or '?' or '|'))
            throw new PluginException("The path has characters Windows doesn't allow");

        // The drive segment is skipped. "." and ".." are exempt because GetFullPath resolves them,
        // and empty segments from doubled backslashes are ignored.
        if (path.Split(Path.DirectorySeparatorChar, StringSplitOptions.None).Skip(1)
                .Any(seg => seg.Length > 0 && seg != "." && seg != ".." && (seg.EndsWith('.') || seg.EndsWith(' '))))
            throw new PluginException("Names ending with a dot or a space aren't allowed");

        // GetFullPath collapses "..", so "C:\a\..\Windows" is checked as "C:\Windows". A trailing
        // separator is dropped, except a drive root's.
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

        // Checked twice: as written, and as resolved through any links on the way, so a junction out of
        // an allowed folder can't reach a blocked one.
        var resolved = Canonical(full);
        if (IsBlocked(full) || IsBlocked(resolved))
            throw new PluginException("Access denied: path is restricted for security");

        // Callers receive the path as written, not the resolved one.
        return full;
    }

    /// <summary>
    /// The path with every folder resolved the way Windows would, so an access check is made on what
    /// an operation will actually touch rather than on where the path appears to point.
    ///
    /// <para>
    /// The deepest part that already exists is opened and its real path asked for. A path whose tail
    /// doesn't exist yet is resolved from the nearest part that does: the part that doesn't exist can't
    /// be a link.
    /// </para>
    /// </summary>
    internal static string Canonical(string full)
    {
        // Anywhere other than Windows the path is returned as is, so only the as-written check
        // applies there.
        if (!OperatingSystem.IsWindows()) return full;

        var head = full;
        var tail = new Stack<string>();
        // Climbs up to the nearest part that exists. For "C:\a\b\c" where only "C:\a" exists, the
        // stack holds "c" and then "b" and replays them as b, then c.
        while (!File.Exists(head) && !Directory.Exists(head))
        {
            var parent = Path.GetDirectoryName(head);
            // When even the root doesn't exist, as with a missing drive, the path is returned
            // unresolved.
            if (parent is null) return full;
            tail.Push(Path.GetFileName(head));
            head = parent;
        }

        var resolved = FinalPath(head);
        // When the existing part can't be opened, the path is left unresolved rather than refused.
        if (resolved is null) return full;

        foreach (var part in tail) resolved = Path.Combine(resolved, part);

        // A drive root keeps its trailing slash; anything else loses it.
        return resolved.TrimEnd('\\').Length == 2 ? resolved : resolved.TrimEnd('\\');
    }

    // kernel32's GetFinalPathNameByHandleW. Opened with no rights (0), sharing everything, and with backup
    // semantics so a directory opens at all; links are followed, so the path asked for is where they lead.
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFileW(
        string name, uint access, uint share, nint security, uint disposition, uint flags, nint template);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern uint GetFinalPathNameByHandleW(
        Microsoft.Win32.SafeHandles.SafeFileHandle h, [System.Runtime.InteropServices.Out] char[] buf, uint size, uint flags);

    private static string? FinalPath(string path)
    {
        using var handle = CreateFileW(path, 0,
            7u /*FILE_SHARE_READ|WRITE|DELETE*/,
            nint.Zero,
            3u /*OPEN_EXISTING*/,
            0x0200_0000u /*FILE_FLAG_BACKUP_SEMANTICS*/,
            nint.Zero);
        if (handle.IsInvalid) return null;

        // A path that doesn't fit the buffer is not resolved.
        var buf = new char[1024];
        // Flags 0 ask for the normalized name with a drive letter. A result that doesn't fit makes
        // the call return the size it needs, which is at least the buffer length.
        var n = GetFinalPathNameByHandleW(handle, buf, (uint)buf.Length, 0);
        if (n == 0 || n >= buf.Length) return null;

        var s = new string(buf, 0, (int)n);
        if (s.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
        {
            // \\?\UNC\server\share\path. A link through this machine's administrative share
            // (\\localhost\C$\...) is mapped back to the drive it names.
            var rest = s[@"\\?\UNC\".Length..].Split('\\', 3);
            var host = rest.Length > 0 ? rest[0] : "";
            if (rest.Length >= 2
                    && (host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                        || host.StartsWith("127.", StringComparison.Ordinal)
                        || host == "::1"
                        || host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                    && rest[1].Length == 2 && rest[1][1] == '$')
                return rest[1][0] + @":\" + (rest.Length > 2 ? rest[2] : "");

            // Any other host is kept as a UNC path.
            return @"\\" + s[@"\\?\UNC\".Length..];
        }

        // "\\?\C:\x" becomes "C:\x", so the result compares against paths as Check writes them.
        return s.StartsWith(@"\\?\", StringComparison.Ordinal) ? s[4..] : s;
    }

    /// <summary>
    /// The first blocked path that exists inside <paramref name="full"/>, as written or as resolved,
    /// or null when there is none.
    /// </summary>
    public string? BlockedInside(string full)
    {
        // Both the path as asked for and the one Windows resolves it to.
        foreach (var p in new[] { full, Canonical(full) }.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // The trailing backslash stops "C:\Users\a" from matching a blocked path under
            // "C:\Users\ab". A blocked path is reported only when it exists.
            var prefix = p.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (var b in _blocked)
                if (b.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && (File.Exists(b) || Directory.Exists(b)))
                    return b;
        }
        return null;
    }

    /// <summary>
    /// Allowed entries are checked first and win, so an allowed folder inside a blocked one is
    /// reachable along with everything under it. A match is an equal path or one below it at a
    /// backslash boundary, so the path is expected without a trailing backslash, as Check returns
    /// it.
    /// </summary>
    public bool IsBlocked(string full)
    {
        foreach (var a in _allowed)
            if (full.Equals(a, StringComparison.OrdinalIgnoreCase) || full.StartsWith(a + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return false;

        foreach (var b in _blocked)
            if (full.Equals(b, StringComparison.OrdinalIgnoreCase) || full.StartsWith(b + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return true;

        return false;
    }
}
