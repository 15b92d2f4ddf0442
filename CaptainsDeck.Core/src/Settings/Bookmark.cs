namespace CaptainsDeck.Core.Settings;

/// <summary>
/// A named place. The name is the label the app shows for the path.
/// </summary>
public sealed record Bookmark(string Name, string Path);
