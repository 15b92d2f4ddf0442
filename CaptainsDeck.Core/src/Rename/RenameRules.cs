namespace CaptainsDeck.Core.Rename;

/// <summary>
/// What the batch-rename dialog asks for. The masks build the new name from tokens ([N] name, [E]
/// extension, [C] counter…); find/replace and the case change then apply to the whole result.
/// </summary>
public sealed record RenameRules
{
    public string NameMask { get; init; } = "[N]";
    public string ExtMask { get; init; } = "[E]";
    public string Find { get; init; } = "";
    public string Replace { get; init; } = "";
    public bool UseRegex { get; init; }
    public bool MatchCase { get; init; }
    public RenameCase Case { get; init; }
    public int CounterStart { get; init; } = 1;
    public int CounterStep { get; init; } = 1;
    public int CounterDigits { get; init; } = 1;
}
