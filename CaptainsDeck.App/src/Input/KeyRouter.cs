/*
 * Turns each key press and its modifier state into an action on the main window, its active pane,
 * the pane's list model or the file operations. It returns true when the key is consumed and false
 * when the caller should let it through, as typing or default handling. Handle runs a fixed
 * cascade: preset stages first (total-commander, letter pass-through, vim verbs, emacs translation
 * that rewrites the key), then quick-search editing, Alt typing, chords and global shortcuts, then
 * file operations, and last cursor movement. Earlier branches shadow later ones for the same
 * combination. The router keeps chord state between calls, so it is stateful.
 */
using System;
using CaptainsDeck.App.Controls;
using CaptainsDeck.App.Operations;
using CaptainsDeck.Core.Sorting;
using Windows.System;

namespace CaptainsDeck.App.Input;

public sealed class KeyRouter {
    /// <summary>
    /// Every action goes through this window, usually to its current ActivePane. It is set once in
    /// the constructor.
    /// </summary>
    private readonly MainWindow _window;

    // Punctuation keys that VirtualKey has no names for.
    private const VirtualKey Backtick = (VirtualKey)192;
    private const VirtualKey Period = (VirtualKey)190;
    private const VirtualKey OemPlus = (VirtualKey)187;
    private const VirtualKey OemMinus = (VirtualKey)189;
    private const VirtualKey Comma = (VirtualKey)188;

    // Pending two-key chords: Vim's g g / z z / z t / z b, and Emacs' C-x.
    private char _prefix;
    /// <summary>
    /// Time at which _prefix was armed. The second key of a chord only counts if it arrives within
    /// 1200 ms of it.
    /// </summary>
    private DateTime _prefixTime;
    /// <summary>
    /// Start of the emacs C-x window, in UTC. The default value lies far in the past, so no prefix
    /// is pending until C-x sets it. Any non-modifier key resets it to default.
    /// </summary>
    private DateTime _ctrlX;

    /// <summary>
    /// The router starts on the "default" preset and creates its own TypeAhead, which lives as long
    /// as the router.
    /// </summary>
    public KeyRouter(MainWindow window) { _window = window; TypeAhead = new TypeAhead(); Preset = "default"; }

    public TypeAhead TypeAhead { get; }
    /// <summary>
    /// Compared by exact string against the names in Presets. An unknown name turns off every
    /// preset stage and leaves only the shared bindings.
    /// </summary>
    public string Preset { get; set; } // keymap preset name
    public bool IsTotalCommander => Preset == "total-commander";
    public bool IsExplorer => Preset == "explorer";
    public bool IsVim => Preset == "vim";

    /// <summary>
    /// Takes effect only while Preset is "default". It makes plain letters return false so they
    /// reach the quick search as text.
    /// </summary>
    public bool TypeToJump { get; set; }

    // Asks whether the user has switched off a built-in key combination.
    public Func<string, bool> IsSwitchedOff { get; set; }

    /// <summary>
    /// With no callback set, nothing counts as switched off. In this file only "Ctrl+F" and the
    /// four chord keys ("G G", "Z Z", "Z T", "Z B") are checked.
    /// </summary>
    private bool Off(string keys) => IsSwitchedOff?.Invoke(keys) ?? false;

    public bool IsEmacs => Preset == "emacs";

