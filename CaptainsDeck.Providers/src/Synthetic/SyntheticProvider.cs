using System.Globalization;
using CaptainsDeck.Core.Models;
using CaptainsDeck.Core.Vfs;

namespace CaptainsDeck.Providers.Synthetic;

/// <summary>
/// <c>synthetic://N</c>: a folder of N made-up entries that exists nowhere, for the benchmark
/// and the developer keys, so a list of 100,000 rows can be loaded, sorted and scrolled without
/// one being on disk. The same N always gives the same rows, so two runs measure the same work.
/// </summary>
public sealed class SyntheticProvider : IZenithProvider
{
    public const string Scheme = "synthetic://";

    // A spread of kinds, so sorting and grouping by type have real work to do.
    private static readonly string[] s_extensions =
        ["txt", "cs", "jpg", "png", "pdf", "docx", "zip", "mp4", "json", "exe", "log", "md"];

    public string Id => "synthetic";

    public bool CanHandle(string path) => path.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase);

    public IReadOnlyList<FileItem> List(string path, CancellationToken cancellationToken)
    {
        var body = path[Scheme.Length..].TrimEnd('/');
        // The made-up folders hold nothing.
        if (body.Contains('/')) return [];
        if (!int.TryParse(body, NumberStyles.None, CultureInfo.InvariantCulture, out var count))
            throw new DirectoryNotFoundException($"'{path}' is not a synthetic folder: synthetic://N, N a number.");
        var random = new Random(count);
        var epoch = new DateTime(2015, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var items = new List<FileItem>(count);
        for (int i = 0; i < count; i++)
        {
            if ((i & 0xFFFF) == 0) cancellationToken.ThrowIfCancellationRequested();
            // One row in twenty is a folder.
            bool dir = random.Next(20) == 0;
            var name = dir ? $"folder {i}" : $"file {i}.{s_extensions[random.Next(s_extensions.Length)]}";
            items.Add(new FileItem(name, Scheme + body + "/" + name, dir,
                dir ? 0 : (long)Math.Pow(2, random.NextDouble() * 32),
                epoch.AddSeconds(random.NextDouble() * 3e8),
                dir ? FileAttributes.Directory : FileAttributes.Normal));
        }
        return items;
    }

    public string? GetParent(string path)
    {
        var body = path[Scheme.Length..].TrimEnd('/');
        int slash = body.IndexOf('/');
        return slash < 0 ? null : Scheme + body[..slash];
    }

    public string GetDisplayName(string path)
    {
        var body = path[Scheme.Length..].TrimEnd('/');
        return body.Contains('/') ? body[(body.LastIndexOf('/') + 1)..] : "Synthetic " + body;
    }

    public IReadOnlyList<(string Name, string Path)> GetBreadcrumbs(string path)
    {
        var crumbs = new List<(string, string)>();
        for (string? p = path; p != null; p = GetParent(p)) crumbs.Insert(0, (GetDisplayName(p), p));
        return crumbs;
    }

    /// <summary>Nothing here is on disk.</summary>
    public string? GetLocalPath(string path) => null;
}
