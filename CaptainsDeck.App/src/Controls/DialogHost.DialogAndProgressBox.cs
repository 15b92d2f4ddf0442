/*
 * Builds the modal boxes that DialogHost stacks over the panel: the shared button row and key
 * routing in BoxBase, DialogBox for messages, and ProgressBox for transfers. Each button is
 * appended to Buttons and Hot in step, so a button's list index is also its hotkey slot and the
 * value handed to Activate. Each box's HandleKey override handles its own keys first and falls
 * back to BoxBase, which cycles the selection and consumes every other key. A DialogBox pops
 * itself and then completes its Completion task. A ProgressBox raises events instead, and it
 * follows the static TransferControl state from its constructor until Close.
 */
using Microsoft.UI;
using Microsoft.UI.Content;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using CaptainsDeck.App.Diagnostics;
using CaptainsDeck.App.Input;
using CaptainsDeck.App.Theming;
using CaptainsDeck.Core.IO;
using CaptainsDeck.Core.Models;
using Windows.Graphics;
using Windows.Foundation;
using Windows.System;

namespace CaptainsDeck.App.Controls;

/// <summary>
/// Modal presentations inside the panel window: a stack of <see cref="BoxBase"/> boxes
/// drawn over a scrim. The panel is one window and the dialog never gets its own.
/// </summary>
public sealed partial class DialogHost : Grid
{
    /// <summary>A modal box drawn over the scrim — <see cref="DialogBox"/> or <see cref="ProgressBox"/>.</summary>
    public abstract partial class BoxBase
    {
        private void AddButton(string label, int index)
        {
            // PickHot returns a negative index when no letter is marked; the '\0' entry still
            // keeps Hot aligned with Buttons, and no A–Z key can match it.
            var hotIndex = _letterKeys ? PickHot(label) : -1;
            Hot.Add(hotIndex < 0 ? '\0' : char.ToUpperInvariant(label[hotIndex]));
            var face = new TextBlock
            {
                FontFamily = T.IsRetro ? T.Font : new("Segoe UI Variable Text"),
                FontSize = T.IsRetro ? T.FontSize : 14,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            var chrome = new Border
            {
                Child = face,
                Padding = T.IsRetro ? new(2, 0, 2, 0) : new(18, 6, 18, 7),
                CornerRadius = new(T.IsRetro ? 0 : 4),
                MinWidth = T.IsRetro ? 0 : 88,
            };
            // The retro theme wraps the label in brackets; hotIndex lets SetLabel mark the hot
            // letter inside it.
            SetLabel(face, T.IsRetro ? "[ " : "", label, hotIndex, T.IsRetro ? " ]" : "");
            // A tap moves the selection and repaints before activating, so the highlight matches
            // the button that acted.
            chrome.Tapped += (_, _) => { Selected = index; RefreshButtons(); Activate(index); };
            // Hovering moves the selection, so a later Enter acts on the button last pointed at.
            chrome.PointerEntered += (_, _) => { Selected = index; RefreshButtons(); };
            Buttons.Add((chrome, face, label));
            _buttonsPanel.Children.Add(chrome);
        }

        /// <summary>
        /// Repaints every button from scratch, drawing only the one at Selected as hot; a Danger
        /// box swaps the colours in both themes.
        /// </summary>
        protected void RefreshButtons()
        {
            for (var i = 0; i < Buttons.Count; i++)
            {
                var (chrome, face, _) = Buttons[i];
                var hot = i == Selected;
                if (T.IsRetro)
                {
                    // In a Danger box the retro hot button gets a white fill, and its label
                    // switches colour so it stays readable on that fill.
                    chrome.Background = hot ? new SolidColorBrush(Danger ? Colors.White : C(0, 170, 170)) : BoxBrush;
                    face.Foreground = new SolidColorBrush(hot ? (Danger ? C(170, 0, 0) : Colors.Black)
                                                              : (Danger ? Colors.White : Colors.Black));
                }
                else
                {
                    chrome.Background = hot ? (Danger ? new SolidColorBrush(C(196, 43, 28))
                                                      : T.ActiveTab) : IdleButton;
                    // Labels are white on the hot button and on dark themes; only an idle button
                    // on a light theme uses the theme foreground.
                    face.Foreground = hot || !Light ? new SolidColorBrush(Colors.White) : Fg;
                }
            }
        }

        /// <summary>Dims the box while it is disabled.</summary>
        public virtual void SetEnabled(bool enabled) => Root.Opacity = enabled ? 1 : .85;

        /// <summary>Closes the box the way Escape does.</summary>
        public virtual void Dismiss() => HandleKey(VirtualKey.Escape, default);

        /// <summary>Called once the panel is full size, so measurement is meaningful.</summary>
        public virtual void OnShown() { }

        /// <summary>
        /// Returning true means the key is consumed. Left wraps backwards, e.g. with three buttons
        /// (0 - 1 + 3) % 3 = 2, and Tab or Right wraps forwards from the last button to 0.
        /// </summary>
        public virtual bool HandleKey(VirtualKey key, KeyMods mods)
        {
            switch (key)
            {
                case VirtualKey.Left:
                    Selected = (Selected - 1 + Buttons.Count) % Buttons.Count;
                    RefreshButtons();
                    return true;
                case VirtualKey.Tab or VirtualKey.Right:
                    Selected = (Selected + 1) % Buttons.Count;
                    RefreshButtons();
                    return true;
                case VirtualKey.Enter:
                    Activate(Selected);
                    return true;
                default:
                    // A modal holds the panel: nothing reaches the rows behind it.
                    return true;
            }
        }
    }

