namespace CaptainsDeck.Core.Panes;

/// <summary>What changed in a <see cref="FileListModel"/>; the cursor indices are set for cursor moves, -1 otherwise.</summary>
public readonly record struct ListChange(ListChangeKind Kind, int OldCursor = -1, int NewCursor = -1);
