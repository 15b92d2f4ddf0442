using System.Text.Json;
using System.Text.Json.Serialization;

namespace CaptainsDeck.App.Operations;

/// <summary>
/// Completed copy/move/delete/etc. operations, kept on disk so "what did that delete actually
/// do" has an answer. It is the closest a file manager can get to undoing a move after the
/// notification scrolled away — and it is honest about it: this records, it does not revert
/// (copying moved bytes back is not what "undo" ought to promise). JSON lines, one record per
/// operation; capped at a couple of thousand so a year of copying does not grow without bound.
/// </summary>
public static class OperationLog
{
    /// <summary>
    /// CD_AGENT_DIR, when set, replaces the per-user AppData\CaptainsDeck folder. The setter lets
    /// the log be pointed elsewhere before the first Load.
    /// </summary>
    public static string FilePath { get; set; } = Path.Combine(
        Environment.GetEnvironmentVariable("CD_AGENT_DIR")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CaptainsDeck"),
        "operations.jsonl");

    /// <summary>
    /// The file may hold up to 2400 lines, because Record rewrites it only past Keep * 1.2. Load
    /// trims to the newest 2000 in memory either way.
    /// </summary>
    private const int Keep = 2000;
    private static readonly object s_lock = new();

    /// <summary>Newest first. Loaded lazily: most sessions never open the log.</summary>
    public static IReadOnlyList<OperationRecord> Items { get { lock (s_lock) return Load().ToList(); } }

    /// <summary>
    /// Cached after the first Load and never re-read. It holds file order, oldest first, and Record
    /// appends to the end.
    /// </summary>
    private static List<OperationRecord>? s_items;

    private static List<OperationRecord> Load()
    {
        if (s_items is not null) return s_items;
        s_items = new List<OperationRecord>();
        try
        {
            if (File.Exists(FilePath))
            {
                foreach (var line in File.ReadLines(FilePath))
                {
                    // The try is per line, so one corrupt or half-written line is skipped instead
                    // of losing the whole log.
                    try
                    {
                        if (JsonSerializer.Deserialize(line, AppJson.Default.OperationRecord) is { } r)
                            s_items.Add(r);
                    }
                    catch (JsonException) { }
                }
            }
        }
        catch (IOException) { }
        // Drops the oldest records from the front. For example, 2350 lines on disk leave the last
        // 2000 in memory.
        if (s_items.Count > Keep) s_items.RemoveRange(0, s_items.Count - Keep);
        return s_items;
    }

    public static void Record(string kind, string summary, IEnumerable<string>? paths = null,
        string? target = null, int files = 0, long bytes = 0, int errors = 0, bool cancelled = false)
    {
        // Each record keeps at most 50 paths, so a huge selection cannot bloat a line.
        var rec = new OperationRecord(DateTime.Now, kind, summary,
            (paths ?? Array.Empty<string>()).Take(50).ToList(), target, files, bytes, errors, cancelled);
        // Load and the write share the lock, so concurrent Records neither interleave appends nor
        // race a rewrite.
        lock (s_lock)
        {
            var items = Load();
            items.Add(rec);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                // Compaction happens only after 400 records past Keep, and a rewrite sets it back
                // to 2000. For example, 2401 items lose 401, so most calls are a cheap single-line
                // append.
                if (items.Count > Keep * 1.2)
                {
                    items.RemoveRange(0, items.Count - Keep);
                    File.WriteAllLines(FilePath, items.Select(i => JsonSerializer.Serialize(i, AppJson.Default.OperationRecord)));
                }
                else
                {
                    File.AppendAllText(FilePath, JsonSerializer.Serialize(rec, AppJson.Default.OperationRecord) + Environment.NewLine);
                }
            }
            catch (IOException) { }   // the log is a convenience; never disturb an operation
        }
    }

    /// <summary>"copying 'agent.exe'" / "moving 3 items" — the clause used in the toast and the log line.</summary>
    public static string Describe(IReadOnlyList<string> paths) => paths.Count switch
    {
        0 => "",
        1 => "'" + Path.GetFileName(paths[0].TrimEnd('\\', '/')) + "'",
        _ => paths.Count + " items",
    };

    public static async Task ShowAsync(MainWindow window)
    {
        // Items is oldest first, and Reverse puts the newest entry at the top of the picker.
        var items = Items.Reverse().Select(r =>
        {
            var when = r.When.Date == DateTime.Today ? r.When.ToString("HH:mm") : r.When.ToString("yyyy-MM-dd HH:mm");
            var detail = (r.Bytes > 0 ? " · " + Core.Models.Formatting.FormatSize(r.Bytes) : "")
                + (r.Errors > 0 ? $" · {r.Errors} failed" : "")
                + (r.Cancelled ? " · cancelled" : "");
            return new Controls.PickerItem(r.Summary + detail,
                r.Target ?? (r.Paths.Count > 0 ? Path.GetDirectoryName(r.Paths[0]) : null), r, when);
        }).ToList();
        var result = await window.Dialogs.PickAsync(new Controls.PickerSpec("Operation log")
        {
            Items = items, Placeholder = "Filter (file name, folder, \"copy\", \"delete\"…)",
            Hint = "Enter goes to the folder · kept in " + FilePath,
            EmptyText = "No file operations yet.", Rows = 16, Width = 900,
        });
        if (result.Action != Controls.PickerAction.Pick || result.Item?.Tag is not OperationRecord r) return;
        var folder = r.Target ?? (r.Paths.Count > 0 ? Path.GetDirectoryName(r.Paths[0]) : null);
        // Remote "://" targets and folders that no longer exist are ignored rather than navigated
        // to.
        if (folder is not null && !folder.Contains("://") && Directory.Exists(folder))
            await window.ActivePane.NavigateAsync(folder);
    }
}