    /// <summary>An ordinary message box: text lines and buttons, the theme drawing it.</summary>
    public sealed class DialogBox : BoxBase
    {
        private readonly DialogSpec _spec;
        private readonly TextBox? _input;
        private readonly PasswordBox? _pwd;
        private readonly CheckBox? _check;
        private readonly char _checkHot;
        /// <summary>
        /// -1 means no history entry is shown yet, so the first Up lands on entry 0.
        /// </summary>
        private int _historyAt = -1;
        /// <summary>
        /// Completes once, with the chosen button index, the input text and the checkbox state.
        /// </summary>
        public TaskCompletionSource<DialogResult> Completion { get; } = new();

        /// <summary>
        /// Letter hotkeys are turned off when the box has an input line, because letters must reach
        /// the text.
        /// </summary>
        public DialogBox(DialogHost host, DialogSpec spec, ThemeBrushes t)
            : base(host, spec.Title, spec.Buttons, spec.DefaultButton, spec.Danger, t,
                   spec.Width, letterKeys: spec.Input == null)
        {
            _spec = spec;
            // Each message line is its own text element; a line indented by two spaces is passed
            // the mute flag.
            foreach (var line in spec.Message.Split('\n'))
                Body.Children.Add(Text(line, line.StartsWith("  ", StringComparison.Ordinal)));
            if (spec.Table is { Count: > 0 } table)
            {
                var grid = new Grid { ColumnSpacing = T.IsRetro ? 12 : 18, RowSpacing = 2,
                                      Margin = new(T.IsRetro ? 2 : 12, 0, 0, 0) };
                // Columns come from the longest row, and only the last column is star-sized. Rows
                // of 2 and 3 cells give 3 columns, with column 2 taking the spare width, and the
                // short row leaves its third cell empty.
                var cols = table.Max(r => r.Length);
                for (var c = 0; c < cols; c++)
                    grid.ColumnDefinitions.Add(new ColumnDefinition
                    {
                        Width = c == cols - 1 ? new GridLength(1, GridUnitType.Star)
                                              : GridLength.Auto
                    });
                for (var r = 0; r < table.Count; r++)
                {
                    grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    for (var c = 0; c < table[r].Length; c++)
                    {
                        // First-column cells get the mute flag; NoWrap keeps every cell on a
                        // single line.
                        var cell = Text(table[r][c], c == 0);
                        cell.TextWrapping = Microsoft.UI.Xaml.TextWrapping.NoWrap;
                        Grid.SetRow(cell, r);
                        Grid.SetColumn(cell, c);
                        grid.Children.Add(cell);
                    }
                }
                Body.Children.Add(grid);
            }
            if (spec.After is { } after)
                foreach (var line in after.Split('\n'))
                    Body.Children.Add(Text(line, line.StartsWith("  ", StringComparison.Ordinal)));

            // The live callback may report from another thread, so each update is marshalled
            // through the queue of the thread that built the box.
            if (spec.Live is { } live)
            {
                var line = Text("", mute: true);
                Body.Children.Add(line);
                var cancel = new CancellationTokenSource();
                var dq = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
                // Finishing Completion cancels the token, and each queued update checks it, so
                // updates that arrive after the box closes leave the line alone.
                Completion.Task.ContinueWith(_ => cancel.Cancel(), TaskScheduler.Default);
                spec.Live(text => dq.TryEnqueue(() => { if (!cancel.IsCancellationRequested) line.Text = text; }), cancel.Token);
            }
            // Password wins when both are set: the box then gets a PasswordBox and no TextBox, and
            // the rest of the class tests _pwd first.
            if (spec.Input != null && spec.Password)
            {
                _pwd = new PasswordBox
                {
                    Password        = spec.Input,
                    FontFamily      = t.IsRetro ? t.Font : new("Segoe UI Variable Text"),
                    FontSize        = t.IsRetro ? t.FontSize : 14,
                };
                // The retro look overrides the normal, focused and pointer-over brushes together,
                // so the box keeps its flat fill in every state.
                if (t.IsRetro)
                {
                    var fill = new SolidColorBrush(C(0, 170, 170));
                    foreach (var key in new[] { "TextControlBackground", "TextControlBackgroundFocused",
                                                "TextControlBackgroundPointerOver" })
                        _pwd.Resources[key] = fill;
                    foreach (var key in new[] { "TextControlForeground", "TextControlForegroundFocused",
                                                "TextControlForegroundPointerOver" })
                        _pwd.Resources[key] = new SolidColorBrush(Colors.Black);
                    _pwd.CornerRadius = new(0);
                    // Minimum height is one row plus 4, so the box is never shorter than a list
                    // row.
                    _pwd.MinHeight    = t.RowHeight + 4;
                }
                Body.Children.Add(_pwd);
            }
            else if (spec.Input != null)
            {
                _input = new TextBox
                {
                    Text       = spec.Input,
                    FontFamily = t.IsRetro ? t.Font : new("Segoe UI Variable Text"),
                    FontSize   = t.IsRetro ? t.FontSize : 14,
                };
                // The text box also overrides its border and selection brushes, which the password
                // box leaves at their defaults.
                if (t.IsRetro)
                {
                    var fill = new SolidColorBrush(C(0, 170, 170));
                    var ink = new SolidColorBrush(Colors.Black);
                    foreach (var key in new[] { "TextControlBackground", "TextControlBackgroundFocused",
                                                "TextControlBackgroundPointerOver" })
                        _input.Resources[key] = fill;
                    foreach (var key in new[] { "TextControlForeground", "TextControlForegroundFocused",
                                                "TextControlForegroundPointerOver" })
                        _input.Resources[key] = ink;
                    foreach (var key in new[] { "TextControlBorderBrush", "TextControlBorderBrushFocused",
                                                "TextControlBorderBrushPointerOver" })
                        _input.Resources[key] = fill;
                    _input.Resources["TextControlSelectionHighlightColor"]
                        = new SolidColorBrush(C(0, 0, 170));
                    _input.CornerRadius = new(0);
                    _input.Padding      = new(4, 1, 4, 1);
                    _input.MinHeight    = t.RowHeight + 4;
                }
                Body.Children.Add(_input);
            }
            // The checkbox gets a hot letter only on a box without input. Without one, _checkHot
            // stays '\0' and no letter key toggles it.
            if (spec.CheckBox != null)
            {
                var face = Text(spec.CheckBox, mute: false);
                if (spec.Input == null)
                {
                    var i = PickHot(spec.CheckBox, 'a');
                    if (i >= 0)
                    {
                        _checkHot = char.ToUpperInvariant(spec.CheckBox[i]);
                        Hot.Add(_checkHot);
                        SetLabel(face, "", spec.CheckBox, i);
                    }
                }
                // IsTabStop is off so Tab stays with the button cycle; the box is toggled through
                // HandleKey.
                _check = new CheckBox { Content = face, IsChecked = spec.Checked, IsTabStop = false };
                Body.Children.Add(_check);
            }
        }

