/*
 * Drives the plugin management menu and its dialogs, and separately fetches local copies of
 * archive and remote items for previewing. PluginsController loops a picker that lists discovered
 * plugins plus fixed action rows, and routes each choice to the toggle, remove, install, reload,
 * log or shell-permission handler. Handlers that change the window's current settings call
 * SaveSoon afterwards. The list, toggle, remove, install and reload entry points return early when
 * License.Require(ProFeature.Plugins) is false. PreviewFetcher runs one fetch at a time, extracts
 * or downloads each item into its own temp subfolder, and keeps at most 30 results keyed by path,
 * size and modification time, deleting the folders of evicted entries.
 */
using CaptainsDeck.App.Controls;
using CaptainsDeck.Core.Settings;
using CaptainsDeck.Core.Licensing;
using CaptainsDeck.Core.Models;
using CaptainsDeck.Plugins;
using CaptainsDeck.Core.Panes;
namespace CaptainsDeck.App.Operations;

/// <summary>
/// Orchestrates interaction for PluginsController.
/// </summary>
public sealed class PluginsController
{
    private readonly MainWindow _w;
    /// <summary>
    /// Tags for the fixed picker rows; being strings, they never match the PluginInfo tags that
    /// plugin rows carry.
    /// </summary>
    private const string Install = "::install";
    private const string OpenFolder = "::folder";
    private const string Reload = "::reload";
    private const string Log = "::log";
    private const string Shell = "::shell";
    /// <summary>
    /// Initializes a new instance of the PluginsController class.
    /// </summary>
    public PluginsController(MainWindow window) => _w = window;

    private PluginManager Manager => _w.Plugins.Manager;

    /// <summary>
    /// Returns the asynchronous task for Show.
    /// </summary>
    public Task ShowAsync() => !_w.License.Require(ProFeature.Plugins) ? Task.CompletedTask : _w.ShowSettingsAsync("Plugins");

    /// <summary>
    /// Returns the asynchronous task for ShowList.
    /// </summary>
	public async Task ShowListAsync()
	{
		if (!_w.License.Require(ProFeature.Plugins)) return;
		// Each pass runs Discover again, so a toggle, removal or reload is shown on the next pass;
		// continue re-shows the list and return closes it.
		while (true)
		{
			Manager.Discover();
			AppSettings s = _w.Settings.Current;
			List<PickerItem> items = [];
			foreach (PluginInfo p in Manager.Plugins)
			{
				// Precedence: active is "on"; an error counts only while the id is still in
				// EnabledPlugins; then a missing manifest is "broken". For example, a plugin with
				// an Error that is not enabled but has a manifest shows "off".
				string status = p.IsActive ? "on" : p.Error != null && s.EnabledPlugins.Contains(p.Id) ? "error"
					: p.Manifest is null ? "broken" : "off";
				// With a manifest the detail reads version · description (or the id), plus the
				// error's first line for "error" rows; without one it is the LoadError or empty.
				string detail = p.Manifest is not null
					? p.Manifest.Version + " · " + (p.Manifest.Description ?? p.Id) + (status == "error" ? " · " + FirstLine(p.Error) : "")
					: p.LoadError ?? "";
				items.Add(new(p.Name, detail, p, status));
			}
			items.Add(new("Install a plugin from the cursor item (.zip or folder)…", "A plugin folder has manifest.json and main.js (Mac plugins work too)", Install, "add"));
			items.Add(new("Open the plugins folder", Manager.PluginsDir, OpenFolder));
			items.Add(new("Reload plugins", "Restart the plugins that are on (after editing their files)", Reload));
			items.Add(new("Plugin log", "Messages and errors from plugins", Log));
			items.Add(new("Shell commands for plugins: " + (s.PluginShellEnabled ? "allowed" : "not allowed"), "Plugins with the shell permission can run commands only while this is allowed", Shell, s.PluginShellEnabled ? "on" : "off"));
			// The picker height is the row count plus one, capped at 16.
			PickerResult r = await _w.Dialogs.PickAsync(new("Plugins")
			{ Items = items, Placeholder = "Type to filter", Hint = "Enter turn on / off · Shift+Del remove a plugin", AllowDelete = true, Rows = Math.Min(16, items.Count + 1) });
			switch (r.Action)
			{
				// Plugin-tagged picks and deletes are matched first; a delete on a fixed row falls
				// to default and closes the list.
				case PickerAction.Pick when r.Item?.Tag is PluginInfo p:
					await ToggleAsync(p);
					continue;
				case PickerAction.Delete when r.Item?.Tag is PluginInfo p:
					await RemoveAsync(p);
					continue;
				case PickerAction.Pick:
					// Install and opening the folder leave the list; reload, log and the shell
					// toggle come back to it.
					if (r.Item?.Tag is string action && action == Install) { await InstallAsync(); return; }
					// The folder is created first so navigation has a target even before any
					// plugin is installed.
					if (r.Item?.Tag is string f && f == OpenFolder) { Directory.CreateDirectory(Manager.PluginsDir); await _w.ActivePane.NavigateAsync(Manager.PluginsDir); return; }
					if (r.Item?.Tag is string re && re == Reload) { await ReloadAsync(); continue; }
					if (r.Item?.Tag is string lo && lo == Log) { await ShowLogAsync(); continue; }
					if (r.Item?.Tag is string sh && sh == Shell) { await ToggleShellAsync(); continue; }
					return;
				default:
					return;
			}
		}
	}

