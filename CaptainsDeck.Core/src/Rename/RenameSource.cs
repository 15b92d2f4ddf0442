namespace CaptainsDeck.Core.Rename;

/// <summary>One item handed to the batch rename, with what its tokens read.</summary>
public sealed record RenameSource(string FullPath, bool IsDirectory, DateTime ModifiedLocal);