        /// <summary>
        /// Focus is asked for now and again on Loaded, because the element may not be in the tree
        /// yet when the box is first shown.
        /// </summary>
        public override void OnShown()
        {
            if (_pwd is not null)
            {
                _pwd.Loaded += (_, _) => _pwd.Focus(FocusState.Programmatic);
                _pwd.Focus(FocusState.Programmatic);
                return;
            }
            if (_input is null) return;
            // Focus again once the box has loaded.
            _input.Loaded += (_, _) => FocusInput();
            FocusInput();
        }

        /// <summary>
        /// A non-negative InputSelectLength selects a prefix, clamped to the text length. With
        /// "report.txt" and a length of 6, "report" is selected and typing keeps the extension; a
        /// negative value selects everything.
        /// </summary>
        private void FocusInput()
        {
            if (_input is null) return;
            _input.Focus(FocusState.Programmatic);
            if (_spec.InputSelectLength >= 0)
                _input.Select(0, Math.Min(_spec.InputSelectLength, _input.Text.Length));
            else
                _input.SelectAll();
        }

        /// <summary>Replaces the input line (filled from a script).</summary>
        public bool SetInput(string text)
        {
            // Returns false only when the box has neither a password box nor an input line.
            if (_pwd is not null)  { _pwd.Password = text; return true; }
            if (_input is null)    return false;
            _input.Text = text;
            return true;
        }
        /// <summary>
        /// One-line text summary of the box: message lines joined by spaces, table rows by " / ",
        /// cells by ", ". A password is never shown, only "(password)".
        /// </summary>
        public override string Describe() => $"{_spec.Title}: {_spec.Message.Replace('\n', ' ')}"
            + (_spec.Table is { } tbl ? " | " + string.Join(" / ", tbl.Select(r => string.Join(", ", r))) : "")
            + (_spec.After is { } aft ? " | " + aft.Replace('\n', ' ') : "")
            + $" | input={(_pwd is not null ? "(password)" : _input?.Text ?? "-")} {(_check is not null ? " | check=" + (_check.IsChecked == true ? "on" : "off") : "")}"
            + $" | buttons=[{string.Join(", ", Buttons.Select(b => b.Text))}]"
            + $" selected={Buttons[Selected].Text}";

