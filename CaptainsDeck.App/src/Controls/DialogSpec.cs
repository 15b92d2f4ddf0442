/*
 * Describes a dialog as immutable data set through init-only options, and pairs it with a result
 * carrying the chosen button index, input text and checkbox state.
 */
using System.Text.Json.Serialization;

namespace CaptainsDeck.App.Controls;

public sealed record DialogSpec(string Title, string Message)
{
    /// <summary>
    /// Two buttons by default, so with DefaultButton left at 0, Enter picks "OK".
    /// </summary>
    public string[] Buttons { get; init; } = ["OK", "Cancel"];

    /// <summary>The button a bare Enter presses.</summary>
    public int DefaultButton { get; init; }

    /// <summary>The button Escape presses.</summary>
    public int CancelButton { get; init; } = -1;

    public string? Input { get; init; }
    public int InputSelectLength { get; init; } = -1;

    public string? CheckBox { get; init; }
    public bool Checked { get; init; }

    /// <summary>The input rendered as a password box.</summary>
    public bool Password { get; init; }

    public bool Danger { get; init; }
    public double Width { get; init; } = 560;

    public IReadOnlyList<string>? History { get; init; }

    public IReadOnlyList<string[]>? Table { get; init; }

    public string? After { get; init; }

    /// <summary>
    /// JsonIgnore keeps this delegate out of System.Text.Json serialization, which has no JSON form
    /// for a function.
    /// </summary>
    [JsonIgnore]
    public Func<Action<string>, CancellationToken, Task>? Live { get; init; }
}

public readonly record struct DialogResult(int Button, string? Input, bool Checked);
