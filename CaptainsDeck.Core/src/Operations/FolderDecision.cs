namespace CaptainsDeck.Core.Operations;

/// <summary>A planner's resolution of a folder whose path already exists at the target
/// — before the file-level phases begin.</summary>
/// <param name="ApplyToAll">For the rest of this run each further folder collision reuses
/// <paramref name="Choice"/> unprompted — only honoured while the operation's
/// <see cref="TransferOptions.Folders"/> is still <see cref="FolderConflictPolicy.Ask"/>.</param>
/// <param name="NewName">The destination folder's new, bare name — only with
/// <see cref="FolderChoice.Rename"/>.</param>
public readonly record struct FolderDecision(
    FolderChoice Choice,
    bool ApplyToAll = false,
    string? NewName = null);
