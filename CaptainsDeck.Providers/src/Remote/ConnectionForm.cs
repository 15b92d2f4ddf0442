/*
 * Turns the connection form's field values into one address string and a stored address back into
 * field values, so that a saved connection reopens in the form as it was entered. Build reads the
 * fields through V, chooses a branch by the "kind" label and gives back either an address or null
 * with a message; ProblemField maps each such message to the field it concerns. Parse goes the
 * other way, splitting by scheme and filling the field keys that Build reads. S3Providers and
 * RackspaceRegions are shared by both directions, so their labels and order must stay in step with
 * the code that matches them.
 */
using System.Globalization;

namespace CaptainsDeck.Providers.Remote;

/// <summary>
/// The connection form's logic, separated from its controls: the protocol list and the two conversions that make it worth
/// having — a finished address from the form's fields, and the form's fields from a stored address. Passwords stay out of
/// these addresses: the caller keeps the secret beside the address.
/// </summary>
public static class ConnectionForm
{
    /// <summary>
    /// Each label is both the picklist text and the "kind" value that Build switches on and Parse
    /// writes back, so the form must pass the label exactly as it is.
    /// </summary>
    public const string Sftp = "SFTP";
    public const string Ftp = "FTP";
    public const string Ftps = "FTPS (FTP over TLS)";
    public const string WebDav = "WebDAV";
    public const string S3 = "S3 and compatible";
    public const string Swift = "OpenStack Swift";
    public const string Rackspace = "Rackspace Cloud Files";
    public const string Smb = "Windows share (SMB)";
    public const string Nfs = "NFS export";
    /// <summary>
    /// A picklist entry for "s3profile" that Build treats like a blank profile, so the typed access
    /// key is used instead.
    /// </summary>
    public const string NoProfile = "(none: type the keys)";

    /// <summary>The protocols, in the order the picklist shows them.</summary>
    public static readonly string[] Kinds =
    [
        Sftp, Ftp, Ftps, WebDav, S3, Swift, Rackspace, Smb, Nfs,
    ];

    /// <summary>
    /// A missing key and a blank value both come back as "", and values are trimmed, so callers
    /// only need to test Length == 0.
    /// </summary>
    private static string V(IReadOnlyDictionary<string, string> v, string key) =>
        v.TryGetValue(key, out string? s) ? s.Trim() : "";

    /// <summary>
    /// User parts are escaped so that a '@' or ':' in a user name or key cannot break up the host
    /// part of the address.
    /// </summary>
    private static string Esc(string s) => Uri.EscapeDataString(s);

    /// A folder on the other side, as an absolute remote path ("" = the login folder).
    private static string Folder(string path) =>
        path.Trim().Replace('\\', '/') is var f && f.Length > 0 && f != "/" ? RemoteEndpoint.Normalize(f) : "";

    /// <summary>The form field a problem message from Build is about, or null when it names none.</summary>
    public static string? ProblemField(string problem) => problem == null ? null
        : problem.StartsWith("The port", StringComparison.Ordinal) ? "port"
        : problem.Contains("WebDAV address", StringComparison.Ordinal) ? "url"
        : problem.Contains("server's name or address", StringComparison.Ordinal) || problem.Contains("address of the Swift", StringComparison.Ordinal) ? "host"
        : problem.Contains("user name", StringComparison.Ordinal) ? "user"
        : problem.Contains("access key", StringComparison.Ordinal) ? "accesskey"
        : problem.Contains("endpoint", StringComparison.Ordinal) ? "endpoint"
        : problem.Contains("share's name", StringComparison.Ordinal) || problem.Contains("exported folder", StringComparison.Ordinal) ? "path" : null;

    /// A port for the form: blank is the protocol's usual port, a number that is not one says why.
    private static bool Port(string text, int fallback, out int port, out string? problem)
    {
        // Blank text keeps the fallback; the text has already been trimmed by V, so spaces count
        // as blank.
        problem = null;
        port = fallback;
        // For example, "" gives 22 for SFTP, "2222" gives 2222, and "0", "70000" or "22a" fail; on
        // failure the out port is meaningless, because Build checks the return value first.
        if (text.Length > 0 && (!int.TryParse(text, out port) || port is <= 0 or > 65535))
        {
            problem = "The port is a number from 1 to 65535.";
            return false;
        }
        return true;
    }

    /// "endpoint or host" without its scheme and path, lower-cased; the scheme defaults to https.
    private static string HostPart(string text, out string scheme)
    {
        string e = text.Trim();
        scheme = "https";
        int s = e.IndexOf("://", StringComparison.Ordinal);
        // Testing s > 0 rather than s >= 0 means text that starts with "://" is not given an empty
        // scheme.
        if (s > 0)
        {
            scheme = e[..s].ToLowerInvariant();
            e = e[(s + 3)..];
        }
        int slash = e.IndexOf('/');
        return (slash >= 0 ? e[..slash] : e).ToLowerInvariant();
    }

