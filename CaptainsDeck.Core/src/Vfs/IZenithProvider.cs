using CaptainsDeck.Core.Models;

namespace CaptainsDeck.Core.Vfs;

/// <summary>The core's extension point: a location that can be listed like a
/// folder and navigated. Providers are resolved by path: any provider may own any
/// scheme, registered ahead of the filesystem fallback, so network locations always
/// win.</summary>
public interface IZenithProvider
{
    string Id { get; }
    bool CanHandle(string path);
    IReadOnlyList<FileItem> List(string path, CancellationToken cancellationToken);
    string? GetParent(string path);
    string GetDisplayName(string path);
    IReadOnlyList<(string Name, string Path)> GetBreadcrumbs(string path);
    /// <summary>The filesystem path to address the entry at <paramref name="path"/>:
    /// for the filesystem provider itself, the path unchanged; for a location that
    /// mirrors a folder on disk, that folder's path without the scheme. Operations
    /// that need a path real programs or the OS shell can handle — opening,
    /// extraction, temp-folder semantics — go through here, never through the
    /// display path, which may carry a scheme the OS doesn't know.</summary>
    string? GetLocalPath(string path);

    /// <summary>Watches <paramref name="path"/> for changes, invoking
    /// <paramref name="onChange"/> (possibly repeatedly, possibly on a background
    /// thread, possibly in bursts) when something about it may have changed. False
    /// positives are fine — the consumer re-scans — but missed changes are not.
    /// Return null where there is nothing to watch.</summary>
    IDisposable? Watch(string path, Action onChange) => null;
}
