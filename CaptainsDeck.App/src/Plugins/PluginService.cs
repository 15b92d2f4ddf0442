/*
 * Connects loaded plugins to the main window. It builds one notification band, creates the
 * PluginManager rooted at the "plugins" and "plugin-data" folders, and checks each plugin's
 * declared permissions against the grants saved in settings. Requests from plugins for
 * notifications, dialogs, clipboard access or navigation are queued onto the window's dispatcher,
 * and the ones that return an answer hand it back through a task. Provider registration refuses a
 * location scheme already taken by another plugin. Keys, menu items and commands from the window
 * are routed to the plugin runtimes. The expected order is construction, ApplyTheme, StartAsync,
 * and ShutdownAsync when the window closes.
 */
using System.Runtime.InteropServices;
using CaptainsDeck.App.Diagnostics;
using CaptainsDeck.App.Controls;
using CaptainsDeck.App.Input;
using CaptainsDeck.App.Interop;
using CaptainsDeck.Core.Search;
using CaptainsDeck.App.Theming;
using CaptainsDeck.Core.Models;
using CaptainsDeck.Core.Settings;
using CaptainsDeck.Core.Vfs;
using CaptainsDeck.Plugins;
using CaptainsDeck.Providers.Local;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using DispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;

namespace CaptainsDeck.App.Plugins;

/// <summary>
/// The bridge between the window and the plugin runtime: the host the plugins talk to (folder, log,
/// notifications, clipboard, navigation), the folder-location table every provider registers into,
/// and the surfaces that shows their answers — the status bar, the quick-picker, the dialog box, the
/// settings window and the notification band, so a plugin looks and feels exactly like built-in Zenith.
/// </summary>
public sealed class PluginService : IPluginHost
{
    /// <summary>
    /// Supplies the settings, dialogs, active pane and update information that the host calls rely
    /// on.
    /// </summary>
    private readonly MainWindow _window;
    /// <summary>
    /// The window's own queue; anything that touches controls for a plugin call is enqueued here,
    /// because those calls can arrive on any thread.
    /// </summary>
    private readonly DispatcherQueue _dq;
    private readonly ProviderRegistry _providers;
    /// <summary>
    /// Read afresh on each clipboard call, so the current window handle is used rather than one
    /// captured at construction.
    /// </summary>
    private readonly Func<nint> _hwnd;

    /// <summary>
    /// Holds the newest 300 plugin log lines; it is locked on itself because Log and RecentLog may
    /// run on different threads.
    /// </summary>
    private readonly List<string> _log = new();
    /// <summary>
    /// The band and its two text blocks are built once and reused, so a new notification replaces
    /// the one on screen.
    /// </summary>
    private readonly Border _toast;
    private readonly TextBlock _toastTitle, _toastText;
    /// <summary>
    /// One-shot timer that hides the band; it is restarted by each Notify.
    /// </summary>
    private readonly DispatcherQueueTimer _toastTimer;
    private readonly ISecretStore _secrets;

    public PluginManager Manager { get; }

    /// <summary>
    /// Plugins live in "plugins" and keep their data in "plugin-data" beside the settings file
    /// (the per-user app folder when none is given); that folder stays out of the plugins' reach.
    /// </summary>
    public PluginService(MainWindow window, ProviderRegistry providers, Func<nint> hwnd, string? settingsDir)
    {
        _window = window;
        _providers = providers;
        _hwnd = hwnd;
        _dq = window.DispatcherQueue;
        // Secrets live in this store rather than in the settings file.
        _secrets = new CredentialSecretStore();

        _toastTitle = new TextBlock { FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        _toastText = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = 0.85 };
        _toast = new Border
        {
            Child = new StackPanel { Spacing = 2, Children = { _toastTitle, _toastText } },
            Padding = new Thickness(14, 10, 14, 10),
            CornerRadius = new CornerRadius(6),
            Margin = new Thickness(0, 0, 16, 48),
            MaxWidth = 420,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Visibility = Visibility.Collapsed,
        };
        // A tap dismisses the band early; a later tick just collapses it again.
        _toast.Tapped += OnToastTapped;
        // Created from the window's queue, so Tick fires on the UI thread and may change the band
        // directly.
        _toastTimer = _dq.CreateTimer();
        _toastTimer.Interval = TimeSpan.FromSeconds(6);
        _toastTimer.IsRepeating = false;
        _toastTimer.Tick += OnToastTick;

        // With no settings folder given, the folder of the default settings path is used, so for a
        // default of D\settings.json the plugins go in D\plugins and their data in D\plugin-data.
        var dir = settingsDir ?? Path.GetDirectoryName(SettingsStore.DefaultPath)!;
        // Created last because the manager receives this host, and its callbacks can reach the
        // band and timer set up above.
        Manager = new PluginManager(this, Path.Combine(dir, "plugins"), Path.Combine(dir, "plugin-data"), [dir]);
    }

