using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CaptainsDeck.Core.Models;
using CaptainsDeck.Core.Search;
using CaptainsDeck.Providers.Remote;

namespace CaptainsDeck.Providers.Search;

/// <summary>
/// A search of a connected server: the tree is walked over the protocol,
/// names and sizes match as they do everywhere, and text inside files is
/// searched after streaming the file down. One connection does all the work.
/// </summary>
public static class RemoteSearch
{
    /// <summary>Larger files are named but not read.</summary>
    public const long MaxTextBytes = 5L * 1024 * 1024;

    public static async Task RunAsync(SearchOptions o, Action<SearchHit> found, Action<string> progress,
        CancellationToken ct)
    {
        // The authority is put back in front of every path, so each hit carries the full remote
        // address.
        var (authority, start) = RemoteEndpoint.SplitPath(o.Root);
        IRemoteSession session = RemoteProvider.SessionFor(o.Root);
        var nameOk = FileSearch.NameMatcher(o.Names);
        // With no text to find, lineOk stays null and nothing is downloaded; only names, sizes and
        // dates are matched.
        Func<string, bool>? lineOk = o.Text.Length > 0 ? FileSearch.LineMatcher(o) : null;
        // Eight hex characters of a fresh GUID give each run its own scratch folder, so concurrent
        // searches never share one.
        string temp = Path.Combine(Path.GetTempPath(), "CaptainsDeck",
            "remote-search-" + Guid.NewGuid().ToString("N")[..8]);

        try
        {
            await Task.Run(() =>
            {
                // An explicit stack avoids recursion on deep trees. Children are pushed in name
                // order and popped last-first, so sibling folders are walked in reverse name
                // order.
                var pending = new Stack<string>();
                pending.Push(start);
                while (pending.Count > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    string folder = pending.Pop();
                    progress?.Invoke(authority + folder);
                    IReadOnlyList<RemoteEntry> listed;
                    try { listed = RemoteNames.ListSafe(session, folder, ct); }
                    catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException) { continue; }
                    foreach (var entry in listed.OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase))
                    {
                        if (!o.IncludeHidden && entry.Name.StartsWith('.')) continue;
                        // Trimming first keeps the root "/" from giving "//name".
                        string child = folder.TrimEnd('/') + "/" + entry.Name;
                        var item = new FileItem(entry.Name, authority + child, entry.IsDirectory,
                            entry.IsDirectory ? 0 : entry.Size, entry.ModifiedUtc,
                            entry.IsDirectory ? FileAttributes.Directory : FileAttributes.Normal, false);
                        if (entry.IsDirectory)
                        {
                            // The protocol says whether it is a link, so a link is
                            // never followed - a tree that loops back on itself
                            // cannot be walked at all.
                            if (!entry.IsLink) pending.Push(child);
                            // A folder is reported only when no file filter is set, since a folder
                            // has no size or date to test.
                            if (!o.HasFileFilters && nameOk(entry.Name)) found(new SearchHit(item, 0, null));
                            continue;
                        }
                        if (!nameOk(entry.Name) || !SizeDateOk(item, o)) continue;
                        if (lineOk is null) { found(new SearchHit(item, 0, null)); continue; }
                        // When searching text, files over MaxTextBytes are passed over entirely,
                        // with no download and no hit.
                        if (entry.Size > MaxTextBytes) continue;

                        // Text inside a remote file is read the way a file in an
                        // archive is: it is downloaded to a scratch place, read
                        // there and deleted - nothing keeps the copy.
                        Directory.CreateDirectory(temp);
                        string scratch = RemoteNames.LocalChild(temp, entry.Name);
                        try
                        {
                            session.Download(child, scratch, progress: null, ct);
                            var local = new FileItem(entry.Name, scratch, false, entry.Size,
                                entry.ModifiedUtc, FileAttributes.Normal, false);
                            var hit = FileSearch.SearchContent(local, lineOk, MaxTextBytes,
                                FileSearch.DefaultEncoding, ct);
                            // The hit keeps its match but points at the remote item, not the
                            // scratch copy.
                            if (hit is not null) found(hit with { Item = item });
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException) { }
                        finally
                        {
                            // Each copy is deleted before the next download, so at most one
                            // scratch file exists at a time.
                            try { File.Delete(scratch); }
                            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                        }
                    }
                }
            }, ct);
        }
        finally
        {
            // The scratch folder is removed on cancellation and on failure as well.
            try { if (Directory.Exists(temp)) Directory.Delete(temp, true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Both size bounds are inclusive, and an unset bound lets everything through.
    /// </summary>
    private static bool SizeDateOk(FileItem f, SearchOptions o)
        => (o.MinSize is not { } min || f.Size >= min)
        && (o.MaxSize is not { } max || f.Size <= max)
        && (o.ModifiedAfterUtc is not { } after || f.ModifiedUtc >= after);
}
