/*
 * Compares two folder listings and plans a sync between two directory trees. Compare works on
 * FileItem lists that are already loaded, matches names without regard to case, and skips parent
 * entries. PlanSync reads the disk itself through Entries and recurses into folders that exist on
 * both sides through Walk. CopyTree turns a one-sided folder into one folder action plus one copy
 * per file. Both paths classify same-named file pairs through FileState, and PlanSync only builds
 * lists of actions and conflicts without touching any file.
 */
namespace CaptainsDeck.Core.Compare;

using CaptainsDeck.Core.Models;

public static class FolderCompare
{
    public static List<CompareEntry> Compare(IEnumerable<FileItem> left, IEnumerable<FileItem> right)
    {
        // If two names differ only by case they become duplicate keys here, and ToDictionary
        // throws ArgumentException.
        var l = left.Where(i => !i.IsParentEntry).ToDictionary(i => i.Name, StringComparer.OrdinalIgnoreCase);
        var r = right.Where(i => !i.IsParentEntry).ToDictionary(i => i.Name, StringComparer.OrdinalIgnoreCase);

        var list = new List<CompareEntry>();
        foreach (var (name, a) in l)
        {
            if (!r.TryGetValue(name, out var b))
            {
                AddOnly(name, a, CompareState.OnlyLeft);
                continue;
            }
            // A pair where either side is a folder counts as Equal without looking inside it, and
            // the folder flag comes from the left item.
            if (a.IsDirectory || b.IsDirectory)
            {
                list.Add(new CompareEntry(name, a.IsDirectory, a, b, CompareState.Equal));
                continue;
            }
            list.Add(new CompareEntry(name, false, a, b, FileState(a.Size, a.ModifiedUtc, b.Size, b.ModifiedUtc)));
        }
        foreach (var (name, b) in r)
            if (!l.ContainsKey(name)) AddOnly(name, b, CompareState.OnlyRight, true);
        return list;

        void AddOnly(string name, FileItem it, CompareState state, bool isRight = false)
            => list.Add(new CompareEntry(name, it.IsDirectory, isRight ? null : it, isRight ? it : null, state));
    }

    public static readonly TimeSpan Tolerance = TimeSpan.FromSeconds(2);

    /// Timestamp comparison with a two second tolerance. FAT and many network
    /// shares round modification times, so exact equality would make every sync
    /// think everything is different.
    public static CompareState FileState(long ls, DateTime lt, long rs, DateTime rt)
    {
        // Times within 2 s either way, inclusive, count as equal and size then decides. If left is
        // 3 s later, the result is LeftNewer whatever the sizes. If left is exactly 2 s later with
        // sizes 100 and 120, the result is SizeDiffers.
        var d = lt - rt;
        if (d > Tolerance) return CompareState.LeftNewer;
        if (d < -Tolerance) return CompareState.RightNewer;
        return ls == rs ? CompareState.Equal : CompareState.SizeDiffers;
    }

