using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace CaptainsDeck.Providers.Remote;

/// <summary>
/// WebDAV (RFC 4918): plain HTTP with PROPFIND for listings and MKCOL and MOVE for the folder
/// work. The remote path is the URL's path on the server, so "webdavs://me@cloud.example/dav/files"
/// lists https://cloud.example/dav/files/.
/// </summary>
public sealed class WebDavSession : IRemoteSession
{
    private static readonly XNamespace s_dav = "DAV:";

    // Only what the listing shows is asked for, so the server need not compute the rest.
    private const string PropfindBody =
        "<?xml version=\"1.0\" encoding=\"utf-8\"?><d:propfind xmlns:d=\"DAV:\"><d:prop>"
        + "<d:resourcetype/><d:getcontentlength/><d:getlastmodified/></d:prop></d:propfind>";

    private static readonly HttpMethod s_propfind = new("PROPFIND");
    private static readonly HttpMethod s_mkcol = new("MKCOL");
    private static readonly HttpMethod s_move = new("MOVE");

    private readonly string? _password;
    private HttpClient? _http;

    public WebDavSession(RemoteEndpoint endpoint, string? password)
    {
        Endpoint = endpoint; _password = password;
    }

    public RemoteEndpoint Endpoint { get; }
    public bool IsConnected => _http != null;

    /// <summary>The default port is left out of the address.</summary>
    private string BaseUrl => (Endpoint.Scheme == "webdavs" ? "https" : "http") + "://" + Endpoint.Host
        + (Endpoint.Port == RemoteEndpoint.DefaultPort(Endpoint.Scheme) ? "" : ":" + Endpoint.Port.ToString(CultureInfo.InvariantCulture));

