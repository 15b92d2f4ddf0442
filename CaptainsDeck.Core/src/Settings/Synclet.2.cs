namespace CaptainsDeck.Core.Settings;

/// <summary>
/// A persisted link between a left and a right terminal tab.
/// </summary>
/// <param name="Name">Synclet name (e.g., "main ← dev")</param>
/// <param name="Left">Alias of the left terminal tab</param>
/// <param name="Right">Alias of the right terminal tab</param>
/// <param name="Direction">Direction of the link</param>
public sealed record Synclet(string Name, string Left, string Right, int Direction);
