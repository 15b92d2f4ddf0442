namespace CaptainsDeck.Core.Sorting;

using CaptainsDeck.Core.Models;

public enum SortColumn
{
    Name, Extension, Size, Modified, Created, Accessed, Kind, Attributes,
}

public enum FolderPlacement { First, Mixed, Last }

public enum GroupBy { None, Kind, Date, Size }

/// <summary>
/// Folder is the zero value: folders group first, ahead of every file kind.
/// </summary>
public enum FileKind { Folder = 0, Image = 1, Video, Audio, Document, Archive, Code, Program, Other }
