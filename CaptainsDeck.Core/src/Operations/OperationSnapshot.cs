using System;

namespace CaptainsDeck.Core.Operations;

/// <summary>The live progress of one copy/move operation — immutable, so it is
/// safe to marshal from the background pipeline thread to the UI thread unchanged.</summary>
public sealed record OperationSnapshot(
    OperationPhase Phase,
    int TotalFiles,
    long TotalBytes,
    int DoneFiles,
    long DoneBytes,
    string? CurrentPath,
    long CurrentFileSize,
    long CurrentFileDone,
    double BytesPerSecond)
{
    /// <summary>A progress bar's fraction — bytes when the total is known; falls back to
    /// files when it is not (e.g. a Scanning phase with zero total bytes yet).</summary>
    public double Fraction => TotalBytes > 0
        ? Math.Clamp(DoneBytes / (double)TotalBytes, 0d, 1d)
        : TotalFiles > 0
            ? Math.Clamp(DoneFiles / (double)TotalFiles, 0d, 1d)
            : 0d;

    /// <summary>
    /// Both totals are zero, so Fraction is 0 until the first counts arrive.
    /// </summary>
    public static readonly OperationSnapshot Empty = new(
        OperationPhase.Scanning, 0, 0, 0, 0, null, 0, 0, 0);
}
