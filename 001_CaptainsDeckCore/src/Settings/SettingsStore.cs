using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CaptainsDeck.Core.Settings;

[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    ReadCommentHandling = JsonCommentHandling.Skip,
    AllowTrailingCommas = true)]
[JsonSerializable(typeof(AppSettings))]
internal sealed partial class SettingsJsonContext : JsonSerializerContext;

/// <summary>
/// Persists <see cref="AppSettings"/> as human-readable JSON in
/// %AppData%\CaptainsDeck\settings.json.
///
/// Written by System.Text.Json, so the file is always valid JSON.
/// </summary>
public sealed class SettingsStore(string path)
{
    public static string DefaultPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "CaptainsDeck", "settings.json");

    public string FilePath { get; } = path;

    /// <summary>
    /// Why the settings file could not be read, or null when it loaded cleanly (or
    /// there was none).
    /// </summary>
    public string? LoadProblem { get; private set; }

    /// <summary>
    /// Serializes to the same text Save writes. Public for tests.
    /// </summary>
    public static string ToJson(AppSettings settings)
        => JsonSerializer.Serialize(settings, SettingsJsonContext.Default.AppSettings);

    public void Save(AppSettings settings)
    {
        // On first save the CaptainsDeck folder may not exist yet; CreateDirectory does nothing
        // when it already does.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // The settings go to a side file first and then replace the real one, so a failure during
        // the write leaves the previous settings.json in place instead of a truncated one.
        string tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, ToJson(settings));
        File.Move(tmp, FilePath, overwrite: true);  // atomic on the same volume
    }
}
