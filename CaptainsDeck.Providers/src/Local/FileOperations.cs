using System.IO;
using CaptainsDeck.Core.Operations;

namespace CaptainsDeck.Providers.Local;

/// <summary>
/// Moves the undo puts back, through the same engine as every transfer, so a move across drives
/// copies and removes as a copy-move would.
/// </summary>
public static class FileOperations
{
    /// <summary>
    /// Moves each item onto its exact new path, in order. Nothing is overwritten: a path taken
    /// meanwhile stops the run. Null when all moved, otherwise why the first one didn't.
    /// </summary>
    public static async Task<string?> MoveAsync(IReadOnlyList<(string From, string To)> moves, CancellationToken ct)
    {
        var engine = new FileOperationEngine(new LocalOperationBackend(), Refusing.Instance);
        foreach (var (from, to) in moves)
        {
            OperationResult r;
            try { r = await engine.TransferAsAsync(from, Path.GetDirectoryName(to) ?? to, Path.GetFileName(to), move: true, ct); }
            catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException) { return ex.Message; }
            if (r.Cancelled) return "cancelled";
            if (r.Errors.Count > 0) return r.Errors[0].Message;
            if (r.Skipped > 0) return $"'{Path.GetFileName(to)}' exists there again";
        }
        return null;
    }

    /// <summary>Whether a file or a folder is at <paramref name="path"/>.</summary>
    public static bool ExistsAt(string path) => File.Exists(path) || Directory.Exists(path);

    /// <summary>Answers every question with skip, so an undo never overwrites and reports instead.</summary>
    private sealed class Refusing : IOperationPrompt
    {
        public static readonly Refusing Instance = new();

        public Task<ConflictDecision> ResolveConflictAsync(ConflictInfo conflict, CancellationToken cancellationToken)
            => Task.FromResult(new ConflictDecision(ConflictChoice.Skip));

        public Task<ErrorDecision> ResolveErrorAsync(string path, Exception error, CancellationToken cancellationToken)
            => Task.FromResult(new ErrorDecision(ErrorChoice.Skip));

        public Task<FolderDecision> ResolveFolderConflictAsync(string sourcePath, string targetPath, CancellationToken cancellationToken)
            => Task.FromResult(new FolderDecision(FolderChoice.Skip));
    }
}
