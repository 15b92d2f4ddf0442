using System.Text.Json.Serialization;

namespace CaptainsDeck.Plugins;

/// <summary>
/// Source-generated JSON for the plugin side: manifests as authors write them (comments and trailing
/// commas allowed, names in any case), and event arguments.
/// </summary>
[JsonSourceGenerationOptions(
    PropertyNameCaseInsensitive = true,
    ReadCommentHandling = System.Text.Json.JsonCommentHandling.Skip,
    AllowTrailingCommas = true,
    RespectNullableAnnotations = true)]
[JsonSerializable(typeof(string))]
[JsonSerializable(typeof(PluginManifest))]
internal sealed partial class PluginJson : JsonSerializerContext;
