namespace CaptainsDeck.Core.Operations;

/// <summary>
/// Unlike ConflictPolicy, these include Cancel and Rename and have no Ask.
/// </summary>
public enum ConflictChoice { Overwrite, OverwriteIfNewer, Skip, KeepBoth, Cancel, Rename }

public enum FolderChoice { Merge, Skip, KeepBoth, Cancel, MergeReplace, Rename }

public enum UndoKind { Copy, Move, NewFolder, Delete }
