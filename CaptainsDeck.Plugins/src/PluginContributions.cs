namespace CaptainsDeck.Plugins;

/// <summary>The manifest's <c>contributes</c> block: what a plugin adds to the app's own menus and keys.</summary>
public sealed class PluginContributions
{
    public List<CommandContribution>? Commands { get; set; }
    public List<ContextMenuContribution>? ContextMenus { get; set; }
    public List<KeybindingContribution>? Keybindings { get; set; }
}