    /// <summary>The status bar changed — an item appeared, moved or went away. Arrives on the UI thread.</summary>
    public event Action<string, string, string>? StatusItemChanged;

    /// <summary>
    /// The window places this element in its layout; the alignment and margin put it at the bottom
    /// right, above the bottom edge.
    /// </summary>
    public UIElement Toast => _toast;

    /// <summary>The notification band follows the theme; it's built once, in the window's own colours.</summary>
    public void ApplyTheme(ThemeBrushes t)
    {
        // Must be called again whenever the theme changes, because the band keeps whatever brushes
        // it was last given.
        _toast.Background = t.StatusBackground;
        _toast.BorderBrush = t.ActiveTab;
        _toast.BorderThickness = new(1);
        _toastTitle.Foreground = _toastText.Foreground = t.StatusForeground;
        _toastTitle.FontFamily = _toastText.FontFamily = t.Font;
    }

    /// <summary>
    /// Holds the latest notification as "title | message" and is set on the UI thread when the band
    /// is shown.
    /// </summary>
    public string? LastToast { get; private set; }

    /// <summary>Finds every plugin in every place it can live and starts it, as each one was enabled before.</summary>
    public async Task StartAsync()
    {
        // Any failure other than running out of memory is only logged, so a bad plugin folder
        // doesn't stop the window from starting.
        try
        {
            // Discovery has to come first, since activation works from the plugins it found, using
            // the saved enabled list and Unapproved as the permission check.
            Manager.Discover();
            await Manager.ActivateAllAsync(_window.Settings.Current.EnabledPlugins, Unapproved);
            AppLog.Info($"plugins: {Manager.Plugins.Count} installed, {Manager.Plugins.Count(p => p.IsActive)} running");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            AppLog.Info("plugins: " + ex.GetType().Name + " " + ex.Message);
        }
    }

    public Task ShutdownAsync() => Manager.ShutdownAsync();

    // -------- permissions --------

    public IReadOnlyList<string> Unapproved(PluginManifest m)
    {
        // A plugin with no saved grant entry gets an empty list, so every permission it declares
        // counts as unapproved. Example: a manifest lists fs, net, fs and the grants hold fs, so
        // the result is just net.
        List<string> granted = _window.Settings.Current.PluginGrants.TryGetValue(m.Id, out List<string>? g) ? g : new();
        return m.Permissions.Distinct().Where(p => !granted.Contains(p)).ToList();
    }

    /// <summary>Remembers that the permissions the plugin has now are the ones its user agreed to.</summary>
    public void Approve(PluginManifest m)
    {
        // Replaces the whole grant list with a sorted, duplicate-free copy, so permissions the
        // manifest no longer declares are forgotten; SaveSoon writes the file later rather than
        // right away.
        _window.Settings.Current.PluginGrants[m.Id] = m.Permissions.Distinct().Order(StringComparer.Ordinal).ToList();
        _window.Settings.SaveSoon();
    }

    // -------- logging, notifications --------

    public IReadOnlyList<string> RecentLog { get { lock (_log) { return _log.ToList(); } } }

    public void Log(string pluginId, string level, string message)
    {
        // Stamped in local time; for example, "14:03:07 [p1] warn: text".
        string line = $"{DateTime.Now:HH:mm:ss} [{pluginId}] {level}: {message}";
        // Once the list passes 300 lines the oldest are cut. With 305 lines, RemoveRange(0, 5)
        // leaves the newest 300.
        lock (_log) { _log.Add(line); if (_log.Count > 300) _log.RemoveRange(0, _log.Count - 300); }
        // Forwarded to the app log outside the lock, so a slow log write never holds up other
        // callers.
        AppLog.Info("plugin " + line);
    }

