using System;
using System.Collections.Generic;
using System.Linq;

namespace CaptainsDeck.Core.Git;

/// <summary>One changed entry from <c>git status --porcelain=v2 -z</c>. X is the staged half of the
/// pair, Y the unstaged half; '.' in either means that half is clean.</summary>
public sealed record GitChange(string Path, char X, char Y, GitMark Mark, string? OriginalPath = null)
{
    /// <summary>
    /// Untracked and ignored entries are built with the same character in both halves, so neither
    /// counts as staged. Untracked counts as unstaged.
    /// </summary>
    public bool HasStaged => X != '.' && X != '?' && X != '!'; // '?' and '!' leave both halves marked
    public bool HasUnstaged => Y != '.' || X == '?';
    public bool IsUntracked => X == '?';
    public bool IsConflict => Mark == GitMark.Conflict;
}

/// <summary>One repo's identity and working-tree changes, as git reports them. Immutable once read.</summary>
public sealed class GitRepoStatus
{
    public string Root { get; }
    public string? Branch { get; private set; }
    public int Ahead { get; private set; }
    public int Behind { get; private set; }
    public List<GitChange> Changes { get; } = new();
    /// <summary>
    /// This counts distinct paths in the lookup, not entries in Changes.
    /// </summary>
    public int ChangedCount => _files.Count;
    public DateTime ReadAt { get; } = DateTime.UtcNow;

    // Forward-slash paths as git prints them; a folder entry keeps its trailing slash.
    readonly Dictionary<string, GitMark> _files = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, GitMark> _dirs = new(StringComparer.OrdinalIgnoreCase); // worst mark beneath

    private GitRepoStatus(string root) => Root = root;

    /// <summary>The mark for a row. Directories use the worst mark anywhere beneath them; a file with no
    /// mark of its own inherits from the nearest ancestor folder that has one.</summary>
    public GitMark MarkFor(string folderRel, string name, bool isDirectory)
    {
        // An empty folderRel means the repository root.
        string full = folderRel.Length == 0 ? name : folderRel + "/" + name;
        if (isDirectory)
            return _files.TryGetValue(full + "/", out var own) ? own
                 : _dirs.TryGetValue(full, out var sub) ? sub : GitMark.None;
        if (_files.TryGetValue(full, out var mark)) return mark;
        // Example: "a/b/c.txt" tries "a/b/" and then "a/". Stopping at slash > 0 never looks up an
        // empty prefix.
        for (int slash = full.LastIndexOf('/'); slash > 0; slash = full.LastIndexOf('/', slash - 1))
            if (_files.TryGetValue(full[..slash] + "/", out var folder)) return folder;
        return GitMark.None;
    }

    public string Describe()
    {
        var head = new List<string> { Branch ?? "(no branch)" };
        if (Ahead > 0) head.Add($"↑{Ahead}");
        if (Behind > 0) head.Add($"↓{Behind}");
        string s = string.Join(" ", head);
        return ChangedCount > 0 ? $"{s} · {ChangedCount} changed" : s;
    }

