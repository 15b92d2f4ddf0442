namespace CaptainsDeck.Core.Settings;

/// <summary>
/// A saved sync between two folders, kept as part of the application's settings so the next run
/// is a click.
/// </summary>
public sealed record Synclet(
    string Name,
    string Left,
    string Right,
    int Direction);
