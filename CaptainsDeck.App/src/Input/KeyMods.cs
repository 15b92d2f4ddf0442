namespace CaptainsDeck.App.Input;

/// <summary>Modifier-key state at the time of a hotkey press.</summary>
public readonly record struct KeyMods(bool Ctrl, bool Shift, bool Alt)
{
    /// <summary>
    /// True only when all three flags are false, as in default(KeyMods).
    /// </summary>
    public bool None => !Ctrl && !Shift && !Alt;
}
