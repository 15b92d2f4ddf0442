/*
 * Connects the app to servers and keeps the user's saved connections. The constructor routes
 * RemoteSessions' host-key and interactive prompts to window dialogs through AskFromWorker,
 * because connections run on worker threads. The connect dialog is a ConnectFormSpec whose
 * callbacks are Fields, Load, Placeholders and RunAsync. RunAsync builds an address from the form
 * and connects on a worker; on success it saves the connection, the password and the recent entry,
 * then navigates the active pane. Saved connections sit in the settings' SavedConnections list.
 * Passwords sit in the secret store under a key built from the endpoint's authority.
 */
using System.Diagnostics;
using CaptainsDeck.App.Controls;
using CaptainsDeck.App.Diagnostics;
using CaptainsDeck.App.Interop;
using CaptainsDeck.App.Plugins;
using CaptainsDeck.Core.Licensing;
using CaptainsDeck.Core.Settings;
using CaptainsDeck.Providers.Remote;
using Form = CaptainsDeck.Providers.Remote.ConnectionForm;

namespace CaptainsDeck.App.Operations;

/// <summary>
/// Servers: the connect dialog (Ctrl+K), opening a server address in the active pane, the saved
/// connections of the sidebar with their passwords (kept in the Windows Credential Manager, never in
/// the settings file), and the web addresses of files on a server.
/// </summary>
public sealed class ConnectController
{
    private readonly MainWindow _window;
    /// <summary>
    /// Holds server passwords under SecretName keys; store IOExceptions are logged or reported
    /// rather than ending the operation.
    /// </summary>
    private readonly ISecretStore _secrets = new CredentialSecretStore();

    /// <summary>
    /// AskFromWorker returns its second argument when it can't ask: false refuses the key, and an
    /// empty string answers the prompt.
    /// </summary>
    public ConnectController(MainWindow window)
    {
        _window = window;
        // Every connection opens through this class, on a worker thread; what the server asks on
        // the way (a key not seen before, a one-time code) is asked in the window.
        RemoteSessions.HostKeyPrompt = (ep, fingerprint, known) => AskFromWorker(async () =>
        {
            // A first-seen key gets a plain question. A changed key gets a danger dialog whose
            // default button is Cancel, so Enter refuses it.
            var r = await _window.Dialogs.ShowAsync(known is null
                ? new DialogSpec("New server", $"{ep.Host} hasn't been seen before. Its key is\n  {fingerprint}\nConnect, and remember the key?")
                    { Buttons = ["Connect", "Cancel"], CancelButton = 1 }
                : new DialogSpec("Server key changed", $"{ep.Host}'s key isn't the one it had:\n  now {fingerprint}\n  was {known}\n"
                    + "The server may have been set up again, or something may stand in between. Connect, and remember the new key?")
                    { Buttons = ["Connect", "Cancel"], DefaultButton = 1, CancelButton = 1, Danger = true });
            // Only Connect accepts the key; Cancel or any other way of closing refuses it.
            return r.Button == 0;
        }, false);
        RemoteSessions.InteractivePrompt = (host, instruction, prompt, echo) => AskFromWorker(async () =>
        {
            // The server's instruction, when non-empty, sits on its own line above the prompt. A
            // prompt that doesn't echo is masked as a password.
            var r = await _window.Dialogs.ShowAsync(new DialogSpec(host, (instruction.Length > 0 ? instruction + "\n" : "") + prompt)
            { Input = "", Password = !echo, Buttons = ["OK", "Cancel"], CancelButton = 1 });
            // Cancel answers with an empty string, the same answer the worker gets when no dialog
            // could be shown.
            return r.Button == 0 ? r.Input ?? "" : "";
        }, "");
    }

    /// <summary>
    /// This is the live list inside the settings, so edits here change the settings themselves;
    /// each edit is followed by NotifyPlacesChanged.
    /// </summary>
    private List<SavedConnection> Saved => _window.Settings.Current.SavedConnections;

    // ---- addresses ----------------------------------------------------------

    /// <summary>An address with its scheme: a bare host is FTP and a bare user@host SFTP, as
    /// RemoteEndpoint reads them; "ssh://" is SFTP.</summary>
    public static string SchemeOf(string address)
    {
        var a = address.Trim();
        if (a.StartsWith("ssh://", StringComparison.OrdinalIgnoreCase)) return "sftp://" + a[6..];
        if (a.Contains("://", StringComparison.Ordinal)) return a;
        return (a.Contains('@') ? "sftp://" : "ftp://") + a;
    }

