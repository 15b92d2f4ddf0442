using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace CaptainsDeck.Providers.Remote;

/// <summary>
/// Amazon S3 and the services that speak its API. The first path segment is the bucket, the
/// rest the key; a "folder" is a key prefix ending in '/', and "/" lists the buckets. Every
/// request is signed with SigV4 (<see cref="S3Signer"/>), path-style, so one form serves AWS
/// and the compatibles alike. The user part of the address is the access key, or
/// "profile:NAME" for keys from the AWS CLI's profiles.
/// </summary>
public sealed class S3Session : IRemoteSession
{
    /// <summary>Over this an upload goes as a multipart upload: one PUT is capped at 5 GB.</summary>
    public static long MultipartThreshold { get; set; } = 100L << 20;

    /// <summary>
    /// Size of each part but the last. S3 refuses parts under 5 MiB and more than 10,000 of them.
    /// </summary>
    public static long PartSize { get; set; } = 64L << 20;

    private const int MaxParts = 10_000;

    private readonly string? _secret;
    private readonly string _region;
    private HttpClient? _http;
    private AwsCredentials? _keys;

    public S3Session(RemoteEndpoint endpoint, string? secret)
    {
        Endpoint = endpoint; _secret = secret;
        _region = S3Signer.RegionFor(endpoint.Host);
    }

    public RemoteEndpoint Endpoint { get; }
    public bool IsConnected => _http != null && _keys != null;

    private string Scheme => Endpoint.Scheme == "s3+http" ? "http" : "https";

    /// <summary>The Host header as sent and signed: the default port is left out.</summary>
    private string HostHeader => Endpoint.Host
        + (Endpoint.Port == RemoteEndpoint.DefaultPort(Endpoint.Scheme) ? "" : ":" + Endpoint.Port.ToString(CultureInfo.InvariantCulture));

    private string? Profile => Endpoint.User.StartsWith("profile:", StringComparison.Ordinal) ? Endpoint.User[8..] : null;

    public void Connect(CancellationToken ct)
    {
        _http = new HttpClient(new SocketsHttpHandler
        {
            // A redirect cannot carry the signature, and S3 redirects to another region's host.
            AllowAutoRedirect = false,
            ConnectTimeout = TimeSpan.FromSeconds(30),
        })
        { Timeout = TimeSpan.FromMinutes(30) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("CaptainsDeck/1.0");
        _keys = Keys(ct);
        // The bucket list proves the keys. A key kept to one bucket may not list the others,
        // and that refusal still proves it signed correctly.
        using var r = Send(HttpMethod.Get, "", "", [], ct);
        if (!r.IsSuccessStatusCode && ErrorCode(r) != "AccessDenied") EnsureOk(r, "Sign-in");
    }

    private AwsCredentials Keys(CancellationToken ct)
        => Profile is { } name ? AwsProfiles.Resolve(name, ct) : new AwsCredentials(Endpoint.User, _secret ?? "", null, null);

    /// <summary>Bucket and key from the application's path: "/b/x/a.txt" gives ("b", "x/a.txt").</summary>
    internal static (string Bucket, string Key) Split(string path)
    {
        var p = RemoteEndpoint.Normalize(path).TrimStart('/');
        var slash = p.IndexOf('/');
        return slash < 0 ? (p, "") : (p[..slash], p[(slash + 1)..]);
    }

    private HttpResponseMessage Send(HttpMethod method, string bucket, string key,
        List<KeyValuePair<string, string>> query, CancellationToken ct,
        HttpContent? content = null, string payloadHash = S3Signer.EmptyHash,
        Dictionary<string, string>? extra = null,
        HttpCompletionOption opt = HttpCompletionOption.ResponseContentRead)
    {
        var http = _http ?? throw new InvalidOperationException("Not connected");
        // Keys from a role, a process or SSO run out; they are fetched again shortly before.
        if (_keys?.ExpiresUtc is { } exp && exp < DateTime.UtcNow.AddMinutes(2)) _keys = Keys(ct);
        var keys = _keys ?? throw new InvalidOperationException("Not connected");

        var path = "/" + (bucket.Length == 0 ? "" : S3Signer.Encode(bucket, false) + (key.Length == 0 ? "" : "/" + S3Signer.Encode(key, true)));
        // The query sent is the canonical one that is signed, character for character.
        var q = S3Signer.CanonicalQuery(query);
        var now = DateTime.UtcNow;
        var headers = new Dictionary<string, string>
        {
            ["host"] = HostHeader,
            ["x-amz-date"] = now.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture),
            ["x-amz-content-sha256"] = payloadHash,
        };
        if (keys.Token is not null) headers["x-amz-security-token"] = keys.Token;
        if (extra != null) foreach (var (k, v) in extra) headers[k] = v;
        var auth = S3Signer.Authorization(method.Method, path, q, headers, payloadHash, keys.AccessKey, keys.Secret, _region, now);

        using var req = new HttpRequestMessage(method, Scheme + "://" + HostHeader + path + (q.Length > 0 ? "?" + q : "")) { Content = content };
        // host is signed but not added here, because HttpClient sets Host from the URI.
        foreach (var (name, value) in headers)
            if (name != "host") req.Headers.TryAddWithoutValidation(name, value);
        req.Headers.TryAddWithoutValidation("Authorization", auth);
        return http.Send(req, opt, ct);
    }

