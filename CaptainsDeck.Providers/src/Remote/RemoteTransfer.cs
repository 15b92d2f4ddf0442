namespace CaptainsDeck.Providers.Remote;

// Folder transfers in both directions (a single file goes through the same calls): down with
// unsafe names and folder links left out, and up with names normalised for the server.
public static class RemoteTransfer
{
    // A download. local is the target and must not exist yet; names that can't be written
    // safely and links to folders are left out and listed in omitted.
    public static void DownloadTree(IRemoteSession s, string remote, bool isDir, string local, Action<string, long> report, CancellationToken ct, List<string> omitted, RetryOptions retry = null)
    {
        ct.ThrowIfCancellationRequested();
        // This also runs for single files, so a download never writes over anything already on
        // disk.
        if (System.IO.File.Exists(local) || System.IO.Directory.Exists(local))
        {
            // Two names that differ only in case (or the same name decomposed) would share
            // one place on Windows — which is how rejected folders come to look complete.
            throw new System.IO.IOException("\"" + System.IO.Path.GetFileName(local) + "\" is there twice (names that differ only in case can't sit side by side on Windows): " + remote);
        }
        if (!isDir)
        {
            long done = 0;
            // The callback gets a running total, and report gets the increase. For example, 100
            // then 250 reports 100 then 150. A total that doesn't rise, such as one after a
            // restart, reports nothing.
            RemoteRetry.Download(s, remote, local, n => { if (n > done) { report(remote, n - done); done = n; } }, retry, ct);
            return;
        }
        System.IO.Directory.CreateDirectory(local);
        foreach (var e in s.List(remote, ct))
        {
            // Skipping "." and ".." stops recursion into the same or the parent folder.
            if (string.IsNullOrEmpty(e.Name) || e.Name is "." or "..") continue;
            // TrimEnd keeps the root from doubling its slash: "/" with "a" gives "/a", not "//a".
            var child = remote.TrimEnd('/') + "/" + e.Name;
            if (!RemoteNames.IsSafe(e.Name)) omitted.Add(RemoteNames.Display(child));
            else if (e.IsLink && e.IsDirectory) omitted.Add(RemoteNames.Display(child) + "  (link to a folder)");
            else DownloadTree(s, child, e.IsDirectory, RemoteNames.LocalChild(local, e.Name), report, ct, omitted, retry);
        }
    }

