using System.IO;
using CaptainsDeck.Core.Vfs;
using CaptainsDeck.Core.Models;

namespace CaptainsDeck.Providers.Remote;

/// <summary>
/// Handles the remote schemes. Paths look like
/// "sftp://user@host:2222/srv/www"; the "scheme://user@host:port" prefix is the
/// authority, everything from the first slash after "://" is the remote path.
/// </summary>
public sealed class RemoteProvider : IZenithProvider
{
    public string Id => "remote";

    /// <summary>
    /// Prefixes match RemoteEndpoint.Schemes, compared without regard to case.
    /// </summary>
    public bool CanHandle(string path)
        => path.StartsWith("sftp://", StringComparison.OrdinalIgnoreCase)
        || path.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase)
        || path.StartsWith("ftps://", StringComparison.OrdinalIgnoreCase)
        // Captain's Deck also speaks Dolphin's WebDAV and S3 URL forms.
        || path.StartsWith("webdav://", StringComparison.OrdinalIgnoreCase)
        || path.StartsWith("webdavs://", StringComparison.OrdinalIgnoreCase)
        || path.StartsWith("s3://", StringComparison.OrdinalIgnoreCase)
        || path.StartsWith("s3+http://", StringComparison.OrdinalIgnoreCase)
        || path.StartsWith("swift://", StringComparison.OrdinalIgnoreCase)
        || path.StartsWith("swift+http://", StringComparison.OrdinalIgnoreCase)
        || path.StartsWith("rackspace://", StringComparison.OrdinalIgnoreCase);

    /// <summary>The live session for a remote path, opening is the sheet's job, never this far down.</summary>
    public static IRemoteSession SessionFor(string path)
        => RemoteSessions.Get(RemoteEndpoint.SplitPath(path).Authority)
           ?? throw new IOException("Not connected. Use Connect (Ctrl+K) to open this server again.");

    public IReadOnlyList<FileItem> List(string path, CancellationToken cancellationToken)
    {
        var (auth, inner) = RemoteEndpoint.SplitPath(path);
        // Unsafe server names are dropped before any pane sees them. Dot names show as hidden, and
        // links are flagged as reparse points.
        return SessionFor(path).ListSafe(inner, cancellationToken).Select(e => new FileItem(
            e.Name,
            // The root already ends in "/"; deeper folders get a separator before the name.
            auth + (inner == "/" ? "/" : inner + "/") + e.Name,
            e.IsDirectory, e.Size, e.ModifiedUtc,
            (e.IsDirectory ? FileAttributes.Directory : FileAttributes.Normal)
                | (e.IsLink ? FileAttributes.ReparsePoint : 0)
                | (e.Name.StartsWith('.') ? FileAttributes.Hidden : 0))).ToList();
    }

    public string? GetParent(string path)
    {
        var (auth, inner) = RemoteEndpoint.SplitPath(path);
        // The server root has no parent.
        if (inner == "/") return null;
        int cut = inner.LastIndexOf('/');
        // "/srv" goes up to the root, "/srv/www" to "/srv".
        return auth + (cut <= 0 ? "/" : inner[..cut]);
    }

    public string GetDisplayName(string path)
    {
        var (auth, inner) = RemoteEndpoint.SplitPath(path);
        if (inner == "/")
        {
            // Strip "scheme://user@" leaving "host:port"; with no user the whole authority shows.
            int at = auth.LastIndexOf('@');
            return at < 0 ? auth : auth[(at + 1)..];
        }
        return inner[(inner.LastIndexOf('/') + 1)..];
    }

    public IReadOnlyList<(string Name, string Path)> GetBreadcrumbs(string path)
    {
        var (auth, inner) = RemoteEndpoint.SplitPath(path);
        // The first crumb is the root shown as "host:port". ".../srv/www" adds ("srv",
        // auth+"/srv") and ("www", auth+"/srv/www").
        var crumbs = new List<(string, string)> { (GetDisplayName(auth + "/"), auth + "/") };
        string acc = "";
        foreach (var part in inner.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            acc += "/" + part;
            crumbs.Add((part, auth + acc));
        }
        return crumbs;
    }

    /// <summary>
    /// Remote paths never have a local file behind them.
    /// </summary>
    public string? GetLocalPath(string path) => null;
}
