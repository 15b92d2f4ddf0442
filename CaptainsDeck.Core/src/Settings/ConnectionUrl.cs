namespace CaptainsDeck.Core.Settings;

/// <summary>
/// Turning a listed path into a web address.
/// </summary>
public static class ConnectionUrl
{
    /// <returns>
    /// The complete address, or null when no base address is set or the item does
    /// not lie inside the start folder.
    /// </returns>
    public static string? Build(string baseUrl, string startFolder, string itemPath)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
            return null;

        // Trimming and re-adding the slash makes "pub", "/pub/" and "pub/" compare alike. An empty
        // start folder becomes "/", which every item lies under.
        string start = "/" + startFolder.Trim('/');
        string item = "/" + itemPath.Trim('/');

        string relative;
        if (start == "/")
            relative = item.TrimStart('/');
        else if (item.Equals(start, StringComparison.Ordinal))
            relative = "";
        else if (item.StartsWith(start + "/", StringComparison.Ordinal))
            relative = item[(start.Length + 1)..];
        else
            return null;

        string b = baseUrl.Trim();
        if (!b.Contains("://", StringComparison.Ordinal))
            b = "https://" + b;
        b = b.TrimEnd('/');

        if (relative.Length == 0)
            return b + "/";

        // Only the path segments are escaped; the base address is used as given.
        string path = string.Join('/',
            relative.Split('/').Select(Uri.EscapeDataString));
        return b + "/" + path;
    }
}
