using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CaptainsDeck.App.Diagnostics;
using CaptainsDeck.App.Theming;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using Windows.Foundation;

namespace CaptainsDeck.App.Terminal;

/// <summary>
/// The bottom terminal drawer: a WebView2 (xterm.js) hosting a real shell connected through
/// ConPTY. This is an actual terminal buffer — scrollback, colours, prompt, resize, cursor.
/// </summary>
public sealed class TerminalView : UserControl
{
    // pwsh only — cmd gets its prompt hook through `/k prompt`.
    private const string PwshOsc = "; function global:prompt { $l = $executionContext.SessionState.Path.CurrentLocation; if ($l.Provider.Name -eq 'FileSystem') { [Console]::Write(\"$([char]27)]9;9;$($l.ProviderPath)$([char]27)\\\") }; & $global:__cdPrompt }";

    /// <summary>
    /// Supplies the shell command line. Null, blank or "powershell.exe" selects the default shell.
    /// </summary>
    public static Func<string>? ShellOverride { get; set; }

    /// <summary>The settings' effective color source (scheme name, or "app" to keep the legacy
    /// theme-derived palette), font size, cursor style, font family and blink.</summary>
    public static Func<(string Scheme, int Size, string Cursor, string Family, bool Blink)>? Appearance { get; set; }

    /// <summary>Ctrl+wheel asked to change the zoom — relayed from the page to the app shell.</summary>
    public static Action<int>? ZoomRequested { get; set; }

    private readonly DispatcherQueue _dispatcher;
    private readonly WebView2 _web = new();
    private ConPty? _pty;

    // Output is batched: the reader thread queues text and a single queued flush drains it, so a
    // flood of `dir -R` output becomes a handful of WebView messages instead of thousands.
    private readonly StringBuilder _pending = new();
    private readonly object _gate = new();
    private bool _flushQueued;

    /// <summary>
    /// Placeholder size until the page reports its real grid on "ready".
    /// </summary>
    private short _cols = 120, _rows = 30;
    private bool _ready;
    private ThemeBrushes? _theme;
    private bool _focusWhenReady;
    private bool _typedSincePrompt;
    private bool _isCmd;
    private string? _typeWhenReady;
    private bool _seenPrompt;
    private bool _closing;
    private bool _pageGoneLogged;

    public TerminalView()
    {
        // Captured on the creating UI thread. ConPTY callbacks and timers marshal back through it.
        _dispatcher = DispatcherQueue.GetForCurrentThread();
        Content = _web;
        _web.WebMessageReceived += OnWebMessage;
        Loaded += async (_, _) => await InitAsync();
    }

    public string? WorkingDirectory { get; set; }
    public event Action? ToggleRequested;

    /// <summary>Full path of the cwd, when the shell reports it (cmd.exe / PowerShell OSC 9;9).</summary>
    public string? LastCwd { get; private set; }

    /// <summary>Type a command into the running shell (terminal mode, manual edits).</summary>
    public void TypeText(string text)
    {
        _typedSincePrompt = true;    // the next prompt isn't idle — don't clear the user's work
        // Text is buffered until the first prompt report. Appending to a null string yields just
        // the text, so successive calls accumulate in order.
        if (_pty is null || !_seenPrompt) { _typeWhenReady += text; return; }
        _pty.Write(text);    // _seenPrompt guarantees this reaches a live shell, not a dead one
    }

    /// <summary>
    /// True when nothing has been typed since the shell last printed its prompt — i.e. the prompt
    /// is showing output, not a half-typed command. Keystrokes (not history-recall echoes, which
    /// aren't tracked) are what count as typing. Reset on every prompt.
    /// </summary>
    public bool IsIdleAtPrompt => AtPrompt && !_typedSincePrompt;

    /// <summary>
    /// `cd` the running shell to an existing directory. Does nothing when no shell is running or
    /// the directory doesn't exist. <see cref="AtPrompt"/> stays false until the shell reports its
    /// next prompt.
    /// </summary>
    public void ChangeDirectory(string path)
    {
        if (_pty is null || !Directory.Exists(path)) { return; }
        // Cleared before the write so callers don't treat the shell as at its prompt until it
        // reports the new directory.
        AtPrompt = false;
        // "cd /d" also switches drives in cmd. PowerShell single quotes are literal, so only '
        // needs doubling, e.g. O'Brien becomes 'O''Brien'. The trailing \r submits the line.
        _pty.Write(_isCmd ? "cd /d \"" + path + "\"\r" : "Set-Location -LiteralPath '" + path.Replace("'", "''") + "'\r");
    }

