using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Controls;

namespace CaptainsDeck.App.Controls;

/// <summary>
/// A thin drag strip between two areas. It only shows the resize cursor; the owner handles the
/// pointer events and sizes the areas itself.
/// </summary>
public sealed class SplitterBar : Grid
{
    /// <param name="vertical">True for a vertical strip that is dragged sideways (a width), false for a
    /// horizontal one dragged up and down (a height).</param>
    public SplitterBar(bool vertical)
    {
        ProtectedCursor = InputSystemCursor.Create(vertical ? InputSystemCursorShape.SizeWestEast : InputSystemCursorShape.SizeNorthSouth);
    }
}