    // An upload. Without replace, an existing file is kept (or, with an ask, the user decides);
    // inside a folder that was already there, one listing serves every file, and a decomposed
    // twin of a name is renamed to the normalised form before the check.
    public static void UploadTree(IRemoteSession s, string local, bool isDir, string remote, Action<string, long> report, CancellationToken ct, bool replace, bool parentIsNew, List<string> kept, RemoteConflictAsk ask = null, List<string> skipped = null, RetryOptions retry = null)
    {
        ct.ThrowIfCancellationRequested();
        remote = NfcTarget(s, remote, parentIsNew, ct);
        if (!isDir)
        {
            // A parent that was just created can't hold the file, so the Exists call is skipped.
            if (replace || parentIsNew || !s.Exists(remote)) UploadFile(s, local, remote, report, ct, retry);
            else if (ask is null) kept.Add(remote);
            else
            {
                // The existing entry and the names beside it come from one listing of the parent.
                var at = remote.Substring(0, System.Math.Max(1, remote.LastIndexOf('/')));
                var entries = s.List(at, ct);
                var existing = entries.FirstOrDefault(e => e.Name == remote.Substring(remote.LastIndexOf('/') + 1));
                if (existing is null) UploadFile(s, local, remote, report, ct, retry);
                else UploadAsked(s, local, remote, existing, entries.Select(e => e.Name).ToHashSet(System.StringComparer.Ordinal), report, ct, kept, ask, skipped, retry);
            }
            return;
        }
        // This value becomes the children's parentIsNew, so nothing inside a new folder is checked
        // or renamed.
        bool fresh = parentIsNew || !s.Exists(remote);
        if (fresh) s.CreateDirectory(remote);
        Dictionary<string, RemoteEntry> there = null;
        // A listing is only fetched when an ask may follow. Otherwise each file is checked by
        // itself in the recursive call.
        if (!fresh && !replace && ask is not null)
            there = s.List(remote, ct).GroupBy(e => e.Name, System.StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), System.StringComparer.Ordinal);
        // Folder names go through raw; the recursive call normalises them in NfcTarget.
        foreach (var d in System.IO.Directory.EnumerateDirectories(local))
            UploadTree(s, d, true, remote + "/" + System.IO.Path.GetFileName(d), report, ct, replace, fresh, kept, ask, skipped, retry);
        foreach (var f in System.IO.Directory.EnumerateFiles(local))
        {
            var name = RemoteNames.ForUpload(System.IO.Path.GetFileName(f));
            var target = remote + "/" + name;
            if (there is not null)
            {
                ct.ThrowIfCancellationRequested();
                var twin = RemoteNames.DecomposedTwin(there.Keys, name);
                // When both forms exist, the normalised entry is used and the decomposed one is
                // left alone.
                if (twin is not null && !there.ContainsKey(name))
                {
                    // The server holds the name in decomposed form; rename it to the normalised one.
                    s.Rename(remote + "/" + twin, target);
                    // Updating the map lets later files and the names handed to ask see the
                    // renamed entry.
                    there[name] = there[twin] with { Name = name };
                    there.Remove(twin);
                }
                if (there.TryGetValue(name, out var existing) && !existing.IsDirectory) UploadAsked(s, f, target, existing, there.Keys.ToHashSet(System.StringComparer.Ordinal), report, ct, kept, ask, skipped, retry);
                else if (existing is null) UploadFile(s, f, target, report, ct, retry);
                else kept.Add(target);
            }
            else UploadTree(s, f, false, target, report, ct, replace, fresh, kept, ask, skipped, retry);
        }
    }

    // The normalised target for an upload; when the server already has the name in decomposed
    // form, that entry is renamed to the target (parentIsNew skips the check since there's
    // nothing there to miss).
    private static string NfcTarget(IRemoteSession s, string remote, bool parentIsNew, CancellationToken ct)
    {
        int cut = remote.LastIndexOf('/');
        var name = remote[(cut + 1)..];
        var nfc = RemoteNames.ForUpload(name);
        // "/x" (slash at 0) and "x" (no slash) both get "/" as parent; "/a/b" gets "/a".
        var parent = cut <= 0 ? "/" : remote[..cut];
        var target = (parent == "/" ? "/" : parent + "/") + nfc;
        // A name that is all ASCII has no decomposed form, so no listing is needed.
        if (!RemoteNames.UploadNfc || parentIsNew || nfc.All(char.IsAscii)) return target;
        try
        {
            // When the normalised name is missing but a decomposed twin is there, rename the
            // twin; a failed listing or rename leaves things as they are.
            var entries = s.List(parent, ct);
            if (!entries.Any(e => e.Name == nfc))
            {
                var twin = RemoteNames.DecomposedTwin(entries.Select(e => e.Name), nfc);
                if (twin is not null) s.Rename((parent == "/" ? "/" : parent + "/") + twin, target);
            }
        }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException or System.InvalidOperationException) { }
        return target;
    }

    private static void UploadFile(IRemoteSession s, string local, string remote, Action<string, long> report, CancellationToken ct, RetryOptions retry = null)
    {
        long done = 0;
        RemoteRetry.Upload(s, local, remote, n => { if (n > done) { report(local, n - done); done = n; } }, retry, ct);
    }

    // One ask when a same-named file is there: Replace writes in place; Rename uploads under
    // the new name given; anything else leaves the file alone and records it.
    private static void UploadAsked(IRemoteSession s, string local, string remote, RemoteEntry existing, IReadOnlyCollection<string> namesThere, Action<string, long> report, CancellationToken ct, List<string> kept, RemoteConflictAsk ask, List<string> skipped, RetryOptions retry)
    {
        var (answer, newName) = ask(local, remote, existing, namesThere);
        switch (answer)
        {
            case RemoteConflictAnswer.Replace:
                UploadFile(s, local, remote, report, ct, retry);
                break;
            // An empty new name falls through to default. The new name replaces the last segment:
            // "/a/b.txt" with "c.txt" becomes "/a/c.txt".
            case RemoteConflictAnswer.Rename when !string.IsNullOrEmpty(newName):
                UploadFile(s, local, remote[..(remote.LastIndexOf('/') + 1)] + newName, report, ct, retry);
                break;
            default:
                (skipped ?? kept).Add(remote);
                break;
        }
    }
}
