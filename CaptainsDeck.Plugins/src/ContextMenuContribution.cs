using System.Text.Json.Serialization;

namespace CaptainsDeck.Plugins;

/// <summary>A file context-menu item, offered where its <see cref="When"/> clause holds for the selection.</summary>
public sealed class ContextMenuContribution
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string? When { get; set; }
    /// <summary>Items are sorted by group, ordinally; items without one come first.</summary>
    public string? Group { get; set; }
    /// <summary>Where the item is offered; by default on the selection.</summary>
    public List<PluginItemScopes> Scopes { get; set; } = [PluginItemScopes.Selection];
}

/// <summary>
/// Where a context-menu item shows: on selected files, or also in the menu of a location the plugin
/// serves. Written in the manifest as <c>"scopes": ["provider"]</c>.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<PluginItemScopes>))]
public enum PluginItemScopes
{
    Selection,
    Provider,
}
