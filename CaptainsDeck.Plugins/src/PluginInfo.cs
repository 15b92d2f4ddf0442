namespace CaptainsDeck.Plugins;

// What a plugin's folder declares, parsed by the manifest reader. A plugin that
// didn't load at all is still listed, with why, so it can be deleted.
public sealed class PluginInfo
{
    public PluginInfo(string directory, PluginManifest? manifest, string? loadError)
    {
        Directory = directory;
        Manifest = manifest;
        LoadError = loadError;
    }

    public string Directory { get; }
    public PluginManifest? Manifest { get; }
    public string? LoadError { get; }
    public PluginRuntime? Runtime { get; internal set; }

    /// <summary>
    /// A plugin whose manifest failed to load is named after its folder, so it can still be listed
    /// and deleted.
    /// </summary>
    public string Id => Manifest?.Id ?? System.IO.Path.GetFileName(Directory);
    public string Name => Manifest?.Name ?? System.IO.Path.GetFileName(Directory);
    public bool IsActive => Runtime?.IsActive == true;

    // Set when enabling it is refused pending the user's say-so (it grew new permissions).
    public string? NeedsReview { get; internal set; }
    /// <summary>
    /// The load error wins over a pending review, which wins over the runtime's last error.
    /// </summary>
    public string? Error => LoadError ?? NeedsReview ?? Runtime?.LastError;
}
