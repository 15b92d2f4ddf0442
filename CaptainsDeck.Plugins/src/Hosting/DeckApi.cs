/*
 * Builds the deck object, and the console global, that a plugin's JavaScript engine receives.
 * Every member is a ClrFunction wrapping a lambda. Each call goes through Fn, which checks the
 * manifest permission first and turns expected .NET failures into JavaScript errors the script can
 * catch. Arguments are read with Arg, Text, Opt, Handler and Strings, which turn missing or
 * wrong-typed values into fallbacks or errors. Host calls that wait are handed to _runtime.Await
 * as lambdas producing JSON text. Registrations, watchers and status items live on the shared
 * PluginRuntime. Storage is one JSON file per plugin, read whole and rewritten whole on each
 * access.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Jint;
using Jint.Native;
using Jint.Native.Json;
using Jint.Native.Object;
using Jint.Runtime;
using Jint.Runtime.Interop;

namespace CaptainsDeck.Plugins.Hosting;

/// <summary>
/// The <c>deck</c> object a plugin's script is handed: the bridge from its JavaScript to the
/// <see cref="IPluginHost"/>, to files through <see cref="PathGuard"/>, to the network and to the shell.
/// Built from plain functions, so the script reaches nothing of .NET beyond them. Each call that a
/// <see cref="Permission"/> names is refused unless the manifest asks for it.
/// </summary>
internal sealed class DeckApi
{
    /// <summary>
    /// One HttpClient is shared by every plugin's fetch; its 60-second timeout applies to each
    /// request alongside the token Await supplies.
    /// </summary>
    private static readonly HttpClient s_http = new() { Timeout = TimeSpan.FromSeconds(60) };

    private readonly PluginRuntime _runtime;
    private readonly Engine _engine;
    private readonly IPluginHost _host;
    private readonly PathGuard _guard;
    /// <summary>
    /// The storage file is the data directory plus the manifest id and ".json", so each plugin id
    /// gets its own file.
    /// </summary>
    private readonly string _storageFile;

    public DeckApi(PluginRuntime runtime, Engine engine, IPluginHost host, PathGuard guard, string dataDir)
    {
        _runtime = runtime;
        _engine = engine;
        _host = host;
        _guard = guard;
        _storageFile = Path.Combine(dataDir, runtime.Manifest.Id + ".json");
    }

    /// <summary>
    /// The manifest is read through the runtime on every use rather than copied here.
    /// </summary>
    private PluginManifest Manifest => _runtime.Manifest;

    public JsObject Build()
    {
        // console is set as a global on the engine, not as a member of deck; every level joins its
        // arguments into one log line.
        _engine.SetValue("console", Obj(
            ("log", Log("info")), ("info", Log("info")), ("warn", Log("warn")), ("error", Log("error"))));

        // id, name and appVersion are plain values. registerCommand, on, storage and secrets take
        // a null permission, so every plugin can use them; every other member needs the permission
        // it names in the manifest.
        return Obj(
            ("id", Manifest.Id),
            ("name", Manifest.Name),
            ("appVersion", _host.AppVersion),
            ("registerCommand", Fn("registerCommand", null, a => { _runtime.Commands[Text(a, 0)] = Handler(a, 1); return JsValue.Undefined; })),
            ("onMenuItem", Fn("onMenuItem", Permission.ContextMenu, a => { _runtime.MenuItems[Text(a, 0)] = Handler(a, 1); return JsValue.Undefined; })),
            ("on", Fn("on", null, a =>
            {
                var name = Text(a, 0);
                // Only these two event names are accepted; listeners are appended, so several
                // handlers for one event all stay registered.
                if (name is not ("fileOpen" or "directoryOpen")) throw Error("deck.on knows fileOpen and directoryOpen, not " + name);
                _runtime.Listeners.Add((name, Handler(a, 1)));
                return JsValue.Undefined;
            })),
            ("registerProvider", Fn("registerProvider", Permission.Providers, a =>
            {
                var scheme = Text(a, 0);
                if (!JsProvider.IsValidScheme(scheme))
                    throw Error("'" + scheme + "' can't be a location: use 2-32 lowercase letters, digits, '+', '-' or '.', not a built-in scheme");
                // The third argument must be an object with a callable ls; read appears in the
                // message but isn't checked here.
                if (Arg(a, 2) is not ObjectInstance handlers || !handlers.Get("ls").IsCallable())
                    throw Error("deck.registerProvider needs { ls(path), read(path) }");
                // The second argument is the provider's label and defaults to the plugin's name.
                return _runtime.AddProvider(scheme, Text(a, 1, Manifest.Name), handlers);
            })),
            ("notify", Fn("notify", Permission.Notifications, a =>
            {
                _host.Notify(Manifest.Name, Text(a, 0), Text(a, 1, ""));
                return JsValue.Undefined;
            })),
            ("quickPick", Fn("quickPick", Permission.Dialogs, a =>
            {
                // Each array element is converted with ToString, so [1, "b"] offers "1" and "b".
                var items = Arg(a, 0) is JsArray ? Strings(a[0]) : throw Error("deck.quickPick needs an array of strings");
                var o = Arg(a, 1);
                // The options object may be left out; the title then falls back to the plugin's
                // name and the placeholder to "".
                var (title, placeholder) = (Opt(o, "title", Manifest.Name), Opt(o, "placeholder", ""));
                // Quote turns the chosen string into JSON text and a null result into "null".
                return _runtime.Await(async _ => Quote(await _host.QuickPickAsync(Manifest.Name, title, placeholder, items)));
            })),
            ("inputBox", Fn("inputBox", Permission.Dialogs, a =>
            {
                var o = Arg(a, 0);
                var (title, prompt, placeholder, value) = (Opt(o, "title", Manifest.Name), Opt(o, "prompt", ""), Opt(o, "placeholder", ""), Opt(o, "value", ""));
                // Any truthy "password" option, such as 1 or "yes", hides the input.
                var password = o is ObjectInstance oi && TypeConverter.ToBoolean(oi.Get("password"));
                return _runtime.Await(async _ => Quote(await _host.InputBoxAsync(Manifest.Name, title, prompt, placeholder, value, password)));
            })),
            ("confirm", Fn("confirm", Permission.Dialogs, a =>
            {
                var o = Arg(a, 2);
                var (title, message, button) = (Text(a, 0), Text(a, 1, ""), Opt(o, "confirm", "OK"));
                var destructive = o is ObjectInstance oi && TypeConverter.ToBoolean(oi.Get("destructive"));
                // The host's bool answer comes back as the JSON text "true" or "false".
                return _runtime.Await(async _ => await _host.ConfirmAsync(Manifest.Name, title, message, button, destructive) ? "true" : "false");
            })),
            ("showReport", Fn("showReport", Permission.Dialogs, a =>
            {
                _host.ShowReport(Manifest.Name, Text(a, 0), Text(a, 1));
                return JsValue.Undefined;
            })),
            ("showTable", Fn("showTable", Permission.Dialogs, a =>
            {
                var columns = Strings(Arg(a, 1));
                // A missing rows argument gives no rows, and a row that isn't an array becomes an
                // empty row.
                var rows = Arg(a, 2) is JsArray r ? r.Select(x => (IReadOnlyList<string>)Strings(x)).ToList() : [];
                // The fourth argument is passed only when it is a string; anything else becomes
                // null.
                _host.ShowTable(Manifest.Name, Text(a, 0), columns, rows, Arg(a, 3).IsString() ? Arg(a, 3).AsString() : null);
                return JsValue.Undefined;
            })),
            ("openLocation", Fn("openLocation", Permission.FileSystemRead, a =>
            {
                // A plugin location's address passes as it is; a local path must pass the guard.
                var path = Text(a, 0);
                _host.OpenLocation(path.Contains("://", StringComparison.Ordinal) ? path : _guard.Check(path));
                return JsValue.Undefined;
            })),
            ("clipboard", Obj(
                ("read", Fn("clipboard.read", Permission.Clipboard, _ => _runtime.Await(async _ => Quote(await _host.ClipboardReadAsync())))),
                ("write", Fn("clipboard.write", Permission.Clipboard, a =>
                {
                    var text = Text(a, 0);
                    // The text is read before Await, so a missing argument throws inside Fn's
                    // handler and reaches the script as an error.
                    return _runtime.Await(async _ => { await _host.ClipboardWriteAsync(text); return null; });
                })))),
            ("statusBar", Obj(
                ("set", Fn("statusBar.set", Permission.StatusBar, a =>
                {
                    var o = Arg(a, 1);
                    // onClick is passed on as given, undefined when the options object is missing.
                    _runtime.SetStatusItem(Text(a, 0), Opt(o, "title", ""), Opt(o, "icon", ""),
                        o is ObjectInstance oi ? oi.Get("onClick") : JsValue.Undefined);
                    return JsValue.Undefined;
                })),
                ("remove", Fn("statusBar.remove", Permission.StatusBar, a => { _runtime.RemoveStatusItem(Text(a, 0)); return JsValue.Undefined; })))),
            ("settings", Obj(
                ("get", Fn("settings.get", Permission.Settings, a => _host.GetSetting(Text(a, 0)) is { } v ? Parse(v) : JsValue.Null)),
                ("keys", Fn("settings.keys", Permission.Settings, _ => Array(_host.SettingKeys()))))),
            ("storage", Obj(
                ("get", Fn("storage.get", null, a => Storage()[Text(a, 0)] is { } v ? Parse(v.ToJsonString()) : JsValue.Undefined)),
                ("set", Fn("storage.set", null, a =>
                {
                    var all = Storage();
                    // For values JSON can't hold, such as undefined or a function, the serializer
                    // returns undefined; the key is then removed, so storage.set(key, undefined)
                    // deletes it.
                    var json = new JsonSerializer(_engine).Serialize(Arg(a, 1));
                    if (json.IsString()) all[Text(a, 0)] = JsonNode.Parse(json.AsString());
                    else all.Remove(Text(a, 0));
                    // The data directory is created on first write, and the whole object is
                    // rewritten on every set.
                    Directory.CreateDirectory(Path.GetDirectoryName(_storageFile)!);
                    File.WriteAllText(_storageFile, all.ToJsonString());
                    return JsValue.Undefined;
                })))),
            ("secrets", Obj(
                ("get", Fn("secrets.get", null, a => _host.SecretGet(Manifest.Id, Text(a, 0)) is { } s ? (JsValue)s : JsValue.Null)),
                ("set", Fn("secrets.set", null, a => { _host.SecretSet(Manifest.Id, Text(a, 0), Text(a, 1)); return JsValue.Undefined; })),
                ("delete", Fn("secrets.delete", null, a => { _host.SecretDelete(Manifest.Id, Text(a, 0)); return JsValue.Undefined; })))),
            ("fs", Obj(
                ("readText", Fn("fs.readText", Permission.FileSystemRead, a => File.ReadAllText(_guard.Check(Text(a, 0))))),
                ("list", Fn("fs.list", Permission.FileSystemRead, a =>
                {
                    var dir = new DirectoryInfo(_guard.Check(Text(a, 0)));
                    // Each entry becomes name, full path, folder flag, size (0 for folders), last
                    // write time in UTC and hidden flag. FilesJson serializes these, and the
                    // result is parsed into a JS value.
                    return Parse(PluginManager.FilesJson(dir.EnumerateFileSystemInfos().Select(i =>
                        (i.Name, i.FullName, i is DirectoryInfo, i is FileInfo f ? f.Length : 0L, i.LastWriteTimeUtc,
                         (i.Attributes & FileAttributes.Hidden) != 0))));
                })),
                ("metadata", Fn("fs.metadata", Permission.FileSystemRead, a =>
                {
                    var path = _guard.Check(Text(a, 0));
                    // The path passes the guard before Await, so a refused path throws right away.
                    return _runtime.Await(async _ => await _host.MetadataAsync(path));
                })),
                ("writeText", Fn("fs.writeText", Permission.FileSystemWrite, a =>
                {
                    File.WriteAllText(_guard.Check(Text(a, 0)), Text(a, 1));
                    return JsValue.Undefined;
                })),
                ("watch", Fn("fs.watch", Permission.FileSystemWatch, a => Watch(_guard.Check(Text(a, 0)), Handler(a, 1)))))),
            ("fetch", Fn("fetch", Permission.Network, Fetch)),
            ("exec", Fn("exec", Permission.Shell, Exec)));
    }

    // -------- the calls that reach outside --------

    /// <summary>Calls the handler with the changed path until the returned function stops it.</summary>
    private JsValue Watch(string path, JsValue handler)
    {
        // A file path watches its parent folder, filtered to that file's name. Any other path is
        // taken as a folder, and a path that doesn't exist makes the constructor throw
        // ArgumentException, which Fn turns into a script error.
        var watcher = File.Exists(path)
            ? new FileSystemWatcher(Path.GetDirectoryName(path)!, Path.GetFileName(path))
            : new FileSystemWatcher(path);
        FileSystemEventHandler changed = (_, e) =>
            _runtime.Post("watcher", engine => _runtime.Invoke(engine, handler, e.FullPath));
        watcher.Changed += changed;
        watcher.Created += changed;
        watcher.Deleted += changed;
        // RenamedEventArgs derives from FileSystemEventArgs, so a rename reports the new full
        // path.
        watcher.Renamed += (s, e) => changed(s, e);
        watcher.EnableRaisingEvents = true;
        // The runtime holds the watcher; the returned stop function removes it again through
        // RemoveWatcher.
        _runtime.AddWatcher(watcher);
        return new ClrFunction(_engine, "stop", (_, _) => { _runtime.RemoveWatcher(watcher); return JsValue.Undefined; });
    }

    /// <summary><c>fetch(url, { method, headers, body })</c>, answered as <c>{ status, ok, text }</c>.</summary>
    private JsValue Fetch(JsValue[] a)
    {
        if (!Uri.TryCreate(Text(a, 0), UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            throw Error("deck.fetch needs an http or https address");
        var o = Arg(a, 1);
        var method = Opt(o, "method", "GET");
        // Only a string body is sent; a body of any other type is dropped.
        var body = o is ObjectInstance oi && oi.Get("body").IsString() ? oi.Get("body").AsString() : null;
        var headers = o is ObjectInstance oh && oh.Get("headers") is ObjectInstance h
            ? h.GetOwnPropertyKeys().Select(k => (k.ToString(), TypeConverter.ToString(h.Get(k)))).ToList()
            : [];
        return _runtime.Await(async ct =>
        {
            using var request = new HttpRequestMessage(new HttpMethod(method), uri);
            if (body is not null) request.Content = new StringContent(body);
            // Content-Type and the like belong to the body, replacing what StringContent set.
            foreach (var (name, value) in headers)
                if (!request.Headers.TryAddWithoutValidation(name, value) && request.Content is { } content)
                {
                    // Headers the request won't take go to the content headers, and only when
                    // there is a body; without a body such headers are dropped.
                    content.Headers.Remove(name);
                    content.Headers.TryAddWithoutValidation(name, value);
                }
            using var response = await s_http.SendAsync(request, ct);
            // The body is read whatever the status, so an error response still resolves, with ok
            // false.
            var text = await response.Content.ReadAsStringAsync(ct);
            return new JsonObject
            {
                ["status"] = (int)response.StatusCode,
                ["ok"] = response.IsSuccessStatusCode,
                ["text"] = text,
            }.ToJsonString();
        });
    }

    /// <summary><c>exec(command, { cwd })</c>, answered as <c>{ code, stdout, stderr }</c>.</summary>
    private JsValue Exec(JsValue[] a)
    {
        // This app-wide switch is checked on top of the manifest's Shell permission.
        if (!_host.ShellCommandsEnabled) throw Error("Shell commands for plugins are turned off in the app");
        var command = Text(a, 0);
        // cwd defaults to the plugin's directory, and either way it must pass the guard.
        var cwd = _guard.Check(Opt(Arg(a, 1), "cwd", _runtime.Directory));
        // cmd.exe takes the rest of its line as the command, unquoted; sh takes it as one argument.
        var start = OperatingSystem.IsWindows()
            ? new ProcessStartInfo("cmd.exe", "/c " + command)
            : new ProcessStartInfo("/bin/sh", ["-c", command]);
        start.WorkingDirectory = cwd;
        // Redirecting the output requires UseShellExecute false, which is set next.
        start.RedirectStandardOutput = start.RedirectStandardError = true;
        start.UseShellExecute = false;
        start.CreateNoWindow = true;
        return _runtime.Await(async ct =>
        {
            using var process = Process.Start(start)!;
            // Both streams are read at once, before waiting for exit, so a process that fills one
            // pipe doesn't stall while the other is awaited.
            var stdout = process.StandardOutput.ReadToEndAsync(ct);
            var stderr = process.StandardError.ReadToEndAsync(ct);
            try { await process.WaitForExitAsync(ct); }
            catch (OperationCanceledException) { process.Kill(entireProcessTree: true); throw; }
            return new JsonObject
            {
                ["code"] = process.ExitCode,
                ["stdout"] = await stdout,
                ["stderr"] = await stderr,
            }.ToJsonString();
        });
    }

    // -------- building blocks --------

    /// <summary>
    /// A function of the deck object. The permission is checked first; failures the script can act on
    /// become JavaScript errors it can catch.
    /// </summary>
    private ClrFunction Fn(string name, string? permission, Func<JsValue[], JsValue> body) =>
        new(_engine, name, (_, args) =>
        {
            // The permission is checked before the body runs, so a missing permission is reported
            // even when the arguments are also wrong.
            if (permission is not null && !Manifest.Has(permission))
                throw Error(Manifest.Name + " can't use deck." + name + ": its manifest doesn't ask for the '" + permission + "' permission");
            try { return body(args); }
            catch (Exception e) when (e is PluginException or IOException or UnauthorizedAccessException
                                           or ArgumentException or System.Text.Json.JsonException
                                           or System.ComponentModel.Win32Exception)
            {
                // Only the listed exception types become script errors carrying their message.
                // JavaScriptException from Error is not in the list and passes through unchanged,
                // as does any other exception.
                throw Error(e.Message);
            }
        });

    private ClrFunction Log(string level) => new(_engine, level, (_, args) =>
    {
        // console.log("a", 1) logs "a 1".
        _host.Log(Manifest.Id, level, string.Join(" ", args.Select(TypeConverter.ToString)));
        return JsValue.Undefined;
    });

    private JsObject Obj(params (string Name, JsValue Value)[] members)
    {
        var o = new JsObject(_engine);
        foreach (var (name, value) in members) o.Set(name, value);
        return o;
    }

    private JavaScriptException Error(string message) => new(_engine.Intrinsics.Error, message);

    private JsonObject Storage() =>
        File.Exists(_storageFile) ? JsonNode.Parse(File.ReadAllText(_storageFile)) as JsonObject ?? [] : [];

    private JsValue Parse(string json) => new JsonParser(_engine).Parse(json);

    private JsValue Array(IEnumerable<string> items) =>
        _engine.Intrinsics.Array.Construct(items.Select(s => (JsValue)s).ToArray());

    /// <summary>
    /// The string a"b becomes "a\"b" with its quotes; null becomes the bare text null.
    /// </summary>
    private static string Quote(string? s) => s is null ? "null" : JsonValue.Create(s).ToJsonString();

    /// <summary>
    /// An index past the end gives undefined instead of throwing.
    /// </summary>
    private static JsValue Arg(JsValue[] a, int i) => i < a.Length ? a[i] : JsValue.Undefined;

    /// <summary>
    /// null and undefined both count as missing. Without a fallback the error gives the position
    /// counting from 1, so Text(a, 0) on a call with no arguments reports "Argument 1 is missing".
    /// </summary>
    private string Text(JsValue[] a, int i, string? fallback = null) =>
        Arg(a, i) is { } v && !v.IsNull() && !v.IsUndefined() ? TypeConverter.ToString(v)
        : fallback ?? throw Error("Argument " + (i + 1) + " is missing");

    /// <summary>
    /// A non-object, such as an omitted options argument, gives the fallback.
    /// </summary>
    private static string Opt(JsValue o, string key, string fallback) =>
        o is ObjectInstance oi && oi.Get(key) is { } v && !v.IsNull() && !v.IsUndefined() ? TypeConverter.ToString(v) : fallback;

    /// <summary>
    /// When the argument is callable, a[i] is in range, because Arg gives undefined past the end.
    /// </summary>
    private JsValue Handler(JsValue[] a, int i) =>
        Arg(a, i).IsCallable() ? a[i] : throw Error("Argument " + (i + 1) + " must be a function");

    /// <summary>
    /// A non-array gives an empty list, so showTable without a columns argument shows no columns.
    /// </summary>
    private static List<string> Strings(JsValue v) =>
        v is JsArray list ? list.Select(TypeConverter.ToString).ToList() : [];
}
