namespace CaptainsDeck.App.Interop;

/// <summary>
/// An extra item for the context menu, optionally shown as a separator.
/// </summary>
public readonly record struct MenuExtra(int Id, string Text, bool Separator = false);

/// <summary>
/// What the user clicked: the extra item's id, the verb, and whether Shift was held.
/// </summary>
public readonly record struct MenuPick(int ExtraId, string Verb, bool ShiftDown);
