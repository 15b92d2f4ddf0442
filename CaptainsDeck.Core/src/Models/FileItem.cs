using System.Globalization;
using CaptainsDeck.Core.Sorting;

namespace CaptainsDeck.Core.Models;

/// <summary>
/// One row of a listing: a file or folder of any provider, or the ".." row that leads up.
/// A class, not a record: the list model tracks marks by reference, so two equal rows are
/// still two rows.
/// </summary>
public sealed class FileItem
{
    public FileItem(string name, string fullPath, bool isDirectory, long size, DateTime modified, FileAttributes attributes, bool isHidden = false)
    {
        Name = name;
        FullPath = fullPath;
        IsDirectory = isDirectory;
        Size = size;
        ModifiedUtc = modified;
        Attributes = attributes;
        // Providers that pass only the attribute (archives) still get hidden rows hidden.
        IsHidden = isHidden || (attributes & FileAttributes.Hidden) != 0;
        FoldedName = Fold(name);
        Extension = isDirectory ? "" : GetExtension(name);
        FoldedExtension = Fold(Extension);
    }

    /// <summary>The ".." row of a listing, leading to <paramref name="parentPath"/>.</summary>
    public static FileItem ParentEntry(string parentPath)
        => new("..", parentPath, true, 0, DateTime.MinValue, FileAttributes.Directory) { IsParentEntry = true };

    public string Name { get; }
    public string FullPath { get; }
    public bool IsDirectory { get; }
    public long Size { get; }
    public DateTime ModifiedUtc { get; }
    public FileAttributes Attributes { get; }
    public bool IsHidden { get; }
    public DateTime CreatedUtc { get; init; }
    public DateTime AccessedUtc { get; init; }

    /// <summary>True for the ".." row only; it sorts first and is never marked or operated on.</summary>
    public bool IsParentEntry { get; private init; }

    /// <summary>True once a folder's <see cref="Size"/> holds its measured contents rather than 0.</summary>
    public bool HasFolderSize { get; init; }

    /// <summary>The name folded once for ordinal comparisons (sorting, type-ahead).</summary>
    public string FoldedName { get; }

    /// <summary>The extension without the dot, "" for none and for folders.</summary>
    public string Extension { get; }

    /// <summary><see cref="Extension"/> folded, as <see cref="FileKinds"/> keys it.</summary>
    public string FoldedExtension { get; }

    /// <summary>The name without its extension.</summary>
    public string BaseName => Extension.Length == 0 ? Name : Name[..^(Extension.Length + 1)];

    public bool IsSymlink => (Attributes & FileAttributes.ReparsePoint) != 0;

    public bool IsExecutable => !IsDirectory && FileKinds.Of(FoldedExtension) == FileKind.Program;

    public DateTime ModifiedLocal => ModifiedUtc == DateTime.MinValue ? DateTime.MinValue : ModifiedUtc.ToLocalTime();

    public string SizeText => Formatting.FormatSize(Size);

    public string SizeBytesText => Size.ToString("N0", CultureInfo.CurrentCulture);

    /// <summary>The byte count without separators, for narrow columns.</summary>
    public string SizeCompactBytesText => Size.ToString(CultureInfo.InvariantCulture);

    public string DateText => ModifiedUtc == DateTime.MinValue ? "" : ModifiedLocal.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    public string TimeText => ModifiedUtc == DateTime.MinValue ? "" : ModifiedLocal.ToString("HH:mm", CultureInfo.InvariantCulture);

    public string ModifiedText => ModifiedUtc == DateTime.MinValue ? "" : ModifiedLocal.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

    /// <summary>Upper-invariant, the folding every ordinal name comparison here expects.</summary>
    public static string Fold(string text) => text.ToUpperInvariant();

    /// <summary>The extension of <paramref name="fileName"/> without the dot ("" for none).</summary>
    public static string GetExtension(string fileName)
    {
        var ext = Path.GetExtension(fileName);
        return ext.Length > 1 ? ext[1..] : "";
    }

    public override string ToString() => FullPath;
}
