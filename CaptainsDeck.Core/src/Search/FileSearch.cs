namespace CaptainsDeck.Core.Search;

using System.Globalization;
using System.IO.Enumeration;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using CaptainsDeck.Core.Models;
using CaptainsDeck.Core.Text;

/// <summary>A single search result.</summary>
/// <param name="Line">1-based matching line for content searches, 0 for a name-only hit.</param>
/// <param name="LineText">The matching line itself (content searches only).</param>
public sealed record SearchHit(FileItem Item, int Line = 0, string? LineText = null);

/// <summary>
/// Recursive file and grep search, cancellable, streaming results as they are found.
/// Descends the tree with <see cref="FileSystemEnumerable{FileSystemEntry}"/> and reads entries through
/// its span transform, so a directory of thousands of files is enumerated without allocating a
/// <see cref="FileSystemInfo"/> per entry. Content matching runs on a small worker
/// pool fed through a bounded channel, so the traversal does not stall while a large file is being
/// scanned and memory stays flat however big the tree is. Reading and regex work are entirely off
/// the UI thread; results are reported through <see cref="FileSearch.RunAsync"/>'s callbacks.
/// </summary>
public static class FileSearch
{
    /// <summary>
    /// Optional extractor for formats whose content is not a stream of bytes (office documents).
    /// Given a full path it returns the document's text lines, each line numbered from 1, and the
    /// reported line number is that index. Registered by the app backend; returning null (the
    /// default) means "this format has no text", and the file is searched like any other file.
    /// It receives the search's cancellation token.
    /// </summary>
    public static Func<string, CancellationToken, IEnumerable<(string locator, string text)>>? DocumentText { get; set; }

    // ---- pattern compilation ----

    /// <summary>Filter-specification name patterns: 'ext;*.min.*;!*.min.js'. '!' excludes, '*'/'?' wildcard.</summary>
    public static Func<string, bool> NameMatcher(string names)
    {
        var parts = names.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // An empty list, or a bare '*' or '*.*' anywhere in it, accepts every name and the '!'
        // parts are not applied.
        if (parts.Length == 0 || parts.Contains("*") || parts.Contains("*.*")) return _ => true;
        var include = parts.Where(p => !p.StartsWith('!')).ToList();
        // A lone '!' is dropped rather than excluding everything.
        var exclude = parts.Where(p => p.StartsWith('!')).Select(p => p[1..]).Where(p => p.Length > 0).ToList();
        // With only '!' parts, every name not excluded passes. For 'ext;!*.min.js', a name passes
        // if it contains "ext" and does not match "*.min.js".
        return name => (include.Count == 0 || include.Any(p => MatchesName(p, name)))
                    && !exclude.Any(p => MatchesName(p, name));
    }

    private static bool MatchesName(string pattern, string name)
    {
        // A part without '*' or '?' is a case-insensitive substring test, so "ext" also matches
        // "text.txt".
        if (pattern.Contains('*') || pattern.Contains('?'))
            return FileSystemName.MatchesSimpleExpression(pattern.AsSpan(), name.AsSpan(), ignoreCase: true);
        return name.Contains(pattern, StringComparison.OrdinalIgnoreCase);
    }

    public static Func<string, bool> LineMatcher(SearchOptions o)
    {
        if (o.Regex)
        {
            // The one-second timeout makes IsMatch throw on a runaway pattern. SearchContent
            // catches that and skips the file.
            var rx = new Regex(o.Text, RegexOptions.CultureInvariant | (o.MatchCase ? 0 : RegexOptions.IgnoreCase),
                               TimeSpan.FromSeconds(1));
            return line => rx.IsMatch(line);
        }
        var cmp = o.MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        return line => line.Contains(o.Text, cmp);
    }

    // ---- traversal ----

