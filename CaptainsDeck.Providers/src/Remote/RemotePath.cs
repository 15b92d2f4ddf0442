namespace CaptainsDeck.Providers.Remote;

/// <summary>
/// Paths on a server, which always use '/': either inner paths ("/srv/www") or full
/// addresses ("sftp://user@host:22/srv/www"), whose authority is never cut into.
/// </summary>
public static class RemotePath
{
    /// <summary>"/srv" with "a.txt" gives "/srv/a.txt"; the root gives "/a.txt".</summary>
    public static string Child(string dir, string name) => dir.TrimEnd('/') + "/" + name;

    /// <summary>"/srv/www" gives "/srv", "/srv" and "/" give "/"; an address keeps its authority.</summary>
    public static string Parent(string path)
    {
        var (authority, inner) = path.Contains("://", StringComparison.Ordinal) ? RemoteEndpoint.SplitPath(path) : ("", path);
        var cut = inner.TrimEnd('/').LastIndexOf('/');
        return authority + (cut <= 0 ? "/" : inner[..cut]);
    }
}
