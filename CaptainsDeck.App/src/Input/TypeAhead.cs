using CaptainsDeck.App.Controls;

namespace CaptainsDeck.App.Input;

/// <summary>
/// Type-ahead search: typing letters moves the cursor to an entry that matches what was
/// typed. A small buffer that clears after a pause.
/// </summary>
public sealed class TypeAhead
{
    private string _buffer = "";
    private DateTime _last;

    /// <summary>
    /// The buffer counts only within 1500 ms of the last key. After a pause the next letter starts
    /// a new search.
    /// </summary>
    public bool IsActive => _buffer.Length > 0 && (DateTime.UtcNow - _last).TotalMilliseconds < 1500;

    public void Clear() => _buffer = "";

    public void Type(PaneView pane, char c)
    {
        var model = pane.Model;
        if (model is null) return;

        if (!IsActive) _buffer = "";
        _last = DateTime.UtcNow;

        // Typing the same single letter again moves on to the next match.
        int from;
        // Repeating a single letter, e.g. "d" then "D", searches past the cursor instead of
        // building "dd". The comparison ignores case.
        if (_buffer.Length == 1 && char.ToUpperInvariant(_buffer[0]) == char.ToUpperInvariant(c))
        {
            from = model.CursorIndex + 1;
        }
        else
        {
            _buffer += c;
            // Starts at the cursor itself, so the current entry stays put if it still matches the
            // longer text.
            from = model.CursorIndex;
        }

        int index = model.FindTypeAhead(_buffer, from);
        if (index >= 0) model.SetCursor(index, mark: false);
        pane.ShowSearchHint(_buffer, index >= 0);
    }

    public void Backspace(PaneView pane)
    {
        if (_buffer.Length == 0) return;
        _buffer = _buffer[..^1];
        _last = DateTime.UtcNow;
        if (_buffer.Length == 0)
        {
            pane.HideSearchHint();
            return;
        }
        var model = pane.Model;
        // Searches from the top, so the shorter text lands on the first match.
        int index = model?.FindTypeAhead(_buffer, 0) ?? -1;
        if (index >= 0) model!.SetCursor(index, mark: false);
        pane.ShowSearchHint(_buffer, index >= 0);
    }
}