    /// <summary>
    /// Walks the tree on the calling thread and feeds content-search candidates to the worker pool.
    /// Reports nothing when cancelled and throws OperationCanceledException to the caller.
    /// When <paramref name="o"/>.<see cref="SearchOptions.InsideArchives"/> is set, a file whose full
    /// path the <paramref name="archiveFiles"/> provider claims as an archive also yields the provider's
    /// entry snapshots (name-only searches).
    /// </summary>
    public static async Task RunAsync(SearchOptions o,
                                      Action<SearchHit> found,
                                      Action<string> progress,
                                      CancellationToken ct,
                                      Func<string, IEnumerable<FileItem>?>? archiveFiles = null,
                                      Func<byte[], Encoding?>? encodingFor = null)
    {
        Func<string, bool> nameOk = NameMatcher(o.Names);
        // Empty text means a name-only search, with no line matcher and no workers.
        Func<string, bool>? lineOk = o.Text.Length > 0 ? LineMatcher(o) : null;
        encodingFor ??= DefaultEncoding;
        // Only the traversal writes. Once 512 files are queued, WriteAsync waits, which caps
        // memory.
        Channel<FileItem> content = Channel.CreateBounded<FileItem>(new BoundedChannelOptions(512){ SingleWriter = true });
        // found runs on up to four workers at once and on the traversal for directory hits, so it
        // must tolerate concurrent calls.
        List<Task> workers = [.. Enumerable.Range(0, lineOk is null ? 0 : 4)
                                          .Select(_ => Task.Run(async () => {
                                              await foreach (FileItem f in content.Reader.ReadAllAsync(ct))
                                              {
                                                  SearchHit? hit = SearchContent(f, lineOk!, o.MaxContentBytes, encodingFor, ct);
                                                  if (hit is not null) found(hit);
                                              }
                                          }, ct))];
        try
        {
            await Task.Run(async () => {
                // An explicit stack keeps deep trees off the call stack. Each entry carries the
                // ignore rules inherited from its ancestors.
                var stack = new Stack<(string Dir, IReadOnlyList<IgnoreRules> Rules)>();
                stack.Push((o.Root, Array.Empty<IgnoreRules>()));
                var opts = new EnumerationOptions { IgnoreInaccessible = true,
                    AttributesToSkip = o.IncludeHidden ? 0 : (FileAttributes.System | FileAttributes.Hidden) };
                long lastReport = 0;
                while (stack.Count > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    (string dir, IReadOnlyList<IgnoreRules> rules) = stack.Pop();
                    if (o.RespectIgnoreFiles)
                    {
                        var rule = IgnoreRules.Load(dir);
                        // A new list is built rather than appended to, because sibling directories
                        // share the parent's list.
                        if (rule is not null) rules = [..rules, rule];
                    }
                    // Progress is reported at most once per 150 ms.
                    if (Environment.TickCount64 - lastReport > 150) { progress?.Invoke(dir); lastReport = Environment.TickCount64; }
                    var entries = new FileSystemEnumerable<FileItem?>(dir, ReadEntry, opts);
                    List<FileItem> list;
                    // The listing is materialised first, so a directory that fails mid-enumeration
                    // is skipped whole. OfType drops the nulls ReadEntry returns for linked
                    // directories.
                    try { list = [.. entries.OfType<FileItem>()]; }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; } // directory removed or access lost
                    foreach (FileItem e in list)
                    {
                        if (o.RespectIgnoreFiles && e.IsDirectory && e.Name == ".git") continue;
                        if (o.RespectIgnoreFiles && rules.Count > 0 && IgnoreRules.IsIgnored(rules, e.FullPath, e.IsDirectory)) continue;
                        if (e.IsDirectory)
                        {
                            stack.Push((e.FullPath, rules));
                            // The directory is pushed before the name check, so descent never
                            // depends on its own name. Directories are reported only when there
                            // are no file filters, and they skip the size and date tests.
                            if (!o.HasFileFilters && nameOk(e.Name)) found(new SearchHit(e));
                            continue;
                        }
                        // Archive entries are reported only in name-only searches, and the archive
                        // file itself still goes through the checks below. Entries yielded before
                        // a read error stay reported.
                        if (o.InsideArchives && archiveFiles?.Invoke(e.FullPath) is { } archived)
                        {
                            try
                            {
                                foreach (FileItem entry in archived)
                                    if (nameOk(entry.Name) && SizeDateOk(entry, o) && o.Text.Length == 0)
                                        found(new SearchHit(entry));
                            }
                            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException
                                                            or InvalidOperationException or NotSupportedException) { /* unreadable archive → no entries */ }
                        }
                        if (!nameOk(e.Name) || !SizeDateOk(e, o)) continue;
                        if (lineOk is null) { found(new SearchHit(e)); continue; }
                        await content.Writer.WriteAsync(e, ct);    // backpressure if workers fall behind
                    }
                }
            }, ct);
        }
        finally
        {
            // Completing the writer lets the workers drain the queue and exit, including when the
            // traversal threw.
            content.Writer.TryComplete();
            try { await Task.WhenAll(workers); } catch (OperationCanceledException) { }
        }
        // Worker cancellation was swallowed above, so cancellation that arrived after the
        // traversal finished is surfaced here.
        ct.ThrowIfCancellationRequested();
    }

    /// <summary>Span transform → <see cref="FileItem"/>: one allocation per entry, no FileSystemInfo.</summary>
    private static FileItem? ReadEntry(ref FileSystemEntry e)
    {
        // Directory reparse points are neither listed nor descended, which keeps link loops from
        // revisiting a tree. File reparse points are kept.
        if (e.IsDirectory && (e.Attributes & FileAttributes.ReparsePoint) != 0) return null;
        // Directories get size 0. The name is copied out of the span because the entry buffer is
        // reused.
        return new FileItem(e.FileName.ToString(), e.ToFullPath(), e.IsDirectory, e.IsDirectory ? 0 : e.Length,
                            e.LastWriteTimeUtc.UtcDateTime, e.Attributes);
    }

    /// <summary>
    /// A null bound means no limit, and all bounds are inclusive.
    /// </summary>
    private static bool SizeDateOk(FileItem f, SearchOptions o) =>
        (o.MinSize is not { } mn || f.Size >= mn) && (o.MaxSize is not { } mx || f.Size <= mx)
        && (o.ModifiedAfterUtc is not { } d || f.ModifiedUtc >= d);

    /// <summary>
    /// Line search over one file. Detects encoding from the file's head, reads the file line by line,
    /// and tests each line.
    /// Returns the first matching line as a hit, or null.
    /// </summary>
    public static SearchHit? SearchContent(FileItem f, Func<string, bool> lineOk, long maxBytes,
                                           Func<byte[], Encoding?> encodingFor, CancellationToken ct)
    {
        // Size comes from the traversal snapshot, so oversized files are skipped before the
        // extractor or a stream is opened.
        if (f.Size > maxBytes) return null;
        try
        {
            // Office documents are not byte streams: ask the registered extractor for their text.
            if (DocumentText?.Invoke(f.FullPath, ct) is { } blocks)
            {
                // Blocks are counted from 1, and the hit's Line is the block's position.
                int index = 0;
                foreach ((string locator, string raw) in blocks)
                {
                    index++;
                    if (!lineOk(raw)) continue;
                    // Quotes are cut to 300 characters, as for plain-text lines.
                    const int max = 300;
                    string quote = raw.Length > max ? raw[..max] : raw;
                    return new SearchHit(f, index, (locator.Length > 0 ? locator + ": " : "") + quote);
                }
                return null;
            }
            using FileStream fs = new(f.FullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 64 * 1024);
            byte[] head = new byte[(int)Math.Min(64 * 1024, fs.Length)];
            // The file can shrink after Length was read, so a short read is allowed and the
            // sniffer gets only the bytes actually read.
            int n = fs.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
            Encoding? enc = encodingFor(n == head.Length ? head : head[..n]);
            if (enc is null) return null;                 // binary / unreadable: skipped silently
            // The stream is rewound so the reader sees any byte order mark, and a mark found there
            // overrides the sniffed encoding.
            fs.Position = 0;
            using var reader = new StreamReader(fs, enc, detectEncodingFromByteOrderMarks: true);
            int number = 0;
            string? line;
            while ((line = reader.ReadLine()) is not null)
            {
                number++;
                // Cancellation is polled every 1024 lines to keep the per-line cost low.
                if ((number & 1023) == 0) ct.ThrowIfCancellationRequested();
                if (lineOk(line))
                {
                    const int max = 300;
                    return new SearchHit(f, number, line.Length > max ? line[..max] : line);
                }
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) when (ex is not OutOfMemoryException) { /* unreadable file → skip */ }
        return null;
    }

    /// <summary>Parses "1024", "10K", "1.5M", "2G" into bytes; null when unparseable.</summary>
    public static long? ParseSize(string s)
    {
        // For example, "1.5 mb" becomes "1.5MB".
        s = s.Trim().Replace(" ", "").ToUpperInvariant();
        if (s.Length == 0) return null;
        long mult = 1;
        // A trailing 'B' is removed first, so "10KB" and "10K" parse alike and "512B" is plain
        // bytes.
        if (s.EndsWith('B')) s = s[..^1];
        if (s.EndsWith('K')) { mult = 1024; s = s[..^1]; }
        else if (s.EndsWith('M')) { mult = 1024 * 1024; s = s[..^1]; }
        else if (s.EndsWith('G')) { mult = 1024L * 1024 * 1024; s = s[..^1]; }
        // Fractions are truncated, so "1.5M" gives 1572864 and "1.5K" gives 1536. Negative values
        // are rejected.
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) && v >= 0
               ? (long)(v * mult) : null;
    }

    /// <summary>
    /// Encoding for grep: detected by <see cref="TextSniffer.DetectEncoding"/> from the file's head, with
    /// the current ANSI code page as the fallback; null (the file is skipped) when the sniffer flags
    /// the content as binary.
    /// </summary>
    public static Func<byte[], Encoding?> DefaultEncoding { get; set; } = b =>
    {
        Encoding enc = TextSniffer.DetectEncoding(b, out bool binary,
            CultureInfo.CurrentCulture.TextInfo.ANSICodePage, Array.Empty<int>());
        return binary ? null : enc;
    };
}
