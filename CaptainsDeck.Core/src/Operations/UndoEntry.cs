namespace CaptainsDeck.Core.Operations;

/// <summary>One undoable operation: its menu label and its steps in the order they happened.</summary>
public sealed record UndoEntry(string Label, IReadOnlyList<UndoStep> Steps)
{
    /// <summary>Items the operation touched that no step records, so undo leaves them.</summary>
    public int NotUndoable { get; init; }
}