    // ---------------------------------------------------------------------

    private async Task InitAsync()
    {
        // Loaded can fire again when the control is re-parented. An existing CoreWebView2 means
        // initialisation already happened.
        if (_web.CoreWebView2 is not null) { return; }
        try
        {
            await _web.EnsureCoreWebView2Async();
            CoreWebView2 wv = _web.CoreWebView2;
            wv.Settings.AreDefaultContextMenusEnabled = false;
            wv.Settings.AreDevToolsEnabled = true;   // inspect the renderer when something looks off
            wv.Settings.IsStatusBarEnabled = false;
            wv.Settings.IsZoomControlEnabled = false;
            wv.SetVirtualHostNameToFolderMapping(
                "terminal.captainsdeck",
                System.IO.Path.Combine(AppContext.BaseDirectory, "Assets"),
                CoreWebView2HostResourceAccessKind.Allow);
            wv.Navigate("https://terminal.captainsdeck/terminal/index.html");
        }
        catch (Exception ex)
        {
            // Almost always: no WebView2 Runtime on the PC. Say so and show the one-click download
            // rather than leaving an empty panel.
            AppLog.Crash("terminal-init", ex);
            var panel = new StackPanel { Spacing = 8, Margin = new Thickness(16), VerticalAlignment = VerticalAlignment.Center };
            panel.Children.Add(new TextBlock
            {
                Text = "The terminal needs Microsoft Edge WebView2 Runtime, which isn't installed on this PC. It's free from Microsoft; install it, then open the terminal again (Ctrl+`).",
                TextWrapping = TextWrapping.Wrap,
            });
            panel.Children.Add(new HyperlinkButton
            {
                Content = "Download WebView2 Runtime (Microsoft)",
                NavigateUri = new Uri("https://go.microsoft.com/fwlink/p/?LinkId=2124703"),
            });
            Content = panel;
            // The WebView is closed only after the fallback panel has replaced it as Content.
            _web.Close();
        }
    }

    public void FocusTerminal()
    {
        // Focusing before the browser page is up is a Win32 error that must never surface as a
        // crash. Remember the request and let the page's "ready" message be the signal.
        if (!_ready) { _focusWhenReady = true; return; }
        _focusWhenReady = false;
        _web.Focus(FocusState.Programmatic);
        // Focus goes to the host control first and then to xterm inside the page. Both are needed
        // for keystrokes to reach the terminal.
        Post(new JsonObject { ["t"] = "focus" });
    }

    /// <summary>Drop a pending "focus when ready" request.</summary>
    public void CancelPendingFocus() => _focusWhenReady = false;

    public void ApplyTheme(ThemeBrushes t)
    {
        _theme = t;
        _web.DefaultBackgroundColor = t.Background.Color;   // no white flash before first paint
        SendTheme();
    }

    public void Refresh() => SendTheme();

    /// <summary>
    /// Re-theme the live terminal without restarting it: colours, font, size, cursor and blink
    /// repaint instantly. "app" keeps the legacy theme-derived palette.
    /// </summary>
    private void SendTheme()
    {
        if (!_ready || _theme is null) { return; }
        // With no appearance source, the "app" palette, size 0 (theme default), a block cursor, no
        // extra family and blink on are used.
        var a = Appearance?.Invoke() ?? ("app", 0, "block", "", true);
        // Quotes and backslashes would break the CSS font list — strip them.
        string family = a.Family.Replace("'", "").Replace("\"", "").Replace("\\", "").Trim();
        TerminalSchemes.Scheme? s = TerminalSchemes.Find(a.Scheme);
        var root = new JsonObject
        {
            ["t"] = "theme",
            ["bg"] = s?.Bg ?? Hex(_theme.Background.Color),
            ["fg"] = s?.Fg ?? Hex(_theme.Foreground.Color),
            ["sel"] = s?.Sel ?? Hex(_theme.CursorBar.Color),
            // The retro theme's bundled pixel font takes precedence over the configured family.
            ["font"] = _theme.IsRetro && _theme.FontName.StartsWith("PxPlus", StringComparison.Ordinal)
                ? "'PxPlus IBM VGA8', 'Cascadia Mono', monospace"
                : (family.Length > 0 ? "'" + family + "', " : "") + "'Cascadia Mono', Consolas, monospace",
            ["blink"] = a.Blink,   // cursor blink on/off
            ["size"] = a.Size > 0 ? a.Size : DefaultFontSize,   // 0 = theme default
            ["cursorStyle"] = a.Cursor is "bar" or "underline" ? a.Cursor : "block",
        };
        if (s is not null)
        {
            // Schemes carry their own cursor colour; without a scheme the page derives it from the app theme.
            root["cursor"] = s.Cursor;
            JsonArray ansi = new();
            foreach (string code in s.Ansi) { ansi.Add(code); }
            root["ansi"] = ansi;
        }
        Post(root);
    }

