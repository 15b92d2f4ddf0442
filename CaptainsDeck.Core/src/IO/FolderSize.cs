using System.IO;
using System.IO.Enumeration;
using System.Threading;

namespace CaptainsDeck.Core.IO;

/// <summary>Total bytes under a folder: files only, symlinks and junction targets not followed, unreadable
/// subtrees skipped. Synchronous and cancellable, ready for a background thread. Lengths are
/// attribute queries rather than opens, which keeps the enumeration lean on large trees.</summary>
public static class FolderSize
{
    public static long Of(string dir, CancellationToken ct)
    {
        long total = 0, seen = 0;
        foreach (long length in new FileSystemEnumerable<long>(
            dir, (ref FileSystemEntry e) => e.Length,
            new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None })
        {
            // Directories add no bytes but are still descended into, unless they are reparse
            // points. AttributesToSkip None makes hidden and system files count.
            ShouldIncludePredicate = (ref FileSystemEntry e) => !e.IsDirectory,
            ShouldRecursePredicate = (ref FileSystemEntry e) => (e.Attributes & FileAttributes.ReparsePoint) == 0,
        })
        {
            // Cancellation is checked once every 1024 files, keeping per-entry cost low; a tree
            // under 1024 files never checks.
            if ((++seen & 1023) == 0) ct.ThrowIfCancellationRequested();
            total += length;
        }
        return total;
    }
}
