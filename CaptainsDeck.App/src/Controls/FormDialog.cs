using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using CaptainsDeck.App.Theming;

namespace CaptainsDeck.App.Controls;

/// <summary>One input row in a multi-field dialog.</summary>
/// <param name="Key">Key of the field's value.</param>
/// <param name="Label">Left-column label.</param>
/// <param name="Value">Initial value (text fields).</param>
/// <param name="IsCheck">Render as a toggle instead of a text box.</param>
/// <param name="Checked">Initial toggle state.</param>
/// <param name="Placeholder">Greyed placeholder in blank text fields.</param>
/// <param name="Note">Small hint text under the field.</param>
/// <param name="Browse">When set, called to pick a path for the field.</param>
public sealed record FormField(string Key, string Label)
{
    /// <summary>
    /// Text fields use Value and toggles use Checked, depending on IsCheck.
    /// </summary>
    public string Value { get; init; } = "";
    public bool IsCheck { get; init; }
    public bool Checked { get; init; }
    public string? Placeholder { get; init; }
    public string? Note { get; init; }
    public System.Func<Task<string?>>? Browse { get; init; }
}

/// <summary>A modal with an optional message and any mix of text inputs and checkboxes.</summary>
/// <param name="Validate">Returns an error message or null when the form is acceptable.</param>
public sealed record FormSpec(string Title, IReadOnlyList<FormField> Fields)
{
    public string? Message { get; init; }
    public string SaveLabel { get; init; } = "Save";
    public double Width { get; init; } = 660;
    /// <summary>
    /// Receives the entered values; a null return accepts the form, and any other string is the
    /// error message.
    /// </summary>
    public Func<IReadOnlyDictionary<string, string>, string?>? Validate { get; init; }
}
