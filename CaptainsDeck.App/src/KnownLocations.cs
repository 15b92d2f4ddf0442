using CaptainsDeck.Providers.Local;

namespace CaptainsDeck.App;

/// <summary>Places a pane can always fall back to.</summary>
public static class KnownLocations
{
    public static string Home { get; } = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>The drives list.</summary>
    public static string ThisComputer => LocalProvider.DrivesPath;

    /// <summary>The first of the paths that is an existing folder; the last one when none is (the
    /// drives list, which is no folder, always opens).</summary>
    public static string FirstExisting(params string[] paths) =>
        paths.FirstOrDefault(p => p.Length > 0 && Directory.Exists(p)) ?? paths[^1];
}
