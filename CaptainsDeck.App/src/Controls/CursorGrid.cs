using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace CaptainsDeck.App.Controls;

/// <summary>
/// Needed because the pane's column header needs to resize drag cursor, and <see cref="UIElement.ProtectedCursor" /> is protected.
/// </summary>
public sealed class CursorGrid : Grid
{
  /// <summary>
  /// Exposes the protected cursor; null restores the default cursor.
  /// </summary>
  public void SetCursor(InputSystemCursorShape? shape)
    => ProtectedCursor = shape is null ? null : InputSystemCursor.Create((InputSystemCursorShape)shape);
}