    /// <summary>Shows the notification band, for a few seconds. The plugin's own name is the tooltip;
    /// an empty message is a headline with nothing under it.</summary>
    public void Notify(string pluginName, string title, string message) => UiSafe.SafeEnqueue(_dq, () =>
    {
        _toastTitle.Text = title;
        _toastText.Text = message;
        // An empty message collapses the second line, which leaves a title-only band.
        _toastText.Visibility = message.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        ToolTipService.SetToolTip(_toast, pluginName);
        _toast.Visibility = Visibility.Visible;
        LastToast = title + " | " + message;
        // Stop before Start restarts the six-second countdown, so a notification that arrives
        // while another is showing gets its full time.
        _toastTimer.Stop();
        _toastTimer.Start();
    });

    private void OnToastTapped(object sender, TappedRoutedEventArgs e) => _toast.Visibility = Visibility.Collapsed;

    private void OnToastTick(DispatcherQueueTimer t, object o) => _toast.Visibility = Visibility.Collapsed;

    // -------- windows of its own: quick-pick, input box, settings window, reports --------

    /// <summary>A question from a plugin, run on the UI thread and answered from it; an Esc or a cancel is a null.</summary>
    private Task<T> OnUi<T>(Func<Task<T>> f)
    {
        // Continuations run asynchronously so that the awaiting plugin code doesn't resume inline
        // inside SetResult on the UI thread.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Exceptions thrown by the dialog code fault the returned task instead of escaping on the
        // dispatcher. If the work can't be queued, the task faults at once, so the caller never
        // waits forever.
        if (!UiSafe.SafeEnqueue(_dq, async () => { try { tcs.SetResult(await f()); } catch (Exception ex) when (ex is not OutOfMemoryException) { tcs.SetException(ex); } }))
            tcs.SetException(new InvalidOperationException("The window is closing"));
        return tcs.Task;
    }

    public Task<string?> QuickPickAsync(string pluginName, string title, string placeholder, IReadOnlyList<string> items) =>
        OnUi<string?>(async () =>
        {
            // Each string serves as both label and tag, and the tag is what gets returned on a
            // pick.
            var all = items.Select(i => new PickerItem(i, null, i)).ToList();
            // A blank filter shows every item, and otherwise FuzzyMatcher.Rank orders them. Rows
            // is the item count plus one, kept between 4 and 14: 2 items give 4 rows and 30 items
            // give 14.
            var res = await _window.Dialogs.PickAsync(new PickerSpec(title)
            {
                Items = all,
                Source = (t, _) => string.IsNullOrWhiteSpace(t) ? all
                    : FuzzyMatcher.Rank(all, t, i => i.Label, 200),
                Placeholder = placeholder.Length > 0 ? placeholder : "Type to filter",
                Hint = $"From the plugin {pluginName} · Enter pick · Esc cancel",
                Rows = Math.Clamp(all.Count + 1, 4, 14),
            });
            // Only a real pick returns a string; Esc or any other action returns null.
            return res.Action == PickerAction.Pick ? res.Item?.Tag as string : null;
        });

    public Task<string?> InputBoxAsync(string pluginName, string title, string placeholder, string value) =>
        OnUi<string?>(async () =>
        {
            // Without a placeholder, the prompt line names the plugin that is asking.
            var res = await _window.Dialogs.ShowAsync(new DialogSpec(title,
                placeholder.Length > 0 ? placeholder : $"(asked by the plugin {pluginName})")
            {
                Input = value, Buttons = new[] { "OK", "Cancel" }, CancelButton = 1,
            });
            // Button 0 is OK; Cancel or any other outcome returns null rather than the text typed.
            return res.Button == 0 ? res.Input : null;
        });

    /// <summary>
    /// A one-line question whose sub-line really asks something — a passphrase, a token. When
    /// <paramref name="secure"/> is set the box is masked, so nothing typed can be read over the user's shoulder.
    /// </summary>
    public Task<string?> InputBoxAsync(string pluginName, string title, string message, string placeholder, string value, bool secure) =>
        OnUi<string?>(async () =>
        {
            // The prompt is the message, then the placeholder, then an attribution line. With an
            // empty message and a placeholder of "Token", the prompt reads "Token".
            string prompt = message.Length > 0 ? message
                : placeholder.Length > 0 ? placeholder : $"(asked by the plugin {pluginName})";
            var res = await _window.Dialogs.ShowAsync(new DialogSpec(title, prompt)
            {
                Input = value, Password = secure, Buttons = new[] { "OK", "Cancel" }, CancelButton = 1,
            });
            return res.Button == 0 ? res.Input : null;
        });

