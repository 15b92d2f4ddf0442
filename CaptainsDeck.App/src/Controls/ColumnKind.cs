namespace CaptainsDeck.App.Controls;

/// <summary>
/// The columns a file list can show. Settings store them by name (hidden columns, order, widths),
/// so a member keeps its name once released.
/// </summary>
public enum ColumnKind
{
    Icon,
    Name,
    BaseName,
    Extension,
    Size,
    Date,
    Time,
    Modified,
    Created,
    Attributes,
    Git,
    McSize,
    McTime,
}
