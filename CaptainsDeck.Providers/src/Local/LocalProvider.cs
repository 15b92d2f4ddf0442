using System.IO;
using System.IO.Enumeration;
using CaptainsDeck.Core.Models;
using CaptainsDeck.Core.Vfs;

namespace CaptainsDeck.Providers.Local;

/// <summary>
/// Provider for local filesystem paths.
/// </summary>
public sealed class LocalProvider : IZenithProvider
{
    /// <summary>
    /// Virtual root address that lists host drives (rendered as "This PC").
    /// </summary>
    public const string DrivesPath = "::drives";

    public string Id => "local";

    public bool CanHandle(string path) =>
        path == DrivesPath ||
        (path.Length >= 2 && path[1] == ':') ||
        path.StartsWith(@"\\", StringComparison.Ordinal) ||
        // Off Windows a local path is rooted at "/" instead of a drive letter.
        (Path.DirectorySeparatorChar == '/' && path.StartsWith('/'));

    public IReadOnlyList<FileItem> List(string path, CancellationToken cancellationToken)
    {
        if (path == DrivesPath)
        {
            return ListDrives();
        }

        // One level, without '.' and '..'. IgnoreInaccessible: a denied child is skipped instead of
        // failing the whole listing.
        EnumerationOptions options = new()
        {
            IgnoreInaccessible = true,
            RecurseSubdirectories = false,
            AttributesToSkip = FileAttributes.None,
            ReturnSpecialDirectories = false,
            BufferSize = 64 * 1024
        };

        FileSystemEnumerable<FileItem> enumeration = new(
            path,
            static (ref FileSystemEntry entry) =>
            {
                // A FileSystemEntry is valid only inside this callback, so every field is copied
                // out here.
                bool isDirectory = entry.IsDirectory;
                FileAttributes attributes = entry.Attributes;
                DateTime lastWriteUtc = entry.LastWriteTimeUtc.UtcDateTime;
                return new FileItem(
                    entry.FileName.ToString(),
                    entry.ToFullPath(),
                    isDirectory,
                    isDirectory ? 0 : entry.Length,
                    lastWriteUtc,
                    attributes,
                    false)
                {
                    CreatedUtc = entry.CreationTimeUtc.UtcDateTime,
                    AccessedUtc = entry.LastAccessTimeUtc.UtcDateTime
                };
            },
            options);

        List<FileItem> items = new(1024);
        int iterated = 0;
        foreach (FileItem item in enumeration)
        {
            // Cancel mid-enumeration (cost is per filesystem item, including hidden).
            if ((++iterated & 0xFFF) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
            items.Add(item);
        }

        return items;
    }

    private static IReadOnlyList<FileItem> ListDrives()
    {
        List<FileItem> items = new();
        foreach (DriveInfo drive in DriveInfo.GetDrives())
        {
            long size = 0;
            string name = drive.Name.TrimEnd('\\');
            try
            {
                // IsReady guards against disc drives/unmapped shares.
                if (drive.IsReady)
                {
                    // A drive that is not ready, or that throws here, keeps size 0 and its bare
                    // letter as name.
                    size = drive.TotalSize;
                    if (!string.IsNullOrEmpty(drive.VolumeLabel))
                    {
                        name = $"{name} {drive.VolumeLabel}";
                    }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }

            items.Add(new FileItem(name, drive.RootDirectory.FullName, true, size, DateTime.MinValue, FileAttributes.Directory, false));
        }

        return items;
    }
    public string? GetParent(string path)
    {
        if (path == DrivesPath)
        {
            return null;
        }

        string trimmed = path.TrimEnd('\\', '/');
        // C:\ trims to C:, whose parent is the virtual drives root rather than null.
        if (trimmed.Length == 2 && trimmed[1] == ':')
        {
            return DrivesPath;
        }

        // Path.GetDirectoryName returns null for a root such as \\srv\share, so UNC share roots
        // also climb to DrivesPath.
        return Path.GetDirectoryName(trimmed) ?? DrivesPath;
    }

    public string GetDisplayName(string path)
    {
        if (path == DrivesPath)
        {
            return "This PC";
        }

        string trimmed = path.TrimEnd('\\', '/');
        if (trimmed.Length == 2 && trimmed[1] == ':')
        {
            return trimmed;
        }

        string name = Path.GetFileName(trimmed);
        return string.IsNullOrEmpty(name) ? path : name;
    }

    public IReadOnlyList<(string Name, string Path)> GetBreadcrumbs(string path)
    {
        List<(string Name, string Path)> crumbs = new()
        {
            ("This PC", DrivesPath)
        };

        if (path == DrivesPath)
        {
            return crumbs;
        }

        Stack<string> stack = new();
        // Walks up until GetParent reaches DrivesPath. The stack then yields the root first, so
        // C:\a\b gives This PC, C:, a, b.
        for (string? current = path; current is not null && current != DrivesPath; current = GetParent(current))
        {
            stack.Push(current);
        }

        foreach (string entry in stack)
        {
            crumbs.Add((GetDisplayName(entry), entry));
        }

        return crumbs;
    }

    public string? GetLocalPath(string path) => path == DrivesPath ? null : path;

    public IDisposable? Watch(string path, Action onChange)
    {
        if (path == DrivesPath || !Directory.Exists(path))
        {
            return null;
        }

        FileSystemWatcher watcher = new(path)
        {
            IncludeSubdirectories = false,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Attributes | NotifyFilters.Size | NotifyFilters.LastWrite,
            // A larger buffer than the 8 KB default, so a burst of changes doesn't overflow it.
            InternalBufferSize = 64 * 1024
        };

        // One invalidation mechanism: Created/Deleted/Changed *and* Renamed all mean "the tree changed",
        // and the consumer's response to every one of them is a coalesced rescan. Error and Renamed go
        // through the same callback so neither bypasses the rescan.
        FileSystemEventHandler reload = (_, _) => onChange();
        watcher.Created += reload;
        watcher.Deleted += reload;
        watcher.Changed += reload;
        watcher.Renamed += (_, _) => onChange();
        // Error is raised when the buffer overflows anyway, and the rescan recovers whatever
        // events were lost.
        watcher.Error += (_, _) => onChange();
        watcher.EnableRaisingEvents = true;
        // The watcher is returned so that disposing it stops the events. The drives root and
        // missing folders get null.
        return watcher;
    }
}
