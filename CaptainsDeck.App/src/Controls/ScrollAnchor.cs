namespace CaptainsDeck.App.Controls;

/// <summary>Where <see cref="IFileListView.ScrollCursorTo"/> puts the cursor row in the viewport.</summary>
public enum ScrollAnchor
{
    Top,
    Center,
    Bottom,
}
