namespace CaptainsDeck.Core.Settings;

/// <summary>
/// An external program the file manager can run on files.
/// </summary>
public sealed record ExternalTool(
    string Name,
    string Program,
    string Arguments)
{
    private readonly string? _extensions;

    /// <summary>
    /// Which files this tool is offered for, a comma, semicolon or space separated list of
    /// extensions. Empty means the tool is offered for everything.
    /// </summary>
    public string Extensions
    {
        // An omitted or null list reads as empty, so the tool applies to every file.
        get => _extensions ?? "";
        init => _extensions = value;
    }

    /// <summary>
    /// Whether the tool is also offered from the context menu.
    /// </summary>
    public bool InContextMenu { get; init; }

    /// <summary>
    /// Whether the tool is offered for a file of this name. Undotted, dotted and starred
    /// spellings of an extension all match.
    /// </summary>
    public bool AppliesTo(string fileName)
    {
        // "*.TXT", ".txt" and "txt" all reduce to the bare extension. A lone "*" or "." trims to
        // nothing and is dropped.
        var extensions = Extensions
            .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(t => t.TrimStart('*').TrimStart('.'))
            .Where(t => t.Length > 0)
            .ToList();
        // A list made only of such tokens counts as empty.
        if (extensions.Count == 0) return true;

        // Only the last extension counts: "a.tar.gz" gives "gz". A name with no extension gives
        // "", which no kept token equals.
        var ext = Path.GetExtension(fileName).TrimStart('.');
        return extensions.Any(t => t.Equals(ext, StringComparison.OrdinalIgnoreCase));
    }
}
