/*
 * Scans a plugins folder into a list of PluginInfo entries and drives one PluginRuntime per
 * plugin: creating, activating, deactivating and disposing it. Discover must run before Find,
 * activation, menus, commands or events can see anything, and it replaces the whole list each
 * time, carrying over runtimes for folders it has seen before. Install unpacks a zip, or copies a
 * folder, into the plugins directory and then calls Discover to list the new copy. Menu items,
 * commands and events are drawn only from active plugins, and ActivateAllAsync can hold a plugin
 * back for permission review instead of starting it.
 */
using System.Text.Json.Nodes;

namespace CaptainsDeck.Plugins;

// Finds plugins on disk and runs each in its own runtime.
public sealed class PluginManager
{
    /// <summary>
    /// Used for logging and handed to every runtime this manager creates.
    /// </summary>
    private IPluginHost _host;
    private string _dataDir;
    private readonly List<string> _extraBlocked;

    public PluginManager(IPluginHost host, string pluginsDir, string dataDir,
        IEnumerable<string>? extraBlocked = null)
    {
        _host = host;
        _dataDir = dataDir;
        // Copied into a list, so later changes to the caller's sequence don't reach the runtimes.
        _extraBlocked = (extraBlocked ?? []).ToList();
        PluginsDir = pluginsDir;
    }

    public string PluginsDir { get; }
    public IReadOnlyList<PluginInfo> Plugins => _plugins;
    /// <summary>
    /// Replaced as a whole by Discover, so a PluginInfo taken before a rescan may no longer be in
    /// the list.
    /// </summary>
    private List<PluginInfo> _plugins = [];

