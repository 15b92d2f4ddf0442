namespace CaptainsDeck.App.Interop;

/// <summary>
/// Finds the cloud-sync folders people keep their files in — OneDrive (incl. business), Dropbox
/// (read from its own lockfile, so the exact path is right even when it is not under the profile),
/// Google Drive, pCloud, iCloud Drive and Box. Returns the ones that actually exist, most-likely-real
/// first and without duplicates.
/// </summary>
public static class CloudFolders
{
    /// <summary>
    /// Order matters: Add drops later entries whose path is already listed, so earlier sources keep
    /// their label.
    /// </summary>
    public static List<(string Name, string Path)> Detect()
    {
        var list = new List<(string Name, string Path)>();
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        // OneDrive — these env vars are what the client itself reports; consumer first.
        string? od = Environment.GetEnvironmentVariable("OneDriveConsumer") ?? Environment.GetEnvironmentVariable("OneDrive");
        Add("OneDrive", od);
        string? odb = Environment.GetEnvironmentVariable("OneDriveCommercial");
        // The trim keeps GetFileName from returning empty on a trailing backslash; "OneDrive -
        // Team" is shown as "OneDrive – Team".
        if (odb is not null) Add(Path.GetFileName(odb.TrimEnd('\\')).Replace("OneDrive - ", "OneDrive – "), odb);

        // Dropbox — its info.json lists personal + business with the real paths (any number of accounts).
        foreach (string root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) })
        {
            // Both Roaming and Local AppData are checked, because info.json may live in either.
            string info = Path.Combine(root, "Dropbox", "info.json");
            try
            {
                if (!File.Exists(info)) continue;
                // An unreadable or malformed file is skipped, and the default profile path below
                // is still tried.
                using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(info));
                foreach (string kind in new[] { "personal", "business" })
                    if (doc.RootElement.TryGetProperty(kind, out var acc) && acc.TryGetProperty("path", out var p))
                        Add(kind == "personal" ? "Dropbox" : "Dropbox (business)", p.GetString());
            }
            catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException) { }
        }
        // This is the fallback for the default location; if info.json already listed it, Add skips
        // the duplicate.
        Add("Dropbox", Path.Combine(profile, "Dropbox"));

        // Google Drive / pCloud show up as drives — label first, then any drive whose 'My Drive' exists.
        try
        {
            foreach (var d in DriveInfo.GetDrives())
            {
                string label;
                // IsReady and VolumeLabel can throw for removable or disconnected drives; such a
                // drive is skipped.
                try { if (!d.IsReady) continue; label = d.VolumeLabel; }
                catch (IOException) { continue; }
                // The drive's "My Drive" folder is preferred when present; otherwise the drive
                // root is used.
                if (label.Equals("Google Drive", StringComparison.OrdinalIgnoreCase))
                    Add("Google Drive", Directory.Exists(Path.Combine(d.Name, "My Drive")) ? Path.Combine(d.Name, "My Drive") : d.Name);
                else if (label.StartsWith("pCloud", StringComparison.OrdinalIgnoreCase))
                    Add("pCloud", d.Name);
            }
        }
        catch (IOException) { }   // drive enumeration can race a hot-unplug/eject — cloud folders are optional

        Add("Google Drive", Path.Combine(profile, "My Drive"));
        Add("iCloud Drive", Path.Combine(profile, "iCloudDrive"));
        Add("Box", Path.Combine(profile, "Box"));
        return list;

        void Add(string name, string? path)
        {
            // Null, blank and nonexistent paths are dropped silently.
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return;
            // The path is normalised so "C:\x\" and "C:\x" compare equal in the duplicate check.
            path = Path.GetFullPath(path).TrimEnd('\\');
            // Paths are compared case-insensitively, as Windows paths are.
            if (list.Any(x => string.Equals(x.Path, path, StringComparison.OrdinalIgnoreCase))) return;
            list.Add((name, path));
        }
    }
}
