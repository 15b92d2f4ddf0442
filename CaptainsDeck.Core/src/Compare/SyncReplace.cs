namespace CaptainsDeck.Core.Compare;

using CaptainsDeck.Core.IO;
using CaptainsDeck.Core.Operations;

/// <summary>
/// Overwriting one existing file with another, safely.
///
/// The new content is written to a hidden temp file in the SAME folder
/// first, the old file is only recycled (or deleted) once that copy completed,
/// and the final rename stays inside one folder. A failed copy leaves the old
/// file exactly where it was.
/// </summary>
public static class SyncReplace
{
    /// <returns>true if the existing <paramref name="target"/> had to be recycled first.</returns>
    public static bool CopyInto(IOperationBackend fs, string source, string target,
                                Action<long, long>? progress, CancellationToken ct)
    {
        // GetDirectoryName returns null for a root path, which has no folder to hold the temp
        // file.
        var dir = Path.GetDirectoryName(target) ?? throw new IOException("No folder for " + target);
        // Example: "a.txt" becomes ".a.txt.cdpart-" plus six hex digits. It sits in the same
        // folder so the final move is a rename.
        var temp = Path.Combine(dir, "." + Path.GetFileName(target) + ".cdpart-" + Guid.NewGuid().ToString("N")[..6]);

        // The copy doesn't overwrite, and a failed copy removes the partial temp file.
        try { fs.CopyFile(source, temp, false, progress, ct); }
        catch { TryDelete(fs, temp); throw; }

        // The old file is only removed after the new copy is complete.
        var hadOld = fs.FileExists(target);
        if (hadOld)
        {
            try
            {
                if (fs.CanRecycle(target)) fs.Recycle(new[] { target });
                else fs.DeleteFile(target);
            }
            catch { TryDelete(fs, temp); throw; }
        }

        // The move doesn't overwrite, so the old target must already be gone.
        try { fs.MoveFile(temp, target, false); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The new file is intact under the temp name; say where it is
            // rather than leaving the user to find a dot-file.
            throw new IOException("The new copy is in " + Path.GetFileName(temp) + " but couldn't be renamed to "
                + Path.GetFileName(target) + (hadOld ? " (the old file is in the Recycle Bin)" : "") + ": " + ex.Message, ex);
        }
        return hadOld;
    }

    private static void TryDelete(IOperationBackend fs, string path)
    {
        // Cleanup errors are swallowed so the original exception propagates.
        try { if (fs.FileExists(path)) fs.DeleteFile(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