    /// <summary>The Code of an S3 error answer, or null where the body holds none.</summary>
    private static string? ErrorCode(HttpResponseMessage r) => XmlValue(r, "Code");

    private static string? XmlValue(HttpResponseMessage r, string name)
    {
        try
        {
            return Xml(r.Content.ReadAsStringAsync().GetAwaiter().GetResult())
                .Descendants().FirstOrDefault(x => x.Name.LocalName == name)?.Value;
        }
        catch (XmlException) { return null; }
    }

    private static XDocument Xml(string text)
    {
        using var reader = XmlReader.Create(new StringReader(text),
            new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
        return XDocument.Load(reader);
    }

    private static void EnsureOk(HttpResponseMessage r, string what)
    {
        if (r.IsSuccessStatusCode) return;
        // S3 says what went wrong in the body: "SignatureDoesNotMatch", "NoSuchBucket", a
        // redirect to the bucket's own region.
        var msg = $"{what}: {(int)r.StatusCode} {XmlValue(r, "Message") ?? r.ReasonPhrase}";
        if (r.StatusCode == HttpStatusCode.NotFound) throw new FileNotFoundException(msg);
        if (r.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) throw new UnauthorizedAccessException(msg);
        throw new IOException(msg);
    }

    public IReadOnlyList<RemoteEntry> List(string path, CancellationToken ct)
    {
        var (bucket, key) = Split(path);
        var items = new List<RemoteEntry>();
        if (bucket.Length == 0)
        {
            using var r = Send(HttpMethod.Get, "", "", [], ct);
            EnsureOk(r, "List buckets");
            foreach (var b in Xml(r.Content.ReadAsStringAsync(ct).GetAwaiter().GetResult()).Descendants().Where(x => x.Name.LocalName == "Bucket"))
                items.Add(new RemoteEntry(Value(b, "Name") ?? "", true, 0, Time(Value(b, "CreationDate")), false));
            return items;
        }
        // The trailing slash stops "doc" from also matching "docs".
        var prefix = key.Length == 0 ? "" : key + "/";
        foreach (var (name, isDir, size, modified) in Walk(bucket, prefix, "/", ct))
        {
            var rest = name[prefix.Length..].TrimEnd('/');
            // The folder's own marker object is not an entry inside it.
            if (rest.Length > 0) items.Add(new RemoteEntry(rest, isDir, size, modified, false));
        }
        return items;
    }

    /// <summary>
    /// Every key under a prefix, page by page (ListObjectsV2). With a delimiter, the names one
    /// level down come back as folders instead of the keys below them.
    /// </summary>
    private IEnumerable<(string Key, bool IsDir, long Size, DateTime Modified)> Walk(
        string bucket, string prefix, string? delimiter, CancellationToken ct)
    {
        string? token = null;
        do
        {
            var q = new List<KeyValuePair<string, string>> { new("list-type", "2"), new("prefix", prefix) };
            if (delimiter != null) q.Add(new("delimiter", delimiter));
            if (token != null) q.Add(new("continuation-token", token));
            XDocument doc;
            using (var r = Send(HttpMethod.Get, bucket, "", q, ct))
            {
                EnsureOk(r, "List " + bucket + "/" + prefix);
                doc = Xml(r.Content.ReadAsStringAsync(ct).GetAwaiter().GetResult());
            }
            foreach (var e in doc.Root?.Elements() ?? [])
            {
                if (e.Name.LocalName == "CommonPrefixes" && Value(e, "Prefix") is { } p)
                    yield return (p, true, 0, DateTime.MinValue);
                else if (e.Name.LocalName == "Contents" && Value(e, "Key") is { } k)
                    yield return (k, k.EndsWith('/'),
                        long.TryParse(Value(e, "Size"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0,
                        Time(Value(e, "LastModified")));
            }
            token = Value(doc.Root, "IsTruncated") == "true" ? Value(doc.Root, "NextContinuationToken") : null;
        } while (token != null);
    }

    private static string? Value(XElement? e, string name)
        => e?.Elements().FirstOrDefault(x => x.Name.LocalName == name)?.Value;

    /// <summary>S3 times are ISO 8601 in UTC. A missing or unreadable one gives MinValue.</summary>
    private static DateTime Time(string? text)
        => DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d)
            ? d : DateTime.MinValue;

    public void Download(string remotePath, string localFile, Action<long>? progress, CancellationToken ct)
    {
        var (bucket, key) = Split(remotePath);
        using var r = Send(HttpMethod.Get, bucket, key, [], ct, opt: HttpCompletionOption.ResponseHeadersRead);
        EnsureOk(r, "Download " + remotePath);
        HttpBodies.Save(r, localFile, progress, ct);
    }

    public void Upload(string localFile, string remotePath, Action<long>? progress, CancellationToken ct)
    {
        var (bucket, key) = Split(remotePath);
        // A path that names only a bucket has no key to write to.
        if (key.Length == 0) throw new IOException("Files go inside a bucket: open a bucket first.");
        long length = new FileInfo(localFile).Length;
        if (length > MultipartThreshold) { UploadMultipart(localFile, length, bucket, key, progress, ct); return; }
        using var r = Send(HttpMethod.Put, bucket, key, [], ct,
            HttpBodies.FromFile(localFile, 0, length, progress, ct), Sha256(localFile, 0, length, ct));
        EnsureOk(r, "Upload " + Path.GetFileName(localFile));
    }

    /// <summary>
    /// Start, parts, complete. A failure part-way aborts the upload, because the parts already
    /// sent are stored, and billed, until it is.
    /// </summary>
    private void UploadMultipart(string localFile, long length, string bucket, string key, Action<long>? progress, CancellationToken ct)
    {
        string uploadId;
        using (var start = Send(HttpMethod.Post, bucket, key, [new("uploads", "")], ct))
        {
            EnsureOk(start, "Upload " + Path.GetFileName(localFile));
            uploadId = XmlValue(start, "UploadId") ?? throw new IOException("The server gave no upload id.");
        }
        try
        {
            // Parts grow past PartSize where that would need more than S3's 10,000.
            long partSize = Math.Max(PartSize, (length + MaxParts - 1) / MaxParts);
            var done = new XElement("CompleteMultipartUpload");
            for (int part = 1; (part - 1) * partSize < length; part++)
            {
                long offset = (part - 1) * partSize, size = Math.Min(partSize, length - offset);
                using var r = Send(HttpMethod.Put, bucket, key,
                    [new("partNumber", part.ToString(CultureInfo.InvariantCulture)), new("uploadId", uploadId)], ct,
                    HttpBodies.FromFile(localFile, offset, size, p => progress?.Invoke(offset + p), ct),
                    Sha256(localFile, offset, size, ct));
                EnsureOk(r, $"Upload part {part} of {Path.GetFileName(localFile)}");
                done.Add(new XElement("Part", new XElement("PartNumber", part),
                    new XElement("ETag", r.Headers.ETag?.Tag ?? "")));
            }
            var body = Encoding.UTF8.GetBytes(done.ToString(SaveOptions.DisableFormatting));
            using var finish = Send(HttpMethod.Post, bucket, key, [new("uploadId", uploadId)], ct,
                new ByteArrayContent(body), S3Signer.Hex(SHA256.HashData(body)));
            EnsureOk(finish, "Finish upload " + Path.GetFileName(localFile));
            // A completion can fail after its 200 has been sent; the error is then in the body.
            if (XmlValue(finish, "Code") is { } code) throw new IOException($"Finish upload {Path.GetFileName(localFile)}: {code}");
        }
        catch
        {
            try { using var abort = Send(HttpMethod.Delete, bucket, key, [new("uploadId", uploadId)], CancellationToken.None); }
            catch (Exception ex) when (ex is IOException or HttpRequestException) { }
            throw;
        }
    }

    /// <summary>The body's hash, which SigV4 signs along with the request.</summary>
    private static string Sha256(string file, long offset, long length, CancellationToken ct)
    {
        using var fs = File.OpenRead(file);
        fs.Position = offset;
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buf = new byte[256 * 1024];
        for (long left = length; left > 0;)
        {
            ct.ThrowIfCancellationRequested();
            int n = fs.Read(buf, 0, (int)Math.Min(buf.Length, left));
            if (n == 0) break;
            sha.AppendData(buf, 0, n);
            left -= n;
        }
        return S3Signer.Hex(sha.GetHashAndReset());
    }

    public bool Exists(string remotePath)
    {
        var (bucket, key) = Split(remotePath);
        if (bucket.Length == 0) return true;
        using (var r = Send(HttpMethod.Head, bucket, key, [], CancellationToken.None))
            if (r.IsSuccessStatusCode || key.Length == 0) return r.IsSuccessStatusCode;
        // No such object, but it may still be a folder: a prefix with keys under it.
        return Walk(bucket, key + "/", "/", CancellationToken.None).Any();
    }

    public void CreateDirectory(string remotePath)
    {
        var (bucket, key) = Split(remotePath);
        if (bucket.Length == 0) throw new IOException("Give a name");
        if (key.Length == 0)
        {
            // us-east-1 is the one region that takes no location in the request.
            var body = _region == "us-east-1" ? [] : Encoding.UTF8.GetBytes(
                new XElement(XNamespace.Get("http://s3.amazonaws.com/doc/2006-03-01/") + "CreateBucketConfiguration",
                    new XElement(XNamespace.Get("http://s3.amazonaws.com/doc/2006-03-01/") + "LocationConstraint", _region))
                .ToString(SaveOptions.DisableFormatting));
            using var r = Send(HttpMethod.Put, bucket, "", [], CancellationToken.None,
                new ByteArrayContent(body), S3Signer.Hex(SHA256.HashData(body)));
            EnsureOk(r, "Create bucket " + bucket);
            return;
        }
        // The empty object named with a trailing slash is the folder marker the S3 consoles
        // make, so an empty folder still lists.
        using var m = Send(HttpMethod.Put, bucket, key + "/", [], CancellationToken.None, new ByteArrayContent([]));
        EnsureOk(m, "New folder " + key);
    }

    public void DeleteFile(string remotePath)
    {
        var (bucket, key) = Split(remotePath);
        using var r = Send(HttpMethod.Delete, bucket, key, [], CancellationToken.None);
        EnsureOk(r, "Delete " + key);
    }

    public void DeleteDirectory(string remotePath)
    {
        var (bucket, key) = Split(remotePath);
        // Everything under the prefix goes first, marker included, because S3 will not delete a
        // bucket that still holds keys.
        foreach (var (name, _, _, _) in Walk(bucket, key.Length == 0 ? "" : key + "/", null, CancellationToken.None).ToList())
        {
            using var r = Send(HttpMethod.Delete, bucket, name, [], CancellationToken.None);
            EnsureOk(r, "Delete " + name);
        }
        if (key.Length > 0) return;
        using var b = Send(HttpMethod.Delete, bucket, "", [], CancellationToken.None);
        EnsureOk(b, "Delete bucket " + bucket);
    }

    /// <summary>
    /// S3 has no rename: each key is copied on the server, and the sources are deleted only once
    /// every copy has landed.
    /// </summary>
    public void Rename(string from, string to)
    {
        var (fromBucket, fromKey) = Split(from);
        var (toBucket, toKey) = Split(to);
        if (fromKey.Length == 0 || toKey.Length == 0) throw new IOException("Buckets can't be renamed.");
        bool isFile;
        using (var probe = Send(HttpMethod.Head, fromBucket, fromKey, [], CancellationToken.None)) isFile = probe.IsSuccessStatusCode;
        var pairs = isFile
            ? [(fromKey, toKey)]
            : Walk(fromBucket, fromKey + "/", null, CancellationToken.None)
                .Select(e => (e.Key, toKey + "/" + e.Key[(fromKey.Length + 1)..])).ToList();
        if (pairs.Count == 0) throw new FileNotFoundException("Rename: " + from + " is not there.");
        foreach (var (src, dst) in pairs)
        {
            using var r = Send(HttpMethod.Put, toBucket, dst, [], CancellationToken.None, new ByteArrayContent([]),
                extra: new() { ["x-amz-copy-source"] = "/" + S3Signer.Encode(fromBucket, false) + "/" + S3Signer.Encode(src, true) });
            EnsureOk(r, "Copy " + src);
            // A copy can fail after its 200 has been sent; the error is then in the body.
            if (XmlValue(r, "Code") is { } code) throw new IOException($"Copy {src}: {code}");
        }
        foreach (var (src, _) in pairs)
        {
            using var r = Send(HttpMethod.Delete, fromBucket, src, [], CancellationToken.None);
            EnsureOk(r, "Delete " + src);
        }
    }

    public void Dispose()
    {
        _http?.Dispose();
        // Cleared so IsConnected reads false after disposal.
        _http = null;
    }
}
