namespace CaptainsDeck.Core.Operations;

/// <summary>
/// The file system the engine works on. The engine decides; the backend only does, and throws
/// the exception .NET would (FileNotFound, UnauthorizedAccess, IOException) when it can't.
/// </summary>
public interface IOperationBackend
{
    bool FileExists(string path);
    bool DirectoryExists(string path);

    /// <summary>The entry at <paramref name="path"/>; throws FileNotFoundException when there is none.</summary>
    TreeEntry GetEntry(string path);

    /// <summary>One level, files and folders.</summary>
    IReadOnlyList<TreeEntry> ListDirectory(string directory);

    bool IsSameVolume(string pathA, string pathB);
    void CreateDirectory(string path);
    void CopyFile(string source, string target, bool overwrite, Action<long, long>? progress, CancellationToken ct);

    /// <summary>
    /// A copy that may continue an interrupted one; <paramref name="resumedFrom"/> hears the offset it
    /// continued from. A backend that can't resume copies from the start.
    /// </summary>
    void CopyFile(string source, string target, bool overwrite, Action<long, long>? progress, CancellationToken ct, Action<long>? resumedFrom)
        => CopyFile(source, target, overwrite, progress, ct);

    void MoveFile(string source, string target, bool overwrite);
    void MoveDirectory(string source, string target);
    void DeleteFile(string path);

    /// <summary>Removes an empty folder; not recursive.</summary>
    void DeleteDirectory(string path);

    bool CanRecycle(string path);
    void Recycle(IReadOnlyList<string> paths);
}

/// <summary>One entry of a backend listing. <paramref name="IsLink"/> is a symbolic link or junction.</summary>
public sealed record TreeEntry(string Path, string Name, bool IsDirectory, bool IsLink, long Size, DateTime ModifiedUtc);