        /// <summary>
        /// Pops first, then completes. TrySetResult makes any later activation a no-op instead of
        /// throwing, and the result holds null text without input and false without a checkbox.
        /// </summary>
        protected override void Activate(int index)
        {
            Host.Pop(this);
            Completion.TrySetResult(new DialogResult(index, _pwd?.Password ?? _input?.Text, _check?.IsChecked == true));
        }

        public override bool HandleKey(VirtualKey key, KeyMods mods)
        {
            // Escape always means "Cancel", which is by convention the last button.
            if (key == VirtualKey.Escape)
            {
                // A negative CancelButton falls back to the last button, e.g. index 1 for OK,
                // Cancel.
                Activate(_spec.CancelButton >= 0 ? _spec.CancelButton : Buttons.Count - 1);
                return true;
            }
            // Enter in a text box submits the box rather than acting on the button row:
            // renaming `notes.ts` to `notes.txt` is one keystroke, not a trip
            // through the Tab key to reach OK.
            if (key == VirtualKey.Enter)
            {
                var submittable = _input is not null || _pwd is not null;
                // With an input, Enter uses DefaultButton whatever the selection; otherwise it
                // acts on the selected button.
                Activate(submittable ? _spec.DefaultButton : Selected);
                return true;
            }
            // Ctrl+Space toggles the checkbox, even while typing into the input.
            if (_check is not null && mods.Ctrl && !mods.Alt && key == VirtualKey.Space)
            {
                _check.IsChecked = !_check.IsChecked;
                return true;
            }
            // Up/Down step through the supplied history while typing into the input.
            if (_input is not null && _spec.History is { Count: > 0 } hist
                && (key == VirtualKey.Up || key == VirtualKey.Down) && mods.None)
            {
                // Up steps to older entries and Down to newer ones, clamped to the list. With 3
                // entries, Up four times gives 0, 1, 2, 2, and Down from 0 stays at 0. Arrows with
                // modifiers fall through to the text control.
                _historyAt = Math.Clamp(_historyAt + (key == VirtualKey.Up ? 1 : -1), 0, hist.Count - 1);
                _input.Text = hist[_historyAt];
                _input.SelectAll();
                return true;
            }
            // Returning false passes the key on to the focused input control.
            if (_input is not null || _pwd is not null)
                // Typing into it: letters are characters, not button shortcuts.
                return false;
            // Space toggles the checkbox without a modifier on a box without input.
            if (key == VirtualKey.Space && _check is not null)
            {
                _check.IsChecked = !_check.IsChecked;
                return true;
            }
            // Letter hotkeys: the marked letter of a label activates its button or
            // toggles the checkbox.
            if (key >= VirtualKey.A && key <= VirtualKey.Z && !mods.Ctrl)
            {
                // Maps the key to its uppercase letter, e.g. VirtualKey.C gives 'C', matching the
                // upper-cased entries in Hot.
                var c = (char)('A' + (key - VirtualKey.A));
                if (_check is not null && c == _checkHot)
                {
                    _check.IsChecked = !_check.IsChecked;
                    return true;
                }
                var i = Hot.IndexOf(c);
                // The bound check limits a match to button slots, so an entry stored past the
                // buttons is never activated as one.
                if (i >= 0 && i < Buttons.Count) { Activate(i); return true; }
            }
            // The base handler still cycles with arrows and Tab and consumes every other key.
            return base.HandleKey(key, mods);
        }
    }

