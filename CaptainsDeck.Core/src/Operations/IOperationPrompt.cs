using System;
using System.Threading;
using System.Threading.Tasks;

namespace CaptainsDeck.Core.Operations;

/// <summary>How a <see cref="CopyPlanner"/>/<see cref="MovePlanner"/> gets a genuine
/// user decision when its own <see cref="TransferOptions"/> policy is set to Ask — a seam
/// like <see cref="IMountAdapter"/>/<see cref="IArchiveCodec"/> so Core stays
/// UI-framework-free. The app layer implements this as real
/// in-window cards; tests implement it as a canned fake.</summary>
public interface IOperationPrompt
{
    /// <summary>Asks how to resolve a single file conflict.</summary>
    Task<ConflictDecision> ResolveConflictAsync(ConflictInfo conflict, CancellationToken cancellationToken);

    /// <summary>Asks how to resolve a non-transient (or retries-exhausted) runtime error on
    /// <paramref name="path"/>. The planner itself already retries
    /// transient ones first (see <see cref="TransferOptions.IsTransient"/>), so this is
    /// only ever asked about something that genuinely failed.</summary>
    Task<ErrorDecision> ResolveErrorAsync(string path, Exception error, CancellationToken cancellationToken);

    /// <summary>Asks how to resolve a folder whose path already exists at the target —
    /// defaults to a plain <see cref="FolderChoice.Merge"/> folder plan
    /// return, so a test fake or a smaller-scope caller that does not care about folders
    /// never has to override it.</summary>
    Task<FolderDecision> ResolveFolderConflictAsync(string sourcePath, string targetPath, CancellationToken cancellationToken)
        => Task.FromResult(new FolderDecision(FolderChoice.Merge));
}