    // Maps an Emacs key onto the key this router already knows. A result
    // with VirtualKey.None means "let it through as typing".
    private (VirtualKey Key, KeyMods Mods)? TranslateEmacs(VirtualKey key, KeyMods m, out bool handled)
    {
        // Three outcomes: handled true means the key was fully used here. A value means Handle
        // continues with that key instead. Null with handled false means Handle continues with the
        // key as pressed.
        handled = false;
        var plain = new KeyMods(false, false, false);
        var ctrl = new KeyMods(true, false, false);

        // The C-x window lasts two seconds, the same time the hint stays visible.
        if ((DateTime.UtcNow - _ctrlX).TotalSeconds < 2)
        {
            // A bare modifier keeps the C-x prefix waiting.
            if (key is VirtualKey.Shift or VirtualKey.Control or VirtualKey.Menu)
            {
                // Pressing Ctrl again for a chord such as C-x C-f sends a bare Control press
                // first. Consuming it here keeps the prefix armed for the letter that follows.
                handled = true;
                return null;
            }
            // The prefix ends on the first real key, whether or not it forms a known chord.
            _ctrlX = default;
            (VirtualKey Key, KeyMods Mods)? chord = key switch {
                VirtualKey.F when m.Ctrl => (VirtualKey.G, ctrl),
                VirtualKey.B => (VirtualKey.B, new KeyMods(true, true, false)),
                VirtualKey.K => (VirtualKey.W, ctrl),
                VirtualKey.O => (VirtualKey.Tab, plain),
                VirtualKey.Number2 => (VirtualKey.T, ctrl),
                VirtualKey.H => (VirtualKey.A, ctrl),
                VirtualKey.C when m.Ctrl => (VirtualKey.F10, plain),
                _ => null,
            };
            // An unknown second key is swallowed (handled, no result) rather than falling through
            // to its ordinary meaning.
            handled = !chord.HasValue;
            return chord;
        }

        // Only Ctrl with no other modifier is translated. Ctrl+Shift and Ctrl+Alt combinations
        // reach Handle unchanged.
        if (m.Ctrl && !m.Alt && !m.Shift)
        {
            switch (key)
            {
                // These keep their ordinary Ctrl meaning.
                case VirtualKey.C:
                case VirtualKey.D:
                case VirtualKey.O:
                case VirtualKey.Q:
                case VirtualKey.R:
                case VirtualKey.T:
                case VirtualKey.U:
                    return null;
                case VirtualKey.X:
                    // Arms the C-x prefix and consumes the key. The next key is interpreted by the
                    // block above.
                    _ctrlX = DateTime.UtcNow;
                    handled = true;
                    _window.ActivePane.ShowHint("C-x-", true, TimeSpan.FromSeconds(2));
                    return null;
                // Movement keys map to the plain keys of the shared movement switch. C-f becomes
                // Enter and opens the item at the cursor. C-b becomes Back and goes to the parent
                // folder.
                case VirtualKey.N: return (VirtualKey.Down, plain);
                case VirtualKey.P: return (VirtualKey.Up, plain);
                case VirtualKey.F: return (VirtualKey.Enter, plain);
                case VirtualKey.B: return (VirtualKey.Back, plain);
                case VirtualKey.V: return (VirtualKey.PageDown, plain);
                case VirtualKey.A: return (VirtualKey.Home, plain);
                case VirtualKey.E: return (VirtualKey.End, plain);
                case VirtualKey.S:
                    // C-s opens the filter here directly, because plain Ctrl+S has no filter
                    // binding further down.
                    _window.ActivePane.ShowFilter(null);
                    handled = true;
                    return null;
                // C-g becomes Escape, which stops a running search, leaves visual mode or clears
                // the filter.
                case VirtualKey.G: return (VirtualKey.Escape, plain);
                // C-SPC becomes a plain Space, which toggles the mark at the cursor.
                case VirtualKey.Space: return (VirtualKey.Space, plain);
                // C-y becomes Ctrl+V (paste) and C-w becomes Ctrl+X (cut). This kill-ring style is
                // why W and Y are not in the pass-through list.
                case VirtualKey.Y: return (VirtualKey.V, ctrl);
                case VirtualKey.W: return (VirtualKey.X, ctrl);
            }
        }

        // Alt without Ctrl. Shift is allowed so that M-< and M-> can arrive as Alt+Shift+Comma and
        // Alt+Shift+Period.
        if (m.Alt && !m.Ctrl)
        {
            switch (key)
            {
                // M-v pages up and M-w becomes Ctrl+C (copy). None of these cases accept Shift.
                case VirtualKey.V when !m.Shift: return (VirtualKey.PageUp, plain);
                case VirtualKey.W when !m.Shift: return (VirtualKey.C, ctrl);
                case VirtualKey.X when !m.Shift: return (VirtualKey.P, new KeyMods(true, true, false));
                case Comma when m.Shift: return (VirtualKey.Home, plain);
                case Period when m.Shift: return (VirtualKey.End, plain);
            }
        }

        // Plain or Shift-only letters produce the VirtualKey.None marker, which makes Handle
        // return false so the letter is typed into the quick search.
        if (!m.Ctrl && !m.Alt && key >= VirtualKey.A && key <= VirtualKey.Z)
        {
            handled = false;
            return (VirtualKey.None, plain);
        }
        // Anything else goes on to Handle unchanged.
        return null;
    }

    // Total Commander's own keys; null means "not ours, go on".
    private bool? HandleTotalCommander(VirtualKey key, KeyMods m)
    {
        var pane = _window.ActivePane;
        // Plain letters, Shift allowed, are reported as not consumed. Handle returns this false at
        // once, so no later stage, including vim-style letters, ever sees them in this preset.
        if (!m.Ctrl && !m.Alt && key >= VirtualKey.A && key <= VirtualKey.Z)
            return false;
        // Space marks in place, passing false, where the shared Space binding further down passes
        // true.
        if (m.None && key == VirtualKey.Space && pane.Model != null)
        {
            pane.Model.ToggleMarkAtCursor(false);
            return true;
        }
        if (m.Ctrl && !m.Shift && !m.Alt)
        {
            switch (key)
            {
                case VirtualKey.D:
                    _window.Places.ShowBookmarksAsync();
                    return true;
                case VirtualKey.U:
                    _window.SwapPanesAsync();
                    return true;
                case VirtualKey.Left:
                    _window.OpenInPaneAsync(false);
                    return true;
                case VirtualKey.Right:
                    _window.OpenInPaneAsync(true);
                    return true;
                case VirtualKey.B:
                    _window.ToggleFlatViewAsync();
                    return true;
                // Ctrl+E, Ctrl+F and Ctrl+Y are consumed with no action. This keeps them from
                // reaching the shared scroll, filter and page bindings.
                case VirtualKey.E:
                case VirtualKey.F:
                case VirtualKey.Y:
                    return true;
            }
        }
        // Null tells Handle this preset has nothing to say and the cascade continues.
        return null;
    }

