namespace CaptainsDeck.Core.Diff;

/// <summary>One aligned row of a side-by-side diff: the line number and text on each side,
/// null where that side has no line.</summary>
public sealed record DiffRow(DiffKind Kind, int? LeftNo, string? LeftText, int? RightNo, string? RightText);

public enum DiffKind { Same, Changed, Delete, Add }