    /// <summary>
    /// Reported from the update checker's current version.
    /// </summary>
    public string AppVersion => _window.Updates.CurrentVersion;

    /// <summary>
    /// This read doesn't go through the UI thread.
    /// </summary>
    public Task<string?> MetadataAsync(string path) => FileMetadata.ReadAsync(path);

    public Task<bool> ConfirmAsync(string pluginName, string title, string message, string confirmTitle, bool destructive) =>
        OnUi(async () =>
        {
            // For a destructive action the dialog is marked as dangerous and Cancel becomes the
            // default button, so pressing Enter alone doesn't confirm it. Only button 0 returns
            // true.
            var res = await _window.Dialogs.ShowAsync(new DialogSpec(title,
                message.Length > 0 ? message : $"(asked by the plugin {pluginName})")
            {
                Buttons = new[] { confirmTitle, "Cancel" }, CancelButton = 1,
                Danger = destructive, DefaultButton = destructive ? 1 : 0,
            });
            return res.Button == 0;
        });

    public void ShowReport(string pluginName, string title, string text) => UiSafe.SafeEnqueue(_dq, () =>
    {
        // The report text first has CRLF folded to LF and then every LF expanded, so mixed line
        // endings come out uniform without doubling CR: "a\r\nb\nc" becomes "a\r\nb\r\nc".
        string safe = SafeFileName(title);
        _window.Dialogs.ShowReportAsync(new ReportSpec(title, text.Replace("\r\n", "\n").Replace("\n", "\r\n"))
        {
            Note = "From the plugin " + pluginName,
            Copy = t => { ShellClipboard.SetText(_hwnd(), t); return Task.CompletedTask; },
            Save = async t =>
            {
                // Saves as UTF-8 without a byte-order mark and returns the chosen path, or null
                // when the picker is cancelled.
                string? p = await FilePickers.PickSaveFileAsync(_window, safe, "Text", ".txt");
                if (p != null) await File.WriteAllTextAsync(p, t, new System.Text.UTF8Encoding(false));
                return p;
            },
        });
    });