    /// <summary>
    /// The form's field values as an address, or null with a plain reason in "problem". "sshConfigUser" is asked for the
    /// user name SFTP leaves blank.
    /// </summary>
    public static string? Build(IReadOnlyDictionary<string, string> v, out string? problem,
                                Func<string, string?>? sshConfigUser = null)
    {
        problem = null;
        string kind = V(v, "kind"), host = V(v, "host"), user = V(v, "user");
        switch (kind)
        {
            case Sftp:
                if (host.Length == 0) { problem = "Give the server's name or address."; return null; }
                // A blank SFTP user is taken from the callback for this host; with no callback, or
                // a null answer, it stays blank and is reported.
                user = user.Length > 0 ? user : sshConfigUser?.Invoke(host) ?? "";
                if (user.Length == 0) { problem = "Give a user name."; return null; }
                return Port(V(v, "port"), 22, out int port, out problem)
                    ? $"sftp://{Esc(user)}@{host.ToLowerInvariant()}{(port == 22 ? "" : ":" + port)}{Folder(V(v, "path"))}"
                    : null;

            case Ftp or Ftps:
                if (host.Length == 0) { problem = "Give the server's name or address."; return null; }
                string scheme = kind == Ftp ? "ftp" : "ftps";
                // A ticked anonymous box or a blank user both store "anonymous", which Parse turns
                // back into the ticked box.
                user = V(v, "anon") == "on" || user.Length == 0 ? "anonymous" : user;
                return Port(V(v, "port"), RemoteEndpoint.DefaultPort(scheme), out int ftpPort, out problem)
                    ? $"{scheme}://{Esc(user)}@{host.ToLowerInvariant()}{(ftpPort == RemoteEndpoint.DefaultPort(scheme) ? "" : ":" + ftpPort)}{Folder(V(v, "path"))}"
                    : null;

            case WebDav:
                string url = V(v, "url");
                if (url.Length == 0) { problem = "Give the WebDAV address, e.g. https://cloud.example.com/remote.php/dav/files/me"; return null; }
                if (!url.Contains("://", StringComparison.Ordinal)) url = "https://" + url;
                if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? dav) || dav.Scheme is not ("http" or "https"))
                { problem = "The WebDAV address starts with https:// (or http://)."; return null; }
                // The http or https choice is kept only in the scheme name, and the port is
                // written only when it is not the default for that URL.
                string dscheme = dav.Scheme == "https" ? "webdavs" : "webdav";
                string dport = dav.IsDefaultPort ? "" : $":{dav.Port}";
                // The path is unescaped before Folder, so "%20" in the typed URL becomes a space
                // in the stored folder.
                return $"{dscheme}://{(user.Length > 0 ? Esc(user) + "@" : "")}{dav.Host.ToLowerInvariant()}{dport}{Folder(Uri.UnescapeDataString(dav.AbsolutePath))}";
            case S3:
                string s3profile = V(v, "s3profile");
                // A chosen profile travels as "profile:" plus its name in the user part, which
                // Parse recognises and puts back into "s3profile".
                string s3key = s3profile.Length > 0 && s3profile != NoProfile ? "profile:" + s3profile : V(v, "accesskey");
                if (s3key.Length == 0) { problem = "Give the access key ID (or pick an AWS profile)."; return null; }
                string provider = V(v, "s3provider");
                string s3Host, s3Scheme = "s3";
                if (provider.Length == 0 || provider == S3Providers[0].Item1) // Amazon S3
                {
                    string s3Region = V(v, "region").ToLowerInvariant();
                    // A blank region or us-east-1 gives "s3.amazonaws.com"; "EU-West-1" gives
                    // "s3.eu-west-1.amazonaws.com".
                    s3Host = s3Region is "" or "us-east-1" ? "s3.amazonaws.com" : "s3." + s3Region + ".amazonaws.com";
                }
                else // S3-compatible service.
                {
                    string ep = V(v, "endpoint");
                    // The "ACCOUNT-ID" test catches the Cloudflare R2 template from S3Providers
                    // when it is left unfilled.
                    if (ep.Length == 0 || ep.Contains("ACCOUNT-ID", StringComparison.Ordinal)) { problem = "Give the endpoint (the service shows it with your bucket or keys)."; return null; }
                    s3Host = HostPart(ep, out string epScheme);
                    // Only an http endpoint changes the scheme; an https endpoint, or one without
                    // a scheme, stays "s3".
                    if (epScheme == "http") s3Scheme = "s3+http";
                }
                return $"{s3Scheme}://{Esc(s3key)}@{s3Host}{Folder(V(v, "path"))}";