    /// <summary>A modal progress box with a live readout, two bars and Pause / Cancel
    /// buttons.</summary>
    public sealed partial class ProgressBox : BoxBase
    {
        /// <summary>Raised when L steps the speed limit.</summary>
        public static event Action<long>? LimitStepped;

        /// <summary>
        /// Raised by the cancel button and Escape; the box stays on screen until the owner calls
        /// Close.
        /// </summary>
        public event Action? CancelRequested;
        public event Action? BackgroundRequested;

        /// <summary>
        /// The plain heading; the paused prefix is added only when the title is set.
        /// </summary>
        private string _title;
        private readonly TextBlock _line1, _line2, _stats;
        private readonly Rectangle _fileFill = new(), _totalFill = new();
        private readonly Grid _fileBar, _totalBar;
        /// <summary>
        /// Stats without the note, so OnTransferChanged can re-append a fresh note without
        /// duplicating it.
        /// </summary>
        private string _lastStats = "";
        private readonly bool _allowBackground;

        /// <summary>
        /// Default button index 1 is Background when allowed and the cancel button otherwise; 720
        /// is passed as the box width.
        /// </summary>
        public ProgressBox(DialogHost host, string title, string cancelLabel, ThemeBrushes t,
                           bool allowBackground = false)
            : base(host, title,
                   allowBackground ? ["Pause", "Background", cancelLabel] : ["Pause", cancelLabel],
                   1, false, t, 720, letterKeys: false)
        {
            // TransferControl.Changed is static, so it holds this box until Close unsubscribes.
            TransferControl.Changed += OnTransferChanged;
            _allowBackground = allowBackground;
            _title = title;
            // NoWrap with ellipsis trimming keeps each readout line on one row, however long its
            // text.
            _line1 = Text(""); _line1.TextWrapping = Microsoft.UI.Xaml.TextWrapping.NoWrap;
            _line1.TextTrimming = TextTrimming.CharacterEllipsis;
            _line2 = Text("", mute: true); _line2.TextWrapping = Microsoft.UI.Xaml.TextWrapping.NoWrap;
            _line2.TextTrimming = TextTrimming.CharacterEllipsis;
            _stats = Text("", mute: true);
            _fileBar = Bar(_fileFill);
            _totalBar = Bar(_totalFill);
            Body.Children.Add(_line1);
            Body.Children.Add(_line2);
            Body.Children.Add(_fileBar);
            Body.Children.Add(_totalBar);
            Body.Children.Add(_stats);
        }

        private Grid Bar(Rectangle fill)
        {
            // A grey track with the fill rectangle on top. The retro height is 0.7 of a row,
            // rounded, e.g. a 16-pixel row gives 11.
            var track = new Grid { Height = T.IsRetro ? Math.Round(T.RowHeight * 0.7) : 6,
                                   CornerRadius = new(T.IsRetro ? 0 : 3) };
            track.Children.Add(new Rectangle { Fill = new SolidColorBrush(
                T.IsRetro ? C(85, 85, 85) : C(58, 58, 58)) });
            fill.Fill = T.IsRetro ? new SolidColorBrush(C(0, 170, 170)) : T.ActiveTab;
            fill.HorizontalAlignment = HorizontalAlignment.Left;
            // The fill starts empty; SetFill later sets its width in pixels.
            fill.Width = 0;
            track.Children.Add(fill);
            return track;
        }

