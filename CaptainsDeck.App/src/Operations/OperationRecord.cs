namespace CaptainsDeck.App.Operations;

/// <summary>One completed file operation.</summary>
public sealed record OperationRecord(DateTime When, string Kind, string Summary, List<string> Paths, string? Target, int Files, long Bytes, int Errors, bool Cancelled);