    /// <summary>A typed text that means a server: a saved connection's name, or a server address.
    /// Null for anything else (a local path, a search).</summary>
    public string? ResolveTypedAddress(string text)
    {
        var t = text.Trim();
        if (t.Length == 0) return null;
        // A saved connection's name, in any case, wins over every other reading, so a connection
        // named like a host opens its saved address.
        if (Saved.FirstOrDefault(c => string.Equals(c.Name, t, StringComparison.OrdinalIgnoreCase)) is { } named) return named.Address;
        // A typed password ("user:secret@host") is dropped rather than kept in the path.
        if (RemoteEndpoint.CleanTypedAddress(t, out _, out _) is { } clean) return clean;
        // Last try: text with a scheme that RemoteEndpoint lists and can parse is kept as typed.
        // at > 0 rejects text starting with "://", and a local path such as C:\data has no "://"
        // at all.
        var at = t.IndexOf("://", StringComparison.Ordinal);
        return at > 0 && RemoteEndpoint.Schemes.Contains(t[..at].ToLowerInvariant()) && RemoteEndpoint.TryParse(t, out _, out _) ? t : null;
    }

    /// <summary>
    /// An exact address match comes before a case-insensitive name match, so an address equal to
    /// another connection's name still finds its own entry.
    /// </summary>
    private SavedConnection? Find(string target) =>
        Saved.FirstOrDefault(c => c.Address == target)
        ?? Saved.FirstOrDefault(c => string.Equals(c.Name, target, StringComparison.OrdinalIgnoreCase));

    // ---- passwords ----------------------------------------------------------

    private static string SecretName(RemoteEndpoint ep) => "server/" + ep.Authority;

    /// <summary>
    /// An IOException from the store is logged and treated as no saved password, so the caller goes
    /// on without one.
    /// </summary>
    private string? SavedPassword(RemoteEndpoint ep)
    {
        try { return _secrets.Get(SecretName(ep)); }
        catch (IOException e) { AppLog.Info("saved password: " + e.Message); return null; }
    }

    public bool HasSavedPassword(string target) =>
        RemoteEndpoint.TryParse(SchemeOf(target), out var ep, out _) && SavedPassword(ep) is not null;

    /// <summary>
    /// An unparseable target is ignored; a store failure opens an error dialog that isn't awaited.
    /// </summary>
    public void ForgetPassword(string target)
    {
        if (!RemoteEndpoint.TryParse(SchemeOf(target), out var ep, out _)) return;
        try
        {
            _secrets.Remove(SecretName(ep));
            _window.ActivePane.ShowHint("Forgot the saved password for " + ep.Host, important: true);
        }
        catch (IOException e) { _ = Error(e.Message); }
    }

    // ---- the connect dialog -------------------------------------------------

    /// <summary>The connect dialog, starting from <paramref name="address"/> (or its saved connection)
    /// when given; <paramref name="problem"/>, why it opens, is shown over the pane.</summary>
    public async Task ShowAsync(string? address = null, string? problem = null)
    {
        // The reason goes in the pane's status line before the dialog opens.
        if (problem is not null) _window.ActivePane.ShowHint("Couldn't connect: " + problem, important: true);
        // An address or name that Find matches starts the form from its saved connection; anything
        // else starts from the text. Load tells the two apart by type.
        object? initial = address is null ? null : (object?)Find(address) ?? address;
        // Changing the kind or the S3 service recomputes the placeholders; other changes return no
        // updates.
        var spec = new ConnectFormSpec
        {
            Title = "Connect to a server",
            Fields = Fields(),
            Saved = () => Saved.Select(c => (c.Name, (object)c)).ToList(),
            Load = Load,
            Changed = (key, values) => key == "kind" || key == "s3provider" ? Placeholders(values) : new Dictionary<string, string>(),
            Delete = async detail =>
            {
                if (detail is not SavedConnection c) return false;
                await RemoveAsync(c);
                return true;
            },
            CanDelete = detail => detail is SavedConnection,
            Run = RunAsync,
            Initial = initial,
        };
        await _window.Dialogs.ShowConnectAsync(spec);
    }

