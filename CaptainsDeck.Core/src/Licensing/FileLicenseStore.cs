using System;
using System.IO;
using System.Text.Json;

namespace CaptainsDeck.Core.Licensing;

/// <summary>
/// Stores the license and the trial record as JSON. License and trial share one
/// file, because the one has to decide about the other.
/// </summary>
public sealed class FileLicenseStore : ILicenseStore
{
    private readonly string _path;

    public FileLicenseStore(string path) => _path = path;

    /// <summary>
    /// A missing file, an unreadable file and JSON "null" all give empty contents, which means no
    /// license and no trial.
    /// </summary>
    private Contents Read()
    {
        try
        {
            if (!File.Exists(_path)) return new Contents();
            return JsonSerializer.Deserialize(File.ReadAllText(_path), CoreJson.Default.Contents)
                   ?? new Contents();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return new Contents(); // An unreadable license is no license.
        }
    }

    /// <summary>
    /// The directory is created first so that a fresh profile can be written to. Write failures of
    /// the I/O kind are swallowed, and the caller isn't told.
    /// </summary>
    private void Write(Contents c)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(c, CoreJson.Default.Contents));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    public LicenseRecord? LoadLicense() => Read().License;

    /// <summary>
    /// This reads and rewrites the whole file so the trial half survives. The same holds the other
    /// way round in SaveTrial.
    /// </summary>
    public void SaveLicense(LicenseRecord? record)
    {
        var c = Read();
        c.License = record;
        Write(c);
    }

    public TrialRecord? LoadTrial() => Read().Trial;

    public void SaveTrial(TrialRecord? record)
    {
        var c = Read();
        c.Trial = record;
        Write(c);
    }

    /// <summary>
    /// This is the serialized shape of the file. Renaming a property changes the JSON, and existing
    /// files would then read back as empty.
    /// </summary>
    public sealed class Contents
    {
        public LicenseRecord? License { get; set; }
        public TrialRecord? Trial { get; set; }
    }
}