            case Smb:
                // "\\server\share" as typed is kept; a stray "smb://" address is turned into the same shape.
                string smbHost = host.TrimStart('\\', '/');
                if (smbHost.StartsWith("smb:", StringComparison.OrdinalIgnoreCase)) smbHost = smbHost[4..].TrimStart('/');
                string smbPath = V(v, "path").Trim('\\', '/').Replace('/', '\\');
                if (smbHost.Contains('\\') || smbHost.Contains('/'))
                {
                    string[] parts = smbHost.Replace('/', '\\').Split('\\', 2);
                    smbHost = parts[0];
                    // A share that was typed inside the host field is used only when the path
                    // field is empty; "server\" with nothing after it gives an empty share and the
                    // share-name message.
                    if (smbPath.Length == 0) smbPath = parts[1];
                }
                if (smbHost.Length == 0) { problem = "Give the server's name or address."; return null; }
                if (smbPath.Length == 0) { problem = "Give the share's name (\\\\server\\share)."; return null; }
                // SMB is stored as a UNC path, not a URL, which is why Parse checks for a leading
                // "\\" first.
                return @"\\" + smbHost + @"\" + smbPath;
            case Nfs:
                if (host.Length == 0) { problem = "Give the server's name or address."; return null; }
                string nfsPath = Folder(V(v, "path"));
                // Folder turns both "" and "/" into "", so the whole export root cannot be given.
                if (nfsPath.Length == 0) { problem = "Give the exported folder, e.g. /exports/data."; return null; }
                return "nfs://" + host.ToLowerInvariant() + nfsPath;

            // OpenStack Swift: same shape as S3 (user + [account:], host, folder), "swift+http" for http.
            case Swift:
                if (host.Length == 0) { problem = "Give the address of the Swift server (its auth URL's host)."; return null; }
                string account = V(v, "account");
                if (user.Length == 0) { problem = "Give the user name."; return null; }
                string sHost = HostPart(host, out string sScheme);
                // Account and user are joined with ':' before escaping, and Parse splits them
                // again at the first ':'.
                return $"{(sScheme == "http" ? "swift+http" : "swift")}://{Esc(account.Length > 0 ? account + ":" + user : user)}@{sHost}{Folder(V(v, "path"))}";

            case Rackspace:
                if (user.Length == 0) { problem = "Give your Rackspace user name."; return null; }
                string region = V(v, "rsregion");
                // Only the first three letters of the picklist entry are kept, so "LON (London)"
                // gives "lon"; anything shorter than three characters falls back to DFW.
                region = (region.Length >= 3 ? region[..3] : "DFW").ToLowerInvariant();
                return $"rackspace://{Esc(user)}@{region}{Folder(V(v, "path"))}";

