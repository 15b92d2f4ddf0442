namespace CaptainsDeck.Core.Operations;

/// <summary>What one copy, move or delete did, filled in while it runs.</summary>
public sealed class OperationResult
{
    public int FilesDone { get; set; }
    public long BytesDone { get; set; }
    public int Skipped { get; set; }

    /// <summary>Items a configured conflict policy skipped without asking.</summary>
    public int SkippedByRule { get; set; }

    public int Retries { get; set; }
    public bool Cancelled { get; set; }

    /// <summary>At least one error was a permission refusal, which running as administrator may get past.</summary>
    public bool AccessDenied { get; set; }

    public List<(string Path, string Message)> Errors { get; } = new();

    /// <summary>
    /// Each item that landed: where it came from and where it went. The flag marks a top-level item
    /// that landed where nothing stood before, which undo can take back whole; items inside a folder
    /// travel with it, and a merge or an overwrite can't be undone that way.
    /// </summary>
    public List<(string Source, string Dest, bool TopLevel)> TopLevel { get; } = new();

    /// <summary>The top-level targets, for selecting them in the pane afterwards.</summary>
    public List<string> TopLevelTargets { get; } = new();

    /// <summary>Nothing failed and nothing was cancelled.</summary>
    public bool Succeeded => !Cancelled && Errors.Count == 0;
}
