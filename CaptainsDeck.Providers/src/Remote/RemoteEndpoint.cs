namespace CaptainsDeck.Providers.Remote;

/// <summary>
/// Dolphin's url form: scheme://user@host:port/path. Pure parsing; no session, no chdir.
/// </summary>
public sealed record RemoteEndpoint(string Scheme, string Host, int Port, string User)
{
    /// <summary>
    /// Checked after http and https are mapped to webdav and webdavs.
    /// </summary>
    public static readonly string[] Schemes =
        ["sftp", "ftp", "ftps", "webdav", "webdavs",
         "s3", "s3+http", "swift", "swift+http", "rackspace"];

    /// <summary>
    /// ftp and any unlisted scheme get 21.
    /// </summary>
    public static int DefaultPort(string scheme) => scheme switch
    {
        "sftp" => 22, "ftps" => 990,
        "webdav" => 80,
        "webdavs" => 443,
        "s3+http" or "swift+http" => 80,
        "s3" or "swift" or "rackspace" => 443,
        _ => 21,
    };

    /// <summary>Schemes that may connect with no user name.</summary>
    public static bool UserOptional(string scheme)
        => scheme is "webdav" or "webdavs" or "s3" or "s3+http";

    /// <summary>scheme://user@host:port with the path stripped: the key the session
    /// registry and the status bar use.</summary>
    public string Authority => (User is { Length: > 0 } ? $"{Scheme}://{Uri.EscapeDataString(User)}@{Host}:{Port}"
                                                        : $"{Scheme}://{Host}:{Port}");

    public string PathFor(string remotePath) => Authority + Normalize(remotePath);

    /// <summary>Single slashes, leading slash, no trailing slash (root stays "/").</summary>
    public static string Normalize(string p)
    {
        p = p.Replace('\\', '/');
        if (!p.StartsWith('/')) p = "/" + p;
        while (p.Contains("//", StringComparison.Ordinal)) p = p.Replace("//", "/", StringComparison.Ordinal);
        // Example: "\\a//b/" becomes "/a/b", and "" becomes "/".
        return p.Length <= 1 ? p : p.TrimEnd('/');
    }

    /// <summary>
    /// Accepts "host", "user@host:port/path", and full URLs with any of the Schemes.
    /// A bare host is taken as ftp; a bare one with "@" as sftp.
    /// </summary>
    public static bool TryParse(string text, out RemoteEndpoint endpoint, out string path)
    {
        // Both outputs are set before any early false return.
        endpoint = null!; path = "/";
        string t = text.Trim();
        if (t.Length == 0) return false;
        string scheme = "ftp";
        int si = t.IndexOf("://", StringComparison.Ordinal);
        if (si > 0)
        {
            scheme = t[..si].ToLowerInvariant();
            t = t[(si + 3)..];
            // Plain http/https are taken as WebDAV.
            if (scheme == "https") scheme = "webdavs"; else if (scheme == "http") scheme = "webdav";
            // An unknown scheme fails rather than being read as ftp.
            if (!Schemes.Contains(scheme)) return false;
        }
        else if (t.Contains('@')) scheme = "sftp";   // a bare user@host is SFTP
        int slash = t.IndexOf('/');
        if (slash >= 0)
        {
            // The path is unescaped before normalizing. "h/a%20b//" gives "/a b".
            path = Normalize(Uri.UnescapeDataString(t[slash..]));
            t = t[..slash];
        }
        // SFTP logins default to the local username.
        string user = scheme == "sftp" ? Environment.UserName : UserOptional(scheme) ? "" : "anonymous";
        int at = t.LastIndexOf('@');
        if (at >= 0) { user = Uri.UnescapeDataString(t[..at]); t = t[(at + 1)..]; }
        int port = DefaultPort(scheme);
        // "[::1]:2222" gives port 2222 and host "[::1]". A port outside 1..65535, or one that
        // isn't a number, rejects the whole text.
        int colon = t.LastIndexOf(':');
        if (colon > 0 && !t.EndsWith(']'))   // a bracketed [ipv6] literal without a port keeps its colons
        {
            if (!int.TryParse(t[(colon + 1)..], out port) || port is <= 0 or > 65535) return false;
            t = t[..colon];
        }
        if (t.Length == 0 || user.Length == 0 && !UserOptional(scheme)) return false;
        // Only the host is lowercased; the user keeps its case.
        endpoint = new RemoteEndpoint(scheme, t.ToLowerInvariant(), port, user);
        return true;
    }

    /// <summary>
    /// A typed sftp/ftp/ftps address, cleaned: "ssh://" becomes "sftp://" and a password in
    /// "user:password@host" is dropped. Returns null when the text isn't such an address.
    /// </summary>
    public static string? CleanTypedAddress(string text, out bool userGiven, out bool pathGiven)
    {
        pathGiven = userGiven = false;
        string t = text.Trim();
        // The rewrite comes first so "ssh" passes the scheme check below.
        if (t.StartsWith("ssh://", StringComparison.OrdinalIgnoreCase)) t = "sftp://" + t[6..];
        int si = t.IndexOf("://", StringComparison.Ordinal);
        if (si <= 0) return null;
        string scheme = t[..si].ToLowerInvariant();
        if (scheme is not ("sftp" or "ftp" or "ftps")) return null;
        string rest = t[(si + 3)..];
        int slash = rest.IndexOf('/');
        string authority = slash < 0 ? rest : rest[..slash];
        string tail = slash < 0 ? "" : rest[slash..];
        // The password runs from the first ':' to the last '@'. "me:p@ss@host:22" becomes
        // "me@host:22". A "host:22" with no '@' is left as typed.
        int at = authority.LastIndexOf('@');
        if (at > 0)
        {
            int colon = authority.IndexOf(':');
            if (colon > 0 && colon < at) authority = authority[..colon] + authority[at..];
        }
        if (authority.Length == 0 || authority.StartsWith('@')) return null;
        userGiven = at > 0;
        // A lone "/" does not count as a given path.
        pathGiven = tail.Trim('/').Length > 0;
        return scheme + "://" + authority + tail;
    }

    /// <summary>Splits "scheme://user@host:port/path" into its authority and path parts.</summary>
    public static (string Authority, string Path) SplitPath(string full)
    {
        int si = full.IndexOf("://", StringComparison.Ordinal);
        int slash = si < 0 ? -1 : full.IndexOf('/', si + 3);
        return slash < 0 ? (full, "/") : (full[..slash], full[slash..]);
    }
}