            default:
                problem = "Choose the kind of server.";
                return null;
        }
    }

    /// <summary>
    /// A stored address's fields for the form (the inverse of Build). FTP's anonymous login is the address's user name
    /// "anonymous", so a saved one reopens with the anonymous box ticked.
    /// </summary>
    public static Dictionary<string, string> Parse(string address)
    {
        // An address that matches no branch comes back with only this default kind.
        var f = new Dictionary<string, string> { ["kind"] = Sftp };
        string a = address.Trim();
        if (a.StartsWith(@"\\", StringComparison.Ordinal) || a.StartsWith("smb://", StringComparison.OrdinalIgnoreCase))
        { // \\server\share or smb://server/share.
            string[] p = (a.StartsWith(@"\\", StringComparison.Ordinal) ? a[2..] : a[6..].Replace('/', '\\'))
                .Split('\\', 2, StringSplitOptions.RemoveEmptyEntries);
            f["kind"] = Smb; f["host"] = p.Length > 0 ? p[0] : ""; f["path"] = p.Length > 1 ? p[1].TrimEnd('\\') : "";
            return f;
        }
        if (a.StartsWith("nfs://", StringComparison.OrdinalIgnoreCase)) // nfs://server/folder
        {
            string rest = a[6..]; int slash = rest.IndexOf('/');
            f["kind"] = Nfs; f["host"] = slash < 0 ? rest : rest[..slash]; f["path"] = slash < 0 ? "" : rest[slash..];
            return f;
        }
        if (a.StartsWith("ssh://", StringComparison.OrdinalIgnoreCase)) a = "sftp://" + a[6..];
        if (!RemoteEndpoint.TryParse(a, out RemoteEndpoint? ep, out string remotePath))
        {
            return f;
        }
        // The root folder is shown blank, the same way Build's Folder stores a blank or "/"
        // folder.
        string folder = remotePath == "/" ? "" : remotePath;
        // The port as the form shows it: blank for the scheme's usual port.
        string PortText(int p) => p == RemoteEndpoint.DefaultPort(ep.Scheme) ? "" : p.ToString(CultureInfo.InvariantCulture);
        // Used where a port has to go back into a URL-style field rather than the separate port
        // field.
        string PortSuffix() => PortText(ep.Port).Length > 0 ? ":" + ep.Port : "";
        switch (ep.Scheme)
        {
            case "sftp":
                f["host"] = ep.Host; f["port"] = PortText(ep.Port); f["user"] = ep.User; f["path"] = folder;
                break;
            case "ftp" or "ftps":
                f["kind"] = ep.Scheme == "ftp" ? Ftp : Ftps;
                f["host"] = ep.Host; f["port"] = PortText(ep.Port); f["path"] = folder;
                if (ep.User == "anonymous") f["anon"] = "on"; else f["user"] = ep.User;
                break;
            case "webdav" or "webdavs":
                f["kind"] = WebDav;
                f["url"] = (ep.Scheme == "webdavs" ? "https" : "http") + "://" + ep.Host + PortSuffix() + folder;
                f["user"] = ep.User;
                break;
            case "s3" or "s3+http":
                f["kind"] = S3;
                if (ep.User.StartsWith("profile:", StringComparison.Ordinal)) f["s3profile"] = ep.User[8..]; else f["accesskey"] = ep.User;
                f["path"] = folder;
                // Only an https Amazon host counts as Amazon S3; an s3+http address on
                // amazonaws.com falls through to the compatible branch with an http endpoint.
                if (ep.Host.EndsWith(".amazonaws.com", StringComparison.OrdinalIgnoreCase) && ep.Scheme == "s3")
                { f["s3provider"] = S3Providers[0].Item1; f["region"] = S3Signer.RegionFor(ep.Host); }
                else
                {
                    // The provider is guessed from the host suffix, so these labels must match
                    // those in S3Providers or the picklist shows none selected.
                    f["s3provider"] = ep.Host.EndsWith(".r2.cloudflarestorage.com", StringComparison.OrdinalIgnoreCase) ? "Cloudflare R2"
                        : ep.Host.Contains("backblazeb2.com", StringComparison.OrdinalIgnoreCase) ? "Backblaze B2"
                        : ep.Host.Contains("wasabisys.com", StringComparison.OrdinalIgnoreCase) ? "Wasabi"
                        : ep.Host.Contains("digitaloceanspaces.com", StringComparison.OrdinalIgnoreCase) ? "DigitalOcean Spaces" : "MinIO or other";
                    f["endpoint"] = (ep.Scheme == "s3" ? "https" : "http") + "://" + ep.Host + PortSuffix();
                }
                break;
            case "swift" or "swift+http":
                f["kind"] = Swift;
                {
                // The account is split off only when ':' is not the first character, so ":bob"
                // keeps the whole text as the user.
                int at = ep.User.IndexOf(':'); f["account"] = at > 0 ? ep.User[..at] : ""; f["user"] = at > 0 ? ep.User[(at + 1)..] : ep.User; f["host"] = (ep.Scheme == "swift+http" ? "http://" : "") + ep.Host + PortSuffix(); f["path"] = folder;
                }
                break;
            case "rackspace":
                // The host "lon" matches "LON (London)" without regard to case; a host that
                // matches no entry gives the first region.
                f["kind"] = Rackspace; f["user"] = ep.User; f["rsregion"] = RackspaceRegions.FirstOrDefault(r => r.StartsWith(ep.Host, StringComparison.OrdinalIgnoreCase)) ?? RackspaceRegions[0]; f["path"] = folder;
                break;
        }
        return f;
    }

    /// <summary>The S3-compatible services the form names: label and (where fixed) endpoint URL. Amazon S3's is the region instead.</summary>
    public static readonly (string, string)[] S3Providers =
    [
        ("Amazon S3", ""),
        ("Cloudflare R2", "https://ACCOUNT-ID.r2.cloudflarestorage.com"),
        ("Backblaze B2", "https://s3.us-west-004.backblazeb2.com"),
        ("Wasabi", "https://s3.eu-central-1.wasabisys.com"),
        ("DigitalOcean Spaces", "https://nyc3.digitaloceanspaces.com"),
        ("MinIO or other", "http://localhost:9000"),
    ];

    /// <summary>
    /// Build keeps only the first three letters of each entry and Parse matches on that prefix, so
    /// each entry must start with its three-letter region code.
    /// </summary>
    public static readonly string[] RackspaceRegions = ["DFW (Dallas)", "ORD (Chicago)", "IAD (Virginia)", "LON (London)", "SYD (Sydney)", "HKG (Hong Kong)"];
}