    /// <summary>
    /// Which direction should changes flow?
    /// LeftToRight: copy newer files from left to right, and files *missing on the right* over (left is the master).
    /// RightToLeft: the mirror.
    /// Both: newer wins on each side; anything that exists on only one side gets copied.
    /// Same-size/same-time files are untouched. Folders are walked recursively.
    /// </summary>
    public static (List<SyncAction> Actions, List<string> Conflicts) PlanSync(string leftDir, string rightDir, SyncDirection dir, CancellationToken ct = default)
    {
        // Walk and CopyTree append to these shared lists, and PlanSync returns them once the
        // recursion ends.
        var actions = new List<SyncAction>();
        var conflicts = new List<string>();

        void Walk(string l, string r, string rel)
        {
            // The token is checked once per folder. A cancel throws OperationCanceledException out
            // of PlanSync, so no partial plan is returned.
            ct.ThrowIfCancellationRequested();
            var left = Entries(l);
            var right = Entries(r);

            foreach (var (name, info) in left)
            {
                right.TryGetValue(name, out var other);
                // This path is used only in conflict messages, for example rel "a" and name "b"
                // give "a\b".
                var childRel = rel.Length == 0 ? name : rel + "\\" + name;

                if (info is DirectoryInfo ld)
                {
                    // A folder that is missing on the right is copied whole unless the direction
                    // is RightToLeft, and a file with the same name is reported as a conflict.
                    if (other is DirectoryInfo rd) Walk(ld.FullName, rd.FullName, childRel);
                    else if (other is null && dir != SyncDirection.RightToLeft) CopyTree(ld, Path.Combine(r, name), "only left");
                    else if (other is not null) conflicts.Add(childRel + ": folder on one side, file on the other");
                    continue;
                }
                var lf = (FileInfo)info;
                if (other is null)
                {
                    if (dir != SyncDirection.RightToLeft) actions.Add(new SyncAction(lf.FullName, Path.Combine(r, name), lf.Length, false, "only left"));
                    continue;
                }
                if (other is not FileInfo rf) { conflicts.Add(childRel + ": file on one side, folder on the other"); continue; }

                // Equal adds nothing. SizeDiffers becomes a conflict in every direction, because
                // neither side is newer.
                switch (FileState(lf.Length, lf.LastWriteTimeUtc, rf.Length, rf.LastWriteTimeUtc))
                {
                    case CompareState.LeftNewer:
                        if (dir != SyncDirection.RightToLeft) actions.Add(new SyncAction(lf.FullName, rf.FullName, lf.Length, false, "left newer"));
                        break;
                    case CompareState.RightNewer:
                        if (dir != SyncDirection.LeftToRight) actions.Add(new SyncAction(rf.FullName, lf.FullName, rf.Length, false, "right newer"));
                        break;
                    case CompareState.SizeDiffers:
                        conflicts.Add(childRel + ": same time, different size");
                        break;
                }
            }

            // Right-only entries only matter when changes can flow to the left.
            if (dir == SyncDirection.LeftToRight) return;
            foreach (var (name, info) in right)
            {
                // Names found on both sides, including folder/file mismatches, were already
                // handled in the first loop.
                if (left.ContainsKey(name)) continue;
                if (info is DirectoryInfo rd) CopyTree(rd, Path.Combine(l, name), "only right");
                else actions.Add(new SyncAction(info.FullName, Path.Combine(l, name), ((FileInfo)info).Length, false, "only right"));
            }
        }

        void CopyTree(DirectoryInfo src, string target, string reason)
        {
            // The folder action, with size 0, comes before its contents, so the folder is created
            // before any file is copied into it.
            actions.Add(new SyncAction(src.FullName, target, 0, true, reason));
            // Reparse points and entries it cannot read are skipped, so linked folders are not
            // followed.
            foreach (var e in src.EnumerateFileSystemInfos("*", new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint }))
            {
                ct.ThrowIfCancellationRequested();
                if (e is DirectoryInfo d) CopyTree(d, Path.Combine(target, d.Name), reason);
                else actions.Add(new SyncAction(e.FullName, Path.Combine(target, e.Name), ((FileInfo)e).Length, false, reason));
            }
        }

        Walk(leftDir, rightDir, "");
        return (actions, conflicts);
    }

    private static Dictionary<string, FileSystemInfo> Entries(string dir)
    {
        var d = new DirectoryInfo(dir);
        // A missing folder, such as a target root that does not exist yet, reads as empty, so
        // everything on the other side is one-sided.
        if (!d.Exists) return new(StringComparer.OrdinalIgnoreCase);
        return d.EnumerateFileSystemInfos("*", new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint })
                .ToDictionary(f => f.Name, StringComparer.OrdinalIgnoreCase);
    }
}

/// <summary>One planned change. Created by FolderCompare.PlanSync.</summary>
public sealed record SyncAction(string Source, string Target, long Size, bool CreatesFolder, string Reason);
