#nullable enable
#pragma warning disable CS0219, CS1591, CS8019, CS8600, CS8601, CS8602, CS8603, CS8604, CS8611, CS8613, CS8614, CS8618, CS8620, CS8631, CS8765, CS8767, CS9082, CS9113, SYSLIB1104

namespace CaptainsDeck.Core.Settings;

/// <summary>
/// Source-generated JSON serializer context for <see cref="AppSettings"/>.
/// </summary>
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::CaptainsDeck.Core.Settings.AppSettings))]
[global::System.Text.Json.Serialization.JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase,
    DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    ReadCommentHandling = global::System.Text.Json.JsonCommentHandling.Skip,
    AllowTrailingCommas = true)]
internal sealed partial class SettingsJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
}
