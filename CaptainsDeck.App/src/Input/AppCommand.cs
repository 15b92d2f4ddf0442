namespace CaptainsDeck.App.Input;

/// <summary>
/// One entry of the command palette. <paramref name="keys"/> lists the shortcuts shown beside it
/// ("F2 / Shift+F6"); an entry without <see cref="Run"/> fires through its first key. A held
/// (<c>hold: true</c>) entry is a reference entry: a key you press or hold while moving around,
/// listed so it can be looked up and rebound but kept out of the menus.
/// </summary>
public sealed class AppCommand(string title, string? keys, string group, Func<Task>? run = null, bool hold = false)
{
    public string Title { get; } = title;
    public string? Keys { get; } = keys;
    public string Group { get; } = group;
    public Func<Task>? Run { get; } = run;
    public bool Reference { get; } = hold;
}
