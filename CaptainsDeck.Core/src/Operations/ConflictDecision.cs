namespace CaptainsDeck.Core.Operations;

/// <summary>A planner's resolution of a single conflict — either taken straight from
/// TransferOptions' sticky policy, or asked of the user via <see cref="IOperationPrompt"/>.</summary>
/// <param name="ApplyToAll">For the rest of this run each further conflict reuses
/// <paramref name="Choice"/> unprompted — only honoured while the operation's
/// <see cref="TransferOptions.Files"/> is still <see cref="ConflictPolicy.Ask"/>.</param>
/// <param name="NewName">The destination's new, bare name — only with
/// <see cref="ConflictChoice.KeepBoth"/>.</param>
public readonly record struct ConflictDecision(
    ConflictChoice Choice,
    bool ApplyToAll = false,
    string? NewName = null);
