using CaptainsDeck.Plugins.Hosting;
using Jint;
using Jint.Constraints;
using Jint.Native;
using Jint.Native.Json;
using Jint.Native.Object;
using Jint.Runtime;
using Jint.Runtime.Interop;

namespace CaptainsDeck.Plugins;

/// <summary>
/// One plugin's JavaScript, in a Jint engine of its own with no way into .NET: the only door out is
/// the <c>deck</c> object (<see cref="DeckApi"/>), whose calls check the manifest first.
///
/// <para>
/// Every way in (activation, commands, menu items, events, status clicks, provider calls, watchers)
/// passes one gate on a pool thread, so the engine runs one call at a time and never on the UI thread,
/// which the host's dialogs need free. A call is stopped once its JavaScript has been busy for
/// <see cref="BusyLimit"/> without a break; time spent waiting on the host (a dialog, the network, a
/// program) doesn't count.
/// </para>
/// </summary>
public sealed class PluginRuntime : IDisposable
{
    internal static readonly TimeSpan BusyLimit = TimeSpan.FromSeconds(2);

    /// <summary>A provider call whose caller gives no time-out ends after this.</summary>
    private static readonly TimeSpan s_providerTimeout = TimeSpan.FromSeconds(30);

    private readonly string _directory;
    private readonly IPluginHost _host;
    private readonly string _dataDir;
    private readonly IReadOnlyList<string> _extraBlocked;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly CancellationTokenSource _life = new();
    private readonly object _lock = new();
    private Engine? _engine;
    private Call? _call;
    private int _disposed;
    private volatile bool _active;

    // What the script registered. Read and written only inside the gate.
    internal readonly Dictionary<string, JsValue> Commands = new(StringComparer.Ordinal);
    internal readonly Dictionary<string, JsValue> MenuItems = new(StringComparer.Ordinal);
    internal readonly Dictionary<string, JsValue> StatusClicks = new(StringComparer.Ordinal);
    internal readonly List<(string Event, JsValue Handler)> Listeners = [];
    private readonly Dictionary<string, ObjectInstance> _providerHandlers = new(StringComparer.Ordinal);

    // What the host holds for this plugin, released on Dispose from any thread; under _lock.
    private readonly List<JsProvider> _providers = [];
    private readonly HashSet<string> _statusItems = new(StringComparer.Ordinal);
    private readonly List<IDisposable> _watchers = [];

    public PluginRuntime(PluginManifest manifest, string directory, IPluginHost host, string dataDir,
        IEnumerable<string> extraBlocked)
    {
        Manifest = manifest;
        _directory = directory;
        _host = host;
        _dataDir = dataDir;
        _extraBlocked = extraBlocked.ToList();
    }

    public PluginManifest Manifest { get; }
    public bool IsActive => _active;
    public string? LastError { get; private set; }

    /// <summary>The locations this plugin serves, as a snapshot.</summary>
    public IEnumerable<JsProvider> Providers { get { lock (_lock) return _providers.ToArray(); } }

    /// <summary>Kept after Dispose, so a failed start can still say why.</summary>
    public void WithError(string why) => LastError = why;

    /// <summary>Runs the entry file and its <c>activate(deck)</c>; throws whatever stopped it.</summary>
    public Task ActivateAsync() => Task.Run(() =>
    {
        var code = File.ReadAllText(Path.Combine(_directory, Manifest.Main));
        _engine = new Engine(o =>
        {
            // Installs the cancellation constraint that each call then points at its own token.
            o.CancellationToken(_life.Token);
            // Waits on the host are bounded by the call's own tokens, not by a fixed promise time-out.
            o.Constraints.PromiseTimeout = Timeout.InfiniteTimeSpan;
        });
        Enter(engine =>
        {
            // A CommonJS shim: main.js fills exports (or replaces module.exports).
            var module = new JsObject(engine);
            var exports = new JsObject(engine);
            module.Set("exports", exports);
            engine.SetValue("module", module);
            engine.SetValue("exports", exports);
            var deck = new DeckApi(this, engine, _host,
                new PathGuard(_extraBlocked, allowed: [_directory]), _dataDir).Build();
            engine.SetValue("deck", deck);
            engine.Execute(code, Manifest.Main);
            Invoke(engine, Export(engine, "activate"), deck);
            return 0;
        }, CancellationToken.None, null);
        if (Volatile.Read(ref _disposed) != 0) throw new PluginException(Manifest.Name + " was turned off while starting");
        _active = true;
    });

    /// <summary>
    /// Calls the script's <c>deactivate()</c>, if any, then releases everything. A call still running,
    /// say one waiting on a dialog, holds that up for <see cref="BusyLimit"/> at most.
    /// </summary>
    public async Task DeactivateAsync()
    {
        if (_active)
        {
            try
            {
                using var limit = new CancellationTokenSource(BusyLimit);
                await Task.Run(() => Enter(engine => Invoke(engine, Export(engine, "deactivate")), limit.Token, null));
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                _host.Log(Manifest.Id, "warn", "deactivate failed: " + Describe(e));
            }
        }
        Dispose();
    }

