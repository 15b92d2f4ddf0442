namespace CaptainsDeck.App.Controls;

/// <summary>
/// How a picker closed: an entry chosen, cancelled, an entry to delete or rename, the extra key, or
/// the typed text taken as it is (Free, for pickers that accept text of their own).
/// </summary>
public enum PickerAction { Pick, Cancel, Delete, Rename, Extra, Free }
