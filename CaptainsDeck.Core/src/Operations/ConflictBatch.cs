/*
 * Declares conflict policies for files and folders plus ErrorChoice, whose zero defaults are Ask,
 * Merge and Retry.
 */
namespace CaptainsDeck.Core.Operations;

public enum ConflictPolicy { Ask, Overwrite, OverwriteIfNewer, Skip, KeepBoth }

public enum FolderConflictPolicy { Merge, Ask, Skip, KeepBoth, Replace }

public enum ErrorChoice
{
    /// <summary>Try the item again.</summary>
    Retry,
    Skip,
    Cancel,
}
