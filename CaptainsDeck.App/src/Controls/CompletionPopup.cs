/*
 * Declares immutable data records for a picker: the items it shows, the result of committing an
 * entry, and a spec of optional settings and callbacks.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;
using Windows.System;

namespace CaptainsDeck.App.Controls;

/// <summary>
/// Record equality compares all four members, so two items with the same label but different tags
/// or badges are unequal.
/// </summary>
public sealed record PickerItem(string Label, string? Detail = null, object? Tag = null, string? Badge = null);

/// <summary>What a committed entry means.</summary>
public readonly record struct PickerResult(PickerAction Action, PickerItem? Item, string? Text);

/// <summary>
/// Every setting is init-only, so a spec is fixed once built, and a variant has to come from a
/// with-expression copy.
/// </summary>
public sealed record PickerSpec(string Title)
{
    public IReadOnlyList<PickerItem> Items { get; init; } = Array.Empty<PickerItem>();
    /// <summary>
    /// Takes the entered text and a cancellation token and may return null; it is kept separate
    /// from the fixed Items list.
    /// </summary>
    public Func<string, CancellationToken, IReadOnlyList<PickerItem>?>? Source { get; init; }
    public string InitialText { get; init; } = "";
    public string? Placeholder { get; init; }
    public string? Hint { get; init; }
    public bool FreeText { get; init; }
    public Func<string, bool>? PreferText { get; init; }
    public Func<PickerItem, string>? Complete { get; init; }
    public bool AllowDelete { get; init; }
    public bool AllowRename { get; init; }
    public bool AllowExtra { get; init; }
    public Func<int, PickerItem?>? NumberPick { get; init; }
    public string? EmptyText { get; init; }
    /// <summary>
    /// Rows and Width carry non-zero defaults of 12 and 720; every other setting starts empty, null
    /// or false.
    /// </summary>
    public int Rows { get; init; } = 12;
    public Func<string, PickerItem?>? InstantPick { get; init; }
    public Func<bool>? KeepRefreshing { get; init; }
    public Func<string?>? DynamicHint { get; init; }
    public double Width { get; init; } = 720;
}
