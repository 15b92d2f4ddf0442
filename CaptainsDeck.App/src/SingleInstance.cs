using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Windows.AppLifecycle;

namespace CaptainsDeck.App;

public static class SingleInstance
{
    /// <summary>Fires with the arguments of a later launch; launches that arrived before a handler was attached are replayed on subscribe.</summary>
    public static event Action<string[]>? Activated { add { List<string[]> pending; lock (s_early) { s_activated += value; pending = System.Linq.Enumerable.ToList(s_early); s_early.Clear(); } foreach (var p in pending) value?.Invoke(p); } remove { lock (s_early) s_activated -= value; } }
    /// <summary>
    /// Guarded by the lock on s_early; arguments raised with no subscriber are queued there and
    /// replayed in order to the next subscriber.
    /// </summary>
    static Action<string[]>? s_activated;
    static readonly List<string[]> s_early = new();
    static void Raise(string[] args)
    {
        Action<string[]>? h;
        lock (s_early) { h = s_activated; if (h == null) { s_early.Add(args); return; } }
        // Invoked outside the lock, so a handler may subscribe or unsubscribe without deadlock.
        h(args);
    }

    [DllImport("user32.dll")] static extern bool AllowSetForegroundWindow(int processId); // ASFW_ANY
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern nint CommandLineToArgvW(string cmdLine, out int numArgs);
    [DllImport("kernel32.dll")] static extern nint LocalFree(nint mem);
    /// <summary>Wait that keeps this thread responsive while the redirect runs.</summary>
    [DllImport("ole32.dll")]
    static extern int CoWaitForMultipleObjects(uint flags, uint timeout, uint count, nint[] handles, out uint index);

    /// <summary>Returns true when an already running instance took over this launch.</summary>
    public static bool RedirectIfRunning()
    {
        // Key derived from the exe path: distinct installs coexist, same install shares.
        string key = "CaptainsDeck-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes((Path.GetDirectoryName(Environment.ProcessPath) ?? "").ToLowerInvariant()))).Substring(0, 16);
        // Lower-casing folds path case differences; 16 hex characters keep the first 8 hash bytes.
        AppInstance main;
        // If the key cannot be registered, this launch runs as its own instance.
        try { main = AppInstance.FindOrRegisterForKey(key); }
        catch (Exception e) when (e is System.Runtime.InteropServices.COMException or InvalidOperationException) { return false; }

        if (main.IsCurrent)
        {
            main.Activated += (_, e) => Raise(SplitArgs((e.Data as Windows.ApplicationModel.Activation.ILaunchActivatedEventArgs)?.Arguments ?? ""));
            return false;
        }

        // Let the running instance bring itself to the foreground.
        AllowSetForegroundWindow(-1);
        var args = AppInstance.GetCurrent().GetActivatedEventArgs();
        var done = new ManualResetEvent(false);
        bool ok = false;
        // Redirect on a worker thread while this thread waits.
        Task.Run(() =>
        {
            // If the redirect has not finished within 10 s, ok stays false and this launch
            // continues as a separate instance.
            try { ok = main.RedirectActivationToAsync(args).AsTask().Wait(TimeSpan.FromSeconds(10)); }
            catch { ok = false; }
            finally { done.Set(); }
        });
        // Pumps COM messages on this STA thread while waiting; the 11 s limit outlasts the
        // worker's 10 s cap.
        CoWaitForMultipleObjects(0, 11000, 1, [done.SafeWaitHandle.DangerousGetHandle()], out _);
        return ok;
    }

    /// <summary>Windows arg splitting (backslash/quote rules), minus the program path itself.</summary>
    public static string[] SplitArgs(string commandLine)
    {
        if (string.IsNullOrWhiteSpace(commandLine)) return Array.Empty<string>();
        var ptr = CommandLineToArgvW(commandLine, out int n);
        if (ptr == nint.Zero) return Array.Empty<string>();
        try
        {
            var list = new List<string>(n);
            for (int i = 0; i < n; i++) list.Add(Marshal.PtrToStringUni(Marshal.ReadIntPtr(ptr, i * nint.Size)) ?? "");
            // The first token is dropped only when it ends in .exe, so "app.exe" D:\x yields
            // [D:\x].
            if (list.Count > 0 && list[0].EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) list.RemoveAt(0);
            return list.ToArray();
        }
        finally { LocalFree(ptr); }
    }
}
