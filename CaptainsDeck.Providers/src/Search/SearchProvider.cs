using System.Collections.Concurrent;
using CaptainsDeck.Core.Models;
using CaptainsDeck.Core.Search;
using CaptainsDeck.Core.Vfs;
using CaptainsDeck.Providers.Archives;

namespace CaptainsDeck.Providers.Search;

/// <summary>A substitute VFS root for active search results. Provider-wide (not tied to a panel): results
/// pin a job id in the path (<c>search://12</c>), so a panel can dive in and out of hits.</summary>
public sealed class SearchProvider : IZenithProvider
{
    public const string Scheme = "search://";
    public const int MaxResults = 100_000;
    private static readonly ConcurrentDictionary<int, SearchJob> s_jobs = new();
    private static int s_next;

    public string Id => "search";

    /// <summary>Starts a background search and registers it for the panels to browse.</summary>
    public static SearchJob Start(SearchOptions options)
    {
        // Interlocked keeps ids unique when searches start concurrently; the first id is 1.
        var job = new SearchJob(Interlocked.Increment(ref s_next), options);
        // Keep the last few finished searches for backing-out; evict the rest.
        foreach (var old in s_jobs.Values.Where(j => !j.Running).OrderByDescending(j => j.Id).Skip(9).ToList())
            s_jobs.TryRemove(old.Id, out _);
        // Registered after eviction, so the new job is never counted among the nine finished ones
        // kept; running jobs are never evicted.
        s_jobs[job.Id] = job;
        job.Start();
        return job;
    }

    public static string PathFor(SearchJob job) => Scheme + job.Id;

    /// <summary>The job behind a search:// path, or null when it is gone (restart) or isn't a search path.</summary>
    public static SearchJob? JobFor(string path) =>
        path.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase)
        && int.TryParse(path[Scheme.Length..], out var id)
        && s_jobs.TryGetValue(id, out var job) ? job : null;

    public bool CanHandle(string path) => path.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase);

    public IReadOnlyList<FileItem> List(string path, CancellationToken cancellationToken)
    {
        var job = JobFor(path) ?? throw new DirectoryNotFoundException("This search is no longer available. Search again with Alt+F7.");
        // Show hits relative to the search root (exports report full archive paths, so localize first).
        var root = job.Options.Root.Contains("://") ? job.Options.Root.TrimEnd('/') + "/" : job.Options.Root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return job.Hits.Select(h =>
        {
            var f = h.Item;
            string shown;
            var archive = Archives.Archives.ArchiveOf(f.FullPath);
            if (archive is not null)
            {
                var (_, inner) = Archives.Archives.ProviderFor(archive).Split(f.FullPath);
                // Archive hits read as the archive's relative path, then › and the path inside it.
                shown = Rel(archive, root) + " › " + inner;
            }
            else
            {
                shown = Rel(f.FullPath, root);
            }
            return new FileItem(shown, f.FullPath, f.IsDirectory, f.Size, f.ModifiedUtc, f.Attributes, false);
        }).ToList();
    }

    /// <summary>
    /// Hits outside the root keep their full path; e.g. root "C:\Data\" turns "C:\Data\a\b.txt"
    /// into "a\b.txt".
    /// </summary>
    private static string Rel(string path, string root) =>
        path.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? path[root.Length..] : path;

    /// <summary>A search:// URI has no real parent; going up leads back to the search root.</summary>
    public string? GetParent(string path) => JobFor(path)?.Options.Root;

    public string GetDisplayName(string path)
    {
        var job = JobFor(path);
        if (job is null) return "Search";
        var o = job.Options;
        // With no content text, the name pattern names the search.
        return "Search: " + (o.Text.Length > 0 ? "\"" + o.Text + "\"" : o.Names);
    }

    public IReadOnlyList<(string Name, string Path)> GetBreadcrumbs(string path)
    {
        var job = JobFor(path);
        var crumbs = new List<(string, string)>();
        if (job is not null)
        {
            // Ancestors of the real root (walk up to the drive), then the search location itself.
            var ancestors = new Stack<string>();
            // Walks up until GetDirectoryName returns null at the drive root; the stack puts the
            // drive first.
            for (var p = job.Options.Root; p is not null; p = Path.GetDirectoryName(p)) ancestors.Push(p);
            // GetFileName of a drive root like "C:\" is empty, so short roots show as "C:"
            // instead.
            crumbs.AddRange(ancestors.Select(d => (d.Length <= 3 ? d.TrimEnd('\\') : Path.GetFileName(d), d)));
        }
        crumbs.Add((GetDisplayName(path), path));
        return crumbs;
    }

    /// <summary>
    /// Search paths map to their root; paths inside an archive have no local path.
    /// </summary>
    public string? GetLocalPath(string path) =>
        CanHandle(path) ? JobFor(path)?.Options.Root
        : Archives.Archives.ArchiveOf(path) is null ? path // plain local path
        : null;

    public IDisposable? Watch(string path, Action onChange) => JobFor(path)?.AddWatcher(onChange);
}
