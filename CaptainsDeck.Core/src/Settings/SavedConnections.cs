namespace CaptainsDeck.Core.Settings;
/// <summary>One saved SSH connection: which machine, and how it appeared in the remote pane.</summary>
/// <param name="Name">Display name for it.</param>
/// <param name="Address">The ssh argument: <c>host</c>, <c>user@host</c>, or an alias from <c>~/.ssh/config</c>.</param>
public sealed record SavedConnection(string Name, string Address)
{
    /// <summary>Optional section heading the address book groups it under (e.g. "Work", "Home lab") — blank = ungrouped.</summary>
    public string Group { get; init; }
    /// <summary>One of <see cref="Colors"/> — a stripe so prod boxes read as prod at a glance; blank = none.</summary>
    public string Color { get; init; }
    /// <summary>Free text for the address book — "the 2015 frankenserver", "nuke and pave on Tuesdays".</summary>
    public string Note { get; init; }
    /// <summary>Where this remote's local counterpart lives — synced browsing. Blank = none.</summary>
    public string LocalFolder { get; init; }
    /// <summary>Optional API home for the API console, e.g. <c>https://host/api/v1</c>. Not for browsing remote files — that is SFTP, which needs no URL. Blank = none.</summary>
    public string BaseUrl { get; init; }
    /// <summary>Optional identity file — key path, or password for password authentication. Blank = none.</summary>
    public string KeyFile { get; init; }
    /// <summary>Optional jump host — <c>host</c>, <c>user@host</c>, or an alias from <c>~/.ssh/config</c>. Blank = direct.</summary>
    public string Jump { get; init; }
    /// <summary>Optional identity file for the jump host. Blank = your normal keys.</summary>
    public string JumpKey { get; init; }

    /// <summary>Stripe-swatch colors for the address book. First is blank = unstriped; the rest are a muted traffic-light row.</summary>
    public static readonly (string Name, string Hex)[] Colors = { ("None", ""), ("Red", "E5484D"), ("Orange", "F2822B"), ("Yellow", "E2B100"), ("Green", "3E9B4F"), ("Blue", "3B82F6"), ("Purple", "8E4EC6"), ("Gray", "8B8D98") };
    /// <summary>The stripe's hex behind a named swatch; "" for "None"/unknown.</summary>
    public static string HexOf(string color) => Array.Find(Colors, c => c.Name.Equals(color ?? "", StringComparison.OrdinalIgnoreCase)).Hex ?? "";
}
/// <summary>A saved find — a bookmarked search query, restored and re-runnable from the Command Center.</summary>
public sealed record SavedSearch
{
    /// <summary>
    /// Blank by default. From always sets it from the name passed in.
    /// </summary>
    public string Name { get; init; } = "";
    public string Root { get; init; } = "";
    /// <summary>
    /// "*" is the default pattern whenever a search is built without Names.
    /// </summary>
    public string Names { get; init; } = "*";
    public string Text { get; init; } = "";
    public bool MatchCase { get; init; }
    public bool Regex { get; init; }
    public bool IncludeHidden { get; init; }
    public bool InsideArchives { get; init; }
    /// <summary>
    /// Defaults to true, so a search built or loaded without this member still honours ignore
    /// files. From always copies the live value.
    /// </summary>
    public bool RespectIgnoreFiles { get; init; } = true;
    /// <summary>
    /// Null means no lower bound. Both sizes are copied through From and ToOptions unchanged.
    /// </summary>
    public long? MinSize { get; init; }
    public long? MaxSize { get; init; }
    /// <summary>
    /// Whole days counted back from the moment ToOptions runs, not a fixed date. From rounds the
    /// age of the cutoff and raises it to at least 1, so a cutoff 10 hours old (0.42 days) saves as
    /// 1 and one 36 hours old (1.5 days) saves as 2. A cutoff in the future also saves as 1. Null
    /// means no date filter.
    /// </summary>
    public int? ChangedWithinDays { get; init; }

    /// <summary>Bookmark a live query — the palette's "star".</summary>
    public static SavedSearch From(string name, Search.SearchOptions o) => new()
    {
        Name = name, Root = o.Root, Names = o.Names, Text = o.Text, MatchCase = o.MatchCase, Regex = o.Regex, IncludeHidden = o.IncludeHidden,
        InsideArchives = o.InsideArchives, RespectIgnoreFiles = o.RespectIgnoreFiles, MinSize = o.MinSize, MaxSize = o.MaxSize,
        // Store the relative window in days so re-running uses "changed within N days from *now*", not a stale timestamp.
        ChangedWithinDays = o.ModifiedAfterUtc is DateTime t ? Math.Max(1, (int)Math.Round((DateTime.UtcNow - t).TotalDays)) : null
    };

    /// <summary>Rebuild runnable options (an absolute-now "changed within" window).</summary>
    public Search.SearchOptions ToOptions() => new()
    {
        Root = Root, Names = Names, Text = Text, MatchCase = MatchCase, Regex = Regex, IncludeHidden = IncludeHidden,
        InsideArchives = InsideArchives, RespectIgnoreFiles = RespectIgnoreFiles, MinSize = MinSize, MaxSize = MaxSize,
        ModifiedAfterUtc = ChangedWithinDays is int d ? DateTime.UtcNow.AddDays(-d) : null
    };
}
/// <summary>One saved pane layout — both panes' tab paths and each active tab.</summary>
public sealed record Workspace(string Name, List<string> LeftTabs, List<string> RightTabs, int LeftActive, int RightActive, bool RightPaneActive);