    /// <summary>
    /// Returns the text before the first '\n'; null gives "".
    /// </summary>
    private static string FirstLine(string? s) => s?.Split('\n')[0] ?? "";

    /// <summary>
    /// Returns the asynchronous task for Toggle.
    /// </summary>
    public async Task ToggleAsync(PluginInfo p)
    {
        if (!_w.License.Require(ProFeature.Plugins))
        {
            return;
        }

        AppSettings s = _w.Settings.Current;
        // Turning off deactivates, drops the id from EnabledPlugins and saves, without another
        // confirmation.
        if (p.IsActive)
        {
            await Manager.DeactivateAsync(p.Id);
            s.EnabledPlugins.Remove(p.Id);
            _w.Settings.SaveSoon();
            _w.ActivePane.ShowHint(p.Name + " is off");
            return;
        }
        if (p.Manifest is null) { await Error(p.Name + " can't be loaded:\n" + p.LoadError); return; }

        // Declining the permission dialog leaves the plugin off and settings untouched.
        if (!await ConfirmPermissionsAsync(p.Manifest)) { return; }

        _w.Plugins.Approve(p.Manifest);
        string? err = await Manager.ActivateAsync(p.Id);
        // The id is enabled even when ActivateAsync returned an error, which is what lets the list
        // show it as "error" rather than "off".
        if (!s.EnabledPlugins.Contains(p.Id))
        {
            s.EnabledPlugins.Add(p.Id);
        }

        _w.Settings.SaveSoon();
        if (err != null) { await Error(p.Name + " couldn't start:\n" + err); }
        else { _w.ActivePane.ShowHint(p.Name + " is on"); }
    }

    private async Task<bool> ConfirmPermissionsAsync(PluginManifest m)
    {
        // One line per distinct permission: "!" for high-risk, "•" otherwise, then the known
        // description or the raw name with "(unknown)".
        IEnumerable<string> lines = m.Permissions.Distinct().Select(x => (PluginManifest.IsHighRisk(x) ? "  ! " : "  • ")
            + (PluginManifest.KnownPermissions.TryGetValue(x, out string? d) ? d : x + " (unknown)"));
        string detail = m.Permissions.Count == 0 ? "  (no special permissions)" : string.Join("\n", lines);
        bool risky = m.Permissions.Any(PluginManifest.IsHighRisk);
        // When any permission is high-risk the default button becomes Cancel, so pressing Enter
        // does not turn the plugin on.
        DialogResult r = await _w.Dialogs.ShowAsync(new DialogSpec("Turn on plugin",
            m.Name + " " + m.Version + (m.Author != null ? " by " + m.Author : "")
            + "\n\nIt asks to:\n" + detail
            + (risky ? "\n\n! marks permissions that can change files, reach the network or run programs. Only turn on plugins you trust." : "")
            + "\n\nPlugins can't read keys, passwords or browser data, and files they delete go to the Recycle Bin.")
        { Buttons = ["Turn on", "Cancel"], CancelButton = 1, DefaultButton = risky ? 1 : 0 });
        // Only the first button counts as consent; any other result, including cancelling, returns
        // false.
        return r.Button == 0;
    }

