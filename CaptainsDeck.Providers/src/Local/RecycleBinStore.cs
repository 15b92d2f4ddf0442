using System.Security.Principal;
using System.Text;

namespace CaptainsDeck.Providers.Local;

/// <summary>
/// The Recycle Bin read as the files it is: each deleted item is a pair in the user's folder
/// <c>X:\$Recycle.Bin\&lt;SID&gt;</c>, <c>$R…</c> holding the item itself and <c>$I…</c>, with the same
/// suffix, recording where it came from, its size and when it was deleted. Putting back and
/// deleting forever work on that pair directly.
/// </summary>
public static class RecycleBinStore
{
    /// <summary>The current user's bin folder on each fixed drive that has one.</summary>
    public static IEnumerable<string> UserFolders()
    {
        // Only Windows keeps a $Recycle.Bin, and only it names users by SID.
        if (!OperatingSystem.IsWindows()) yield break;
        var sid = WindowsIdentity.GetCurrent().User?.Value;
        if (sid is null) yield break;
        foreach (var drive in DriveInfo.GetDrives())
        {
            if (drive.DriveType != DriveType.Fixed || !drive.IsReady) continue;
            var folder = Path.Combine(drive.RootDirectory.FullName, "$Recycle.Bin", sid);
            if (Directory.Exists(folder)) yield return folder;
        }
    }

    /// <summary>The items in these bin folders, newest deletion first.</summary>
    public static IReadOnlyList<RecycledItem> List(IEnumerable<string> folders)
    {
        var items = new List<RecycledItem>();
        foreach (var folder in folders)
        {
            IEnumerable<string> infos;
            try { infos = Directory.EnumerateFiles(folder, "$I*").ToList(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            foreach (var info in infos)
            {
                // "$IAB12CD.txt" goes with "$RAB12CD.txt". A record whose item is gone is
                // left out: there is nothing to put back.
                var data = Path.Combine(folder, "$R" + Path.GetFileName(info)[2..]);
                bool isDir = Directory.Exists(data);
                if (!isDir && !File.Exists(data)) continue;
                if (ReadInfo(info) is not { } rec) continue;
                items.Add(new RecycledItem(Path.GetFileName(rec.Path.TrimEnd('\\', '/')), rec.Path, rec.Size,
                    rec.DeletedUtc, isDir, info, data));
            }
        }
        return items.OrderByDescending(i => i.DeletedUtc).ToList();
    }

    /// <summary>
    /// The $I record. Version 1 (Vista to 8.1) holds the path in a fixed 260-character field;
    /// version 2 (Windows 10 on) gives its length first. Both start with the size and the
    /// deletion time as a FILETIME. Anything else reads as null.
    /// </summary>
    private static (string Path, long Size, DateTime DeletedUtc)? ReadInfo(string file)
    {
        try
        {
            var b = File.ReadAllBytes(file);
            if (b.Length < 28) return null;
            long version = BitConverter.ToInt64(b, 0), size = BitConverter.ToInt64(b, 8), time = BitConverter.ToInt64(b, 16);
            string path;
            if (version == 1 && b.Length >= 24 + 2)
                path = Encoding.Unicode.GetString(b, 24, Math.Min(520, b.Length - 24));
            else if (version == 2 && BitConverter.ToInt32(b, 24) is var chars && chars > 0 && 28 + chars * 2L <= b.Length)
                path = Encoding.Unicode.GetString(b, 28, chars * 2);
            else
                return null;
            // The path is NUL-terminated inside its field.
            int nul = path.IndexOf('\0');
            if (nul >= 0) path = path[..nul];
            return path.Length == 0 ? null : (path, size, DateTime.FromFileTimeUtc(time));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }

    /// <summary>
    /// Moves the item back to where it was deleted from, or to <paramref name="target"/>, and
    /// drops its record. An item already at that path is never replaced: the move throws.
    /// </summary>
    public static void Restore(RecycledItem item, string? target = null)
    {
        target ??= item.OriginalPath;
        // The folder it came from may have been deleted since.
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        if (item.IsDirectory) Directory.Move(item.DataPath, target);
        else File.Move(item.DataPath, target, overwrite: false);
        File.Delete(item.InfoFile);
    }

    /// <summary>Deletes the item for good, and its record with it.</summary>
    public static void Purge(RecycledItem item)
    {
        if (item.IsDirectory) Directory.Delete(item.DataPath, recursive: true);
        else File.Delete(item.DataPath);
        File.Delete(item.InfoFile);
    }

    /// <summary>
    /// A name beside <paramref name="path"/> that nothing holds yet: "report.txt" becomes
    /// "report (2).txt", then "report (3).txt". A folder's name is numbered whole.
    /// </summary>
    public static string FreeName(string path)
    {
        var parent = Path.GetDirectoryName(path)!;
        bool isDir = Directory.Exists(path);
        var stem = isDir ? Path.GetFileName(path) : Path.GetFileNameWithoutExtension(path);
        var ext = isDir ? "" : Path.GetExtension(path);
        for (int n = 2; ; n++)
        {
            var candidate = Path.Combine(parent, $"{stem} ({n}){ext}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
        }
    }
}
