using System.IO.Enumeration;
using CaptainsDeck.Core.Models;
using CaptainsDeck.Core.Vfs;

namespace CaptainsDeck.Providers.Flat;

/// <summary>
/// Flat view: every file below a local folder in one listing (<c>flat://C:\src</c>). Each row
/// is named by its path under the folder and carries its real full path, so opening, copying
/// and deleting act on the file itself.
/// </summary>
public sealed class FlatProvider : IZenithProvider
{
    public const string Scheme = "flat://";

    /// <summary>The listing stops here; the app tells the user when it is this long.</summary>
    public const int MaxItems = 200_000;

    public string Id => "flat";

    public static string PathFor(string localFolder) => Scheme + localFolder;

    /// <summary>The folder a flat view was built from.</summary>
    public static string RootOf(string path) => path[Scheme.Length..];

    public bool CanHandle(string path) => path.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase);

    public IReadOnlyList<FileItem> List(string path, CancellationToken cancellationToken)
    {
        var root = RootOf(path);
        if (!Directory.Exists(root)) throw new DirectoryNotFoundException($"'{root}' is not there any more.");
        var files = new FileSystemEnumerable<FileItem>(root,
            (ref FileSystemEntry e) => new FileItem(
                Path.GetRelativePath(root, e.ToFullPath()), e.ToFullPath(), false, e.Length,
                e.LastWriteTimeUtc.UtcDateTime, e.Attributes),
            // Hidden and system files are content here too; the pane decides what it shows.
            new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None })
        {
            ShouldIncludePredicate = (ref FileSystemEntry e) => !e.IsDirectory,
            // Links to folders are not followed, so a link back up the tree cannot loop.
            ShouldRecursePredicate = (ref FileSystemEntry e) => (e.Attributes & FileAttributes.ReparsePoint) == 0,
        };
        var items = new List<FileItem>();
        foreach (var item in files)
        {
            if ((items.Count & 0xFFF) == 0) cancellationToken.ThrowIfCancellationRequested();
            items.Add(item);
            if (items.Count >= MaxItems) break;
        }
        return items;
    }

    /// <summary>Going up leaves the flat view for the folder it shows.</summary>
    public string? GetParent(string path) => RootOf(path);

    public string GetDisplayName(string path)
    {
        var root = RootOf(path);
        var name = Path.GetFileName(root.TrimEnd(Path.DirectorySeparatorChar));
        return "Flat: " + (name.Length > 0 ? name : root);
    }

    public IReadOnlyList<(string Name, string Path)> GetBreadcrumbs(string path)
        => [(GetDisplayName(path), path)];

    /// <summary>The flat view's own path maps to its folder; its items carry real paths, answered as they are.</summary>
    public string? GetLocalPath(string path) => CanHandle(path) ? RootOf(path) : path;
}
