namespace CaptainsDeck.Core.Sorting;

using CaptainsDeck.Core.Models;

public enum SortColumn
{
    Name, Extension, Size, Modified, Created, Accessed, Kind, Attributes,
}

public enum FolderPlacement { First, Mixed, Last }

public enum GroupBy { None, Kind, Date, Size }

/// <summary>
/// Numbering starts at 1, so default(FileKind) matches no named kind.
/// </summary>
public enum FileKind { Image = 1, Video, Audio, Document, Archive, Code, Program, Other }