    /// <summary>
    /// Counts as text: letters, top-row digits, the numpad range from NumberPad0 through Divide,
    /// Space, and the punctuation key codes below. It is used only while the quick search is
    /// active, to return such keys as typing.
    /// </summary>
    public static bool IsTextKey(VirtualKey k) =>
        k is (>= VirtualKey.A and <= VirtualKey.Z)
            or (>= VirtualKey.Number0 and <= VirtualKey.Number9)
            or (>= VirtualKey.NumberPad0 and <= VirtualKey.Divide)
            or VirtualKey.Space
        // punctuation keys
        || (int)k is (>= 186 and <= 192) or (>= 219 and <= 223);

    /// <summary>
    /// Returns true when the key was consumed. The async actions are started but not awaited, so
    /// true only means the key was taken. The checks run top to bottom and the first match wins, so
    /// moving a binding can change which combination reaches it.
    /// </summary>
    public bool Handle(VirtualKey key, KeyMods m)
    {
        // While a quick search is running, this stage is skipped so that letters and Space go to
        // the search instead of marking.
        if (IsTotalCommander && !TypeAhead.IsActive)
        {
            var tc = HandleTotalCommander(key, m);
            if (tc.HasValue)
                return tc.Value;
        }

        // && binds tighter than ||: explorer always passes letters through, the default preset
        // only when TypeToJump is on.
        if (IsExplorer || TypeToJump && Preset == "default")
        {
            if (!m.Ctrl && !m.Alt && key >= VirtualKey.A && key <= VirtualKey.Z)
                return false;
        }

        // Alt+Up means parent folder only in explorer. Elsewhere it matches no binding, because
        // the Up case excludes Alt.
        if (IsExplorer && m.Alt && !m.Ctrl && !m.Shift && key == VirtualKey.Up)
        {
            _window.ActivePane.ActiveTab?.GoUpAsync();
            return true;
        }

        // Single-key verbs apply only without modifiers and outside a quick search. In other
        // presets a plain P, D or Y matches nothing and returns false.
        if (IsVim && m.None && !TypeAhead.IsActive)
        {
            switch (key)
            {
                case VirtualKey.P:
                    _window.Ops.PasteAsync();
                    return true;
                case VirtualKey.D:
                    _window.Ops.DeleteAsync(false);
                    return true;
                case VirtualKey.Y:
                    _window.Ops.CopyToClipboardAsync(false);
                    return true;
            }
        }

        // While a quick search is active, only Ctrl or Alt keys are translated. Plain letters,
        // Backspace and Escape then reach the quick-search editing below untouched.
        if (IsEmacs && (!TypeAhead.IsActive || m.Ctrl || m.Alt))
        {
            var translated = TranslateEmacs(key, m, out var handled);
            if (handled)
                return true;
            // A translated key replaces both key and m, so every later check sees the translated
            // combination, for example C-n as a plain Down.
            if (translated is { } t)
            {
                if (t.Key == VirtualKey.None)
                    return false;
                (key, m) = t;
            }
        }

        var pane = _window.ActivePane;
        var model = pane.Model;
        var list = pane.List;

        // Backspace and Escape edit the search, text keys are returned for typing, and other keys
        // such as arrows fall through with the search still active.
        if (TypeAhead.IsActive && !m.Ctrl && !m.Alt)
        {
            if (key == VirtualKey.Back)
            {
                TypeAhead.Backspace(pane);
                return true;
            }
            if (key == VirtualKey.Escape)
            {
                TypeAhead.Clear();
                pane.HideSearchHint();
                return true;
            }
            if (IsTextKey(key))
                return false;
        }

        // Alt+letter or Alt+digit types into the quick search; plain Alt+G is left for moving.
        bool altTypes = m.Alt && !m.Ctrl && (key != VirtualKey.G || m.Shift)
            && (key >= VirtualKey.A && key <= VirtualKey.Z || key >= VirtualKey.Number0 && key <= VirtualKey.Number9);
        if (altTypes)
        {
            // Digit key codes come before letter codes, so key <= Number9 picks digits: Number7
            // gives '7' and Q gives 'q'. Letters are always lowercase, even with Shift.
            char typed = key <= VirtualKey.Number9
                ? (char)('0' + (key - VirtualKey.Number0))
                : (char)('a' + (key - VirtualKey.A));
            TypeAhead.Type(pane, typed);
            return true;
        }

        if (key == VirtualKey.Divide && m.None)
        {
            pane.ShowFilter(null);
            return true;
        }
        // In the vim preset, or when switched off, Ctrl+F skips the filter and is caught later by
        // the page-down case.
        if (m.Ctrl && !m.Shift && !m.Alt && key == VirtualKey.F && !IsVim && !Off("Ctrl+F"))
        {
            pane.ShowFilter(null);
            return true;
        }
        if (m.Ctrl && m.Shift && !m.Alt && key == VirtualKey.F)
        {
            _window.Find.ShowAsync();
            return true;
        }

        // The prefix is cleared before matching, so a chord fires at most once. A late or modified
        // second key, or one that matches no chord, falls through to its normal binding: g then j
        // still moves down. A switched-off chord is consumed but does nothing.
        if (_prefix != '\0')
        {
            if ((DateTime.UtcNow - _prefixTime).TotalMilliseconds < 1200 && m.None)
            {
                var prefix = _prefix;
                _prefix = '\0';
                if (prefix == 'g' && key == VirtualKey.G)
                {
                    if (!Off("G G"))
                        model?.MoveToStart();
                    return true;
                }
                if (prefix == 'z' && key == VirtualKey.Z)
                {
                    if (!Off("Z Z"))
                        list.ScrollCursorTo(ScrollAnchor.Center);
                    return true;
                }
                if (prefix == 'z' && key == VirtualKey.T)
                {
                    if (!Off("Z T"))
                        list.ScrollCursorTo(ScrollAnchor.Top);
                    return true;
                }
                if (prefix == 'z' && key == VirtualKey.B)
                {
                    if (!Off("Z B"))
                        list.ScrollCursorTo(ScrollAnchor.Bottom);
                    return true;
                }
            }
        }
        // Every key that gets here disarms any pending chord, including one that has already
        // expired.
        _prefix = '\0';

        if (m.Ctrl && m.Alt && !m.Shift && key == VirtualKey.P)
        {
            _window.ToggleOverlay();
            return true;
        }
        if (m.Ctrl && m.Shift && !m.Alt && key == VirtualKey.D)
        {
            _window.Places.ToggleBookmark();
            return true;
        }
        if (m.Ctrl && m.Shift && !m.Alt && key == VirtualKey.B)
        {
            _window.Places.ShowBookmarksAsync();
            return true;
        }
        if (m.Ctrl && !m.Shift && !m.Alt && (key == VirtualKey.G || key == VirtualKey.L))
        {
            _window.Places.GoToAsync();
            return true;
        }
        if (m.Alt && !m.Ctrl && !m.Shift && (key == VirtualKey.F1 || key == VirtualKey.F2))
        {
            _window.Places.ShowDriveMenuAsync(key == VirtualKey.F2);
            return true;
        }
        if (m.Alt && !m.Ctrl && !m.Shift && key == VirtualKey.F7)
        {
            _window.Find.ShowAsync();
            return true;
        }
        if (m.Alt && !m.Ctrl && !m.Shift && key == VirtualKey.F5)
        {
            _window.Ops.PackAsync();
            return true;
        }
        // Two combinations share one action: Ctrl+Shift+E and Alt+F9.
        if (m.Ctrl && m.Shift && !m.Alt && key == VirtualKey.E || m.Alt && !m.Ctrl && !m.Shift && key == VirtualKey.F9)
        {
            _window.Ops.ExtractHereAsync();
            return true;
        }
        // The bookmark index is the digit itself: Ctrl+3 gives 3, so indexes run from 1 to 9.
        if (m.Ctrl && !m.Shift && !m.Alt && key >= VirtualKey.Number1 && key <= VirtualKey.Number9)
        {
            _window.Places.JumpToBookmarkAsync(key - VirtualKey.Number0);
            return true;
        }
        // DevKeys gates this and two other bindings, which are inert in normal runs.
        if (DevKeys && m.Ctrl && m.Alt && m.Shift && key == VirtualKey.L)
        {
            _window.ToggleListImpl();
            return true;
        }
        // View modes are numbered from zero: Ctrl+Alt+1 gives 0 and Ctrl+Alt+4 gives 3.
        if (m.Ctrl && m.Alt && !m.Shift && key >= VirtualKey.Number1 && key <= VirtualKey.Number4)
        {
            _window.SetViewMode(key - VirtualKey.Number1);
            return true;
        }
        // Shift is not checked, so Ctrl+Alt+Shift+T also cycles themes. This check also catches
        // Ctrl+Alt+T before the new-tab binding.
        if (m.Ctrl && m.Alt && key == VirtualKey.T)
        {
            _window.Themes.Next();
            return true;
        }
        if (DevKeys && m.Ctrl && m.Alt && m.Shift && key == VirtualKey.S)
        {
            pane.NavigateAsync("synthetic://100000");
            return true;
        }
        if (m.Ctrl && m.Alt && !m.Shift && key == VirtualKey.S)
        {
            _window.ToggleSidebar();
            return true;
        }
        if (m.Ctrl && m.Shift && !m.Alt && (key == VirtualKey.H || key == VirtualKey.S))
        {
            _window.FocusSidebar();
            return true;
        }
        // Zoom in accepts Shift, zoom out and reset do not. ZoomText(0) is the reset.
        if (m.Ctrl && !m.Alt && (key == VirtualKey.Add || key == OemPlus))
        {
            _window.ZoomText(10);
            return true;
        }
        if (m.Ctrl && !m.Alt && !m.Shift && (key == VirtualKey.Subtract || key == OemMinus))
        {
            _window.ZoomText(-10);
            return true;
        }
        if (m.Ctrl && !m.Alt && !m.Shift && (key == VirtualKey.Number0 || key == VirtualKey.NumberPad0))
        {
            _window.ZoomText(0);
            return true;
        }
        if (m.Ctrl && !m.Alt && !m.Shift && key == VirtualKey.Q)
        {
            _window.TogglePreview();
            return true;
        }
        if (DevKeys && m.Ctrl && m.Alt && key == VirtualKey.B)
        {
            _window.RunBenchAsync();
            return true;
        }
        if (m.Ctrl && m.Alt && key == VirtualKey.U)
        {
            _window.CheckForUpdatesAsync(TimeSpan.Zero, true);
            return true;
        }
        // Ctrl+Backtick focuses or toggles the terminal, and a plain Backtick toggles it.
        // Ctrl+Shift+Backtick is excluded here so it reaches the external terminal below.
        if (key == Backtick && !m.Shift && !m.Alt)
        {
            if (m.Ctrl)
                _window.FocusTerminalOrToggle();
            else
                _window.ToggleTerminal();
            return true;
        }
        if (key == Backtick && m.Ctrl && m.Shift && !m.Alt)
        {
            _window.OpenExternalTerminal();
            return true;
        }
        if (key == VirtualKey.F10 && m.None)
        {
            _window.RequestQuit();
            return true;
        }
        if (key == VirtualKey.F1 && m.None)
        {
            _window.Palette.ShowAsync("Help: keys and commands");
            return true;
        }
        // F9 opens the first menu. When OpenMenu(0) returns false, the command palette opens with
        // "Menu" instead.
        if (key == VirtualKey.F9 && m.None)
        {
            if (!_window.OpenMenu(0))
                _window.Palette.ShowAsync("Menu");
            return true;
        }
        if (m.Ctrl && m.Shift && !m.Alt && key == VirtualKey.P)
        {
            _window.Palette.ShowAsync("Commands");
            return true;
        }
        if (m.Ctrl && !m.Shift && !m.Alt && key == VirtualKey.P)
        {
            _window.QuickOpen.ShowAsync();
            return true;
        }
        if (m.Ctrl && !m.Shift && !m.Alt && key == VirtualKey.K)
        {
            _window.Servers.ShowAsync();
            return true;
        }
        if (m.Ctrl && m.Shift && !m.Alt && key == VirtualKey.G || m.Ctrl && m.Alt && !m.Shift && key == VirtualKey.G)
        {
            _window.GitPanel.ShowAsync();
            return true;
        }
        if (m.Ctrl && m.Shift && !m.Alt && key == VirtualKey.R)
        {
            _window.Ops.BatchRenameAsync();
            return true;
        }
        // A plain numpad Add selects by pattern. Ctrl+Add never gets here because zoom caught it
        // above.
        if (m.None && key == VirtualKey.Add || m.Ctrl && !m.Shift && !m.Alt && key == VirtualKey.M)
        {
            _window.Ops.SelectByPatternAsync(true);
            return true;
        }
        if (m.None && key == VirtualKey.Subtract || m.Ctrl && m.Shift && !m.Alt && key == VirtualKey.M)
        {
            _window.Ops.SelectByPatternAsync(false);
            return true;
        }
        if (m.Shift && !m.Ctrl && !m.Alt && key == VirtualKey.F5)
        {
            _window.Ops.TransferAsAsync(false);
            return true;
        }
        if (m.Ctrl && !m.Shift && !m.Alt && key == VirtualKey.Z)
        {
            _window.Ops.UndoAsync();
            return true;
        }
        if (m.Ctrl && m.Shift && !m.Alt && key == VirtualKey.N)
        {
            _window.Ops.MakeDirectoryAsync();
            return true;
        }
        if (m.Ctrl && m.Alt && !m.Shift && key == VirtualKey.N)
        {
            _window.Ops.NewFolderWithSelectionAsync();
            return true;
        }
        if (m.Ctrl && m.Alt && !m.Shift && key == VirtualKey.X)
        {
            _window.SwapPanesAsync();
            return true;
        }
        if (m.Ctrl && m.Alt && !m.Shift && key == VirtualKey.E)
        {
            _window.Ops.DuplicateAsync();
            return true;
        }
        if (m.Alt && !m.Ctrl && !m.Shift && key == OemPlus)
        {
            _window.SameFolderInOtherPaneAsync();
            return true;
        }
        if (m.Shift && !m.Ctrl && !m.Alt && key == VirtualKey.F2)
        {
            _window.Compare.MarkDifferences();
            return true;
        }
        if (m.Ctrl && m.Alt && !m.Shift && key == VirtualKey.C)
        {
            _window.CompareFilesAsync();
            return true;
        }
        if (m.Ctrl && m.Shift && !m.Alt && key == VirtualKey.Y)
        {
            _window.Compare.SynchronizeAsync();
            return true;
        }
        if (m.Ctrl && m.Alt && !m.Shift && key == VirtualKey.Y)
        {
            _window.ToggleSyncBrowsing();
            return true;
        }
        if (m.Ctrl && m.Alt && m.Shift && key == VirtualKey.Y)
        {
            _window.Compare.SyncletsAsync();
            return true;
        }
        if (m.Ctrl && m.Alt && !m.Shift && key == VirtualKey.D)
        {
            _window.Compare.DiskUsageAsync();
            return true;
        }
        if (m.Ctrl && m.Alt && !m.Shift && key == VirtualKey.F)
        {
            _window.ToggleFlatViewAsync();
            return true;
        }
        if (m.Ctrl && m.Alt && !m.Shift && key == VirtualKey.W)
        {
            _window.Workspaces.ShowAsync();
            return true;
        }
        if (m.Ctrl && m.Shift && !m.Alt && key == VirtualKey.L || m.Ctrl && m.Alt && !m.Shift && key == VirtualKey.L)
        {
            OperationLog.ShowAsync(_window);
            return true;
        }
        if (m.Ctrl && m.Shift && m.Alt && key == VirtualKey.P)
        {
            new ProcessViewer(_window).ShowAsync();
            return true;
        }
        if (m.Ctrl && m.Shift && !m.Alt && key == VirtualKey.K)
        {
            _window.Dropstack.AddSelection();
            return true;
        }
        if (m.Ctrl && m.Alt && !m.Shift && key == VirtualKey.K)
        {
            _window.Dropstack.ShowAsync();
            return true;
        }
        if (m.Alt && m.Shift && !m.Ctrl && key == VirtualKey.Enter)
        {
            _window.Compare.CalculateFolderSizesAsync();
            return true;
        }
        if (m.Alt && !m.Shift && !m.Ctrl && key == VirtualKey.Enter)
        {
            _window.Ops.ShowProperties();
            return true;
        }
        if (m.Ctrl && !m.Shift && !m.Alt && key == VirtualKey.Enter)
        {
            if (_window.ActivePane.ActiveTab?.Path.StartsWith("search://", StringComparison.Ordinal) ?? false)
            {
                _window.Find.SendResultsToOtherPaneAsync();
                return true;
            }
        }
        if (m.Ctrl && !m.Shift && !m.Alt && key == Comma)
        {
            _window.ShowSettingsAsync(null);
            return true;
        }
        // Shift+Tab also switches panes, since Shift is not checked.
        if (key == VirtualKey.Tab && !m.Ctrl && !m.Alt)
        {
            _window.SwitchPane();
            return true;
        }
        if (key == VirtualKey.Tab && m.Ctrl)
        {
            pane.CycleTab(m.Shift ? -1 : 1);
            return true;
        }
        // Opens the new tab on the current tab's path, or on null when the pane has no tab.
        // Ctrl+Alt+T and Ctrl+Alt+W were already taken above.
        if (m.Ctrl && !m.Shift && key == VirtualKey.T)
        {
            pane.NewTabAsync(pane.ActiveTab?.Path);
            return true;
        }
        if (m.Ctrl && !m.Shift && key == VirtualKey.W)
        {
            pane.CloseTab(null);
            return true;
        }

        // File operations on the function keys and the clipboard keys.
        switch (key)
        {
            case VirtualKey.F5 when m.None:
                _window.Ops.CopyOrMoveAsync(false);
                return true;
            case VirtualKey.F6 when m.None:
                _window.Ops.CopyOrMoveAsync(true);
                return true;
            case VirtualKey.F2 when m.None:
            case VirtualKey.F6 when m.Shift && !m.Ctrl:
                _window.Ops.RenameAsync();
                return true;
            case VirtualKey.F7 when m.None:
                _window.Ops.MakeDirectoryAsync();
                return true;
            case VirtualKey.F4 when m.None:
                _window.Ops.EditAsync();
                return true;
            case VirtualKey.F4 when m.Shift && !m.Ctrl && !m.Alt:
                _window.Ops.NewFileAsync();
                return true;
            case VirtualKey.F3 when m.None:
                _window.ViewAsync();
                return true;
            case VirtualKey.C when m.Ctrl && !m.Shift && !m.Alt:
                _window.Ops.CopyToClipboardAsync(false);
                return true;
            case VirtualKey.C when m.Ctrl && m.Shift && !m.Alt || m.Alt && m.Shift && !m.Ctrl:
                _window.Ops.CopyPathsAsync();
                return true;
            case VirtualKey.X when m.Ctrl && !m.Shift && !m.Alt:
                _window.Ops.CopyToClipboardAsync(true);
                return true;
            case VirtualKey.V when m.Ctrl && !m.Shift && !m.Alt:
                _window.Ops.PasteAsync();
                return true;
            case VirtualKey.F10 when m.Shift && !m.Ctrl && !m.Alt:
            case VirtualKey.Application when m.None:
                pane.RequestContextMenuAtCursor();
                return true;
            case VirtualKey.F8 when !m.Ctrl && !m.Alt:
            case VirtualKey.Delete when !m.Ctrl && !m.Alt:
                // Shift with F8 or Delete is passed on as DeleteAsync's flag.
                _window.Ops.DeleteAsync(m.Shift);
                return true;
        }

        // Every binding below needs a loaded list and an active tab. Without them the key goes
        // back unhandled.
        if (model == null || pane.ActiveTab == null)
            return false;

        var tab = pane.ActiveTab;
        // A page is one row fewer than the visible rows, with a minimum of one. Twenty visible
        // rows give a step of 19, and zero or one row gives 1.
        int page = Math.Max(1, list.VisibleRowCount - 1);
        // Horizontal movement happens only with no modifier or with Shift alone. Other Right and
        // Left combinations open the item or use history.
        bool moves = m.None || m.Shift && !m.Ctrl && !m.Alt;

        // Moving around the list, marking and sorting.
        switch (key)
        {
            // One row down in a grid means skipping Columns items. Shift is passed on to
            // MoveCursor.
            case VirtualKey.Down when !m.Ctrl && !m.Alt:
            case VirtualKey.J when m.None:
                model.MoveCursor(list.Columns, m.Shift);
                return true;
            case VirtualKey.Up when !m.Ctrl && !m.Alt:
            case VirtualKey.K when m.None:
                model.MoveCursor(-list.Columns, m.Shift);
                return true;
            case VirtualKey.Right:
                // The column jump is clamped to the last item. With Count 50, cursor 45 and
                // RowsPerColumn 10, the step is min(10, 4) = 4 and lands on 49.
                if (moves && list.RowsPerColumn > 0)
                {
                    model.MoveCursor(Math.Min(list.RowsPerColumn, model.Count - 1 - model.CursorIndex), m.Shift);
                    return true;
                }
                if (moves && list.Columns > 1)
                {
                    model.MoveCursor(1, m.Shift);
                    return true;
                }
                // With no room to move sideways, a plain Right opens the item and Alt+Right goes
                // forward in history.
                if (m.None)
                    return OpenAtCursor();
                if (m.Alt)
                {
                    tab.GoForwardAsync();
                    return true;
                }
                return false;
            case VirtualKey.Left:
                if (moves && list.RowsPerColumn > 0)
                {
                    // Clamped to the first item: from cursor 3 with RowsPerColumn 10 the step is
                    // -3, landing on 0.
                    model.MoveCursor(-Math.Min(list.RowsPerColumn, model.CursorIndex), m.Shift);
                    return true;
                }
                if (moves && list.Columns > 1)
                {
                    model.MoveCursor(-1, m.Shift);
                    return true;
                }
                if (m.None)
                {
                    tab.GoUpAsync();
                    return true;
                }
                if (m.Alt)
                {
                    tab.GoBackAsync();
                    return true;
                }
                return false;
            // Ctrl+F reaches here only when the filter binding above skipped it. Ctrl+D and Ctrl+U
            // page as well, except in the total-commander preset, which already used them.
            case VirtualKey.PageDown when !m.Ctrl:
            case VirtualKey.D when m.Ctrl && !m.Shift:
            case VirtualKey.F when m.Ctrl && !m.Shift:
                model.MoveCursor(page, m.Shift);
                return true;
            case VirtualKey.PageUp when !m.Ctrl:
            case VirtualKey.U when m.Ctrl && !m.Shift:
            case VirtualKey.B when m.Ctrl && !m.Shift:
                model.MoveCursor(-page, m.Shift);
                return true;
            case VirtualKey.Home when !m.Ctrl:
                model.MoveToStart();
                return true;
            case VirtualKey.End when !m.Ctrl:
                model.MoveToEnd();
                return true;
            // Shift+G goes to the end and Alt+G to the start. A plain g arms the gg chord. Any
            // other modifier returns false, and Ctrl+G was already taken by Places.GoToAsync.
            case VirtualKey.G:
                if (m.Shift && !m.Ctrl && !m.Alt)
                {
                    model.MoveToEnd();
                    return true;
                }
                if (m.Alt && !m.Ctrl)
                {
                    model.MoveToStart();
                    return true;
                }
                if (!m.None)
                    return false;
                _prefix = 'g';
                _prefixTime = DateTime.UtcNow;
                return true;
            case VirtualKey.Z when m.None:
                _prefix = 'z';
                _prefixTime = DateTime.UtcNow;
                return true;
            // Shift+H, Shift+M and Shift+L move to the top, middle and bottom visible rows. With
            // rows 10 to 29 visible, the middle is (10 + 29) / 2 = 19.
            case VirtualKey.H when m.Shift && !m.Ctrl:
                model.SetCursor(list.FirstVisibleIndex, false);
                return true;
            case VirtualKey.H when m.None:
            case VirtualKey.Back when m.None:
                tab.GoUpAsync();
                return true;
            case VirtualKey.M when m.Shift && !m.Ctrl:
                model.SetCursor((list.FirstVisibleIndex + list.LastVisibleIndex) / 2, false);
                return true;
            case VirtualKey.L when m.Shift && !m.Ctrl:
                model.SetCursor(list.LastVisibleIndex, false);
                return true;
            case VirtualKey.L when m.None:
            case VirtualKey.Enter when m.None:
                return OpenAtCursor();
            case VirtualKey.E when m.Ctrl && !m.Shift:
                list.ScrollLines(1);
                return true;
            case VirtualKey.Y when m.Ctrl && !m.Shift:
                list.ScrollLines(-1);
                return true;
            case VirtualKey.R when m.Ctrl && !m.Shift:
                tab.RefreshAsync();
                return true;
            case Period when m.Ctrl:
                _window.ToggleHiddenAsync();
                return true;
            case VirtualKey.Space when m.None:
            case VirtualKey.Insert when m.None:
                model.ToggleMarkAtCursor(true);
                return true;
            case VirtualKey.V when m.Shift && !m.Ctrl:
                model.ToggleVisualMode();
                return true;
            // Escape cancels in order: a running search on this tab first, then visual mode, then
            // the filter. It is consumed even when there is nothing to cancel.
            case VirtualKey.Escape:
                if (FindController.StopIfRunning(pane.ActiveTab?.Path))
                {
                    pane.ShowHint("Search stopped", true, null);
                    return true;
                }
                if (model.IsVisualMode)
                    model.ExitVisualMode();
                else if (model.IsFiltered)
                    pane.ClearFilter();
                return true;
            // Without a filter, N opens one. With a filter, it steps to the next row, or the
            // previous one with Shift.
            case VirtualKey.N when !m.Ctrl && !m.Alt:
                if (!model.IsFiltered)
                {
                    pane.ShowFilter(null);
                    return true;
                }
                // Step to the next (or, with Shift, previous) match, wrapping around past "..".
                int next = model.CursorIndex + (m.Shift ? -1 : 1);
                // Steps wrap around and skip a ".." entry at index 0. With 5 items and ".." first,
                // stepping forward from 4 lands on 1. Stepping back from 1 reaches 0, which is
                // "..", so the cursor wraps to 4. Without "..", stepping back from 0 lands on
                // Count - 1.
                if (next >= model.Count)
                    next = model.Count > 1 && model.ItemsArray[0].IsParentEntry ? 1 : 0;
                if (next < 0 || next == 0 && model.ItemsArray[0].IsParentEntry)
                    next = model.Count - 1;
                model.SetCursor(next, false);
                return true;
            case VirtualKey.A when m.Ctrl && !m.Shift:
                model.MarkAll();
                return true;
            case VirtualKey.A when m.Ctrl && m.Shift:
                model.ClearMarks();
                return true;
            // Numpad Multiply inverts the marks whatever modifiers are held.
            case VirtualKey.I when m.Ctrl && m.Alt:
            case VirtualKey.Multiply:
                model.InvertMarks();
                return true;
            // Ctrl with F3 to F6 hands the result of Sort.Toggle for that column to SetSortAsync.
            case VirtualKey.F3 when m.Ctrl:
                model.SetSortAsync(model.Sort.Toggle(SortColumn.Name));
                return true;
            case VirtualKey.F4 when m.Ctrl:
                model.SetSortAsync(model.Sort.Toggle(SortColumn.Extension));
                return true;
            case VirtualKey.F5 when m.Ctrl:
                model.SetSortAsync(model.Sort.Toggle(SortColumn.Modified));
                return true;
            case VirtualKey.F6 when m.Ctrl:
                model.SetSortAsync(model.Sort.Toggle(SortColumn.Size));
                return true;
            default:
                return false;
        }

        // A local function that reads the key, pane and model captured from Handle. Only Enter
        // retries a pane that has a problem. Right and L always open the item. It returns true
        // even when there is no item at the cursor.
        bool OpenAtCursor()
        {
            if (key == VirtualKey.Enter && pane.HasProblem)
            {
                pane.RequestRetry();
                return true;
            }
            var item = model.CursorItem;
            if (item != null)
                pane.OpenAsync(item);
            return true;
        }
    }

