namespace CaptainsDeck.Providers.Remote;

/// <summary>
/// A pasted tree's size in one remote du command, parsed locally; Walk lists the tree
/// folder by folder instead.
/// </summary>
public static class RemoteFolderSize
{
    /// <summary>The du command for names under folder. Null when any name
    /// cannot travel in a command line unharmed.</summary>
    public static string? Command(string folder, IReadOnlyList<string> names)
    {
        // A '/' or a dot name could point du outside folder, and a line break would split one
        // output line into two.
        if (names.Count == 0
            || names.Any(n => n.Length == 0 || n.Contains('/') || n.Contains('\n') || n.Contains('\r') || n is "." or ".."))
            return null;
        // If folder can't be entered the script exits with 3, so du never runs the relative names
        // from another directory. The "--" keeps names starting with '-' from being read as
        // options.
        string items = string.Join(' ', names.Select(RemoteShell.Quote));
        // A du that takes -sb counts bytes; any other falls back to -sk (KiB).
        return "cd -- " + RemoteShell.Quote(folder) + " || exit 3; "
             + "if du -sb -- /dev/null >/dev/null 2>&1; then echo 'unit 1'; du -sb -- " + items + " 2>/dev/null; "
             + "else echo 'unit 1024'; du -sk -- " + items + " 2>/dev/null; fi";
    }

    /// <summary>Names are relative to the listed folder ("./" prefix stripped).</summary>
    public static Dictionary<string, long> Parse(string output)
    {
        var sizes = new Dictionary<string, long>(StringComparer.Ordinal);
        // With no "unit" line, sizes are taken as KiB.
        long unit = 1024;
        foreach (string line in output.Split('\n'))
        {
            string l = line.TrimEnd('\r');
            if (l.StartsWith("unit ", StringComparison.Ordinal))
            { if (long.TryParse(l[5..], out long u) && u > 0) unit = u; continue; }
            int tab = l.IndexOf('\t');
            // du prints "size<TAB>name". Error text and other lines without a leading number are
            // skipped.
            if (tab <= 0 || !long.TryParse(l[..tab], out long n)) continue;
            string name = l[(tab + 1)..];
            if (name.StartsWith("./", StringComparison.Ordinal)) name = name[2..];
            // "12\tlogs" under unit 1024 gives 12288 bytes; a repeated name keeps the last value.
            if (name.Length > 0) sizes[name] = n * unit;
        }
        return sizes;
    }

    /// <summary>Lists the tree one folder at a time, skipping linked folders and folders
    /// that can't be listed; foldersDone gets the running count.</summary>
    public static long Walk(IRemoteSession session, string path, CancellationToken ct, Action<int>? foldersDone = null)
    {
        long total = 0;
        int done = 0;
        // An explicit stack instead of recursion, so a deep tree can't exhaust the call stack.
        var pending = new Stack<string>();
        // Trimming keeps child paths free of "//"; "/" trims to "" and is pushed back as "/".
        string root = path.TrimEnd('/');
        pending.Push(root.Length > 0 ? root : "/");
        while (pending.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            string dir = pending.Pop();
            IReadOnlyList<RemoteEntry> entries;
            try { entries = session.List(dir, ct); }
            catch (Exception ex) when (ex is not (OperationCanceledException or OutOfMemoryException)) { continue; }
            foreach (RemoteEntry e in entries)
            {
                if (e.Name is "." or "..") continue;
                // Linked folders are not followed, so link loops end; negative file sizes add
                // nothing.
                if (e.IsDirectory) { if (!e.IsLink) pending.Push((dir == "/" ? "" : dir) + "/" + e.Name); }
                else total += Math.Max(0L, e.Size);
            }
            foldersDone?.Invoke(++done);
        }
        return total;
    }
}
