/*
 * Maps a file extension to a coarse kind and gives each kind a plural section title. The table is
 * built once from space-separated extension lists and looked up with exact ordinal comparison.
 * Callers therefore must pass extensions already folded to the table's form, and anything unlisted
 * falls to Other.
 */
using CaptainsDeck.Core.Models;

namespace CaptainsDeck.Core.Sorting;

/// <summary>Enough words to make "group by Type" usable: a list of every extension anyone has is no grouping at all.</summary>
public static class FileKinds
{
    /// <summary>
    /// Built once on first use and only read afterwards, so every lookup shares one table.
    /// </summary>
    private static readonly Dictionary<string, FileKind> s_map = Build();

    private static Dictionary<string, FileKind> Build()
    {
        var map = new Dictionary<string, FileKind>(StringComparer.Ordinal);
        // Later calls overwrite earlier ones for a repeated extension, so call order settles ties:
        // TS is listed under Video and Code and ends up as Code.
        void Add(FileKind kind, string extensions)
        {
            foreach (string e in extensions.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                map[e] = kind;
            }
        }

        // Keys are uppercase, and the ordinal comparer makes "jpg" miss where "JPG" hits.
        Add(FileKind.Image, "JPG JPEG JPE PNG GIF BMP TIF TIFF WEBP HEIC HEIF AVIF ICO SVG PSD AI EPS RAW CR2 CR3 NEF ARW DNG ORF RW2 XCF TGA JXL");
        Add(FileKind.Video, "MP4 M4V MOV AVI MKV WMV WEBM FLV MPG MPEG M2TS MTS TS 3GP OGV VOB");
        Add(FileKind.Audio, "MP3 WAV FLAC AAC M4A OGG OGA OPUS WMA AIF AIFF MID MIDI APE ALAC M3U M3U8");
        Add(FileKind.Document, "PDF DOC DOCX DOT DOTX RTF ODT TXT MD MARKDOWN XLS XLSX XLSM ODS CSV TSV PPT PPTX PPS PPSX ODP EPUB MOBI AZW3 PAGES NUMBERS KEY TEX LOG ONE VSDX");
        Add(FileKind.Archive, "ZIP 7Z RAR TAR GZ TGZ BZ2 TBZ2 XZ TXZ ZST CAB ISO IMG DMG JAR WIM LZH ARJ");
        Add(FileKind.Code, "CS VB FS C H CPP CC CXX HPP M MM SWIFT JAVA KT KTS GO RS PY RB PHP PL LUA R JS MJS CJS TS TSX JSX VUE SVELTE HTML HTM CSS SCSS SASS LESS XML XAML JSON YAML YML TOML INI CFG CONF SQL SH BASH ZSH PS1 PSM1 PSD1 BAT CMD CSPROJ SLN SLNX PROPS TARGETS GRADLE CMAKE MAKEFILE DOCKERFILE GITIGNORE EDITORCONFIG");
        Add(FileKind.Program, "EXE MSI MSIX APPX APPXBUNDLE MSIXBUNDLE COM SCR DLL SYS LNK APK APP DEB RPM");
        return map;
    }

    /// <summary>An extension, folded by <see cref="FileItem.Fold"/> ("" for none).</summary>
    public static FileKind Of(string foldedExtension)
        => s_map.TryGetValue(foldedExtension, out FileKind kind) ? kind : FileKind.Other;

    /// <summary>
    /// Any kind without its own arm, Other included, gets "Other files".
    /// </summary>
    public static string Title(FileKind kind) => kind switch
    {
        FileKind.Image => "Images",
        FileKind.Video => "Videos",
        FileKind.Audio => "Audio",
        FileKind.Document => "Documents",
        FileKind.Archive => "Archives",
        FileKind.Code => "Code and settings",
        FileKind.Program => "Programs",
        _ => "Other files",
    };
}
