/*
 * Runs a welcome tour as a sequence of TeachingTips, keeping only one tip in TourHost at a time.
 * Start rebuilds the step list and shows step one; Next and Back move the index and call Show,
 * which swaps the old tip for a new one. End closes the tip, records that the tour was shown and
 * returns focus to the active pane's list. The _switching and _ending flags stop the tip's Closed
 * event from ending the tour while a tip is being swapped or already closing. HandleKey drives the
 * same methods from the keyboard while a tip is open.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;
using VK = Windows.System.VirtualKey;
using CaptainsDeck.App.Input;

namespace CaptainsDeck.App.Operations;

/// <summary>
/// A step-by-step welcome tour: a handful of TeachingTips pointing at the real parts of the window
/// (panes, sidebar, function keys), walked with Enter / arrows and dismissed with Escape.
/// Listed in the command list as "Guided tour".
/// </summary>
public sealed class TourController
{
    /// <summary>
    /// Target is a delegate called when the step is shown, so it reflects the layout at that
    /// moment; a null result centres the tip.
    /// </summary>
    private record Step(string Title, string Text, Func<FrameworkElement?> Target, TeachingTipPlacementMode Placement);

    private readonly MainWindow _window;
    private TeachingTip? _tip;
    /// <summary>
    /// _switching hides the Closed event raised when Show replaces a tip; _ending stops End
    /// re-entering itself through that same event.
    /// </summary>
    private bool _switching, _ending;
    private int _index;
    private List<Step> _steps = [];

    public TourController(MainWindow window) { _window = window; }

    /// <summary>
    /// False before Start and after End closes the tip, so HandleKey then lets keys through.
    /// </summary>
    public bool IsOpen => _tip is { IsOpen: true };
    public int Index => _index;

    /// <summary>
    /// At index 2 of 6 steps this yields "tour 3/6: Copy and move go across".
    /// </summary>
    public string Describe() => !IsOpen
        ? "tour closed"
        : $"tour {_index + 1}/{_steps.Count}: {_steps[_index].Title}";

    /// <summary>Begin the tour. Safe to call again to restart it.</summary>
    public void Start()
    {
        _window.Dialogs.CloseAll();
        _steps =
        [
            new("Welcome to Captain's Deck",
                "Two file lists side by side, driven from the keyboard. This short tour shows the main parts.\n"
                + "Enter or → next · ← back · Esc ends the tour.",
                () => null, TeachingTipPlacementMode.Center),
            new("Two panes",
                "Tab switches between them. Enter opens, Backspace goes up a folder, typing jumps to a name. "
                + "Insert or Space marks files.",
                () => _window.InactivePaneFor(false), TeachingTipPlacementMode.Right),
            new("Copy and move go across",
                "F5 copies and F6 moves the marked files from the active pane to the other one. F7 makes a folder, F8 deletes (to the Recycle Bin).",
                () => _window.InactivePaneFor(true), TeachingTipPlacementMode.Left),
            new("Places and drives",
                "Folders, drives, saved connections, bookmarks (Ctrl+Shift+D adds one, Ctrl+1…9 opens them) and the Recycle Bin. "
                + "Right-click here to choose what shows; Ctrl+Alt+S hides the sidebar.",
                () => _window.Sidebar.Visibility == Visibility.Visible ? _window.Sidebar : null, TeachingTipPlacementMode.Right),
            new("Function keys",
                "The bottom bar lists what F1–F10 do; click them too. F9 opens the menu, F3 views a file, F4 edits it.",
                () => _window.FunctionKeys, TeachingTipPlacementMode.Top),
            new("Everything else",
                "Ctrl+Shift+P finds any command by name, F1 lists all keys. Ctrl+K connects to servers (SFTP, FTP, WebDAV, S3, shares), "
                + "Ctrl+` opens the terminal and Ctrl+comma the settings.\nThe tour is in the command list as \"Guided tour\".",
                () => null, TeachingTipPlacementMode.Center),
        ];
        // Restarting mid-tour is safe because Show first removes any tip that is already up.
        _index = 0;
        Show();
    }

    private void Show()
    {
        if (_tip is not null)
        {
            // The flag is only set while the old tip closes, so its Closed handler does not end
            // the whole tour.
            _switching = true;
            _tip.IsOpen = false;
            _switching = false;
            _window.TourHost.Children.Remove(_tip);
        }
        var step = _steps[_index];
        var target = step.Target();
        var tip = new TeachingTip
        {
            Title = $"{step.Title}  ({_index + 1} of {_steps.Count})",
            Subtitle = step.Text,
            ActionButtonContent = _index == _steps.Count - 1 ? "Done" : "Next",
            CloseButtonContent = _index == _steps.Count - 1 ? null : "End tour",
            IsLightDismissEnabled = false,
            Target = target,
            PreferredPlacement = target is null ? TeachingTipPlacementMode.Center : step.Placement,
        };
        tip.RequestedTheme = _window.Themes.Current.BaseTheme;
        tip.ActionButtonClick += (_, _) => Next();
        tip.CloseButtonClick += (_, _) => End();
        // The ReferenceEquals check ignores a late Closed from a tip that Show has already
        // replaced.
        tip.Closed += (_, _) => { if (!_switching && ReferenceEquals(_tip, tip)) End(); };
        _window.TourHost.Children.Add(tip);
        _tip = tip;
        tip.IsOpen = true;
    }

    public void Next()
    {
        // With six steps, index 5 ends the tour instead of moving past the list.
        if (_index >= _steps.Count - 1)
        {
            End();
            return;
        }
        _index++;
        Show();
    }

    public void Back()
    {
        // Back on the first step does nothing.
        if (_index == 0)
            return;
        _index--;
        Show();
    }

    public void End()
    {
        // Closing the tip in EndCore raises Closed, which calls End again; this guard returns
        // early on that call.
        if (_ending) return;
        _ending = true;
        try { EndCore(); } finally { _ending = false; }
    }

    private void EndCore()
    {
        if (_tip is not null) _tip.IsOpen = false;
        // The tour counts as shown whether it was finished or cut short.
        _window.Settings.Current.TourShown = true;
        _window.Settings.SaveSoon();
        _window.ActivePane.List.FocusList();
    }

    /// <summary>Key handling while the tour is open. Returns true to consume the key.</summary>
    public bool HandleKey(VK key, KeyMods mods)
    {
        // When no tip is open the key goes on to normal handling.
        if (!IsOpen)
            return false;
        switch (key)
        {
            case VK.Escape:
                End();
                break;
            case VK.Enter or VK.Space or VK.Right or VK.PageDown:
                Next();
                break;
            case VK.Left or VK.PageUp or VK.Back:
                Back();
                break;
        }
        // Every key is consumed while the tour is open, including unlisted ones, so nothing
        // reaches the panes behind it.
        return true;
    }
}