    /// <summary>
    /// Ordinal, case-sensitive match on the id; the first matching entry wins.
    /// </summary>
    public PluginInfo? Find(string id) =>
        _plugins.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.Ordinal));

    /// Looks in the plugins folder and lists what's there. A plugin that's already running keeps running.
    public void Discover()
    {
        // Creating the folder first stops the enumeration from throwing on a fresh setup.
        Directory.CreateDirectory(PluginsDir);
        var found = new List<PluginInfo>();
        // Sorted by name, so when two folders claim one id, the folder that sorts first keeps it.
        foreach (var dir in Directory.EnumerateDirectories(PluginsDir)
                     .Order(StringComparer.OrdinalIgnoreCase))
        {
            // Folders without a manifest are skipped and are not listed at all.
            if (!File.Exists(System.IO.Path.Combine(dir, "manifest.json"))) continue;
            PluginInfo info;
            // A manifest that fails to load still gives an entry carrying the exception message;
            // its Id then falls back to the folder name.
            try { info = new PluginInfo(dir, PluginManifest.Load(dir), null); }
            catch (Exception e) when (e is not OutOfMemoryException)
            { info = new PluginInfo(dir, null, e.Message); }

            // The same folder seen again from the same place keeps its runtime. Another
            // folder wearing the same id is rejected below.
            var prior = _plugins.FirstOrDefault(p =>
                p.Directory.Equals(dir, StringComparison.OrdinalIgnoreCase) && p.Id == info.Id);
            // A runtime carries over only when both the folder and the id match. If a folder's
            // manifest changed its id, the old runtime is left behind and is disposed below.
            if (prior?.Runtime is not null) info.Runtime = prior.Runtime;
            // This check runs after the carry-over. A losing duplicate is rebuilt without its
            // runtime, so that runtime is disposed below.
            if (found.Any(p => p.Id == info.Id))
                info = new PluginInfo(dir, null, "Another plugin already uses the id " + info.Id);
            found.Add(info);
        }

        // Disposes each old runtime that didn't make it into the new list: removed folders,
        // changed ids and losing duplicates.
        foreach (var p in _plugins.Where(p => p.Runtime is not null &&
                 !found.Any(f => ReferenceEquals(f.Runtime, p.Runtime))))
            p.Runtime!.Dispose();

        _plugins = found;
    }

    /// <summary>
    /// Returns null on success or if the plugin is already active, and otherwise a message saying
    /// why it didn't start.
    /// </summary>
    public async Task<string?> ActivateAsync(string id)
    {
        var p = Find(id);
        if (p is null) return "Plugin not found";
        if (p.Manifest is null) return p.LoadError;
        if (p.IsActive) return null;
        // An explicit activation stands in for the review that ActivateAllAsync asked for.
        p.NeedsReview = null;
        // Any earlier runtime, such as one left by a failed start, is disposed before it is
        // replaced.
        p.Runtime?.Dispose();
        var rt = new PluginRuntime(p.Manifest, p.Directory, _host, _dataDir, _extraBlocked);
        // Attached before awaiting, so after a failure the failed runtime stays on the entry.
        p.Runtime = rt;
        try
        {
            await rt.ActivateAsync();
            _host.Log(p.Id, "info", "activated " + p.Manifest.Name + " " + p.Manifest.Version);
            return null;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            var why = PluginRuntime.Describe(e);
            _host.Log(p.Id, "error", "activation failed: " + why);
            rt.Dispose();
            rt.WithError(why);
            return why;
        }
    }

    public async Task DeactivateAsync(string id)
    {
        var p = Find(id);
        if (p?.Runtime is not { } rt) return;
        // Cleared before awaiting, so the entry reads as inactive at once, and a second call
        // returns early.
        p.Runtime = null;
        await rt.DeactivateAsync();
    }

    /// Runs again the plugins remembered from last time; anything that needs new permissions waits to be reviewed first.
    public async Task ActivateAllAsync(IEnumerable<string> enabledIds, Func<PluginManifest, IReadOnlyList<string>>? unapproved = null)
    {
        // Each id is looked up independently; ids with no entry, a failed manifest or a running
        // runtime are skipped.
        foreach (var id in enabledIds.ToList())
        {
            var d = Find(id);
            if (d?.Manifest is not { } m || d.IsActive) continue;
            // The callback returns permissions the user hasn't granted yet; with no callback,
            // nothing counts as new.
            var fresh = unapproved?.Invoke(m) ?? [];
            if (fresh.Count > 0)
            {
                // With two new permissions this reads "Asks for new permissions (a, b): …", and
                // the plugin is left off.
                d.NeedsReview = "Asks for new permissions (" + string.Join(", ", fresh) + "): turn it on again to review";
                _host.Log(d.Id, "warn", d.NeedsReview);
            }
            else { d.NeedsReview = null; await ActivateAsync(d.Id); }
        }
    }

    /// Deletes what a plugin stored, for when the plugin itself is deleted.
    public void ForgetData(string id)
    {
        // Removes two files per id, id.json and id.settings.json. A failure is logged rather than
        // thrown, so one failed delete doesn't stop the other.
        foreach (var f in new[] { System.IO.Path.Combine(_dataDir, id + ".json"),
                                  System.IO.Path.Combine(_dataDir, id + ".settings.json") })
            try { if (File.Exists(f)) File.Delete(f); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { _host.Log(id, "warn", "couldn't delete its saved data: " + e.Message); }
    }

    public async Task ShutdownAsync()
    {
        // Deactivates plugins one at a time, each awaited before the next.
        foreach (var p in _plugins.Where(p => p.Runtime is not null).ToList())
            await DeactivateAsync(p.Id);
    }

    /// Unpacks a plugin zip or copies a folder into the plugins directory. Returns the id.
    public string Install(string source)
    {
        // Set only for zips; the finally block deletes it whatever the outcome.
        string? staging = null;
        try
        {
            string root;
            if (File.Exists(source) && source.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                // A new GUID per install keeps concurrent installs out of each other's folders.
                staging = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "CaptainsDeck", "plugin-" + Guid.NewGuid().ToString("N"));
                using (var a = System.IO.Compression.ZipFile.OpenRead(source))
                {
                    // Checked against the entries' uncompressed lengths before extracting: more
                    // than 2000 entries, or more than 52,428,800 bytes in total, is refused.
                    if (a.Entries.Count > 2000 || a.Entries.Sum(e => e.Length) > 50 * 1024 * 1024)
                        throw new PluginException("The zip is too large for a plugin");
                    System.IO.Compression.ZipFileExtensions.ExtractToDirectory(a, staging);
                }
                root = staging;
            }
            else if (Directory.Exists(source)) root = source;
            else throw new PluginException("Pick a plugin .zip or a plugin folder (with manifest.json)");

            // Accepts exactly one wrapper level; zero or several subfolders holding a manifest is
            // an error.
            if (!File.Exists(System.IO.Path.Combine(root, "manifest.json")))
            {
                // The plugin may sit inside a wrapper folder.
                var inner = Directory.GetDirectories(root).Where(d => File.Exists(System.IO.Path.Combine(d, "manifest.json"))).ToList();
                if (inner.Count != 1) throw new PluginException("No manifest.json found in it");
                root = inner[0];
            }
            var manifest = PluginManifest.Load(root);
            var dest = System.IO.Path.Combine(PluginsDir, manifest.Id);
            // Installing from the destination folder itself would delete the source at the next
            // steps. The trailing backslash is trimmed so that "X\" and "X" compare equal.
            if (System.IO.Path.GetFullPath(root).TrimEnd('\\').Equals(System.IO.Path.GetFullPath(dest).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                throw new PluginException("That plugin is already installed from this folder");
            var existing = Find(manifest.Id);
            // An inactive installed copy only loses its runtime here; an active one must be turned
            // off first.
            if (existing is { IsActive: true }) throw new PluginException("Turn the installed copy off before replacing it");
            if (existing is not null) { existing.Runtime?.Dispose(); existing.Runtime = null; }
            // The old copy is removed whole, not merged with the new files, because CopyTree never
            // overwrites.
            if (Directory.Exists(dest)) Directory.Delete(dest, recursive: true);
            CopyTree(root, dest);
            Discover();
            return manifest.Id;
        }
        finally
        {
            // Cleanup errors are swallowed so they don't replace the install's own result or
            // exception.
            if (staging is not null) try { Directory.Delete(staging, recursive: true); }
                                     catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// The id an archive or folder would install as, without unpacking it far. Null if it isn't a plugin.
    public static string? PeekId(string source)
    {
        // Only the listed exception types turn into null; anything else propagates.
        try
        {
            if (Directory.Exists(source))
            {
                if (File.Exists(System.IO.Path.Combine(source, "manifest.json"))) return PluginManifest.Load(source).Id;
                var inner = Directory.GetDirectories(source).Where(d => File.Exists(System.IO.Path.Combine(d, "manifest.json"))).ToList();
                return inner.Count == 1 ? PluginManifest.Load(inner[0]).Id : null;
            }
            using var a = System.IO.Compression.ZipFile.OpenRead(source);
            // A manifest at the zip's root or one folder down, and under 256 KiB. The shortest
            // path wins, so "manifest.json" beats "p/manifest.json". Any path that isn't a
            // directory is opened as a zip, whatever its extension.
            var entry = a.Entries
                .Where(e => e.Name == "manifest.json" && e.FullName.Count(c => c == '/' || c == '\\') <= 1 && e.Length < 256 * 1024)
                .OrderBy(e => e.FullName.Length).FirstOrDefault();
            if (entry is null) return null;
            using var s = new StreamReader(entry.Open());
            return PluginManifest.Parse(s.ReadToEnd()).Id;
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException
                                       or PluginException or System.Text.Json.JsonException) { return null; }
    }

    /// <summary>
    /// Copies recursively, skipping reparse points such as symlinks and junctions at every level.
    /// File.Copy is called without overwrite, so the destination must start empty.
    /// </summary>
    private static void CopyTree(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var f in Directory.EnumerateFiles(from))
            if ((File.GetAttributes(f) & FileAttributes.ReparsePoint) == 0)
                File.Copy(f, System.IO.Path.Combine(to, System.IO.Path.GetFileName(f)));
        foreach (var d in Directory.EnumerateDirectories(from))
            if ((new DirectoryInfo(d).Attributes & FileAttributes.ReparsePoint) == 0)
                CopyTree(d, System.IO.Path.Combine(to, System.IO.Path.GetFileName(d)));
    }

    /// Menu entries contributed by running plugins for the current selection.
    public IReadOnlyList<MenuItem> MenuItemsFor(WhenClause.Selection selection) =>
        _plugins.Where(p => p.IsActive && p.Manifest!.Has(Permission.ContextMenu))
            .SelectMany(p => (p.Manifest!.Contributes?.ContextMenus ?? [])
                .Where(c => c.Id.Length > 0 && WhenClause.Matches(c.When, selection))
                .Select(c => new MenuItem(p, c)))
            .OrderBy(m => m.Item.Group ?? "", StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// Unlike menu items, commands need no permission check; entries with an empty id are dropped.
    /// </summary>
    public IReadOnlyList<CommandItem> Commands() =>
        _plugins.Where(p => p.IsActive)
            .SelectMany(p => (p.Manifest!.Contributes?.Commands ?? [])
                .Where(c => c.Id.Length > 0)
                .Select(c => new CommandItem(p, c)))
            .ToList();

    /// Serialises the whole listing a way the plugin can read.
    public static string FilesJson(IEnumerable<(string Name, string Path, bool IsDirectory, long Size, DateTime Modified, bool IsHidden)> files)
    {
        // DateTime.MinValue becomes 0. Any other date has its kind forced to UTC without
        // conversion and becomes Unix milliseconds. "permissions" is always empty and "isSymlink"
        // always false.
        var array = new JsonArray();
        foreach (var (name, path, dir, size, date, hidden) in files)
            array.Add(new JsonObject
            {
                ["name"] = name,
                ["path"] = path,
                ["isDirectory"] = dir,
                ["size"] = size,
                ["modificationDate"] = date == DateTime.MinValue ? 0L
                    : new DateTimeOffset(DateTime.SpecifyKind(date, DateTimeKind.Utc)).ToUnixTimeMilliseconds(),
                ["permissions"] = "",
                ["isHidden"] = hidden,
                ["isSymlink"] = false,
            });
        return array.ToJsonString();
    }

    /// Fired by the app when a folder is opened or a file is double-clicked. Only plugins that asked get a copy.
    public void Emit(string eventName, string path)
    {
        // The path is sent as a JSON string literal, quoted and escaped.
        foreach (var p in _plugins.Where(p => p.IsActive))
            if (Wants(p.Manifest!, eventName, path))
                p.Runtime!.Emit(eventName, System.Text.Json.JsonSerializer.Serialize(path, PluginJson.Default.String));
    }

    /// <summary>
    /// "*" matches every event. "onFileOpen:*.md" matches the file name only, so a path ending in
    /// readme.MD matches case-insensitively. Directory patterns match the full path, and a kind
    /// without a pattern, or with "*", matches any path of that kind.
    /// </summary>
    internal static bool Wants(PluginManifest m, string eventName, string path)
    {
        foreach (var e in m.ActivationEvents)
        {
            if (e == "*") return true;
            var colon = e.IndexOf(':');
            var kind = colon < 0 ? e : e[..colon];
            var pattern = colon < 0 ? "" : e[(colon + 1)..];
            if (kind != (eventName == "fileOpen" ? "onFileOpen" : eventName == "directoryOpen" ? "onDirectoryOpen" : ""))
                continue;
            if (pattern.Length == 0 || pattern == "*") return true;
            if (System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(pattern,
                    eventName == "fileOpen" ? System.IO.Path.GetFileName(path) : path, ignoreCase: true))
                return true;
        }
        // No activation event matched.
        return false;
    }

    /// <summary>
    /// Pairs each contribution with the plugin that supplied it.
    /// </summary>
    public sealed record MenuItem(PluginInfo Plugin, ContextMenuContribution Item);
    public sealed record CommandItem(PluginInfo Plugin, CommandContribution Command);
}
