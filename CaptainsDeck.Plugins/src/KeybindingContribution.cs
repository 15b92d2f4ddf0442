namespace CaptainsDeck.Plugins;

/// <summary>A key that runs one of the plugin's commands, e.g. <c>Ctrl+Alt+H</c>.</summary>
public sealed class KeybindingContribution
{
    public string Key { get; set; } = "";
    public string Command { get; set; } = "";
}