    /// <summary>
    /// Some keys repeat ("password", "path") under different labels, but their Kinds don't overlap,
    /// so a server type shows at most one field per key.
    /// </summary>
    private static IReadOnlyList<ConnectFieldDef> Fields()
    {
        // Kinds that log in with a user name; with S3 added, these are also the kinds offered
        // "Remember the password".
        string[] login = [Form.Sftp, Form.Ftp, Form.Ftps, Form.WebDav, Form.Swift, Form.Rackspace];
        // Kinds with a host field, including Windows shares and NFS.
        string[] hosted = [Form.Sftp, Form.Ftp, Form.Ftps, Form.Swift, Form.Smb, Form.Nfs];
        // The profile choice always starts with no profile, which is the only choice when reading
        // AWS profiles fails.
        var profiles = new List<string> { Form.NoProfile };
        try { profiles.AddRange(AwsProfiles.All().Select(p => p.Name)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { AppLog.Info("aws profiles: " + e.Message); }
        // A blank service or the first listed service counts as Amazon, which shows Region; any
        // other service shows Endpoint instead.
        static bool Amazon(IReadOnlyDictionary<string, string> v)
        {
            var provider = v.GetValueOrDefault("s3provider", "");
            return provider.Length == 0 || provider == Form.S3Providers[0].Item1;
        }
        return
        [
            new("kind", "Server type") { Type = ConnectFieldType.Choice, Options = Form.Kinds },
            new("host", "Server") { Kinds = hosted, Placeholder = "name or address" },
            new("port", "Port") { Kinds = [Form.Sftp, Form.Ftp, Form.Ftps] },
            new("url", "Address") { Kinds = [Form.WebDav], Placeholder = "https://cloud.example.com/remote.php/dav/files/me" },
            new("s3provider", "Service") { Type = ConnectFieldType.Choice, Options = Form.S3Providers.Select(p => p.Item1).ToList(), Kinds = [Form.S3] },
            new("region", "Region") { Kinds = [Form.S3], Placeholder = "us-east-1", VisibleWhen = Amazon },
            new("endpoint", "Endpoint") { Kinds = [Form.S3], VisibleWhen = v => !Amazon(v) },
            new("s3profile", "AWS profile") { Type = ConnectFieldType.Choice, Options = profiles, Kinds = [Form.S3] },
            new("accesskey", "Access key ID") { Kinds = [Form.S3], VisibleWhen = v => v.GetValueOrDefault("s3profile", "") is "" or Form.NoProfile },
            new("password", "Secret key") { Type = ConnectFieldType.Password, Kinds = [Form.S3], VisibleWhen = v => v.GetValueOrDefault("s3profile", "") is "" or Form.NoProfile },
            new("account", "Account") { Kinds = [Form.Swift], Placeholder = "blank when the user name has none" },
            new("rsregion", "Region") { Type = ConnectFieldType.Choice, Options = Form.RackspaceRegions, Kinds = [Form.Rackspace] },
            new("user", "User name") { Kinds = login },
            new("anon", "Anonymous login") { Type = ConnectFieldType.Check, Kinds = [Form.Ftp, Form.Ftps] },
            new("password", "Password") { Type = ConnectFieldType.Password, Kinds = [Form.Sftp, Form.Ftp, Form.Ftps, Form.WebDav, Form.Swift],
                Note = "Blank: a saved password, or for SFTP your keys and agent" },
            new("password", "API key") { Type = ConnectFieldType.Password, Kinds = [Form.Rackspace] },
            new("path", "Folder") { Kinds = [Form.Sftp, Form.Ftp, Form.Ftps, Form.S3, Form.Swift, Form.Rackspace], Placeholder = "blank: where the login starts" },
            new("path", "Share") { Kinds = [Form.Smb], Placeholder = "share\\folder" },
            new("path", "Exported folder") { Kinds = [Form.Nfs], Placeholder = "/exports/data" },
            new("ssh", "SSH options") { Type = ConnectFieldType.Section, Kinds = [Form.Sftp] },
            new("keyfile", "Key file") { Kinds = [Form.Sftp], Section = "ssh", Placeholder = "blank: your usual keys" },
            new("jump", "Jump host") { Kinds = [Form.Sftp], Section = "ssh", Placeholder = "user@bastion" },
            new("jumpkey", "Jump host key") { Kinds = [Form.Sftp], Section = "ssh" },
            new("name", "Save as") { Placeholder = "a name for the sidebar (blank: not saved)" },
            new("remember", "Remember the password") { Type = ConnectFieldType.Check, Kinds = login.Append(Form.S3).ToList() },
        ];
    }

    /// <summary>The form's values for a saved connection, a typed address, or a new form.</summary>
    private Dictionary<string, string> Load(object? detail)
    {
        // A saved address parses as stored; a typed address gets its scheme first; no detail gives
        // a blank SFTP form.
        var values = detail switch
        {
            SavedConnection c => Form.Parse(c.Address),
            string address => Form.Parse(SchemeOf(address)),
            _ => new Dictionary<string, string> { ["kind"] = Form.Sftp },
        };
        // The name and SSH options aren't part of the address, so they come from the saved record,
        // each only when set.
        if (detail is SavedConnection saved)
        {
            values["name"] = saved.Name;
            if (!string.IsNullOrEmpty(saved.KeyFile)) values["keyfile"] = saved.KeyFile;
            if (!string.IsNullOrEmpty(saved.Jump)) values["jump"] = saved.Jump;
            if (!string.IsNullOrEmpty(saved.JumpKey)) values["jumpkey"] = saved.JumpKey;
            // The password itself never enters the form. Keys starting with '?' are placeholders,
            // as Placeholders shows, so the box only says a saved one exists; leaving it blank
            // makes RunAsync use it.
            if (HasSavedPassword(saved.Address))
            {
                values["remember"] = "on";
                values["?password"] = "saved: leave blank to use it";
            }
        }
        // TryAdd keeps any value already set; only missing keys get a placeholder.
        foreach (var (k, v) in Placeholders(values)) values.TryAdd(k, v);
        return values;
    }

    /// <summary>The usual port as the port box's placeholder, and an S3 service's endpoint.</summary>
    private static Dictionary<string, string> Placeholders(IReadOnlyDictionary<string, string> v)
    {
        var kind = v.GetValueOrDefault("kind", "");
        // Only SFTP and FTPS map to their own scheme; every other kind gets FTP's default port,
        // which shows only for the kinds with a port box.
        var scheme = kind switch { Form.Sftp => "sftp", Form.Ftps => "ftps", _ => "ftp" };
        var result = new Dictionary<string, string> { ["?port"] = RemoteEndpoint.DefaultPort(scheme).ToString() };
        // The endpoint placeholder appears only for an S3 service whose listed endpoint isn't
        // empty.
        if (kind == Form.S3 && Form.S3Providers.FirstOrDefault(p => p.Item1 == v.GetValueOrDefault("s3provider", "")) is { Item2.Length: > 0 } service)
            result["?endpoint"] = service.Item2;
        return result;
    }

    /// <summary>Connect or Test from the dialog; true closes it.</summary>
    private async Task<bool> RunAsync(IReadOnlyDictionary<string, string> values, bool test, Action<string, ConnectStatus> status, CancellationToken ct)
    {
        // Build returns null with a reason when the form is incomplete. The lookup lets it read a
        // host's User value from the SSH configuration.
        var address = Form.Build(values, out var problem, host => SshKeys.ConfigValue(host, "User"));
        if (address is null)
        {
            status(problem ?? "Something is missing.", ConnectStatus.Error);
            return false;
        }
        var name = values.GetValueOrDefault("name", "").Trim();
        // A Windows share or an NFS export is a folder of this PC's, reached by its UNC path.
        if (!address.Contains("://", StringComparison.Ordinal) || address.StartsWith("nfs://", StringComparison.OrdinalIgnoreCase))
        {
            var unc = LocalPathOf(address);
            status("Looking for " + unc + "…", ConnectStatus.Info);
            // The check runs on a worker because finding a share over the network can take a
            // while; the token only stops it from starting.
            if (!await Task.Run(() => Directory.Exists(unc), ct))
            {
                status(unc + " can't be reached (is the server on, and the share's name right?).", ConnectStatus.Error);
                return false;
            }
            // Test and every failure return false, which keeps the dialog open to show the status;
            // only a completed Connect returns true.
            if (test) { status("Found " + unc + ".", ConnectStatus.Ok); return false; }
            if (name.Length > 0) Save(name, address, values);
            await _window.ActivePane.NavigateAsync(unc);
            return true;
        }

        if (!RemoteEndpoint.TryParse(address, out var ep, out var folder))
        {
            status("That address can't be used.", ConnectStatus.Error);
            return false;
        }
        // Shares and NFS exports above are this PC's folders; a server connection is Pro.
        if (!_window.License.Require(ProFeature.Servers))
        {
            status(ProFeatures.Name(ProFeature.Servers) + ": part of Captain's Deck Pro.", ConnectStatus.Error);
            return false;
        }
        // A typed password is used as typed. A blank box falls back to the saved one, which may be
        // null, leaving login to keys or the agent.
        var typed = values.GetValueOrDefault("password", "");
        var password = typed.Length > 0 ? typed : SavedPassword(ep);
        // SFTP options are set for the authority before Connect runs; other schemes get none.
        ApplySftpOptions(ep, values.GetValueOrDefault("keyfile", ""), values.GetValueOrDefault("jump", ""), values.GetValueOrDefault("jumpkey", ""));
        // A test leaves a working session of the same server alone: connecting would replace it.
        if (test && RemoteSessions.Get(ep.Authority) is { IsConnected: true })
        {
            status("Connected already: " + ep.Host + " is open in a pane.", ConnectStatus.Ok);
            return false;
        }
        status("Connecting to " + ep.Host + "…", ConnectStatus.Info);
        int count;
        try
        {
            // Connecting and listing run on a worker so that the host-key and interactive prompts
            // can reach the UI thread, since AskFromWorker gives up when called there. Listing the
            // folder proves the login works and gives Test its count.
            count = await Task.Run(() => RemoteSessions.Connect(ep, password, ct).List(folder, ct).Count, ct);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // Cancellation is rethrown above for the dialog to handle. Other failures are logged
            // and shown, preferring the session's own refusal text over the exception message.
            AppLog.Info($"connect {ep.Authority}: {e.GetType().Name} {e.Message}");
            status(RemoteSessions.LastRefusal ?? e.Message, ConnectStatus.Error);
            return false;
        }
        if (test)
        {
            // Example: 1234 shows as "1,234 items" with the culture's group separator, and exactly
            // one shows "1 item".
            status($"Connected: {count:#,0} item{(count == 1 ? "" : "s")} in {folder}.", ConnectStatus.Ok);
            return false;
        }
        if (name.Length > 0) Save(name, address, values);
        // The password is stored only when Remember is ticked and one was typed; a blank box that
        // reused the saved password leaves the store alone.
        if (values.GetValueOrDefault("remember", "") == "on" && typed.Length > 0)
        {
            try { _secrets.Set(SecretName(ep), typed); }
            catch (IOException e) { AppLog.Info("saving the password: " + e.Message); }
        }
        Remember(address);
        await _window.ActivePane.NavigateAsync(ep.PathFor(folder));
        return true;
    }

    /// <summary>Adds the connection to the sidebar, or updates the one of that name.</summary>
    private void Save(string name, string address, IReadOnlyDictionary<string, string> values)
    {
        // Names match in any case. An existing record is copied with `with`, keeping its group,
        // colour, note, local folder and web address; the new name's casing replaces the old.
        var at = Saved.FindIndex(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        var old = at >= 0 ? Saved[at] : new SavedConnection(name, address);
        var next = old with
        {
            Name = name, Address = address,
            KeyFile = values.GetValueOrDefault("keyfile", "").Trim(),
            Jump = values.GetValueOrDefault("jump", "").Trim(),
            JumpKey = values.GetValueOrDefault("jumpkey", "").Trim(),
        };
        if (at >= 0) Saved[at] = next; else Saved.Add(next);
        _window.Settings.NotifyPlacesChanged();
    }

    /// <summary>
    /// Moves the address to the front without duplicates and cuts the list to MaxRecent. Example
    /// with a limit of 3: [b, a, c] plus a gives [a, b, c]; then d gives [d, a, b].
    /// </summary>
    private void Remember(string address)
    {
        var recent = _window.Settings.Current.RecentServers;
        recent.Remove(address);
        recent.Insert(0, address);
        if (recent.Count > AppSettings.MaxRecent) recent.RemoveRange(AppSettings.MaxRecent, recent.Count - AppSettings.MaxRecent);
        _window.Settings.SaveSoon();
    }

    private static void ApplySftpOptions(RemoteEndpoint ep, string keyFile, string jump, string jumpKey)
    {
        // Only SFTP takes key file and jump host options; they are trimmed before they are set.
        if (ep.Scheme == "sftp") RemoteSessions.SetSftpOptions(ep.Authority, new SftpOptions(keyFile.Trim(), jump.Trim(), jumpKey.Trim()));
    }

    /// <summary>"\\server\share" as it is; "nfs://server/export" as the NFS client's "\\server\export".</summary>
    private static string LocalPathOf(string address) =>
        address.StartsWith("nfs://", StringComparison.OrdinalIgnoreCase)
            ? @"\\" + address[6..].Replace('/', '\\').TrimEnd('\\')
            : address;

    // ---- opening addresses --------------------------------------------------

    /// <summary>Connects to <paramref name="ep"/> (with its saved password, or none) and shows
    /// <paramref name="folder"/> in the active pane. When that fails the connect dialog opens on the
    /// address, unless <paramref name="quiet"/>, which only says so.</summary>
    public async Task ConnectAndOpenAsync(RemoteEndpoint ep, string folder, bool quiet)
    {
        if (!_window.License.Require(ProFeature.Servers)) return;
        var pane = _window.ActivePane;
        // A saved connection on the same authority supplies the SFTP options, and its address is
        // where the dialog reopens after a failure.
        var saved = Saved.FirstOrDefault(c => RemoteEndpoint.TryParse(c.Address, out var s, out _) && s.Authority == ep.Authority);
        if (saved is not null) ApplySftpOptions(ep, saved.KeyFile ?? "", saved.Jump ?? "", saved.JumpKey ?? "");
        pane.ShowHint("Connecting to " + ep.Host + "…", important: true);
        try
        {
            // The connection gets at most 60 seconds; the token goes to both Connect and Task.Run.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            // The saved password is read before the worker starts; without one, Connect gets null.
            var password = SavedPassword(ep);
            await Task.Run(() => RemoteSessions.Connect(ep, password, cts.Token), cts.Token);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            AppLog.Info($"reconnect {ep.Authority}: {e.GetType().Name} {e.Message}");
            // Quiet callers get only a status-line message. Otherwise the connect dialog opens on
            // the saved address, or on the full server path, with the error as its reason.
            if (quiet) { pane.ShowHint($"Couldn't connect to {ep.Host}: {e.Message}", important: true); return; }
            await ShowAsync(saved?.Address ?? ep.PathFor(folder), e.Message);
            return;
        }
        pane.ShowHint("Connected to " + ep.Host);
        // Every tab on this server, in either pane, lists again now that it can.
        await _window.RefreshTabsOnAsync(ep.Authority);
        var path = ep.PathFor(folder);
        // When the active tab already shows the path, the refresh above relisted it, so it isn't
        // navigated again.
        if (pane.ActiveTab is not { } tab || !string.Equals(tab.Path, path, StringComparison.Ordinal)) await pane.NavigateAsync(path);
    }

    /// <summary>Opens a server address (a saved connection's, one typed, a share or an NFS export) in
    /// the active pane, connecting first when no session is open.</summary>
    public async Task OpenAddressAsync(string address)
    {
        var a = SchemeOf(address);
        if (address.StartsWith(@"\\", StringComparison.Ordinal) || address.StartsWith("nfs://", StringComparison.OrdinalIgnoreCase))
        {
            await _window.ActivePane.NavigateAsync(LocalPathOf(address));
            return;
        }
        if (!RemoteEndpoint.TryParse(a, out var ep, out var folder))
        {
            await Error($"'{address}' isn't a server address.");
            return;
        }
        // The address enters the recent list before connecting, so it stays there even when the
        // connection fails.
        Remember(address);
        // An open session is reused without connecting again.
        if (RemoteSessions.Get(ep.Authority) is { IsConnected: true }) await _window.ActivePane.NavigateAsync(ep.PathFor(folder));
        else await ConnectAndOpenAsync(ep, folder, quiet: false);
    }

    /// <summary>A saved connection's local counterpart opens in the other pane, for synced browsing.</summary>
    public async Task OpenPairedFolderAsync(string address)
    {
        // Nothing happens when no saved connection matches, it has no local folder, or that folder
        // doesn't exist.
        if (Find(address) is not { LocalFolder: { Length: > 0 } local } || !Directory.Exists(local)) return;
        await _window.InactivePane.NavigateAsync(local);
    }

    // ---- saved connections --------------------------------------------------

    public async Task RenameSavedAsync(string target)
    {
        // Only the name changes; the password is keyed by the endpoint, not the name, so it stays
        // with the connection.
        if (Find(target) is not { } c) return;
        var r = await _window.Dialogs.ShowAsync(new DialogSpec("Rename", $"New name for '{c.Name}':")
        { Input = c.Name, Buttons = ["Rename", "Cancel"], CancelButton = 1 });
        var name = r.Input?.Trim() ?? "";
        // A change of case alone goes ahead, because the duplicate check below skips this
        // connection itself.
        if (r.Button != 0 || name.Length == 0 || name == c.Name) return;
        if (Saved.Any(x => x != c && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            await Error($"A saved connection is named '{name}' already.");
            return;
        }
        // A record is replaced at its position because `with` makes a new one.
        Saved[Saved.IndexOf(c)] = c with { Name = name };
        _window.Settings.NotifyPlacesChanged();
    }

    public async Task RemoveSavedAsync(string target)
    {
        if (Find(target) is not { } c) return;
        var r = await _window.Dialogs.ShowAsync(new DialogSpec("Remove", $"Remove the saved connection '{c.Name}' and its saved password?")
        { Buttons = ["Remove", "Cancel"], CancelButton = 1 });
        if (r.Button == 0) await RemoveAsync(c);
    }

    /// <summary>
    /// Removes the record, then its password when the address parses; a store failure is only
    /// logged. The finished task suits the dialog's Delete callback.
    /// </summary>
    private Task RemoveAsync(SavedConnection c)
    {
        Saved.Remove(c);
        if (RemoteEndpoint.TryParse(SchemeOf(c.Address), out var ep, out _))
            try { _secrets.Remove(SecretName(ep)); }
            catch (IOException e) { AppLog.Info("forgetting the password: " + e.Message); }
        _window.Settings.NotifyPlacesChanged();
        return Task.CompletedTask;
    }

    /// <summary>Group, colour, note, local folder and web address of a saved connection.</summary>
    public async Task EditDetailsAsync(string target)
    {
        if (Find(target) is not { } c) return;
        var colors = string.Join(", ", SavedConnection.Colors.Select(x => x.Name));
        var r = await _window.Dialogs.ShowFormAsync(new FormSpec("Details of " + c.Name,
        [
            new FormField("group", "Group") { Value = c.Group ?? "", Placeholder = "Work, Home lab… (blank: none)" },
            new FormField("color", "Colour") { Value = string.IsNullOrEmpty(c.Color) ? "None" : c.Color, Note = colors },
            new FormField("note", "Note") { Value = c.Note ?? "" },
            new FormField("local", "Local folder") { Value = c.LocalFolder ?? "", Note = "Opens in the other pane with the connection",
                Browse = () => FilePickers.PickFolderAsync(_window) },
            new FormField("url", "Web address") { Value = c.BaseUrl ?? "", Placeholder = "https://www.example.com",
                Note = "The address of the connection's folder on the web, for Copy URL and Open URL" },
        ])
        {
            // Accepts a colour that names one of SavedConnection.Colors in any case. The First
            // lookup after the form relies on this check having passed and stores the list's own
            // spelling.
            Validate = v => SavedConnection.Colors.Any(x => x.Name.Equals(v["color"].Trim(), StringComparison.OrdinalIgnoreCase)) ? null
                : "The colour is one of " + colors + ".",
        });
        if (r is null) return;
        var color = SavedConnection.Colors.First(x => x.Name.Equals(r["color"].Trim(), StringComparison.OrdinalIgnoreCase)).Name;
        // Values are trimmed. "None" is stored as an empty colour, and quotes around a pasted
        // local folder are stripped.
        Saved[Saved.IndexOf(c)] = c with
        {
            Group = r["group"].Trim(), Color = color == "None" ? "" : color, Note = r["note"].Trim(),
            LocalFolder = r["local"].Trim().Trim('"'), BaseUrl = r["url"].Trim(),
        };
        _window.Settings.NotifyPlacesChanged();
    }

    // ---- web addresses ------------------------------------------------------

    /// <summary>The web address of the cursor item on a server whose saved connection has one; null
    /// (and a hint) otherwise.</summary>
    private string? UrlOfCursor()
    {
        var pane = _window.ActivePane;
        if (pane.ActiveTab is not { } tab || !RemoteEndpoint.TryParse(tab.Path, out var ep, out _))
        {
            pane.ShowHint("Web addresses are for files on a server");
            return null;
        }
        // The cursor item's path, or the tab's folder when the cursor is on the parent entry or
        // there is no cursor.
        var itemPath = pane.Model?.CursorItem is { IsParentEntry: false } i ? i.FullPath : tab.Path;
        // The first saved connection on the same authority that has a web address supplies it.
        var c = Saved.FirstOrDefault(s => RemoteEndpoint.TryParse(s.Address, out var sep, out _) && sep.Authority == ep.Authority && !string.IsNullOrEmpty(s.BaseUrl));
        if (c is null)
        {
            pane.ShowHint("Give the saved connection a web address first (sidebar: Edit details…)", important: true);
            return null;
        }
        // The saved address's starting folder is the part of the server the web address maps;
        // ConnectionUrl.Build returns null for a path outside it.
        RemoteEndpoint.TryParse(c.Address, out _, out var start);
        var url = ConnectionUrl.Build(c.BaseUrl, start, RemoteEndpoint.SplitPath(itemPath).Path);
        if (url is null) pane.ShowHint("That item is outside the folder the web address is for", important: true);
        return url;
    }

    public void CopyUrl()
    {
        if (UrlOfCursor() is not { } url) return;
        ShellClipboard.SetText(WinRT.Interop.WindowNative.GetWindowHandle(_window), url);
        _window.ActivePane.ShowHint("Copied " + url, important: true);
    }

    public void OpenUrl()
    {
        if (UrlOfCursor() is not { } url) return;
        // Start returns a problem text, shown in a dialog that isn't awaited, or null when it
        // started.
        if (ExternalApps.Start((url, ""), null) is { } problem) _ = Error(problem);
    }

    /// <summary>S3: a presigned link to the cursor file, for as long as asked, on the clipboard.</summary>
    public async Task ShareLinkAsync()
    {
        var pane = _window.ActivePane;
        // Needs a tab on an S3 endpoint, over HTTPS or plain HTTP, with a file under the cursor,
        // not a folder or the parent entry.
        if (pane.ActiveTab is not { } tab || !RemoteEndpoint.TryParse(tab.Path, out var ep, out _) || ep.Scheme is not ("s3" or "s3+http")
            || pane.Model?.CursorItem is not { IsParentEntry: false, IsDirectory: false } item)
        {
            pane.ShowHint("Put the cursor on a file in an S3 bucket");
            return;
        }
        var pick = await _window.Dialogs.ShowAsync(new DialogSpec("Share link",
            $"A link anyone can open to download '{item.Name}', without signing in. Valid for:")
        { Buttons = ["1 hour", "1 day", "7 days", "Cancel"], DefaultButton = 1, CancelButton = 3 });
        // Lifetimes in seconds: 3600 is one hour, 86400 one day, 604800 seven days. Cancel or
        // closing gives 0, which stops here.
        var seconds = pick.Button switch { 0 => 3600, 1 => 86400, 2 => 604800, _ => 0 };
        if (seconds == 0) return;
        AwsCredentials keys;
        try
        {
            // A user of "profile:work" resolves the AWS profile "work" on a worker; the slice
            // drops the eight characters of "profile:". Any other user is the access key, and the
            // saved password is the secret key.
            keys = ep.User.StartsWith("profile:", StringComparison.Ordinal)
                ? await Task.Run(() => AwsProfiles.Resolve(ep.User[8..], CancellationToken.None))
                : new AwsCredentials(ep.User, SavedPassword(ep) ?? "", null, null);
        }
        catch (Exception e) when (e is IOException or InvalidOperationException or HttpRequestException)
        {
            await Error("The keys couldn't be read: " + e.Message);
            return;
        }
        if (keys.Secret.Length == 0)
        {
            await Error("A link needs the secret key: connect with \"Remember the password\" ticked, then try again.");
            return;
        }
        // Example: "/photos/trip/cat.jpg" becomes "photos/trip/cat.jpg". The first segment,
        // "photos", is the bucket and the rest is the object key, each encoded with its own flag.
        var path = RemoteEndpoint.Normalize(RemoteEndpoint.SplitPath(item.FullPath).Path).TrimStart('/');
        var slash = path.IndexOf('/');
        var encoded = "/" + S3Signer.Encode(path[..slash], false) + "/" + S3Signer.Encode(path[(slash + 1)..], true);
        // The port goes into the host only when it differs from the scheme's default.
        var host = ep.Host + (ep.Port == RemoteEndpoint.DefaultPort(ep.Scheme) ? "" : ":" + ep.Port);
        // The link is signed for the scheme's protocol, a region derived from the host, and the
        // current UTC time as its start; it lasts the chosen seconds and carries a session token
        // when the keys have one.
        var url = S3Signer.Presign(ep.Scheme == "s3+http" ? "http" : "https", host, encoded, keys.AccessKey, keys.Secret,
            keys.Token ?? "", S3Signer.RegionFor(ep.Host), DateTime.UtcNow, seconds);
        ShellClipboard.SetText(WinRT.Interop.WindowNative.GetWindowHandle(_window), url);
        var valid = pick.Button switch { 0 => "1 hour", 1 => "1 day", _ => "7 days" };
        pane.ShowHint($"Copied a link to '{item.Name}' ({valid})", important: true);
    }

    /// <summary>FTP: the file-name encoding of this server (old servers send names in a code page),
    /// kept per host; the session connects again with it.</summary>
    public async Task ChooseFtpEncodingAsync()
    {
        var pane = _window.ActivePane;
        if (pane.ActiveTab is not { } tab || !RemoteEndpoint.TryParse(tab.Path, out var ep, out var folder) || ep.Scheme is not ("ftp" or "ftps"))
        {
            pane.ShowHint("Open an FTP server in this pane first");
            return;
        }
        (string Name, string Label)[] encodings =
        [
            ("", "Automatic (UTF-8 when the server offers it)"), ("utf-8", "UTF-8"), ("windows-1252", "Western (Windows-1252)"),
            ("iso-8859-1", "Western (ISO-8859-1)"), ("windows-1250", "Central European (Windows-1250)"), ("windows-1251", "Cyrillic (Windows-1251)"),
            ("koi8-r", "Cyrillic (KOI8-R)"), ("iso-8859-7", "Greek (ISO-8859-7)"), ("shift_jis", "Japanese (Shift_JIS)"),
            ("euc-kr", "Korean (EUC-KR)"), ("gb18030", "Chinese Simplified (GB18030)"), ("big5", "Chinese Traditional (Big5)"),
        ];
        // Encodings are kept per host name, not per authority, so every user and port on a host
        // shares one choice; automatic is stored as no entry.
        var map = _window.Settings.Current.FtpEncodings;
        var now = map.GetValueOrDefault(ep.Host, "");
        var pick = await _window.Dialogs.PickAsync(new PickerSpec("File-name encoding for " + ep.Host)
        {
            Items = encodings.Select(e => new PickerItem(e.Label, null, e.Name, e.Name == now ? "now" : null)).ToList(),
            Hint = "Enter uses it and connects again · Esc leaves it",
            Rows = encodings.Length,
        });
        // Esc, an untagged pick, or the choice already in force changes nothing.
        if (pick.Action != PickerAction.Pick || pick.Item?.Tag is not string chosen || chosen == now) return;
        if (chosen.Length == 0) map.Remove(ep.Host); else map[ep.Host] = chosen;
        // The session layer gets the updated map before the disconnect, so connecting again uses
        // the chosen encoding.
        RemoteSessions.FtpEncodings = map;
        _window.Settings.SaveSoon();
        RemoteSessions.Disconnect(ep.Authority);
        await ConnectAndOpenAsync(ep, folder, quiet: false);
    }

    /// <summary>A question from a connection's worker thread, answered on the UI thread while the
    /// worker waits; <paramref name="none"/> when asked on the UI thread itself (waiting there would
    /// never end) or when the window takes no more work.</summary>
    private T AskFromWorker<T>(Func<Task<T>> ask, T none)
    {
        // Blocking the UI thread would hold the very thread the dialog needs, so the fallback is
        // returned there.
        var dq = _window.DispatcherQueue;
        if (dq.HasThreadAccess) return none;
        // RunContinuationsAsynchronously keeps TrySetResult on the UI thread from running
        // continuations inline there.
        var answer = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // When the queue refuses the work, the fallback answers at once. The finally sets a result
        // even when the dialog throws, so the waiting worker is released.
        if (!UiSafe.SafeEnqueue(dq, async () =>
        {
            var result = none;
            try { result = await ask(); }
            finally { answer.TrySetResult(result); }
        }))
            return none;
        // Blocks the connection's worker until the user answers.
        return answer.Task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Shows a server error in a danger dialog with a single OK button; callers that don't await it
    /// go on at once.
    /// </summary>
    private Task Error(string message) =>
        _window.Dialogs.ShowAsync(new DialogSpec("Servers", message) { Buttons = ["OK"], Danger = true });
}
