/*
 * Declares ListChangeKind with four values, of which Reset is the zero default.
 */
namespace CaptainsDeck.Core.Panes;

public enum ListChangeKind { Reset, Cursor, Selection, Items }