    /// <summary>The appearance-default point size: 16 under the retro theme, 14 otherwise.</summary>
    public int DefaultFontSize => _theme?.IsRetro == true ? 16 : 14;

    /// <summary>
    /// Alpha is dropped. For example, R=30, G=30, B=46 gives "#1E1E2E".
    /// </summary>
    internal static string Hex(Windows.UI.Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    private void OnWebMessage(WebView2 sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        string? json = args.TryGetWebMessageAsString();
        if (json is null) { return; }
        using JsonDocument doc = JsonDocument.Parse(json);
        JsonElement m = doc.RootElement;
        switch (m.GetProperty("t").GetString())
        {
            case "ready":
                _ready = true;
                // The page reports its grid size on "ready", and StartShell below opens the shell
                // at exactly that size.
                _cols = (short)m.GetProperty("cols").GetInt32();
                _rows = (short)m.GetProperty("rows").GetInt32();
                SendTheme();
                StartShell();
                // _ready is already true here, so this call focuses immediately instead of
                // re-queuing the request.
                if (_focusWhenReady) { FocusTerminal(); }
                break;

            case "i": // user keystrokes
                _typedSincePrompt = true;
                _pty?.Write(m.GetProperty("d").GetString() ?? "");
                break;

            case "r":
                _cols = (short)m.GetProperty("cols").GetInt32();
                _rows = (short)m.GetProperty("rows").GetInt32();
                _pty?.Resize(_cols, _rows);
                AppLog.Info($"terminal resize {_cols}x{_rows}");
                break;

            case "toggle":
                ToggleRequested?.Invoke();
                break;

            case "restart":
                StartShell();
                break;

            case "font":
                AppLog.Info("terminal font " + args.TryGetWebMessageAsString());
                break;

            case "zoom":
                ZoomRequested?.Invoke(m.GetProperty("d").GetInt32());
                break;

            case "cwd":   // the shell's hook: prompt text carrying the current directory
                _typedSincePrompt = false;   // a fresh prompt is idle until the user types
                AtPrompt = true;
                _seenPrompt = true;
                // Text typed before the shell was ready goes in at its first prompt.
                string? queued = _typeWhenReady;
                // The queued text counts as typing, so the flag is set back to true after the
                // reset above and this prompt is not reported idle.
                if (queued is not null && _pty is not null)
                { _typeWhenReady = null; _typedSincePrompt = true; _pty.Write(queued); }
                if (ParseCwd(m.GetProperty("d").GetString() ?? "") is { } cwd)
                {
                    LastCwd = cwd;
                    CwdReported?.Invoke(cwd);
                }
                break;
        }
    }

    /// <summary>Fires when the shell moves to a directory (pwsh / cmd prompt OSC 9;9), carrying the expanded local path.</summary>
    public event Action<string>? CwdReported;

    private void StartShell()
    {
        _seenPrompt = false;
        // A shell that never reports a prompt still gets the queued text after a grace period.
        Task.Delay(4000).ContinueWith(_ => UiSafe.SafeEnqueue(_dispatcher, () =>
        {
            if (_seenPrompt || _typeWhenReady is not string pending || _pty is null) { return; }
            _typeWhenReady = null;
            _seenPrompt = true;
            _pty.Write(pending);
        }));
        // The previous shell is disposed before the new one is started.
        _pty?.Dispose();
        _pty = null;
        var pty = new ConPty();
        pty.Output += OnOutput;
        // Only the current shell's exit is reported; an exit from a replaced one is ignored.
        pty.Exited += code => UiSafe.SafeEnqueue(_dispatcher, () =>
        {
            // A shell replaced by a restart may still report its exit later. Comparing with _pty
            // drops that report.
            if (!ReferenceEquals(pty, _pty)) { return; }
            Post(new JsonObject { ["t"] = "exit", ["code"] = code });
        });
        try
        {
            // When unset (or plain Windows PowerShell), use the default shell.
            string? configured = ShellOverride?.Invoke();
            // A blank override or plain "powershell.exe" both mean the default shell. Any other
            // value is used trimmed.
            string shellCommand = string.IsNullOrWhiteSpace(configured) || configured!.Trim().Equals("powershell.exe", StringComparison.OrdinalIgnoreCase)
                ? ConPty.DefaultShell()
                : configured.Trim();
            // Cleared before Start so a prompt report from the new shell is the only thing that
            // sets it again.
            AtPrompt = false;   // new shell: unknown until the first OSC 9;9 prompt
            pty.Start(WithCwdReporting(shellCommand), WorkingDirectory, _cols, _rows);   // pwsh/cmd hook → OSC 9;9
            // Assigned only after Start succeeds, so the exit filter and writes target the running
            // shell.
            _pty = pty;
            AppLog.Info($"terminal started pid={pty.ProcessId} cwd={WorkingDirectory} size={_cols}x{_rows}");
        }
        catch (Exception ex)
        {
            AppLog.Crash("conpty-start", ex);
            Post(new JsonObject { ["t"] = "o", ["d"] = "\r\n[failed to start shell: " + ex.Message + "]\r\n" });
        }
    }

    /// <summary>
    /// True while the shell is showing its prompt. Reported by the hook OSC (OSC 9;9), never by
    /// scraping arbitrary output.
    /// </summary>
    public bool AtPrompt { get; private set; }

    /// <summary>
    /// Wrap a shell command line so OSC 9;9 is emitted with the current directory on EVERY prompt.
    /// PowerShell (powershell/pwsh) gets `-NoExit -EncodedCommand` of a prompt wrapper that keeps
    /// the existing prompt; cmd.exe gets `/k prompt` unless the command line already carries /k.
    /// </summary>
    private string WithCwdReporting(string commandLine)
    {
        // The executable is the quoted first token or else the first space-separated token. For
        // example, "\"C:\\Program Files\\PowerShell\\7\\pwsh.exe\" -NoLogo" gives "pwsh.exe".
        string exe = System.IO.Path.GetFileName(commandLine.TrimStart().StartsWith('"')
            ? commandLine.Trim().Substring(1).Split('"')[0]
            : commandLine.Trim().Split(' ')[0]).ToLowerInvariant();
        _isCmd = exe is "cmd.exe" or "cmd";
        if (exe is "powershell.exe" or "pwsh.exe" or "powershell" or "pwsh")
        {
            // -EncodedCommand takes Base64 of UTF-16LE text, which is what Encoding.Unicode
            // produces, so the script needs no command-line quoting. It first saves the current
            // prompt function in $global:__cdPrompt, and the new prompt calls it after writing the
            // OSC.
            return commandLine + " -NoExit -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes("$global:__cdPrompt = $function:prompt" + PwshOsc));
        }
        // A command line that already carries /k is left alone so a second /k isn't appended.
        if (_isCmd && !commandLine.Contains("/k", StringComparison.OrdinalIgnoreCase))
        {
            // $e is ESC, $P the current path and $G is '>', so every prompt writes the hidden OSC
            // 9;9 path report and then the visible "path>" prompt.
            return commandLine + " /k prompt $e]9;9;$P$e\\$P$G";
        }
        return commandLine;
    }

    /// <summary>Extract a working directory from a shell's cwd report.</summary>
    public static string? ParseCwd(string data)
    {
        // Surrounding whitespace and double quotes are not part of the reported path.
        string p = data.Trim().Trim('"');
        if (p.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
        {
            // A file:// URI may carry a host segment — only its local path is the cwd.
            try { p = new Uri(p).LocalPath; }
            catch (UriFormatException) { return null; }   // malformed percent-escapes are not a cwd
            // A LocalPath such as "/C:/Users" loses its leading slash to become "C:/Users", which
            // the next line turns into "C:\Users".
            if (p.Length > 2 && p[0] == '/' && p[2] == ':') { p = p[1..]; }
        }
        p = p.Replace('/', '\\');
        // && binds tighter than ||, so only a drive path ("C:\x") or a UNC path ("\\server\share")
        // is accepted. Anything else, such as "~" or "/home", gives null.
        return p.Length >= 2 && p[1] == ':' || p.StartsWith(@"\\", StringComparison.Ordinal) ? p : null;
    }

    private void OnOutput(string text)
    {
        // ESC is written as "<ESC>" so escape sequences stay readable in the log.
        if (CaptureOutput) { AppLog.Append("terminal-output.log", text.Replace("\x1b", "<ESC>")); }
        // Only the append that finds no flush queued enqueues one. Flush clears the flag under
        // this same lock, so text arriving after the drain always queues a new flush.
        lock (_gate)
        {
            _pending.Append(text);
            if (_flushQueued) { return; }
            _flushQueued = true;
        }
        UiSafe.SafeEnqueue(_dispatcher, DispatcherQueuePriority.Normal, Flush);
    }

    private void Flush()
    {
        string chunk;
        // Taking the text and clearing the flag in one locked step means no output is lost or left
        // without a queued flush.
        lock (_gate) { chunk = _pending.ToString(); _pending.Clear(); _flushQueued = false; }
        if (chunk.Length > 0) { Post(new JsonObject { ["t"] = "o", ["d"] = chunk }); }
    }

    /// <summary>
    /// Read once per process, so setting the variable later has no effect.
    /// </summary>
    private static readonly bool CaptureOutput =
        !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("CD_AGENT_DIR"));

    private void Post(JsonObject message)
    {
        // Shutdown() is normal teardown (drawer closing, shutdown) — not a failure to log.
        if (_closing || _web.CoreWebView2 is null) { return; }
        try
        {
            _web.CoreWebView2.PostWebMessageAsJson(message.ToJsonString());
        }
        catch (COMException ex)
        {
            // The WebView's page is gone while the host still pumps output (crashed or closed mid-
            // flight) — an expected shutdown race, so log it once per lifetime instead of a trace per line.
            if (!_pageGoneLogged) { _pageGoneLogged = true; AppLog.Info($"terminal: page not reachable ({ex.Message.Trim()})"); }
        }
    }

    /// <summary>
    /// Capture the loaded terminal page to <paramref name="path"/> as a PNG — for screenshot-based
    /// verification of the theme without a human eyeballing the app. Returns the path with the
    /// terminal's position relative to <paramref name="root"/> and its size, in physical pixels.
    /// </summary>
    /// <param name="path">PNG file to write.</param>
    /// <param name="root">Element the reported position is relative to.</param>
    public async Task<string> CaptureAsync(string path, UIElement root)
    {
        if (_web.CoreWebView2 is null) { return "terminal not ready"; }
        // The file is closed before the position is measured, so the PNG is complete when the
        // string is returned.
        using (FileStream file = File.Create(path))
        {
            await _web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, file.AsRandomAccessStream());
        }
        Point origin = _web.TransformToVisual(root).TransformPoint(new Point(0, 0));
        // Converts device-independent units to physical pixels. At 150% scale, an 800-wide
        // terminal reports 1200.
        double scale = XamlRoot?.RasterizationScale ?? 1d;
        return $"{path} at {(int)Math.Round(origin.X * scale)},{(int)Math.Round(origin.Y * scale)} size {(int)Math.Round(_web.ActualWidth * scale)}x{(int)Math.Round(_web.ActualHeight * scale)}";
    }

    public void Shutdown()
    {
        // Set before the shell is disposed so output flushed during teardown is dropped by Post.
        _closing = true;
        _pty?.Dispose();
    }

    /// <summary>Verification hook, proving the global ctrl+` handler is wired into the host.</summary>
    public void SimulateToggleKey()
    {
        ToggleRequested?.Invoke();
    }

    /// <summary>
    /// Evaluate JavaScript in the terminal page and return its JSON-encoded result — for
    /// screenshot-based verification of browser-side visuals. "no page" if the page isn't ready.
    /// </summary>
    /// <param name="script">Page-script source text evaluated in the WebView context.</param>
    public async Task<string> RunScriptAsync(string script)
        => _web.CoreWebView2 is null
            ? "no page"
            : await _web.CoreWebView2.ExecuteScriptAsync(script);
}