    public void ShowTable(string pluginName, string title, IReadOnlyList<string> columns,
        IReadOnlyList<IReadOnlyList<string>> rows, string? summary) => UiSafe.SafeEnqueue(_dq, () =>
    {
        // There is always at least one column; an empty column list gives a single blank header.
        int n = Math.Max(1, columns.Count);
        string[] header = columns.Count > 0 ? columns.ToArray() : new[] { "" };
        // Each row is padded or cut to n cells, with line breaks turned into spaces. With three
        // columns, a row of just "a" becomes "a", "", "", and a five-cell row keeps its first
        // three cells.
        var all = rows.Select(r => new SettingsTableRow(Enumerable.Range(0, n)
            .Select(i => i < r.Count ? r[i].ReplaceLineEndings(" ") : "").ToList())).ToList();

        var cols = Enumerable.Range(0, n).Select(i =>
        {
            // The width comes from the header and at most the first 300 rows, clamped to 4–48. A
            // header "Name" with a 60-character cell gives 48.
            int widest = Math.Max(header[i].Length, all.Take(300).Select(r => r.Cells[i].Length).DefaultIfEmpty(0).Max());
            return new SettingsColumn(header[i], 0, Math.Clamp(widest, 4, 48));
        }).ToList();

        // The clipboard gets the rows on screen; the CSV file gets every row. Neither changes what's shown.
        string Text(IEnumerable<SettingsTableRow> list) =>
            string.Join("\r\n", (new[] { string.Join("\t", header) })
                .Concat(list.Select(r => string.Join("\t", r.Cells)))) + "\r\n";

        string? lastFilter = null;
        // Shared by the filter callback and the Copy button, so Copy always takes the rows the
        // current filter shows.
        IReadOnlyList<SettingsTableRow> shown = all;
        // The filter is trimmed and matched case-insensitively as a substring of any cell; a blank
        // filter brings back all rows.
        var table = new SettingsTable(cols, filter =>
        {
            lastFilter = filter;
            return shown = string.IsNullOrWhiteSpace(filter) ? all
                : all.Where(r => r.Cells.Any(c => c.Contains(filter.Trim(), StringComparison.OrdinalIgnoreCase))).ToList();
        })
        {
            // The empty-state text is fixed when the table is built: "No rows" when nothing came
            // in, and otherwise "No row matches".
            Placeholder = "Filter", Fill = true, MinRows = 10,
            EmptyText = all.Count == 0 ? "No rows" : "No row matches",
        };

        string safe = SafeFileName(title);
        var buttons = new SettingsButtons(
            new SettingsButton("Copy", () =>
            {
                // The hint compares counts to tell whether the whole table or only the filtered
                // rows were copied.
                ShellClipboard.SetText(_hwnd(), Text(shown));
                _window.ActivePane.ShowHint(shown.Count == all.Count
                    ? $"Copied {all.Count} rows" : $"Copied the {shown.Count} rows that match", true);
                return Task.CompletedTask;
            }, "Copies the rows (the ones that match the filter) as tab-separated text, ready to paste into Excel"),
            new SettingsButton("Save CSV…", async () =>
            {
                // Writes every row whatever the filter shows, as UTF-8 with a byte-order mark; a
                // cancelled picker writes nothing.
                string? p = await FilePickers.PickSaveFileAsync(_window, safe, "CSV (comma-separated)", ".csv");
                if (p == null) return;
                await File.WriteAllTextAsync(p, Csv(header, all.Select(r => r.Cells)), new System.Text.UTF8Encoding(true));
                _window.ActivePane.ShowHint("Saved " + Path.GetFileName(p), true);
            }, "Saves every row as a CSV file that Excel opens directly"));

        var els = new List<SettingsElement> { table, buttons };
        // Without a summary the note counts rows with thousands separators: 1 gives "1 row" and
        // 1234 gives "1,234 rows".
        els.Add(new SettingsNote((summary
            ?? $"{all.Count:#,0} row{(all.Count == 1 ? "" : "s")}") + " · from the plugin " + pluginName));

        // The page hands back the same element list each time it asks. The settings window is
        // read-only and isn't awaited, so this enqueued action ends once the window opens.
        var page = new SettingsPage(title, "\uE8A5", () => els);
        _ = _window.Dialogs.ShowSettingsAsync(new SettingsSpec(title, new[] { page }, new()) { ReadOnly = true });
    });

    internal static string Csv(IReadOnlyList<string> header, IEnumerable<IReadOnlyList<string>> rows)
    {
        // A field is quoted only when it holds a comma, quote, CR, LF or semicolon, and its quotes
        // are doubled: He said "hi" becomes "He said ""hi""".
        string Field(string s) =>
            s.IndexOfAny(new[] { ',', '"', '\r', '\n', ';' }) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
        var sb = new System.Text.StringBuilder();
        // Every line, the last one included, ends with CRLF.
        sb.Append(string.Join(",", header.Select(Field))).Append("\r\n");
        foreach (var r in rows) sb.Append(string.Join(",", r.Select(Field))).Append("\r\n");
        return sb.ToString();
    }

