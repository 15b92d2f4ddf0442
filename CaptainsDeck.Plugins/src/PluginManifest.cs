using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace CaptainsDeck.Plugins;

/// <summary>
/// A plugin's <c>manifest.json</c>: who it is, which file it runs, what it may do and what it adds to
/// the app. Read before anything of the plugin runs, so a broken one is listed with the reason.
/// </summary>
public sealed partial class PluginManifest
{
    /// <summary>Also the plugin's folder name once installed, so it is kept to a plain file name.</summary>
    [JsonInclude] public string Id { get; internal set; } = "";

    [JsonInclude] public string Name { get => _name ?? Id; internal set => _name = value; }
    private string? _name;

    [JsonInclude] public string Version { get; internal set; } = "0.0.0";
    [JsonInclude] public string? Description { get; internal set; }
    [JsonInclude] public string? Author { get; internal set; }

    /// <summary>The entry file, relative to the plugin's folder.</summary>
    [JsonInclude] public string Main { get; internal set; } = "main.js";

    /// <summary><see cref="Permission"/> names; unknown ones are kept, and shown as unknown.</summary>
    [JsonInclude] public IReadOnlyList<string> Permissions { get; internal set; } = [];

    /// <summary>
    /// Which app events reach the plugin: <c>*</c>, <c>onFileOpen[:glob]</c>, <c>onDirectoryOpen[:glob]</c>.
    /// </summary>
    [JsonInclude] public IReadOnlyList<string> ActivationEvents { get; internal set; } = [];

    [JsonInclude] public PluginContributions? Contributes { get; internal set; }

    public bool Has(string permission) => Permissions.Contains(permission);

    /// <summary>What each permission lets a plugin do, worded to follow "It asks to:".</summary>
    public static IReadOnlyDictionary<string, string> KnownPermissions { get; } = new Dictionary<string, string>
    {
        [Permission.FileSystemRead] = "read files and folders",
        [Permission.FileSystemWrite] = "create and change files",
        [Permission.FileSystemWatch] = "watch folders for changes",
        [Permission.ContextMenu] = "add items to the file menu",
        [Permission.Notifications] = "show notifications",
        [Permission.StatusBar] = "show items in the status bar",
        [Permission.Dialogs] = "ask you questions and show reports",
        [Permission.Clipboard] = "read and change the clipboard",
        [Permission.Network] = "reach the network",
        [Permission.Shell] = "run programs, while shell commands for plugins are allowed",
        [Permission.Providers] = "add locations you can browse and copy from",
        [Permission.Settings] = "read some of the app's settings",
    };

    /// <summary>The permissions that can change files, reach the network or run programs.</summary>
    public static bool IsHighRisk(string permission) =>
        permission is Permission.FileSystemWrite or Permission.Network or Permission.Shell;

    /// <summary>Reads <c>manifest.json</c> in <paramref name="dir"/>.</summary>
    public static PluginManifest Load(string dir) =>
        Parse(File.ReadAllText(Path.Combine(dir, "manifest.json")));

    /// <summary>A manifest that can't be used is a <see cref="PluginException"/> saying why.</summary>
    public static PluginManifest Parse(string json)
    {
        PluginManifest? m;
        try { m = JsonSerializer.Deserialize(json, PluginJson.Default.PluginManifest); }
        catch (JsonException e) { throw new PluginException("manifest.json can't be read: " + e.Message); }
        if (m is null) throw new PluginException("manifest.json holds no manifest");
        if (!IdShape().IsMatch(m.Id))
            throw new PluginException("manifest.json needs an \"id\" of letters, digits, '.', '-' and '_' (got \"" + m.Id + "\")");
        // The entry file is read from the plugin's own folder and nowhere else.
        if (m.Main.Length == 0 || Path.IsPathRooted(m.Main) || m.Main.Split('/', '\\').Contains(".."))
            throw new PluginException("manifest.json's \"main\" must be a file inside the plugin's folder (got \"" + m.Main + "\")");
        return m;
    }

    [GeneratedRegex(@"^[A-Za-z0-9](?:[A-Za-z0-9._-]{0,98}[A-Za-z0-9])?$")]
    private static partial Regex IdShape();
}