    /// <summary>
    /// Removes what the plugin put in the app (locations, status items, watchers) and stops it. The
    /// engine goes at once when no call holds it, else as that call, now cancelled, leaves.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _active = false;
        _life.Cancel();

        JsProvider[] providers;
        string[] items;
        IDisposable[] watchers;
        lock (_lock)
        {
            providers = [.. _providers];
            items = [.. _statusItems];
            watchers = [.. _watchers];
            _providers.Clear();
            _statusItems.Clear();
            _watchers.Clear();
        }
        foreach (var w in watchers) w.Dispose();
        // Only the schemes this plugin registered: the host removes by scheme alone.
        foreach (var p in providers) _host.UnregisterProvider(p.Scheme);
        foreach (var id in items) _host.StatusBarChanged(Manifest.Id, id, "", "", removed: true);

        if (_gate.Wait(0))
        {
            _engine?.Dispose();
            _engine = null;
            _gate.Release();
        }
    }

    /// <summary>Runs the command's handler; false when the script registered none.</summary>
    public Task<bool> RunCommandAsync(string commandId) => Task.Run(() => Enter(engine =>
    {
        if (!Commands.TryGetValue(commandId, out var handler)) return false;
        Invoke(engine, handler);
        return true;
    }, CancellationToken.None, null));

    /// <summary>Runs the menu item's handler with the selection; false when the script registered none.</summary>
    public Task<bool> RunMenuItemAsync(string itemId, string filesJson) => Task.Run(() => Enter(engine =>
    {
        if (!MenuItems.TryGetValue(itemId, out var handler)) return false;
        Invoke(engine, handler, new JsonParser(engine).Parse(filesJson));
        return true;
    }, CancellationToken.None, null));

    /// <summary>Hands an app event to the script's listeners, without waiting; failures go to the log.</summary>
    public void Emit(string eventName, string argJson)
    {
        if (!_active) return;
        Post(eventName, engine =>
        {
            var arg = new JsonParser(engine).Parse(argJson);
            foreach (var (_, handler) in Listeners.Where(l => l.Event == eventName).ToList())
                Invoke(engine, handler, arg);
        });
    }

    public void StatusItemClicked(string itemId) => Post("status item " + itemId, engine =>
    {
        if (StatusClicks.TryGetValue(itemId, out var handler)) Invoke(engine, handler);
    });

    /// <summary>
    /// A provider's <c>ls</c> or <c>read</c>, answered as JSON. Blocks the calling thread; the script's
    /// failures and time-outs come out as <see cref="PluginException"/>.
    /// </summary>
    public string ProviderCall(string scheme, string op, string innerPath, CancellationToken ct, TimeSpan? timeout)
    {
        try
        {
            return Enter(engine =>
            {
                if (!_providerHandlers.TryGetValue(scheme, out var handlers) || !handlers.Get(op).IsCallable())
                    throw new PluginException(Manifest.Name + " has no '" + op + "' for " + scheme + "://");
                var result = Invoke(engine, handlers.Get(op), innerPath, handlers);
                var json = new JsonSerializer(engine).Serialize(result);
                return json.IsString() ? json.AsString() : "null";
            }, ct, timeout ?? s_providerTimeout);
        }
        catch (Exception e) when (e is not (PluginException or IOException or OperationCanceledException or OutOfMemoryException))
        {
            throw new PluginException(Describe(e));
        }
    }

    /// <summary>
    /// What went wrong, for the user: the first line says it, the lines after it say where.
    /// </summary>
    public static string Describe(Exception e)
    {
        while (e is AggregateException { InnerException: { } inner }) e = inner;
        return e switch
        {
            JavaScriptException js => (js.Message + "\n" + js.JavaScriptStackTrace).TrimEnd(),
            PromiseRejectedException { RejectedValue: ObjectInstance error } when error.Get("message").IsString() =>
                (error.Get("message").AsString() + "\n" + (error.Get("stack").IsString() ? error.Get("stack").AsString() : "")).TrimEnd(),
            PromiseRejectedException p => "Unhandled rejection: " + p.RejectedValue,
            ExecutionCanceledException => "It took too long and was stopped",
            OperationCanceledException => "Cancelled",
            _ => e.Message,
        };
    }

    // -------- for the deck object --------

    internal string Directory => _directory;

    /// <summary>Serves <c>scheme://</c> from the handlers' <c>ls</c> and <c>read</c>.</summary>
    internal string AddProvider(string scheme, string name, ObjectInstance handlers)
    {
        if (_providerHandlers.ContainsKey(scheme)) { _providerHandlers[scheme] = handlers; return scheme + "://"; }
        var provider = new JsProvider(this, scheme, name);
        _host.RegisterProvider(provider);
        _providerHandlers[scheme] = handlers;
        lock (_lock) _providers.Add(provider);
        return provider.Root;
    }

    internal void SetStatusItem(string id, string title, string icon, JsValue onClick)
    {
        StatusClicks[id] = onClick;
        lock (_lock) _statusItems.Add(id);
        _host.StatusBarChanged(Manifest.Id, id, title, icon, removed: false);
    }

    internal void RemoveStatusItem(string id)
    {
        StatusClicks.Remove(id);
        lock (_lock) _statusItems.Remove(id);
        _host.StatusBarChanged(Manifest.Id, id, "", "", removed: true);
    }

    internal void AddWatcher(IDisposable watcher) { lock (_lock) _watchers.Add(watcher); }

    internal void RemoveWatcher(IDisposable watcher)
    {
        lock (_lock) _watchers.Remove(watcher);
        watcher.Dispose();
    }

    /// <summary>
    /// A promise for host work started now: its result is JSON text (null for undefined), turned into a
    /// value on the engine's thread, and a failure rejects it with an Error. The busy clock stops
    /// meanwhile.
    /// </summary>
    internal JsValue Await(Func<CancellationToken, Task<string?>> work)
    {
        var engine = _engine!;
        var call = _call!;
        var (promise, resolve, _) = engine.Advanced.RegisterPromise();
        call.Pause();
        Task<string?> task;
        try { task = work(call.Token); }
        catch (Exception e) when (e is not OutOfMemoryException) { task = Task.FromException<string?>(e); }
        task.ContinueWith(_ => { call.Resume(); resolve(JsValue.Undefined); }, TaskScheduler.Default);
        var settle = new ClrFunction(engine, "", (_, _) => task.IsCompletedSuccessfully
            ? task.Result is { } json ? new JsonParser(engine).Parse(json) : JsValue.Undefined
            : throw new JavaScriptException(engine.Intrinsics.Error,
                task.IsCanceled ? "Cancelled" : Describe(task.Exception!)));
        return engine.Call(promise.AsObject().Get("then"), promise, [settle]);
    }

    /// <summary>Runs a handler later, without a caller to wait for it; a failure is logged.</summary>
    internal void Post(string what, Action<Engine> body) => _ = Task.Run(() =>
    {
        try { Enter(engine => { body(engine); return 0; }, CancellationToken.None, null); }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            if (Volatile.Read(ref _disposed) == 0) _host.Log(Manifest.Id, "error", what + " failed: " + Describe(e));
        }
    });

    // -------- the gate --------

    private T Enter<T>(Func<Engine, T> body, CancellationToken ct, TimeSpan? limit)
    {
        _gate.Wait(ct);
        try
        {
            if (_engine is not { } engine || Volatile.Read(ref _disposed) != 0)
                throw new PluginException(Manifest.Name + " isn't running");
            using var wall = CancellationTokenSource.CreateLinkedTokenSource(ct, _life.Token);
            if (limit is { } l) wall.CancelAfter(l);
            using var call = _call = new Call(wall.Token);
            engine.Constraints.Reset();
            engine.Constraints.Find<CancellationConstraint>()!.Reset(call.Busy);
            try { return body(engine); }
            catch (Exception e) when (e is OperationCanceledException or ExecutionCanceledException)
            {
                ct.ThrowIfCancellationRequested();
                if (_life.IsCancellationRequested) throw new PluginException(Manifest.Name + " was turned off");
                throw new TimeoutException(Manifest.Name + " took too long and was stopped");
            }
        }
        finally
        {
            _call = null;
            if (Volatile.Read(ref _disposed) != 0) { _engine?.Dispose(); _engine = null; }
            _gate.Release();
        }
    }

    /// <summary>Calls a script function and waits out the promise it may return.</summary>
    internal JsValue Invoke(Engine engine, JsValue handler, JsValue? arg = null, JsValue? self = null)
    {
        if (!handler.IsCallable()) return JsValue.Undefined;
        var result = engine.Call(handler, self ?? JsValue.Undefined, arg is null ? [] : [arg]);
        return result.UnwrapIfPromise(_call!.Token);
    }

    private static JsValue Export(Engine engine, string name) =>
        engine.GetValue("module").AsObject().Get("exports") is ObjectInstance exports ? exports.Get(name) : JsValue.Undefined;

    /// <summary>
    /// One call's clocks: the wall token (caller, shutdown, time-out) and the busy token, whose timer is
    /// held while the script waits on the host.
    /// </summary>
    private sealed class Call : IDisposable
    {
        private readonly CancellationTokenSource _busy;
        private int _waiting;
        private bool _done;

        public Call(CancellationToken token)
        {
            Token = token;
            _busy = CancellationTokenSource.CreateLinkedTokenSource(token);
            _busy.CancelAfter(BusyLimit);
        }

        public CancellationToken Token { get; }
        public CancellationToken Busy => _busy.Token;

        public void Pause() { lock (this) if (!_done && _waiting++ == 0) _busy.CancelAfter(Timeout.Infinite); }
        public void Resume() { lock (this) if (!_done && --_waiting == 0) _busy.CancelAfter(BusyLimit); }
        public void Dispose() { lock (this) { _done = true; _busy.Dispose(); } }
    }
}
