/*
 * Reads Windows Property System values for a file or folder path and returns them as a JSON object
 * string. ReadAsync asks for every name in Map and Extra at once, then Build turns the result into
 * JSON through Plain. Map entries fill their keys in array order, and a key already filled keeps
 * its value. Build then converts duration to seconds and GPS degree-minute-second arrays to
 * decimal degrees. The remaining Extra values are copied under their names without the "System."
 * prefix.
 */
using Windows.Storage;
using System.Text.Json.Nodes;

namespace CaptainsDeck.App.Plugins;

/// <summary>
/// File properties (photo, music and document details) come from the Windows Property System. Each entry
/// in the map pairs a System.* property with the keys it is given in the answer; a key already filled by an
/// earlier entry is kept. Read does the probing; Build turns the read-out into the answer.
/// </summary>
public static class FileMetadata
{
    /// <summary>
    /// Order decides shared keys: ContentCreationDate takes the photo DateTaken before
    /// Document.DateCreated, and PixelWidth/PixelHeight take the image sizes before the video frame
    /// sizes.
    /// </summary>
    private static readonly (string Prop, string[] Keys)[] Map =
    {
        ("System.Title",                   new[] { "Title" }),
        ("System.Author",                  new[] { "Authors" }),
        ("System.ItemTypeText",            new[] { "Kind" }),
        ("System.Photo.DateTaken",         new[] { "ContentCreationDate", "Exif.DateTimeOriginal" }),
        ("System.Photo.CameraModel",       new[] { "AcquisitionModel", "TIFF.Model" }),
        ("System.Photo.CameraManufacturer",new[] { "AcquisitionMake", "TIFF.Make" }),
        ("System.Photo.LensModel",         new[] { "LensModel", "Exif.LensModel" }),
        ("System.Photo.FNumber",           new[] { "FNumber", "Exif.FNumber" }),
        ("System.Photo.ExposureTime",      new[] { "ExposureTimeSeconds", "Exif.ExposureTime" }),
        ("System.Photo.ISOSpeed",          new[] { "ISOSpeed", "Exif.ISOSpeedRatings" }),
        ("System.Photo.FocalLength",       new[] { "FocalLength", "Exif.FocalLength" }),
        ("System.Image.HorizontalSize",    new[] { "PixelWidth", "Image.PixelWidth" }),
        ("System.Image.VerticalSize",      new[] { "PixelHeight", "Image.PixelHeight" }),
        ("System.Music.Artist",            new[] { "Performers" }),
        ("System.Music.AlbumTitle",        new[] { "Album" }),
        ("System.Music.TrackNumber",       new[] { "AudioTrackNumber" }),
        ("System.Media.Year",              new[] { "RecordingYear" }),
        ("System.Music.Genre",             new[] { "MusicalGenre" }),
        ("System.Audio.EncodingBitrate",   new[] { "AudioBitRate" }),
        ("System.Audio.SampleRate",        new[] { "AudioSampleRate" }),
        ("System.Audio.ChannelCount",      new[] { "AudioChannelCount" }),
        ("System.Document.PageCount",      new[] { "NumberOfPages" }),
        ("System.Document.DateCreated",    new[] { "ContentCreationDate" }),
        ("System.Document.DateSaved",      new[] { "ContentModificationDate" }),
        ("System.ApplicationName",         new[] { "Creator" }),
        ("System.Keywords",                new[] { "Keywords" }),
        ("System.Comment",                 new[] { "Comment" }),
        ("System.Copyright",               new[] { "Copyright" }),
        ("System.Video.FrameWidth",        new[] { "PixelWidth" }),
        ("System.Video.FrameHeight",       new[] { "PixelHeight" }),
    };

    // Fetched too; the plain ones are carried along by their own name without the "System." prefix.
    private static readonly string[] Extra =
    {
        "System.Photo.Orientation", "System.Image.HorizontalResolution", "System.Image.BitDepth",
        "System.GPS.Altitude", "System.Music.AlbumArtist", "System.Media.Duration", "System.Video.FrameRate",
        "System.Document.LastAuthor", "System.Company", "System.Subject",
        "System.GPS.Latitude", "System.GPS.LatitudeRef", "System.GPS.Longitude", "System.GPS.LongitudeRef",
    };

