using System.IO.Compression;
using System.Text.RegularExpressions;

namespace CaptainsDeck.Core.Search;

/// <summary>
/// Find parameters: name patterns (wildcard or regex), file size and date
/// filters, case-sensitive/regex text matching, hidden files, and searching
/// inside zip archives.
/// </summary>
public sealed record SearchOptions
{
    /// <summary>Root folder to search under.</summary>
    public string Root { get; init; } = "";

    /// <summary>
    /// Semicolon-separated fragments to match against FILE NAMES (not full
    /// paths). Wildcard by default: "*", "*.cs", "readme*.md". Regex when
    /// <see cref="Regex"/> is set.
    /// </summary>
    public string Names { get; init; } = "*";

    /// <summary>Optional text that has to occur inside the file.</summary>
    public string Text { get; init; } = "";

    public bool MatchCase { get; init; }

    /// <summary>Treat Names fragments and Text as regular expressions.</summary>
    public bool Regex { get; init; }

    /// <summary>Include hidden files and folders.</summary>
    public bool IncludeHidden { get; init; }

    /// <summary>Also search inside .zip files (treated as folders).</summary>
    public bool InsideArchives { get; init; }

    /// <summary>
    /// Honor the root folder's own ignore files. Defaults on.
    /// </summary>
    public bool RespectIgnoreFiles { get; init; } = true;

    /// <summary>Minimum size in bytes (null = no minimum).</summary>
    public long? MinSize { get; init; }

    /// <summary>Maximum size in bytes (null = no maximum).</summary>
    public long? MaxSize { get; init; }

    /// <summary>Only files modified after this instant (UTC) (null = no bound).</summary>
    public DateTime? ModifiedAfterUtc { get; init; }

    /// <summary>Files larger than this are not searched for text.</summary>
    public long MaxContentBytes { get; init; } = 256L * 1024 * 1024;

    /// <summary>
    /// This is true when any filter beyond the name is set: text content, either size bound, or the
    /// date. A MinSize of 0 still counts, since only null means unset.
    /// </summary>
    public bool HasFileFilters => Text.Length > 0 || MinSize is not null || MaxSize is not null || ModifiedAfterUtc is not null;
}
