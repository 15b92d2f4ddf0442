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

    /// <summary>
    /// Reads the settings file; defaults when there is none. A file that isn't valid settings JSON is
    /// set aside beside it (settings.json.damaged-<i>time</i>), so the next save can't overwrite what the
    /// user may still want back, and <see cref="LoadProblem"/> says what was wrong.
    /// </summary>
    public AppSettings Load()
    {
        LoadProblem = null;
        if (!File.Exists(FilePath)) return new AppSettings();
        try
        {
            return JsonSerializer.Deserialize(File.ReadAllText(FilePath), SettingsJsonContext.Default.AppSettings)
                ?? throw new JsonException("The file holds no settings.");
        }
        catch (JsonException ex)
        {
            string aside = FilePath + ".damaged-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
            LoadProblem = ex.Message;
            try
            {
                File.Move(FilePath, aside, overwrite: true);
                LoadProblem += " Kept as " + Path.GetFileName(aside) + ".";
            }
            catch (Exception move) when (move is IOException or UnauthorizedAccessException)
            {
                LoadProblem += " It couldn't be set aside: " + move.Message;
            }
            return new AppSettings();
        }
    }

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