    public void Connect(CancellationToken ct)
    {
        var handler = new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(30) };
        // With no user the server is asked anonymously. With one, the handler answers Basic and
        // Digest challenges; credentials are never handed on to another host on a redirect.
        if (Endpoint.User.Length > 0)
        {
            handler.Credentials = new NetworkCredential(Endpoint.User, _password ?? "");
            handler.PreAuthenticate = true;
        }
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(30) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("CaptainsDeck/1.0");
        // The root is asked for only to prove the address and the password. A server that
        // keeps its DAV folders deeper may refuse the root itself, which is no failure.
        using var r = Send(s_propfind, "/", ct, new StringContent(PropfindBody, Encoding.UTF8, "application/xml"), depth: "0");
        if (r.StatusCode == HttpStatusCode.Unauthorized)
        {
            Dispose();
            throw new IOException("The server refused the user name or password.");
        }
    }

    /// <summary>Each segment is escaped on its own, so the slashes stay separators.</summary>
    private string Url(string remotePath, bool folder = false)
    {
        var p = RemoteEndpoint.Normalize(remotePath);
        var escaped = string.Join("/", p.Split('/').Select(Uri.EscapeDataString));
        // A collection is addressed with its trailing slash, which spares a redirect on most
        // servers.
        return BaseUrl + (folder && !escaped.EndsWith('/') ? escaped + "/" : escaped);
    }

    private HttpResponseMessage Send(HttpMethod method, string remotePath, CancellationToken ct,
        HttpContent? content = null, string? depth = null, bool folder = false,
        HttpCompletionOption opt = HttpCompletionOption.ResponseContentRead,
        Dictionary<string, string>? extra = null)
    {
        var http = _http ?? throw new InvalidOperationException("Not connected");
        using var req = new HttpRequestMessage(method, Url(remotePath, folder)) { Content = content };
        if (depth != null) req.Headers.TryAddWithoutValidation("Depth", depth);
        if (extra != null) foreach (var (k, v) in extra) req.Headers.TryAddWithoutValidation(k, v);
        return http.Send(req, opt, ct);
    }

    private static void EnsureOk(HttpResponseMessage r, string what)
    {
        if (r.IsSuccessStatusCode) return;
        var msg = $"{what}: {(int)r.StatusCode} {r.ReasonPhrase}";
        if (r.StatusCode == HttpStatusCode.NotFound) throw new FileNotFoundException(msg);
        if (r.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) throw new UnauthorizedAccessException(msg);
        throw new IOException(msg);
    }

    public IReadOnlyList<RemoteEntry> List(string path, CancellationToken ct)
    {
        using var r = Send(s_propfind, path, ct, new StringContent(PropfindBody, Encoding.UTF8, "application/xml"),
            depth: "1", folder: true);
        EnsureOk(r, "List " + path);
        return ParseListing(r.Content.ReadAsStringAsync(ct).GetAwaiter().GetResult(), path);
    }

    /// <summary>
    /// The entries of a 207 multistatus answer, less the folder itself, which the server lists
    /// first among its children.
    /// </summary>
    internal static List<RemoteEntry> ParseListing(string xml, string folder)
    {
        var self = RemoteEndpoint.Normalize(folder);
        var entries = new List<RemoteEntry>();
        // An answer with a DTD is refused rather than resolved.
        using var reader = XmlReader.Create(new StringReader(xml),
            new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
        foreach (var response in XDocument.Load(reader).Descendants(s_dav + "response"))
        {
            var href = response.Element(s_dav + "href")?.Value.Trim();
            if (string.IsNullOrEmpty(href)) continue;
            // The href may be a whole URL or only its path, escaped either way.
            if (Uri.TryCreate(href, UriKind.Absolute, out var abs) && abs.Scheme is "http" or "https") href = abs.AbsolutePath;
            var path = RemoteEndpoint.Normalize(Uri.UnescapeDataString(href));
            if (path == self) continue;
            // Properties the server could not give come back in a propstat of their own, with
            // an error status, and are left out.
            var props = response.Elements(s_dav + "propstat")
                .Where(ps => ps.Element(s_dav + "status")?.Value.Contains(" 200 ", StringComparison.Ordinal) != false)
                .Select(ps => ps.Element(s_dav + "prop")).OfType<XElement>().ToList();
            string? Prop(string name) => props.Select(p => p.Element(s_dav + name)).OfType<XElement>().FirstOrDefault()?.Value;
            bool isDir = props.Any(p => p.Element(s_dav + "resourcetype")?.Element(s_dav + "collection") != null);
            long size = !isDir && long.TryParse(Prop("getcontentlength"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;
            // getlastmodified is an RFC 1123 date, always in GMT. A missing one gives MinValue.
            var modified = DateTime.TryParse(Prop("getlastmodified"), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d) ? d : DateTime.MinValue;
            entries.Add(new RemoteEntry(path[(path.LastIndexOf('/') + 1)..], isDir, size, modified, false));
        }
        return entries;
    }

    public void Download(string remotePath, string localFile, Action<long>? progress, CancellationToken ct)
    {
        // Headers-only completion streams the body to disk instead of buffering it in memory.
        using var r = Send(HttpMethod.Get, remotePath, ct, opt: HttpCompletionOption.ResponseHeadersRead);
        EnsureOk(r, "Download " + remotePath);
        HttpBodies.Save(r, localFile, progress, ct);
    }

    public void Upload(string localFile, string remotePath, Action<long>? progress, CancellationToken ct)
    {
        var body = HttpBodies.FromFile(localFile, 0, new FileInfo(localFile).Length, progress, ct);
        body.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        using var r = Send(HttpMethod.Put, remotePath, ct, body);
        EnsureOk(r, "Upload " + Path.GetFileName(localFile));
    }

    public bool Exists(string remotePath)
    {
        using var r = Send(s_propfind, remotePath, CancellationToken.None,
            new StringContent(PropfindBody, Encoding.UTF8, "application/xml"), depth: "0");
        return r.IsSuccessStatusCode;
    }

    public void CreateDirectory(string remotePath)
    {
        using var r = Send(s_mkcol, remotePath, CancellationToken.None, folder: true);
        EnsureOk(r, "New folder " + remotePath);
    }

    public void DeleteFile(string remotePath)
    {
        using var r = Send(HttpMethod.Delete, remotePath, CancellationToken.None);
        EnsureOk(r, "Delete " + remotePath);
    }

    /// <summary>A DELETE of a collection takes everything inside it as well.</summary>
    public void DeleteDirectory(string remotePath)
    {
        using var r = Send(HttpMethod.Delete, remotePath, CancellationToken.None, folder: true);
        EnsureOk(r, "Delete " + remotePath);
    }

    /// <summary>
    /// A MOVE on the server. Overwrite F makes an existing target an error, as a rename is
    /// everywhere else.
    /// </summary>
    public void Rename(string from, string to)
    {
        using var r = Send(s_move, from, CancellationToken.None,
            extra: new() { ["Destination"] = Url(to), ["Overwrite"] = "F" });
        EnsureOk(r, "Rename " + from);
    }

    public void Dispose()
    {
        _http?.Dispose();
        // Cleared so IsConnected reads false after disposal.
        _http = null;
    }
}
