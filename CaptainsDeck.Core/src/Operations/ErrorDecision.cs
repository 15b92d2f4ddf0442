namespace CaptainsDeck.Core.Operations;

/// <summary>A planner's resolution of a single runtime error.</summary>
/// <param name="ApplyToAll">Reuse <paramref name="Choice"/> for the rest of the run.</param>
public readonly record struct ErrorDecision(
    ErrorChoice Choice,
    bool ApplyToAll = false);
