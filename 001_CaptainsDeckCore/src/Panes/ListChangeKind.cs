namespace CaptainsDeck.Core.Panes;

using CaptainsDeck.Core.Models;

/// <summary>
/// Reset is the zero value, so default(ListChangeKind) means Reset.
/// </summary>
public enum ListChangeKind { Reset, Cursor, Selection, Items }
