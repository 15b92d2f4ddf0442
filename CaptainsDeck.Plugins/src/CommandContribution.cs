namespace CaptainsDeck.Plugins;

/// <summary>A command in the palette and the Plugins menu; the plugin runs it by <see cref="Id"/>.</summary>
public sealed class CommandContribution
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>Shown before the title in the palette; the plugin's name when absent.</summary>
    public string? Category { get; set; }
}