    private static string SafeFileName(string title)
    {
        // Characters that aren't valid in file names become spaces and the result is trimmed.
        // "Q1/Q2: sales" becomes "Q1 Q2  sales". An empty result falls back to "Report", and
        // anything longer is cut to 80 characters.
        string s = new string(title.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? ' ' : c).ToArray()).Trim();
        return s.Length == 0 ? "Report" : s[..Math.Min(80, s.Length)];
    }

    /// <summary>Navigates the active pane to the path, on the UI thread.</summary>
    public void OpenLocation(string path) => UiSafe.SafeEnqueue(_dq, () => _window.ActivePane.NavigateAsync(path));

    /// <summary>A saved secret is one entry per plugin and key in the secret store.</summary>
    private static string SecretName(string pluginId, string key) => pluginId + "/" + key;
    /// <summary>
    /// Names take the form plugin id, slash, key (for example "p1/token"), so two plugins using the
    /// same key never share an entry.
    /// </summary>
    public string? SecretGet(string pluginId, string key) => _secrets.Get(SecretName(pluginId, key));
    public void SecretSet(string pluginId, string key, string value) => _secrets.Set(SecretName(pluginId, key), value);
    public void SecretDelete(string pluginId, string key) => _secrets.Remove(SecretName(pluginId, key));
    public void SecretsRemoveAll(string pluginId)
    {
        // The prefix includes the slash, so removing p1's secrets leaves p12's alone. An
        // IOException on one entry is logged as a warning, and the loop goes on with the rest.
        foreach (string name in _secrets.Keys(pluginId + "/")) try { _secrets.Remove(name); }
        catch (IOException ex) { Log(pluginId, "warn", "couldn't remove a saved secret: " + ex.Message); }
    }

    /// <summary>
    /// The shell clipboard is used on the UI thread with the window's handle.
    /// </summary>
    public Task<string?> ClipboardReadAsync() => OnUi(() => Task.FromResult(ShellClipboard.GetText(_hwnd())));
    /// <summary>
    /// The bool result exists only to fit OnUi's Task&lt;T&gt;.
    /// </summary>
    public Task ClipboardWriteAsync(string text) => OnUi(() => { ShellClipboard.SetText(_hwnd(), text); return Task.FromResult(true); });

    /// <summary>
    /// The setting is read on each call, so a change takes effect without restarting plugins.
    /// </summary>
    public bool ShellCommandsEnabled => _window.Settings.Current.PluginShellEnabled;

    /// <summary>
    /// The only settings a plugin may read; any other key returns null.
    /// </summary>
    private static readonly string[] s_readable = { "theme", "showHidden", "sidebarVisible",
        "previewVisible", "terminalVisible", "keymap", "confirmDelete", "restoreSession",
        "rememberFolderSort", "terminalSyncsPath", "checkForUpdates" };

    public string? GetSetting(string key)
    {
        if (!s_readable.Contains(key)) return null;
        // The whole settings object is serialized and parsed again on every call. The value comes
        // back as JSON text, so a bool reads as true and a string keeps its quotes.
        var obj = System.Text.Json.Nodes.JsonNode.Parse(SettingsStore.ToJson(_window.Settings.Current));
        return obj?[key]?.ToJsonString();
    }
    /// <summary>
    /// Returns the same allow-list that GetSetting checks against.
    /// </summary>
    public IReadOnlyList<string> SettingKeys() => s_readable;

    // -------- the status bar, and the folder locations --------

    public void StatusBarChanged(string pluginId, string itemId, string? title, string? icon, bool removed) =>
        UiSafe.SafeEnqueue(_dq, () => StatusItemChanged?.Invoke(pluginId, itemId, removed ? null : title ?? ""));

    /// <summary>
    /// Does nothing if the plugin is unknown or has no runtime.
    /// </summary>
    public void StatusClicked(string pluginId, string itemId) =>
        Manager.Find(pluginId)?.Runtime?.StatusItemClicked(itemId);

    public void RegisterProvider(IZenithProvider provider)
    {
        // Only plugin providers are checked. The same plugin may register its own scheme again,
        // but a scheme held by another active plugin throws and names that plugin.
        if (provider is JsProvider mine)
        {
            JsProvider? taken = Locations().FirstOrDefault(l => l.Scheme == mine.Scheme && l.PluginId != mine.PluginId);
            if (taken != null)
                throw new PluginException($"The location '{mine.Scheme}://' is already used by the plugin "
                    + (Manager.Find(taken.PluginId)?.Name ?? taken.PluginId));
        }
        // Registration happens only after the check passes, so a rejected provider never reaches
        // the registry.
        _providers.Register(provider);
        if (provider is JsProvider j) Log(j.PluginId, "info", $"added the location {j.Root} ({j.Name})");
    }

    public void UnregisterProvider(string scheme)
    {
        // Removes every plugin provider with that scheme, whichever plugin owns it; other
        // providers are untouched.
        _providers.Unregister(p => p is JsProvider j && j.Scheme == scheme);
    }

    /// <summary>
    /// Only active plugins count, and their Runtime is taken as present.
    /// </summary>
    public IEnumerable<JsProvider> Locations() => Manager.Plugins.Where(p => p.IsActive).SelectMany(p => p.Runtime!.Providers);

    // -------- plugin menu items --------

    /// <summary>The when-clause's view of a selection, item by item.</summary>
    public static WhenClause.Selection SelectionOf(IReadOnlyList<FileItem> items) =>
        new(items.Count,
            items.Count > 0 && items[0].IsDirectory,
            items.Any(i => i.IsDirectory),
            items.Any(i => !i.IsDirectory),
            items.Count > 0 && !items[0].IsDirectory ? items[0].Extension : null,
            items.Count > 0 ? items[0].Name : null);

    /// <summary>What a plugin is handed about the selection — plain, snake_cased and in the order it's in.</summary>
    public static string FilesJson(IEnumerable<FileItem> items) =>
        PluginManager.FilesJson(items.Select(i => (i.Name, i.FullPath, i.IsDirectory, i.Size, i.ModifiedUtc,
            (i.Attributes & FileAttributes.Hidden) != 0)));

    /// <summary>Runs the plugin's own function for the menu item it registered.</summary>
    public async Task RunMenuItemAsync(PluginManager.MenuItem m, IReadOnlyList<FileItem> items)
    {
        try
        {
            // A false result means the runtime had no handler for that id, and the user sees a
            // hint rather than an error.
            if (!await m.Plugin.Runtime!.RunMenuItemAsync(m.Item.Id, FilesJson(items)))
                _window.ActivePane.ShowHint(m.Plugin.Name + " didn't register '" + m.Item.Title + "'");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any failure other than running out of memory becomes an error dialog, so a faulty
            // plugin can't bring down the caller.
            await PluginError(m.Plugin.Name, ex);
        }
    }

    public async Task RunCommandAsync(PluginManager.CommandItem c)
    {
        try
        {
            // Handled the same way as menu items: a missing handler gives a hint, and a thrown
            // error gives a dialog.
            if (!await c.Plugin.Runtime!.RunCommandAsync(c.Command.Id))
                _window.ActivePane.ShowHint(c.Plugin.Name + " didn't register '" + c.Command.Title + "'");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            await PluginError(c.Plugin.Name, ex);
        }
    }

    private Task PluginError(string name, Exception ex)
    {
        // The message holds the plugin name and PluginRuntime's description of the exception, with
        // a single OK button.
        return _window.Dialogs.ShowAsync(new DialogSpec("Plugin error",
            name + ":\n" + PluginRuntime.Describe(ex)) { Buttons = new[] { "OK" } });
    }

    // -------- keys --------

    /// <summary>A key from the window that a plugin has taken: a function key always, a letter or arrow only with Ctrl or Alt held.</summary>
    public bool HandleKey(VirtualKey key, KeyMods mods)
    {
        // Without Ctrl or Alt only F1–F24 pass: a plain A returns false, while Shift+F5 goes on to
        // the search.
        if (!mods.Ctrl && !mods.Alt && (key < VirtualKey.F1 || key > VirtualKey.F24)) return false;
        foreach (var p in Manager.Plugins.Where(p => p.IsActive))
            foreach (var kb in p.Manifest.Contributes?.Keybindings ?? new List<KeybindingContribution>())
            {
                // Bindings that fail to parse are skipped. The spec is normalized first, so
                // "Cmd+Shift+P" is parsed as "ctrl+shift+p".
                if (!CommandPalette.TryParse(NormalizeKey(kb.Key), out var k, out var m)) continue;
                // Modifiers have to match exactly. Active plugins are searched in order, and the
                // first match wins.
                if (k != key || m != mods) continue;
                // A binding to a command that isn't declared still runs, with the command id used
                // as its title.
                var cmd = p.Manifest.Contributes?.Commands?.FirstOrDefault(c => c.Id == kb.Command)
                          ?? new CommandContribution { Id = kb.Command, Title = kb.Command };
                // Started without waiting, so key handling returns at once; failures surface
                // through RunCommandAsync's own dialog.
                _ = RunCommandAsync(new PluginManager.CommandItem(p, cmd));
                return true;
            }
        return false;
    }

    /// <summary>What a key spec reads as, in which bad taste doesn't count against it.</summary>
    internal static string NormalizeKey(string spec) =>
        string.Join("+", spec.Split('+').Select(x => x.Trim().ToLowerInvariant() switch
        {
            "cmd" or "win" or "command" or "control" or "meta" or "super" => "ctrl",
            "opt" or "option" => "alt",
            var s => s,
        }));

    // -------- file events --------

    public void FileOpened(string path) => Manager.Emit("fileOpen", path);

    /// <summary>
    /// Like fileOpen, this only passes the event and path to the manager, which delivers them to
    /// plugins.
    /// </summary>
    public void DirectoryOpened(string path) => Manager.Emit("directoryOpen", path);
}
