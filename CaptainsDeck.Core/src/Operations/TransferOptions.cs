using System;
using System.IO;

namespace CaptainsDeck.Core.Operations;

/// <summary>How a transfer behaves when a destination already exists.</summary>
public sealed record TransferOptions
{
    /// <summary>Policy for a colliding *file*.</summary>
    public ConflictPolicy Files { get; init; }

    /// <summary>Policy for a colliding *folder*.</summary>
    public FolderConflictPolicy Folders { get; init; }

    /// <summary>Transient failures are retried this many times automatically before the
    /// error is raised.</summary>
    public int AutoRetries { get; init; } = 2;

    /// <summary>The backoff delay before <paramref name="attempt"/> (1-based), capped at
    /// eight seconds.</summary>
    public Func<int, TimeSpan> RetryDelay { get; init; } = attempt
        => TimeSpan.FromSeconds(Math.Min(8, 1 << Math.Clamp(attempt - 1, 0, 3)));

    /// <summary>Whether <paramref name="ex"/> is transient — worth an automatic retry.</summary>
    /// <remarks>Transient: a sharing/lock violation (the destination or source is briefly
    /// held by another process), a network path dropping out, and a destination
    /// disconnecting mid-write; permanent and never retried or re-prompted:
    /// <see cref="UnauthorizedAccessException"/>, a missing file/directory, and a path over
    /// the system's length limit.</remarks>
    public static bool IsTransient(Exception ex)
    {
        // FileNotFound, DirectoryNotFound and PathTooLong derive from IOException, so they must be
        // rejected before the IOException test below.
        if (ex is UnauthorizedAccessException ||
            ex is FileNotFoundException ||
            ex is DirectoryNotFoundException ||
            ex is PathTooLongException)
        {
            return false;
        }

        // Any other exception type, cancellation included, is never retried.
        if (ex is not IOException)
        {
            return false;
        }

        // An HRESULT in the 0x8007xxxx range wraps a Win32 error, so only its low 16 bits are
        // kept: 0x80070020 becomes 32. Any other HResult is matched unchanged.
        var code = (ex.HResult & unchecked((int)0xFFFF0000)) == unchecked((int)0x80070000)
            ? ex.HResult & 0xFFFF
            : ex.HResult;

        // Codes not listed here count as permanent.
        return code switch
        {
            21 or 32 or 33 or 53 or 55 or 59 or 64 or 121 or 1167 or
            1231 or 1232 or 1236 => true,    // NOT_READY/SHARING_VIOLATION/.../CONNECTION_ABORTED
            _ => false,
        };
    }
}