    /// <summary>
    /// Returns the asynchronous task for Remove.
    /// </summary>
	public async Task RemoveAsync(PluginInfo p)
	{
		if (!_w.License.Require(ProFeature.Plugins)) return;
		// DefaultButton 1 makes Cancel the default here as well.
		DialogResult r = await _w.Dialogs.ShowAsync(new DialogSpec("Remove plugin", "Remove " + p.Name + "? Its folder goes to the Recycle Bin.") { Buttons = ["Remove", "Cancel"], CancelButton = 1, DefaultButton = 1 });
		if (r.Button != 0) return;
		// Settings, grants, stored data and secrets are cleared before the folder is recycled, so
		// a failed delete is reported but the plugin is already forgotten.
		await Manager.DeactivateAsync(p.Id);
		_w.Settings.Current.EnabledPlugins.Remove(p.Id);
		_w.Settings.Current.PluginGrants.Remove(p.Id);
		_w.Settings.SaveSoon();
		Manager.ForgetData(p.Id);
		_w.Plugins.SecretsRemoveAll(p.Id);
		try { Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(p.Directory, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin); }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException) { await Error(ex.Message); }
	}

    /// <summary>Install from the cursor item (.zip or a plugin folder).</summary>
	public async Task InstallAsync(string? path = null)
	{
		if (!_w.License.Require(ProFeature.Plugins)) return;
		PaneView pane = _w.ActivePane;
		FileItem? cursorItem = pane.Model?.CursorItem;
		// An explicit path wins; otherwise the cursor item, unless it is the parent entry, is
		// mapped to a local path by the active tab's provider, and any null along the way gives
		// null.
		string? chosen = path ?? (cursorItem is null || cursorItem.IsParentEntry ? null : pane.ActiveTab?.Provider.GetLocalPath(cursorItem.FullPath));
		// A directory must exist, but a path ending in .zip (any case) is passed on without
		// checking here.
		if (chosen is null || (!Directory.Exists(chosen) && !chosen.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)))
		{
			await Error("Put the cursor on a plugin .zip or a plugin folder (it contains manifest.json and main.js), then choose Install again.");
			return;
		}
		string id;
		try
		{
			bool wasOn = false;
			// The id is read from the source before installing so that an active copy can be
			// stopped before its files are replaced.
			string? idFromSource = await Task.Run(() => PluginManager.PeekId(chosen));
			if (idFromSource is not null)
			{
				PluginInfo? existing = Manager.Find(idFromSource);
				if (existing is not null && existing.IsActive) { wasOn = true; await Manager.DeactivateAsync(idFromSource); }
			}
			id = await Task.Run(() => Manager.Install(chosen));
			if (wasOn)
			{
				PluginManifest? manifest = Manager.Find(id)?.Manifest;
				// An updated plugin is restarted only if it has no unapproved permissions, or if
				// the user confirms them; if the user declines, it stays installed but off.
				if (manifest is not null && (_w.Plugins.Unapproved(manifest).Count == 0
					|| (await ConfirmPermissionsAsync(manifest) && Approve(manifest))))
					await Manager.ActivateAsync(id);
			}
		}
		catch (Exception ex) when (ex is PluginException or IOException or UnauthorizedAccessException or InvalidDataException)
		{
			await Error("Couldn't install the plugin:\n" + ex.Message);
			return;
		}
		PluginInfo p = Manager.Find(id)!;
		// An active plugin here was restarted above, so only a hint is shown.
		if (p.IsActive) { _w.ActivePane.ShowHint(p.Name + " updated"); return; }
		DialogResult r = await _w.Dialogs.ShowAsync(new DialogSpec("Plugin installed", p.Name + " " + p.Manifest!.Version + " is installed. Turn it on now?")
		{ Buttons = ["Review and turn on", "Later"], CancelButton = 1 });
		// "Review and turn on" goes through ToggleAsync, which shows the permission dialog.
		if (r.Button == 0) { await ToggleAsync(p); }
	}

    /// <summary>
    /// Returns the asynchronous task for Reload.
    /// </summary>
	public async Task ReloadAsync()
	{
		if (!_w.License.Require(ProFeature.Plugins)) return;
		// The enabled ids are copied before shutdown and rediscovery so the list stays fixed while
		// activation runs.
		List<string> on = [.. _w.Settings.Current.EnabledPlugins];
		await Manager.ShutdownAsync();
		Manager.Discover();
		await Manager.ActivateAllAsync(on, _w.Plugins.Unapproved);
		// Failures are enabled ids whose plugin is present but inactive; ids with no discovered
		// plugin are not listed yet still counted, so 3 enabled ids with one folder gone and two
		// started report "Reloaded 3 plugins".
		List<PluginInfo> failed = Manager.Plugins.Where(p => on.Contains(p.Id) && !p.IsActive).ToList();
		if (failed.Count > 0) { await Error("Some plugins didn't start:\n" + string.Join("\n", failed.Select(p => p.Name + ": " + FirstLine(p.Error)))); }
		else { _w.ActivePane.ShowHint("Reloaded " + on.Count + " plugin" + (on.Count == 1 ? "" : "s")); }
	}

    /// <summary>
    /// Returns the asynchronous task for Log.
    /// </summary>
    public async Task ShowLogAsync()
    {
        IReadOnlyList<string> lines = _w.Plugins.RecentLog;
        // Shows at most the 24 newest lines.
        string text = lines.Count == 0 ? "(nothing yet)" : string.Join("\n", lines.TakeLast(24));
        await _w.Dialogs.ShowAsync(new DialogSpec("Plugin log", text) { Buttons = ["OK"] });
    }

    /// <summary>
    /// Returns the asynchronous task for ToggleShell.
    /// </summary>
    public async Task ToggleShellAsync()
    {
        AppSettings s = _w.Settings.Current;
        // Only enabling asks for confirmation; turning shell commands off happens at once.
        if (!s.PluginShellEnabled)
        {
            DialogResult r = await _w.Dialogs.ShowAsync(new DialogSpec("Shell commands for plugins",
                "Allow plugins that have the shell permission to run commands (cmd.exe) as you?\n\nA command can do anything you can do. Allow this only if you trust every plugin that asks for it.")
            { Buttons = ["Allow", "Cancel"], CancelButton = 1, DefaultButton = 1 });
            if (r.Button != 0) { return; }
        }

        s.PluginShellEnabled = !s.PluginShellEnabled;
        _w.Settings.SaveSoon();
    }

    /// <summary>
    /// Returns the result of Targets.
    /// </summary>
    public IReadOnlyList<FileItem> Targets()
    {
        FileListModel? m = _w.ActivePane.Model;
        // No model gives an empty list, and the parent entry is never a target.
        return m?.GetOperationTargets().Where(i => !i.IsParentEntry).ToList() ?? [];
    }

    /// <summary>
    /// Returns the result of MenuItems.
    /// </summary>
    public IReadOnlyList<PluginManager.MenuItem> MenuItems(IReadOnlyList<FileItem> targets)
        => Manager.MenuItemsFor(Plugins.PluginService.SelectionOf(targets));

    /// <summary>Runs a plugin's menu item on the active pane's selection.</summary>
    public Task RunMenuItemAsync(PluginManager.MenuItem item) => _w.Plugins.RunMenuItemAsync(item, Targets());

    /// <summary>
    /// Returns true only so it can sit inside the &amp;&amp; chain in InstallAsync after the
    /// confirmation.
    /// </summary>
    private bool Approve(PluginManifest m)
    {
        _w.Plugins.Approve(m);
        return true;
    }

    private Task Error(string msg) => _w.Dialogs.ShowAsync(new DialogSpec("Plugins", msg) { Buttons = ["OK"] });
}

