/*
 * Defines the contract for copying, moving and deleting a list of paths asynchronously. Each call
 * takes a cancellation token and returns an OperationResult, and Delete also chooses whether
 * removal is permanent.
 */
namespace CaptainsDeck.Core.Operations;

using CaptainsDeck.Core.Models;

/// <summary>
/// The engine behind Copy, Move and Delete.
/// </summary>
public interface IOperationRunner
{
    OperationSnapshot Snapshot { get; }

    Task<OperationResult> CopyAsync(IReadOnlyList<string> sources, string targetDirectory, CancellationToken ct = default);
    Task<OperationResult> MoveAsync(IReadOnlyList<string> sources, string targetDirectory, CancellationToken ct = default);
    Task<OperationResult> DeleteAsync(IReadOnlyList<string> paths, bool permanently, CancellationToken ct = default);
}
