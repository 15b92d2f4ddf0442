namespace CaptainsDeck.Providers.Local;

/// <summary>
/// One item in the Recycle Bin.
/// </summary>
/// <param name="Name">Original name.</param>
/// <param name="OriginalPath">Original full path.</param>
/// <param name="Size">Size in bytes.</param>
/// <param name="DeletedUtc">When it was deleted, in UTC.</param>
/// <param name="IsDirectory">True when this is a directory.</param>
/// <param name="InfoFile">Full path of the metadata file.</param>
/// <param name="DataPath">Full path of the data file.</param>
public sealed record RecycledItem(
    string Name,
    string OriginalPath,
    long Size,
    DateTime DeletedUtc,
    bool IsDirectory,
    string InfoFile,
    string DataPath);
