namespace CaptainsDeck.Core.Git;

/// <summary>File state markers.</summary>
public enum GitMark : byte { None, Ignored, Untracked, Renamed, Deleted, Added, Modified, Conflict }
