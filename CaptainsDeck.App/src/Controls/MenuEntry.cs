using CaptainsDeck.App.Input;

namespace CaptainsDeck.App.Controls;

/// <summary>
/// One entry of a cascade menu: a command or an action to run, an optional check state,
/// optional sub-entries and the keys shown beside it.
/// </summary>
public sealed record MenuEntry(
    string Label,
    AppCommand? Cmd = null,
    Func<bool>? Checked = null,
    IReadOnlyList<MenuEntry>? Children = null,
    Func<Task>? Run = null,
    string? Keys = null)
{
    /// <summary>A horizontal line.</summary>
    public static readonly MenuEntry Separator = new(Label: "-");

    /// <summary>A divider is the label "-".</summary>
    public bool IsSeparator => Label == "-";
}
