using System.IO.Enumeration;

namespace CaptainsDeck.Core.Search;

/// <summary>
/// A flat, read-only index of every path under a root, built once by walking
/// the tree with a fast native FileSystemEnumerable and cached in memory.
///
/// This is what makes name search instant on huge project folders: after the
/// one-time build, searching is a pass over an in-memory list instead of a
/// disk walk per query.
/// </summary>
public sealed class FileIndex
{
    /// <summary>
    /// Folders dropped from the index entirely (not merely "skipped while
    /// walking"): they are rebuilt/cached trees nobody wants matches from,
    /// and excluding them is what keeps a node_modules-heavy project from
    /// being thousands of paths long.
    /// </summary>
    public static readonly HashSet<string> SkippedFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git",
        ".hg",
        ".svn",
        "node_modules",
        "bin",
        "obj",
        ".vs",
        ".idea",
        "__pycache__",
        "$RECYCLE.BIN",
        "System Volume Information",
        ".cache",
    };

    private readonly List<string> _entries = new();
    private readonly object _lock = new();

    public FileIndex(string root, bool includeHidden = false, int max = 300_000)
    {
        // Root always ends in a backslash, so slicing it off leaves no leading separator: root
        // "C:\src\" and "C:\src\a\b.cs" give "a\b.cs".
        Root = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
        IncludeHidden = includeHidden;
        Max = max;
    }

    public string Root { get; }
    public bool IncludeHidden { get; }
    public int Max { get; }

    /// <summary>True once a build has run to completion (or hit the cap).</summary>
    public bool IsComplete { get; private set; }

    /// <summary>True when the entry cap cut the build short.</summary>
    public bool HitLimit { get; private set; }

    public DateTime BuiltAt { get; private set; }

    public int Count
    {
        get { lock (_lock) { return _entries.Count; } }
    }

    /// <summary>A snapshot copy of the entries, safe to search while a
    /// background build or another search is running.</summary>
    public string[] Snapshot()
    {
        lock (_lock)
        {
            return _entries.ToArray();
        }
    }

    public Task BuildAsync(CancellationToken ct)
        => Task.Run(() => Build(ct), ct);

    /// <summary>
    /// Walks Root and appends every path (relative to Root; directories get a
    /// trailing backslash so they are recognizable) until complete or Max.
    /// </summary>
    public void Build(CancellationToken ct)
    {
        // Reparse points are always skipped, so junctions and symlinks are neither listed nor
        // walked into. Hidden and system entries are skipped only when IncludeHidden is false.
        var attributesToSkip = FileAttributes.ReparsePoint
            | (IncludeHidden ? 0 : FileAttributes.Hidden | FileAttributes.System);
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = attributesToSkip,
            ReturnSpecialDirectories = false,
        };

        var rootLen = Root.Length;
        // Entries reach _entries in batches under the lock, so a Snapshot taken mid-build can lag
        // the walk by up to 4096 paths.
        const int BatchSize = 4096;
        var batch = new List<string>(BatchSize);
        void Flush()
        {
            if (batch.Count == 0)
            {
                return;
            }
            lock (_lock)
            {
                _entries.AddRange(batch);
            }
            batch.Clear();
        }

        var enumerable = new FileSystemEnumerable<string>(
            Root,
            (ref FileSystemEntry x) =>
            {
                string full = x.ToFullPath();
                string rel = full.Length > rootLen ? full[rootLen..] : x.FileName.ToString();
                return x.IsDirectory ? rel + Path.DirectorySeparatorChar : rel;
            },
            options)
        {
            // Recursion stops at skipped folders, and the include check keeps the folder's own
            // entry out too. Files with those names are still listed.
            ShouldRecursePredicate = (ref FileSystemEntry x) =>
                !SkippedFolders.Contains(x.FileName.ToString()),
            ShouldIncludePredicate = (ref FileSystemEntry x) =>
                !(x.IsDirectory && SkippedFolders.Contains(x.FileName.ToString())),
        };

        try
        {
            foreach (string relative in enumerable)
            {
                // Cancellation is not caught, so IsComplete stays false, flushed batches remain
                // and the pending batch is dropped.
                ct.ThrowIfCancellationRequested();
                batch.Add(relative);
                if (batch.Count >= BatchSize)
                {
                    Flush();
                }
                // This counts the pending batch as well, so the index ends with exactly Max
                // entries when the cap hits.
                if (Count + batch.Count >= Max)
                {
                    HitLimit = true;
                    break;
                }
            }
            Flush();
            IsComplete = true;
            BuiltAt = DateTime.UtcNow;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A walk failure keeps what was collected and still counts as complete, with HitLimit
            // left false.
            Flush();
            IsComplete = true;
            BuiltAt = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Scores every entry against the pattern and returns the best
    /// <paramref name="max"/>. A pattern containing a slash or backslash is
    /// scored against the whole path; a bare name is scored against the base
    /// name (weighted double) and the whole path, preferring bases.
    /// </summary>
    public static List<string> Search(IReadOnlyList<string> entries, string pattern, int max, CancellationToken ct)
    {
        pattern = pattern.Trim();
        if (pattern.Length == 0)
        {
            return new List<string>();
        }

        bool hasPath = pattern.Contains('\\') || pattern.Contains('/');
        string matchPattern = pattern.Replace('/', Path.DirectorySeparatorChar);

        // Cheap pre-filter: every query char must appear in order somewhere
        // in the entry before the fuzzy engine scores it. One ordered scan
        // per entry is a fraction of the scorer's cost, and most entries die
        // right here - the scorer then only ever sees actual candidates.
        string lowerLetters = new(matchPattern.Where(c => c != ' ').Select(char.ToLowerInvariant).ToArray());

        var scored = new List<(string Path, int Score)>();
        for (int i = 0; i < entries.Count; i++)
        {
            if ((i & 4095) == 0)
            {
                ct.ThrowIfCancellationRequested();
            }
            string entry = entries[i];

            if (!ContainsInOrder(entry, lowerLetters))
            {
                continue;
            }

            string display = entry.TrimEnd(Path.DirectorySeparatorChar);
            int lastSep = display.LastIndexOf(Path.DirectorySeparatorChar);
            string baseName = lastSep >= 0 ? display[(lastSep + 1)..] : display;

            int score = hasPath
                ? FuzzyMatcher.Score(matchPattern, display)
                : Math.Max(FuzzyMatcher.Score(matchPattern, baseName) * 2,
                    FuzzyMatcher.Score(matchPattern, display));
            if (score <= 0)
            {
                continue;
            }

            int depth = display.Count(c => c == Path.DirectorySeparatorChar);
            // The penalty is 8 points per separator, capped at 200: "a\b\c.cs" loses 16. The
            // positive check above runs first, so a deep entry can be kept at zero or below.
            score -= Math.Min(200, depth * 8);
            scored.Add((entry, score));
        }

        // Equal scores go to the shorter path. Directories are returned with their trailing
        // backslash.
        return scored
            .OrderByDescending(h => h.Score)
            .ThenBy(h => h.Path.Length)
            .Take(max)
            .Select(h => h.Path)
            .ToList();
    }

    /// <summary>
    /// The position carries from letter to letter, so each match must follow the previous one: "ab"
    /// passes "xAyB" but "ba" does not.
    /// </summary>
    private static bool ContainsInOrder(string text, string lowerLetters)
    {
        int i = 0;
        foreach (char letter in lowerLetters)
        {
            bool found = false;
            while (i < text.Length)
            {
                if (char.ToLowerInvariant(text[i++]) == letter)
                {
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                return false;
            }
        }
        return true;
    }
}