        /// <summary>Refreshes the pause button, the title and the note when the transfer
        /// is paused, resumed or limited.</summary>
        private void OnTransferChanged()
        {
            // Changed may fire off the UI thread, so the refresh goes through the box's own queue;
            // with no queue nothing is refreshed.
            var dq = Root.DispatcherQueue;
            if (dq is null) return;
            UiSafe.SafeEnqueue(dq, () =>
            {
                // Relabels the first button in place, re-adding the retro brackets by hand.
                Buttons[0].Face.Text = T.IsRetro
                    ? "[ " + (TransferControl.Paused ? "Resume" : "Pause") + " ]"
                    : TransferControl.Paused ? "Resume" : "Pause";
                SetTitle(TransferControl.Paused ? "Paused — " + _title : _title);
                _stats.Text = _lastStats + Note();
            });
        }

        /// <summary>Changes the title, keeping the paused mark.</summary>
        public void SetHeading(string heading)
        {
            // An unchanged heading returns early and skips resetting the title.
            if (heading == _title) return;
            _title = heading;
            SetTitle(TransferControl.Paused ? "Paused — " + _title : _title);
        }

        private static string Note()
        {
            // The paused note takes precedence over any speed limit.
            if (TransferControl.Paused) return "  ·  PAUSED (P resumes)";
            var limit = TransferControl.LimitBytesPerSecond;
            // A limit of zero or less means no limit and adds no note.
            return limit <= 0 ? "" : "  ·  limit " + Formatting.FormatSize(limit) + "/s (L changes)";
        }

        public void Update(string line1, string line2, double fileFraction, double totalFraction,
                           string stats, bool showFileBar = false)
        {
            _line1.Text = line1;
            _line2.Text = line2;
            _lastStats = stats;
            // The note is appended to the shown text only; _lastStats keeps the bare stats.
            stats += Note();
            _stats.Text = stats;
            // The file bar is collapsed unless the caller asks for it; the total bar is always
            // shown.
            _fileBar.Visibility = showFileBar ? Visibility.Visible : Visibility.Collapsed;
            SetFill(_fileBar, _fileFill, fileFraction);
            SetFill(_totalBar, _totalFill, totalFraction);
        }

        private static void SetFill(Grid bar, Rectangle fill, double f)
        {
            // The fraction is clamped to 0–1 and scaled by the track's width, e.g. 0.25 on a
            // 400-pixel track gives 100. Before layout ActualWidth is 0, so the fill stays empty.
            fill.Width = Math.Max(0, bar.ActualWidth * Math.Clamp(f, 0, 1));
        }

        public void Close()
        {
            // Unsubscribing before popping keeps a closed box from reacting to later transfer
            // changes.
            TransferControl.Changed -= OnTransferChanged;
            Host.Pop(this);
        }
        public override string Describe() => $"{_title} (progress): {_line1.Text} | {_stats.Text}";

        protected override void Activate(int index)
        {
            // Index 0 toggles pause and leaves the box open.
            if (index == 0)
            {
                TransferControl.Paused = !TransferControl.Paused;
                return;
            }
            // Index 1 is Background only when allowed; without it, index 1 falls through to
            // cancel.
            if (_allowBackground && index == 1)
            {
                BackgroundRequested?.Invoke();
                return;
            }
            CancelRequested?.Invoke();
        }

        public override bool HandleKey(VirtualKey key, KeyMods mods)
        {
            // P toggles pause whatever the selection, but only with no modifiers.
            if (key == VirtualKey.P && mods.None) { Activate(0); return true; }
            if (key == VirtualKey.L && mods.None)
            {
                // Steps to the next entry of Limits, wrapping after the last. A current value not
                // in the list gives -1, so the step lands on Limits[0].
                var i = Array.IndexOf(Limits, TransferControl.LimitBytesPerSecond);
                var next = Limits[(i + 1) % Limits.Length];
                TransferControl.LimitBytesPerSecond = next;
                LimitStepped?.Invoke(next);
                return true;
            }
            // Escape asks to cancel.
            if (key == VirtualKey.Escape)
            {
                // Escape raises cancel directly rather than through Activate; the box still waits
                // for Close.
                CancelRequested?.Invoke();
                return true;
            }
            // B asks to move the transfer to the background.
            if (key == VirtualKey.B && _allowBackground)
            {
                BackgroundRequested?.Invoke();
                return true;
            }
            if (key == VirtualKey.Enter)
            {
                Activate(Selected);
                return true;
            }
            // Tab and the arrows move between the buttons; every other key stops here.
            return key is not (VirtualKey.Tab or VirtualKey.Left or VirtualKey.Right)
                   || base.HandleKey(key, mods);
        }
    }
}
