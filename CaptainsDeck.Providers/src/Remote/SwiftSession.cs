using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using CaptainsDeck.Core.IO;

namespace CaptainsDeck.Providers.Remote;

/// <summary>
/// OpenStack Swift object storage, including Rackspace Cloud Files.
/// Authentication is v1, the one every Swift deployment still speaks: two
/// headers in, a token and a storage address out. A "directory" is a prefix,
/// a container is just a prefix with no slash in it, and big uploads go as
/// pieces into a "_segments" container with a manifest object in place of
/// the file, which the server puts back together.
/// </summary>
public sealed class SwiftSession : IRemoteSession
{
    // Over this every upload is cut into pieces and stitched together on
    // the server, because 5GB is the ceiling no matter who serves the bytes.
    public static long SegmentThreshold { get; set; } = 4L << 30;
    /// <summary>
    /// Size of each piece. For example, a 4.5 GiB file goes as four 1 GiB pieces and one of 0.5
    /// GiB. It must stay under the 5GB per-object limit.
    /// </summary>
    public static long SegmentSize { get; set; } = 1L << 30;

    public SwiftSession(RemoteEndpoint endpoint, string key)
    {
        Endpoint = endpoint; _key = key;
    }

    /// <summary>Where Rackspace's sign-in lives.</summary>
    public static string RackspaceIdentityUrl { get; set; }
        = "https://identity.api.rackspacecloud.com/v2.0/tokens";

    public RemoteEndpoint Endpoint { get; }
    /// <summary>
    /// The copy shares the endpoint and key but has no client or token until its own Connect.
    /// </summary>
    public IRemoteSession Fork() => new SwiftSession(Endpoint, _key);

    private string _key;
    /// <summary>Serialises the actual sends. The token, the client and the
    /// one-retry-on-401 look like thread safety here but are not: two
    /// requests can both see an expired token, both send, both get 401,
    /// and both call Authenticate while the other is still mid-flight. Let
    /// one at a time in and this cannot happen.</summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private HttpClient? _http;
    private string _storage = "", _token = "";

    public bool IsConnected => _http != null && _token.Length > 0;