    public static GitRepoStatus Parse(string root, string porcelainV2z)
    {
        var result = new GitRepoStatus(root);
        // With -z every record ends in NUL, so the split leaves a trailing empty record.
        string[] records = porcelainV2z.Split('\0');
        for (int i = 0; i < records.Length; i++)
        {
            string rec = records[i];
            // This drops that trailing empty record, and any other too short to hold a type and a
            // field.
            if (rec.Length < 2) continue;
            switch (rec[0])
            {
                case '#': // a branch header line
                    if (rec.StartsWith("# branch.head ", StringComparison.Ordinal))
                    {
                        // 14 is the length of "# branch.head ".
                        string b = rec[14..];
                        // git prints "(detached)" when HEAD is not on a branch.
                        result.Branch = b is "(detached)" ? "detached" : b;
                    }
                    else if (rec.StartsWith("# branch.ab ", StringComparison.Ordinal))
                        foreach (string part in rec[12..].Split(' '))
                        {
                            // Example: "+3 -1" gives Ahead 3 and Behind 1.
                            if (part.Length > 1 && part[0] == '+' && int.TryParse(part[1..], out int a)) result.Ahead = a;
                            if (part.Length > 1 && part[0] == '-' && int.TryParse(part[1..], out int b)) result.Behind = b;
                        }
                    break;
                case '1':
                {   // ordinary changed entry: 8 spaces before the path
                    // The record opens with "1 XY", so the two status halves sit at indexes 2 and
                    // 3.
                    var ch = new GitChange(Field(rec, 8), rec[2], rec[3], FromXY(rec[2], rec[3]));
                    result.Changes.Add(ch); result.Add(ch.Path, ch.Mark);
                    break;
                }
                case '2':
                {   // rename or copy: 9 spaces before the new path, the old one in the next record
                    // If the original-path record is missing at the end of input, the original
                    // path is empty.
                    string orig = i + 1 < records.Length ? records[i + 1] : "";
                    var ch = new GitChange(Field(rec, 9), rec[2], rec[3], FromXY(rec[2], rec[3]), orig);
                    result.Changes.Add(ch); result.Add(ch.Path, ch.Mark);
                    i++; // the original path was consumed as its own record
                    break;
                }
                case 'u':
                {   // unmerged entry: 10 spaces before the path
                    var ch = new GitChange(Field(rec, 10), rec[2], rec[3], GitMark.Conflict);
                    result.Changes.Add(ch); result.Add(ch.Path, GitMark.Conflict);
                    break;
                }
                case '?':
                    // "? " precedes the path, so the path starts at index 2.
                    result.Changes.Add(new GitChange(rec[2..], '?', '?', GitMark.Untracked));
                    result.Add(rec[2..], GitMark.Untracked);
                    break;
                case '!':
                    // Ignored paths get a mark in the lookup but are not listed among the changes.
                    result.Add(rec[2..], GitMark.Ignored);
                    break;
            }
        }
        return result;
    }

    /// <summary>The path field of a changed entry or an unmerged entry, which differ in how many
    /// leading fields precede it. The path runs to the end of the record, spaces and all.</summary>
    static string Field(string record, int spacesBefore)
    {
        int at = -1;
        for (int n = 0; n < spacesBefore; n++) { at = record.IndexOf(' ', at + 1); if (at < 0) return ""; }
        return record[(at + 1)..];
    }

    static GitMark FromXY(char x, char y)
    {
        // Any U, and both sides added or both sides deleted, are the unmerged combinations.
        if (x == 'U' || y == 'U' || (x == 'A' && y == 'A') || (x == 'D' && y == 'D')) return GitMark.Conflict;
        if (x == 'R' || x == 'C') return GitMark.Renamed;
        if (x == 'A') return GitMark.Added;
        // Added is tested first, so "AD" reads as Added.
        if (x == 'D' || y == 'D') return GitMark.Deleted;
        return GitMark.Modified;
    }

    void Add(string path, GitMark mark)
    {
        if (path.Length == 0) return;
        // A later record for the same path replaces the earlier mark.
        _files[path] = mark;
        // Ignored marks never propagate to ancestor folders.
        if (mark == GitMark.Ignored) return;
        // Every ancestor folder carries the worst mark found anywhere beneath it.
        string dir = path.TrimEnd('/');
        // Example: "src/a/b.cs" marks "src/a" and then "src". A folder entry "out/x/" is trimmed
        // first, so it marks only "out".
        for (int slash; (slash = dir.LastIndexOf('/')) > 0;)
        {
            dir = dir[..slash];
            // "Worst" is GitMark's numeric order, so the order of its declaration decides which
            // mark wins.
            if (!_dirs.TryGetValue(dir, out var worst) || worst < mark) _dirs[dir] = mark;
        }
    }
}

/// <summary>How a file's badge reads at a glance.</summary>
public static class GitMarks
{
    /// <summary>The mark as the letter used when a view needs one character per file; a blank
    /// for no mark.</summary>
    public static char Badge(GitMark m) => m switch
    {
        GitMark.Modified  => 'M',
        GitMark.Added     => 'A',
        GitMark.Deleted   => 'D',
        GitMark.Renamed   => 'R',
        GitMark.Untracked => '?',
        GitMark.Conflict  => '!',
        GitMark.Ignored   => 'I',
        _ => ' ',
    };
}