/// <summary>
/// Defines the PreviewFetcher type.
/// </summary>
public sealed class PreviewFetcher
{
    /// <summary>
    /// Performs the refusal operation.
    /// </summary>
	public static string? Refusal(FileItem item)
	{
		// Null means previewable. Archive entries are allowed up to 50 MiB and "://" paths up to 8
		// MiB, inclusive; anything else is refused. A 10 MiB remote file is refused, while a 10
		// MiB archive entry passes.
		bool archive = Providers.Archives.Archives.ArchiveOf(item.FullPath) is not null;
		long limit = archive ? MaxArchiveBytes : MaxRemoteBytes;
		if (!archive && !item.FullPath.Contains("://", StringComparison.Ordinal)) return "Not previewable here";
		return item.Size <= limit
			? null
			: "Larger than " + Core.Models.Formatting.FormatSize(limit) + ": F3 views it.";
	}

    public PreviewFetcher()
    {
    }
    /// <summary>
    /// When set and it returns a provider for a path, that provider fetches the item instead of the
    /// archive or remote route.
    /// </summary>
    public Func<string, JsProvider?>? Locations { get; set; }
    /// <summary>
    /// Returns the existing local copy, or null when not possible.
    /// </summary>
    /// <remarks>Concurrent requests are serialised: the preview pane fires one when the cursor rests, but a second one can arrive while the first is still downloading (F3 after the automatic preview). Two fetches racing over the same folder can leave it deleted under the other.</remarks>
	public async Task<string?> FetchAsync(FileItem item, System.Threading.CancellationToken ct)
	{
		// Size and modification ticks are part of the key, so a changed file misses the cache.
		string key = item.FullPath + "|" + item.Size + "|" + item.ModifiedUtc.Ticks;
		// A quick check without waiting; File.Exists skips entries whose temp file has gone.
		lock (_cache) if (_cache.TryGetValue(key, out string? known) && File.Exists(known)) return known;
		// If the wait is cancelled it throws before the try, so the finally never releases a slot
		// that was not taken.
		await _fetchGate.WaitAsync(ct);
		try
		{
			ct.ThrowIfCancellationRequested();
			// Checked again because the previous holder may have just fetched the same key.
			lock (_cache) if (_cache.TryGetValue(key, out string? known) && File.Exists(known)) return known;
			// Each fetch gets its own folder named with 8 hex characters of a GUID, so eviction
			// can delete the whole folder.
			string folder = Path.Combine(_dir, Guid.NewGuid().ToString("N")[..8]);
			Directory.CreateDirectory(folder);
			string? result = await Task.Run(() =>
			{
				JsProvider? js = Locations?.Invoke(item.FullPath);
				// Routes are tried in order: plugin provider, archive extraction, then remote
				// download.
				if (js is not null) return js.Fetch([item], folder, null, ct).First();
				string? archive = Providers.Archives.Archives.ArchiveOf(item.FullPath);
				if (archive is not null)
					return Providers.Archives.Archives.ProviderFor(archive).Extract([item.FullPath], folder, null, ct).First();
				// The second part of the split is the remote path; its last '/' segment becomes
				// the local file name.
				string name = Providers.Remote.RemoteEndpoint.SplitPath(item.FullPath).Item2;
				string remote = name[(name.LastIndexOf('/') + 1)..];
				string local = Providers.Remote.RemoteNames.LocalChild(folder, remote);
				Providers.Remote.RemoteProvider.SessionFor(item.FullPath).Download(name, local, null, ct);
				return local;
			}, ct);
			// Remember it, dropping the oldest entries and their folders.
			lock (_cache)
			{
				// A key already present means its file vanished, so the old entry is dropped from
				// the queue and its folder deleted before re-adding.
				if (_cache.Remove(key, out string? stale))
				{
					List<string> keep = _order.Where(k => !k.Equals(key, StringComparison.OrdinalIgnoreCase)).ToList();
					_order.Clear();
					foreach (string k in keep) _order.Enqueue(k);
					try { Directory.Delete(Path.GetDirectoryName(stale)!, true); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
				}
				_cache[key] = result!;
				_order.Enqueue(key);
				// Evicts the oldest keys until at most 30 remain, deleting their folders and
				// ignoring IO or access errors.
				while (_order.Count > Max && _order.TryDequeue(out string? k))
					if (_cache.Remove(k, out string? v))
						try { Directory.Delete(Path.GetDirectoryName(v)!, true); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
			}
			return result;
		}
		catch (OperationCanceledException) { throw; }
		// Out of memory propagates; file not found or the session closing is logged.
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
			// Failures other than cancellation and out-of-memory become a log line and a null
			// result.
			Diagnostics.AppLog.Info($"preview fetch {item.Name}: {ex.GetType().Name} {ex.Message}");
			return null;
		}
		finally { _fetchGate.Release(); }
	}
	/// <summary>Largest archive entry extracted for a preview.</summary>
	public const long MaxArchiveBytes = 50L << 20;
	/// <summary>
	/// 8 &lt;&lt; 20 is 8,388,608 bytes (8 MiB); the archive limit, 50 &lt;&lt; 20, is 52,428,800.
	/// </summary>
	public const long MaxRemoteBytes = 8L << 20;
	private const int Max = 30;
	/// <summary>
	/// The process id keeps each running instance in its own temp folder.
	/// </summary>
	private readonly string _dir = Path.Combine(Path.GetTempPath(), "CaptainsDeck", "preview-" + Environment.ProcessId);
	/// <summary>
	/// Case-insensitive keys, matched by the OrdinalIgnoreCase comparison used when pruning _order.
	/// </summary>
	private readonly Dictionary<string, string> _cache = new(StringComparer.OrdinalIgnoreCase);
	private readonly Queue<string> _order = new();
	/// <summary>
	/// A single slot makes fetches run one at a time.
	/// </summary>
	private readonly SemaphoreSlim _fetchGate = new(1, 1);
}
