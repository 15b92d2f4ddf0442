namespace CaptainsDeck.Core.Operations;

/// <summary>
/// Unlike ConflictPolicy, these include Cancel and Rename and have no Ask.
/// </summary>
public enum ConflictChoice { Overwrite, OverwriteIfNewer, Skip, KeepBoth, Cancel, Rename }

public enum FolderChoice { Merge, Skip, KeepBoth, Cancel, MergeReplace, Rename }

/// <summary>
/// What an undo step takes back. Move covers renames too, NewFolder any folder the operation made,
/// Copy anything it put in a new place (a copy, a link), Delete what went to the Recycle Bin.
/// </summary>
public enum UndoKind { Copy, Move, NewFolder, Delete }
