namespace CaptainsDeck.App.Controls;

public sealed record SettingsTableButton(
    string Label,
    Func<SettingsTableRow, Task> Run,
    bool NeedsRow = true,
    string? Help = null);

public sealed record SettingsTable(
    IReadOnlyList<SettingsColumn> Columns,
    Func<string, IReadOnlyList<SettingsTableRow>> Rows) : SettingsElement
{
    public string? Placeholder { get; init; }

    /// <summary>At least this high, even empty.</summary>
    public int MinRows { get; init; } = 6;

    /// <summary>Take the leftover height instead of shrinking to what the rows need.</summary>
    public bool Fill { get; init; }

    /// <summary>Double-click a row or hit Enter on it.</summary>
    public Func<SettingsTableRow, Task>? Activate { get; init; }
    public Func<SettingsTableRow, Task>? Toggle { get; init; }
    /// <summary>Delete key or right-click's Delete.</summary>
    public Func<SettingsTableRow, Task>? Delete { get; init; }
    /// <summary>Shown under the table.</summary>
    public IReadOnlyList<SettingsTableButton> Buttons { get; init; } = [];
    public string? Help { get; init; }
    public string EmptyText { get; init; } = "Nothing here";
}

/// <summary>
/// Build is a function rather than a fixed list so that Rebuild can call it again and get elements
/// that match the current state.
/// </summary>
public sealed record SettingsPage(
    string Title,
    string Glyph,
    Func<IReadOnlyList<SettingsElement>> Build);

/// <summary>
/// Lives as long as the dialog and is handed to whoever builds the spec.
/// <see cref="Refresh"/> redraws the body from the controls' values;
/// <see cref="Rebuild"/> calls Build again, for when the spec itself changes.
/// </summary>
public sealed class SettingsHandle
{
    /// <summary>
    /// The dialog sets these while it is open. While one is null, the matching public method below
    /// does nothing instead of throwing.
    /// </summary>
    internal Action? RefreshImpl;
    internal Action? RebuildImpl;
    internal Action? ReopenImpl;

    public void Refresh() => RefreshImpl?.Invoke();
    public void Rebuild() => RebuildImpl?.Invoke();
    /// <summary>Close and show the same dialog built fresh, with
    /// <see cref="Page"/>, <see cref="Stop"/> and <see cref="Search"/>
    /// applied as they are now.</summary>
    public void Reopen() => ReopenImpl?.Invoke();
    /// <summary>
    /// Reopen reads this at the moment it is called, together with Stop and Search. Set them before
    /// calling Reopen.
    /// </summary>
    public int Page { get; set; }
    /// <summary>The selected page's scroll position, for Reopen.</summary>
    public int Stop { get; set; }
    /// <summary>Where Reopen puts the focus.</summary>
    public bool NavFocus { get; set; } = true;
    /// <summary>The filter is plain state like Page, so Reopen can carry it over.</summary>
    public string Search { get; set; } = "";
}

/// <summary>
/// A settings dialog: a title and one entry per page, each page's rows built
/// from one list of <see cref="SettingsElement"/> values.
/// </summary>
public sealed record SettingsSpec(
    string Title,
    IReadOnlyList<SettingsPage> Pages,
    SettingsHandle? Handle)
{
    /// <summary>Nothing changes a value.</summary>
    public bool ReadOnly { get; init; }
}
