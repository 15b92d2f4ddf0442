namespace CaptainsDeck.App;

/// <summary>
/// Which control draws a pane's file list: the app's own virtualising <see cref="Controls.DeckList"/>
/// or the WinUI ListView based <see cref="Controls.ListViewFileList"/>.
/// </summary>
public enum ListImpl
{
    Deck,
    ListView,
}
