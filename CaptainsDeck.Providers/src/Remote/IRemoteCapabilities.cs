using System.Threading;

namespace CaptainsDeck.Providers.Remote;

/// <summary>
/// Reads and sets Unix permission bits in place, without re-uploading the file.
/// </summary>
public interface IRemotePermissions
{
    /// <summary>Unix mode bits (e.g. 0o755). Null means this session can't report one at all.</summary>
    int? GetMode(string path);
    void SetMode(string path, int mode);
}

/// <summary>
/// Resumes a transfer part-way through a file.
///
/// Offset semantics: `offset` is how many bytes the caller already has, so transfers start
/// there. Progress is reported through the same callback shape as a normal transfer.
/// </summary>
public interface IResumableTransfer
{
    /// <summary>Remote file's current size, or -1 if it doesn't exist. That is not an error; it
    /// means there is nothing to resume.</summary>
    long RemoteSize(string remotePath);

    /// <summary>
    /// Offset is how many bytes are already held locally: with 4096 bytes on disk, the download
    /// starts at remote byte 4096.
    /// </summary>
    void DownloadFrom(string remotePath, string localFile, long offset, System.Action<long>? progress, CancellationToken ct);
    /// <summary>
    /// Offset counts bytes already on the server. A RemoteSize of -1 means there is nothing to
    /// resume, and it is not a usable offset.
    /// </summary>
    void UploadFrom(string localFile, string remotePath, long offset, System.Action<long>? progress, CancellationToken ct);
}

/// <summary>
/// Copies directly from this session to another one, instead of downloading to a temp file
/// and then uploading.
/// </summary>
public interface IStreamCopy
{
    /// <summary>True only when this session and `target` can actually talk to each other directly.</summary>
    bool CanStreamTo(IRemoteSession target);

    /// <summary>
    /// Meant for targets where CanStreamTo has returned true.
    /// </summary>
    void StreamTo(string remotePath, IRemoteSession target, string targetPath, bool replace, System.Action<long>? progress, CancellationToken ct);
}