    // Developer-only keys, on when running under the agent or with CD_DEV=1.
    internal static readonly bool DevKeys =
        Environment.GetEnvironmentVariable("CD_AGENT_DIR") != null || Environment.GetEnvironmentVariable("CD_DEV") == "1";

    /// <summary>
    /// Each Name must match the strings that Preset is compared with above. Pick and About are
    /// display text only.
    /// </summary>
    public static readonly (string Name, string Pick, string About)[] Presets = new[] {
        ("default", "Captain's Deck (Vim + Norton)", "Arrow keys and Vim's h j k l both move; F2 to F8 rename, view, edit, copy, move, make a folder and delete, as in Norton and Total Commander."),
        ("explorer", "Windows (Explorer-style)", "Arrow keys only, no Vim letters: typing jumps to a file, as in Explorer. Alt+Up goes to the parent folder; Ctrl+C / Ctrl+X / Ctrl+V and the F-keys work as always."),
        ("vim", "Vim", "Everything in the Captain's Deck layout plus Vim verbs on single keys: y copies to the clipboard, p pastes, d deletes (to the Recycle Bin, after asking)."),
        ("total-commander", "Total Commander", "Letters start a quick search, Space marks in place, Ctrl+D bookmarks, Ctrl+U swaps the panes, Ctrl+Left / Right open the folder in that pane, Ctrl+B is the flat view. The Vim keys are off."),
        ("emacs", "Emacs", "C-n C-p C-f C-b move, C-v M-v page, M-< M-> ends, C-s filters, C-g cancels, C-SPC marks, C-y M-w C-w paste / copy / cut, M-x commands, C-x C-f / b / k / o / 2 / h. Letters start a quick search."),
    };
}