    public void Connect(CancellationToken ct)
    {
        _http = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false, // a 302 would hand the token to some other host
            ConnectTimeout = TimeSpan.FromSeconds(30),
        })
        { Timeout = TimeSpan.FromMinutes(30) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("CaptainsDeck/1.0");
        Authenticate(ct);
        List("/", ct); // prove it works before anyone asks for a listing
    }

    /// <summary>
    /// The default port is left out of the address. Any other port is written in invariant digits.
    /// </summary>
    private string AuthBase => (Endpoint.Scheme == "swift+http" ? "http" : "https")
        + "://" + Endpoint.Host
        + (Endpoint.Port == RemoteEndpoint.DefaultPort(Endpoint.Scheme) ? "" : ":" + Endpoint.Port.ToString(CultureInfo.InvariantCulture));

    /// <summary>Rackspace finds you by your region. Everyone else's v1
    /// sign in puts the address you need in a header.</summary>
    private void Authenticate(CancellationToken ct)
    {
        var http = _http ?? throw new InvalidOperationException("Not connected");

        if (Endpoint.Scheme == "rackspace")
        {
            // Rackspace's own sign in and nobody else's: a JSON body, back comes
            // a JSON catalogue with a public endpoint per region.
            using var buf = new MemoryStream();
            using (var jw = new Utf8JsonWriter(buf))
            {
                jw.WriteStartObject();
                jw.WriteStartObject("auth");
                jw.WriteStartObject("RAX-KSKEY:apiKeyCredentials");
                jw.WriteString("username", Endpoint.User);
                jw.WriteString("apiKey", _key);
                jw.WriteEndObject(); jw.WriteEndObject(); jw.WriteEndObject();
            }
            using var req = new HttpRequestMessage(HttpMethod.Post, RackspaceIdentityUrl)
            { Content = new ByteArrayContent(buf.ToArray()) };
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            using var r = http.Send(req, ct);
            if (r.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                throw new IOException("Rackspace refused the user name or API key.");
            if (!r.IsSuccessStatusCode) throw new IOException($"Rackspace sign-in: {(int)r.StatusCode} {r.ReasonPhrase}");
            // For the rackspace scheme the host field carries the region name.
            var (token, storage) = ParseRackspace(r.Content.ReadAsStringAsync(ct).GetAwaiter().GetResult(), Endpoint.Host);
            // Checked before anything is stored, so a rejected address never becomes the target of
            // later requests.
            RequireSafeStorage(storage);
            _token = token; _storage = storage;
            return;
        }

        using var req0 = new HttpRequestMessage(HttpMethod.Get, AuthBase + "/auth/v1.0");
        req0.Headers.TryAddWithoutValidation("X-Auth-User", Endpoint.User);
        req0.Headers.TryAddWithoutValidation("X-Auth-Key", _key);

        using var resp = http.Send(req0, ct);
        if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new IOException("The server refused the user name or key.");
        if (!resp.IsSuccessStatusCode)
            throw new IOException($"Sign-in: {(int)resp.StatusCode} {resp.ReasonPhrase}");

        // X-Auth-Token is preferred, and X-Storage-Token is the fallback.
        var tok = Header(resp, "X-Auth-Token") ?? Header(resp, "X-Storage-Token")
                  ?? throw new IOException("The server gave no token.");
        // The trailing slash is trimmed because every path appended later starts with "/".
        var store = (Header(resp, "X-Storage-Url")
                    ?? throw new IOException("The server gave no storage address.")).TrimEnd('/');
        RequireSafeStorage(store); // a hostile reply must not steer the token around
        _token = tok; _storage = store;
    }

    /// <summary>The storage URL and the token together are the bearer of
    /// everything. Sending the whole account to a plain host over the open
    /// internet is not a mistake to make for someone.</summary>
    private void RequireSafeStorage(string storage)
    {
        // Only https is accepted, or plain http when the user chose swift+http.
        if (!(storage.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
           || (storage.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && Endpoint.Scheme == "swift+http")))
        {
            // Clearing the token makes IsConnected false after a rejected address.
            _token = ""; throw new IOException("The server's storage address isn't https: " + storage);
        }
    }

    /// <summary>Picks the public Cloud Files address for the given region
    /// out of the service catalogue.</summary>
    internal static (string Token, string Storage) ParseRackspace(string json, string region)
    {
        using var doc = JsonDocument.Parse(json);
        var access = doc.RootElement.GetProperty("access");
        var token = access.GetProperty("token").GetProperty("id").GetString()
            ?? throw new IOException("No token in the answer.");
        var seen = new List<string>();
        foreach (var svc in access.GetProperty("serviceCatalog").EnumerateArray())
        {
            if (svc.GetProperty("name").GetString() != "cloudFiles") continue;
            foreach (var ep in svc.GetProperty("endpoints").EnumerateArray())
            {
                var reg = ep.GetProperty("region").GetString() ?? "";
                seen.Add(reg);
                if (string.Equals(reg, region, StringComparison.OrdinalIgnoreCase))
                    return (token, (ep.GetProperty("publicURL").GetString() ?? "").TrimEnd('/'));
            }
        }
        // Listing the regions actually present lets the user correct the host field.
        throw new IOException($"No Cloud Files in region \"{region}\". This account has: {(seen.Count > 0 ? string.Join(", ", seen).ToLowerInvariant() : "none")}.");
    }

    private static string? Header(HttpResponseMessage r, string name)
        => r.Headers.TryGetValues(name, out var v) ? v.FirstOrDefault() : null;

    // --- path handling: container at the front, the rest is the object ---

    /// <summary>Swift accepts "/container/folder/file" − which means an
    /// object whose name starts with a slash, is inside no container at all,
    /// and gets SHOWN. A file that cannot be seen cannot be deleted. So:</summary>
    internal static string UrlPath(string container, string obj)
    {
        // An empty container gives the account's own address, which is where containers are
        // listed.
        if (container.Length == 0) return "";
        if (!SafeName(container) || (obj.Length > 0 && !SafeName(obj)))
            throw new IOException("Unsafe object name: " + container + "/" + obj);
        // Each segment is escaped on its own, so the slashes stay separators. For example, "a b"
        // with "x/y z" gives "/a%20b/x/y%20z".
        return "/" + Uri.EscapeDataString(container)
            + (obj.Length > 0 ? "/" + string.Join("/", obj.Split('/').Select(Uri.EscapeDataString)) : "");
    }

    /// <summary>
    /// Rejects empty names, empty segments (a leading or doubled slash), "." and "..", and control
    /// characters. Trailing slashes are allowed. For example, "dir/" passes, while "a//b" and "/a"
    /// fail.
    /// </summary>
    internal static bool SafeName(string name)
        => name.TrimEnd('/').Length > 0
           && name.TrimEnd('/').Split('/').All(p => p.Length > 0 && p != "." && p != ".." && !p.Any(char.IsControl));

    private HttpResponseMessage Send(HttpMethod method, string container, string obj, string? query,
        CancellationToken ct, Func<HttpContent?>? content = null,
        Dictionary<string, string?>? extra = null,
        HttpCompletionOption opt = HttpCompletionOption.ResponseContentRead)
    {
        var http = _http ?? throw new InvalidOperationException("Not connected");
        // Only the first 401 triggers a fresh sign-in. A second 401 is returned to the caller. The
        // request is rebuilt each time so it carries the new token, and the content factory runs
        // again because a sent request's body cannot be sent twice.
        for (int attempt = 0; ; attempt++)
        {
            using var req = new HttpRequestMessage(method,
                _storage + UrlPath(container, obj) + (query != null ? "?" + query : ""))
            { Content = content?.Invoke() };
            req.Headers.TryAddWithoutValidation("X-Auth-Token", _token);
            if (extra != null) foreach (var (k, v) in extra) req.Headers.TryAddWithoutValidation(k, v);
            HttpResponseMessage resp;
            // The gate is held only for the send itself. A separate session from Fork has its own
            // gate, client and token.
            _gate.Wait(ct);
            try { resp = http.Send(req, opt, ct); }
            finally { _gate.Release(); }
            if (resp.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
            { resp.Dispose(); Authenticate(ct); continue; }
            return resp;
        }
    }

    private static void EnsureOk(HttpResponseMessage r, string what)
    {
        if (r.IsSuccessStatusCode) return;
        var msg = $"{what}: {(int)r.StatusCode} {r.ReasonPhrase}";
        if (r.StatusCode == HttpStatusCode.NotFound) throw new FileNotFoundException(msg);
        if (r.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) throw new UnauthorizedAccessException(msg);
        throw new IOException(msg);
    }

    /// <summary>Container/object from the application's path.</summary>
    internal static (string Container, string Object) Split(string path)
    {
        // After normalising, the first segment is the container and the rest is the object:
        // "/photos/x/a.jpg" gives ("photos", "x/a.jpg"), and "/" gives ("", "").
        var p = RemoteEndpoint.Normalize(path).TrimStart('/');
        var slash = p.IndexOf('/');
        return slash < 0 ? (p, "") : (p[..slash], p[(slash + 1)..]);
    }

    // --- directory: the part everyone got right ---

    public IReadOnlyList<RemoteEntry> List(string path, CancellationToken ct)
    {
        var (cont, prefix) = Split(path);
        var items = new List<RemoteEntry>();

        // The trailing slash stops "doc" from also matching "docs".
        var pre = prefix.Length == 0 ? "" : prefix + "/";
        string? marker = null;
        while (true) // a container of any size would otherwise stop at 10,000
        {
            // Listing containers needs no prefix or delimiter at all.
            var q = "format=json&limit=10000"
                    + (cont.Length > 0 ? "&delimiter=%2F&prefix=" + Uri.EscapeDataString(pre) : "")
                    + (marker != null ? "&marker=" + Uri.EscapeDataString(marker) : "");
            using var r = Send(HttpMethod.Get, cont, "", q, ct, opt: HttpCompletionOption.ResponseContentRead);
            // 204 is an empty container or account with no body to parse.
            if (r.StatusCode == HttpStatusCode.NoContent) break;
            EnsureOk(r, "List " + path);
            var got = ParseListing(r.Content.ReadAsStringAsync(ct).GetAwaiter().GetResult(), cont.Length == 0, pre, items);
            // Stops on an empty page, on a marker that did not move, or at a cap of one million
            // entries.
            if (got == null || got == marker || items.Count >= 1_000_000) break;
            marker = got;
        }

        // The same name can turn up more than once; keep the newest.
        return items.GroupBy(e => (e.Name, e.IsDirectory))
                    .Select(g => g.OrderByDescending(e => e.ModifiedUtc).First()).ToList();
    }

    /// <summary>Returns the last name it saw, so paging continues without
    /// the server having to say something you could get wrong.</summary>
    internal static string? ParseListing(string json, bool containers, string prefix, List<RemoteEntry> into)
    {
        using var doc = JsonDocument.Parse(json);
        string? last = null;
        foreach (var e in doc.RootElement.EnumerateArray())
        {
            if (e.TryGetProperty("subdir", out var subdir))
            {
                var full = subdir.GetString() ?? "";
                last = full;
                // The listing prefix is stripped from the subdir, and so is its trailing slash:
                // "docs/a/" under "docs/" gives "a".
                var rel = full[Math.Min(prefix.Length, full.Length)..].TrimEnd('/');
                if (rel.Length > 0 && !rel.Contains('/')) into.Add(new RemoteEntry(rel, true, 0, DateTime.MinValue, false));
                continue;
            }
            var name = e.GetProperty("name").GetString() ?? "";
            last = name;
            // Names that fail SafeName are skipped but still become the marker, so paging moves
            // past them instead of asking for the same page again.
            if (!SafeName(name)) continue;
            if (containers)
            {
                into.Add(new RemoteEntry(name, true,
                    e.TryGetProperty("bytes", out var b) ? b.GetInt64() : 0, Time(e), false));
                continue;
            }
            // An object named exactly the prefix is the folder's own marker, not an entry inside
            // it.
            if (name.Length <= prefix.Length) continue; // the "everything" object, on its own
            var rest = name[prefix.Length..];
            // Either a trailing slash or a directory content type marks a folder.
            bool isDir = rest.EndsWith('/') ||
                         (e.TryGetProperty("content_type", out var ct) && ct.GetString() is "application/directory" or "application/x-directory");
            rest = rest.TrimEnd('/');
            if (rest.Length == 0 || rest.Contains('/')) continue; // nested bit of a name, not our level
            into.Add(new RemoteEntry(rest, isDir, isDir ? 0 : (e.TryGetProperty("bytes", out var sz) ? sz.GetInt64() : 0), Time(e), false));
        }
        return last;
    }

    /// <summary>
    /// A missing or unreadable time gives MinValue, which loses to any real time when duplicates
    /// are dropped.
    /// </summary>
    private static DateTime Time(JsonElement e)
        => e.TryGetProperty("last_modified", out var m)
           && DateTime.TryParse(m.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d)
            ? d : DateTime.MinValue;

    /// <summary>Every object under a prefix, paged through the same marker
    /// loop the listing uses, so a delete or rename does not stop at the
    /// first page of names.</summary>
    private List<string> AllNames(string container, string prefix, CancellationToken ct)
    {
        var names = new List<string>();
        string? marker = null;
        while (true)
        {
            // There is no delimiter here, so names at every depth under the prefix come back.
            var q = "format=json&limit=10000&prefix=" + Uri.EscapeDataString(prefix)
                    + (marker != null ? "&marker=" + Uri.EscapeDataString(marker) : "");
            using var r = Send(HttpMethod.Get, container, "", q, ct);
            if (r.StatusCode == HttpStatusCode.NoContent) break;
            EnsureOk(r, "List " + container + "/" + prefix);
            using var doc = JsonDocument.Parse(r.Content.ReadAsStringAsync(ct).GetAwaiter().GetResult());
            string? last = null;
            foreach (var e in doc.RootElement.EnumerateArray())
            {
                var n = e.GetProperty("name").GetString();
                // Empty names neither count nor move the marker.
                if (n is null || n.Length == 0) continue;
                last = n;
                if (SafeName(n)) names.Add(n);
            }
            if (last == null || last == marker) break;
            marker = last;
        }
        return names;
    }

    // --- transfer: straight through, with segmentation where Swift wants it ---

    public void Download(string remotePath, string localFile, Action<long>? progress, CancellationToken ct)
    {
        var (cont, obj) = Split(remotePath);
        // Headers-only completion streams the body to disk instead of buffering it in memory.
        using var r = Send(HttpMethod.Get, cont, obj, null, ct, opt: HttpCompletionOption.ResponseHeadersRead);
        EnsureOk(r, "Download " + remotePath);
        using var src = r.Content.ReadAsStream(ct);
        using var fs = new GatedStream(File.Create(localFile), ct);
        var buf = new byte[256 * 1024];
        int n; long got = 0;
        while ((n = src.Read(buf)) > 0) { ct.ThrowIfCancellationRequested(); fs.Write(buf, 0, n); progress?.Invoke(got += n); }
    }

    public void Upload(string localFile, string remotePath, Action<long>? progress, CancellationToken ct)
    {
        var (cont, obj) = Split(remotePath);
        // A path that names only a container has no object to write to.
        if (obj.Length == 0) throw new IOException("Files go inside a container: open a container first.");
        var fi = new FileInfo(localFile);
        // Only sizes strictly above the threshold are segmented. A file of exactly 4 GiB still
        // goes in one PUT.
        if (fi.Length > SegmentThreshold) { UploadSegmented(fi, cont, obj, progress, ct); return; }

        // The body is built anew for each attempt, so a retry after a token
        // refresh starts from the beginning of the file. Set ContentLength here
        // as well: a streamed PUT without one is chunked, and not every Swift
        // cluster accepts that.
        using var fs = File.OpenRead(localFile);
        using var resp = Send(HttpMethod.Put, cont, obj, null, ct, () =>
        {
            fs.Position = 0;
            return new StreamContent(new ProgressReadStream(new GatedStream(fs, ct), progress, ct), 256 * 1024)
            {
                Headers = { ContentLength = fi.Length, ContentType = new MediaTypeHeaderValue("application/octet-stream") }
            };
        });
        EnsureOk(resp, "Upload " + fi.Name);
    }

    /// <summary>Each piece is its own object, the manifest is the file, and
    /// a 401 mid-way refreshes the token and sends that piece again rather
    /// than dying on it.</summary>
    private void UploadSegmented(FileInfo fi, string container, string obj, Action<long>? progress, CancellationToken ct)
    {
        var segCont = container + "_segments";
        // An existing segments container also answers with success, so this is done on every
        // segmented upload.
        using (var mk = Send(HttpMethod.Put, segCont, "", null, ct, () => new ByteArrayContent([])))
        { if (!mk.IsSuccessStatusCode && mk.StatusCode != HttpStatusCode.Accepted) EnsureOk(mk, "Create " + segCont); }

        var stamp = DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        using var man = new MemoryStream();
        var names = new List<string>();
        using (var jw = new Utf8JsonWriter(man))
        {
            jw.WriteStartArray();
            using var fs = File.OpenRead(fi.FullName);
            long done = 0;
            try
            {
                for (int i = 1; done < fi.Length; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    var size = Math.Min(SegmentSize, fi.Length - done);
                    // The stamp and the file length keep two uploads of the same name apart, and
                    // zero-padding makes the pieces list in upload order: 00000002 sorts before
                    // 00000010.
                    var segObj = $"{obj}/{stamp}/{fi.Length}/{i:D8}";
                    var start = done;
                    string etag;
                    using (var resp = Send(HttpMethod.Put, segCont, segObj, null, ct, () =>
                    {
                        // Rewinding to this piece's own start means a resend after a 401 repeats
                        // only this piece, not the whole file.
                        fs.Position = start;
                        return new StreamContent(new ProgressReadStream(new GatedStream(new SliceStream(fs, size), ct),
                                                                        p => progress?.Invoke(start + p), ct), 256 * 1024)
                        { Headers = { ContentLength = size } };
                    }))
                    {
                        EnsureOk(resp, $"Upload part {i} of {fi.Name}");
                        // The manifest wants the bare hash, so the quotes are trimmed. An empty
                        // tag is left out below rather than written as "", so the server does not
                        // compare against it.
                        etag = resp.Headers.ETag?.Tag ?? Header(resp, "Etag") ?? "";
                        etag = etag.Trim('"');
                    }
                    names.Add(segObj);
                    jw.WriteStartObject();
                    jw.WriteString("path", "/" + segCont + "/" + segObj);
                    if (etag.Length > 0) jw.WriteString("etag", etag);
                    jw.WriteNumber("size_bytes", size);
                    jw.WriteEndObject();
                    done += size;
                }
            }
            catch
            {
                // A half-done upload is still billed until it is removed.
                foreach (var n in names)
                    try { using var d = Send(HttpMethod.Delete, segCont, n, null, CancellationToken.None); } catch { }
                throw;
            }
            jw.WriteEndArray();
        }
        var body = man.ToArray();
        // The body is built once as an array, so a resend after a 401 sends the same bytes. The
        // server checks the listed pieces before storing the manifest.
        using var manifest = Send(HttpMethod.Put, container, obj, "multipart-manifest=put", ct, () => new ByteArrayContent(body));
        EnsureOk(manifest, "Finish upload " + fi.Name);
    }

    public bool Exists(string remotePath)
    {
        var (cont, obj) = Split(remotePath);
        if (cont.Length == 0) return true;
        // A container exists if a HEAD on it succeeds.
        if (obj.Length == 0) { using var r0 = Send(HttpMethod.Head, cont, "", null, CancellationToken.None); return r0.IsSuccessStatusCode; }
        using (var r = Send(HttpMethod.Head, cont, obj, null, CancellationToken.None)) if (r.IsSuccessStatusCode) return true;
        // No such object, but it may still be a folder: a prefix with things under it.
        using var list = Send(HttpMethod.Get, cont, "", "format=json&limit=1&prefix=" + Uri.EscapeDataString(obj + "/"), CancellationToken.None);
        // 204 here means nothing is under the prefix.
        if (!list.IsSuccessStatusCode || list.StatusCode == HttpStatusCode.NoContent) return false;
        using var doc = JsonDocument.Parse(list.Content.ReadAsStringAsync().GetAwaiter().GetResult());
        return doc.RootElement.GetArrayLength() > 0;
    }

    public void CreateDirectory(string remotePath)
    {
        var (cont, obj) = Split(remotePath);
        if (cont.Length == 0) throw new IOException("Give a name");
        if (obj.Length == 0)
        {
            using var r = Send(HttpMethod.Put, cont, "", null, CancellationToken.None, () => new ByteArrayContent([]));
            EnsureOk(r, "Create container " + cont);
            return;
        }
        // The zero-byte object with a directory content type is what the listing and Rename
        // recognise as a folder.
        using var resp = Send(HttpMethod.Put, cont, obj, null, CancellationToken.None, () =>
            new ByteArrayContent([]) { Headers = { ContentType = new MediaTypeHeaderValue("application/directory") } });
        EnsureOk(resp, "New folder " + obj);
    }

    public void DeleteFile(string remotePath)
    {
        var (cont, obj) = Split(remotePath);
        using var r = DeleteObject(cont, obj);
        EnsureOk(r, "Delete " + obj);
    }

    private HttpResponseMessage DeleteObject(string container, string obj)
    {
        // Segmented files need their pieces taken off as well, and a plain
        // delete of the manifest leaves them behind forever.
        var resp = Send(HttpMethod.Delete, container, obj, "multipart-manifest=delete", CancellationToken.None);
        // Anything but 400 is the caller's answer. A 400 gets a plain delete instead.
        if (resp.StatusCode != HttpStatusCode.BadRequest) return resp;
        resp.Dispose();
        return Send(HttpMethod.Delete, container, obj, null, CancellationToken.None);
    }

    public void DeleteDirectory(string remotePath)
    {
        var (cont, obj) = Split(remotePath);
        // Everything under the prefix goes first, because Swift will not delete a container that
        // still holds objects. Objects already gone count as deleted.
        foreach (var name in AllNames(cont, obj.Length == 0 ? "" : obj + "/", CancellationToken.None))
        {
            using var r = DeleteObject(cont, name);
            if (r.StatusCode != HttpStatusCode.NotFound) EnsureOk(r, "Delete " + name);
        }
        if (obj.Length == 0)
        {
            using var r = Send(HttpMethod.Delete, cont, "", null, CancellationToken.None);
            EnsureOk(r, "Delete container " + cont);
        }
        else
        {
            // A folder that exists only through its names has no marker object, so 404 is fine
            // here.
            using var r = Send(HttpMethod.Delete, cont, obj, null, CancellationToken.None);
            if (r.StatusCode != HttpStatusCode.NotFound) EnsureOk(r, "Delete " + obj);
        }
    }

    /// <summary>No move exists − so it is a server side copy, and anything
    /// that was a manifest keeps reading as one because the copy uses
    /// multipart-manifest=get.</summary>
    public void Rename(string from, string to)
    {
        var (fromCont, fromObj) = Split(from);
        var (toCont, toObj) = Split(to);
        if (fromObj.Length == 0 || toObj.Length == 0) throw new IOException("Containers can't be renamed.");
        bool isFolder;
        using (var probe = Send(HttpMethod.Head, fromCont, fromObj, null, CancellationToken.None))
            isFolder = !probe.IsSuccessStatusCode
                      || probe.Content.Headers.ContentType?.MediaType is "application/directory" or "application/x-directory";
        var pairs = isFolder
            ? AllNames(fromCont, fromObj + "/", CancellationToken.None).Select(n => (n, toObj + "/" + n[(fromObj.Length + 1)..])).ToList()
            : [(fromObj, toObj)];
        // Folders in Swift usually exist only through the names under them.
        // If there is a marker object of the folder's own name as well, move
        // it too, so it does not stay behind after the delete.
        if (isFolder && Exists(RemoteEndpoint.Normalize("/" + fromCont + "/" + fromObj)))
            pairs.Insert(0, (fromObj, toObj));
        foreach (var (src, dst) in pairs)
        {
            var headers = new Dictionary<string, string?> { ["X-Copy-From"] = UrlPath(fromCont, src) };
            // multipart-manifest=get copies the manifest itself rather than the joined content, so
            // a segmented file is not read and rewritten in full.
            using var r = Send(HttpMethod.Put, toCont, dst, "multipart-manifest=get", CancellationToken.None,
                () => new ByteArrayContent([]), headers);
            // Only the inserted marker pair may be missing. Every other 404 is an error.
            if (r.StatusCode == HttpStatusCode.NotFound && src == fromObj && isFolder) continue; // folder marker was never one
            EnsureOk(r, "Copy " + src);
        }
        // Sources are removed only after every copy succeeded, so a failed copy leaves the
        // originals in place. The plain delete keeps a manifest's pieces, which the copied
        // manifest still points at.
        foreach (var (src, _) in pairs)
        {
            using var r = Send(HttpMethod.Delete, fromCont, src, null, CancellationToken.None);
            if (r.StatusCode != HttpStatusCode.NotFound) EnsureOk(r, "Delete " + src);
        }
    }

    public void Dispose() => _http?.Dispose();

    /// <summary>Caps how much of a virtual payload is exposed, so a
    /// segment of a segmented upload neither uploads as empty nor
    /// smears into the next piece.</summary>
    private sealed class SliceStream : Stream
    {
        /// <summary>
        /// Reads stop after length bytes even though the inner stream goes on.
        /// </summary>
        public SliceStream(Stream inner, long length) { _inner = inner; Length = length; _left = length; }
        private readonly Stream _inner;
        public override bool CanRead => true; public override bool CanSeek => false; public override bool CanWrite => false;
        public override long Length { get; }
        public override long Position { get => Length - _left; set => throw new NotSupportedException(); }
        private long _left;
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (_left <= 0) return 0;
            int n = _inner.Read(buffer, offset, (int)Math.Min(count, _left));
            _left -= n; return n;
        }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    /// <summary>Reports how much has been read so far, and stops once the
    /// transfer is cancelled.</summary>
    private sealed class ProgressReadStream : Stream
    {
        public ProgressReadStream(Stream inner, Action<long>? progress, CancellationToken ct)
        { _inner = inner; _progress = progress; _ct = ct; }
        private readonly Stream _inner; private readonly Action<long>? _progress; private readonly CancellationToken _ct;
        private long _done;
        public override bool CanRead => true; public override bool CanSeek => false; public override bool CanWrite => false;
        /// <summary>
        /// This is the inner stream's length, which for a slice is the piece size.
        /// </summary>
        public override long Length => _inner.Length;
        public override long Position { get => _done; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count)
        { _ct.ThrowIfCancellationRequested(); var n = _inner.Read(buffer, offset, count); _done += n; _progress?.Invoke(_done); return n; }
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        { _ct.ThrowIfCancellationRequested(); var n = await _inner.ReadAsync(buffer, cancellationToken); _done += n; _progress?.Invoke(_done); return n; }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