    public static async Task<string> ReadAsync(string path)
    {
        // Distinct makes sure each property name is requested only once, even if it appears in
        // both lists.
        var names = Map.Select(m => m.Prop).Concat(Extra).Distinct().ToList();
        // Directory.Exists chooses the folder route; any other path goes to the file route, and
        // exceptions from either lookup are not caught here, so they reach the caller.
        StorageFolder? folder = Directory.Exists(path) ? await StorageFolder.GetFolderFromPathAsync(path) : null;
        IDictionary<string, object> props = folder is not null
            ? await folder.Properties.RetrievePropertiesAsync(names)
            : await (await StorageFile.GetFileFromPathAsync(path)).Properties.RetrievePropertiesAsync(names);
        return Build(props).ToJsonString();
    }

    /// <summary>Turn the property read-out into the keys the panel reads, friendly names first.</summary>
    public static JsonObject Build(IDictionary<string, object> props)
    {
        var m = new JsonObject();
        foreach (var (prop, keys) in Map)
        {
            // A property is skipped if it is absent or Plain yields null for it, so a later entry
            // can still fill the same key. DeepClone is needed because a JsonNode can have only
            // one parent, and one value may go under two keys.
            if (!props.TryGetValue(prop, out var v) || Plain(v) is not { } node) continue;
            foreach (var key in keys)
                if (!m.ContainsKey(key)) m[key] = node.DeepClone();
        }
        // Media.Duration counts 100-nanosecond units, so 1,234,567,890 becomes 123.456789 and then
        // 123.457 seconds after rounding. A zero duration is left out.
        if (props.TryGetValue("System.Media.Duration", out var dur) && dur is ulong d && d > 0)
            m["DurationSeconds"] = Math.Round(d / 10_000_000.0, 3);
        // Each pair gives the axis name and the reference letter that makes the value negative.
        foreach (var (name, western) in new[] { ("Latitude", "S"), ("Longitude", "W") })
            if (props.TryGetValue("System.GPS." + name, out var raw) && raw is double[] dms && dms.Length >= 1)
            {
                // Minutes and seconds are used only if the array has them, so [51, 30, 36] gives
                // 51 + 0.5 + 0.01 = 51.51.
                double val = dms[0] + (dms.Length > 1 ? dms[1] / 60 : 0) + (dms.Length > 2 ? dms[2] / 3600 : 0);
                // The reference is trimmed and upper-cased, so " s" matches "S". If there is no
                // string reference, the result is "".
                string reference = props.TryGetValue("System.GPS." + name + "Ref", out var refv) && refv is string refStr
                    ? refStr.Trim().ToUpperInvariant() : "";
                // The unsigned value is kept alongside its reference so the raw reading is still
                // visible.
                m["GPS." + name] = Math.Round(val, 7);
                if (reference.Length > 0) m["GPS." + name + "Ref"] = reference;
                // The signed form is negated only for S latitude or W longitude, so 51.51 with "S"
                // becomes -51.51. Any other or missing reference leaves it positive.
                m[name] = Math.Round(reference == western ? -val : val, 7);
            }
        // Latitude, longitude, their refs and duration are skipped here because they were handled
        // above. GPS.Altitude still passes these filters and is copied, so "System.GPS.Altitude"
        // becomes "GPS.Altitude".
        foreach (var extra in Extra)
            if (!extra.StartsWith("System.GPS.Lat", StringComparison.Ordinal)
                && !extra.StartsWith("System.GPS.Long", StringComparison.Ordinal)
                && extra != "System.Media.Duration"
                && props.TryGetValue(extra, out var v2) && Plain(v2) is { } n)
                m[extra["System.".Length..]] = n;
        return m;
    }

    /// <summary>
    /// The string and string[] cases must stay before IEnumerable, since both are enumerable. Dates
    /// become UTC text to the second with a Z suffix, integers widen to long, and floats are
    /// rounded to 6 places. Other sequences are converted item by item and give null when no item
    /// survives.
    /// </summary>
    internal static JsonNode? Plain(object? v) => v switch
    {
        string s          => s.Length > 0 ? JsonValue.Create(s) : null,
        bool b            => JsonValue.Create(b),
        DateTimeOffset d  => JsonValue.Create(d.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture)),
        DateTime d        => JsonValue.Create(d.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture)),
        byte or sbyte or short or ushort or int or uint or long or ulong => JsonValue.Create(Convert.ToInt64(v, System.Globalization.CultureInfo.InvariantCulture)),
        float or double or decimal => JsonValue.Create(Math.Round(Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture), 6)),
        string[] arr       => arr.Length > 0 ? new JsonArray(arr.Where(x => x.Length > 0).Select(x => (JsonNode?)JsonValue.Create(x)).ToArray()) : null,
        System.Collections.IEnumerable seq => seq.Cast<object?>().Select(Plain).Where(n => n is not null).ToArray() is { Length: > 0 } items ? new JsonArray(items) : null,
        _ => null,
    };
}
