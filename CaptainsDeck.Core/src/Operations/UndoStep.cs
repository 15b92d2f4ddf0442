namespace CaptainsDeck.Core.Operations;

/// <summary>
/// One recorded change. <paramref name="Path"/> is where the item was before the operation ("" when
/// it didn't exist, as for a new folder); <paramref name="NewPath"/> is where it is after it ("" or
/// null when it is gone, as after a delete).
/// </summary>
public sealed record UndoStep(UndoKind Kind, string Path, string? NewPath);
