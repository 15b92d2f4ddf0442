namespace CaptainsDeck.App.Controls;

/// <summary>
/// A read-only text shown by <see cref="DialogHost.ShowReportAsync"/>. Copy and Save replace the box's own
/// clipboard copy and save-to-the-app-folder; Save returns where it wrote, or null when the user cancelled.
/// </summary>
public sealed record ReportSpec(string Title, string Text)
{
    public string? Note { get; init; }
    public Func<string, Task>? Copy { get; init; }
    public Func<string, Task<string?>>? Save { get; init; }
}
