using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CaptainsDeck.Core
{
    [JsonSourceGenerationOptions(
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true)]
    [JsonSerializable(typeof(global::CaptainsDeck.Core.Themes.ThemeDefinition))]
    [JsonSerializable(typeof(Dictionary<string, string>))]
    [JsonSerializable(typeof(List<string>))]
    [JsonSerializable(typeof(string))]
    [JsonSerializable(typeof(global::CaptainsDeck.Core.Licensing.LicenseRecord))]
    [JsonSerializable(typeof(global::CaptainsDeck.Core.Licensing.TrialRecord))]
    [JsonSerializable(typeof(global::CaptainsDeck.Core.Licensing.FileLicenseStore.Contents))]
    public sealed partial class CoreJson : JsonSerializerContext
    {
    }
}
