/*
 * Two dialog boxes nested in DialogHost. FormBox lays out one grid row per field spec, reads the
 * trimmed text and check-box values back into a dictionary, runs the spec's optional validator,
 * and completes its TaskCompletionSource with that dictionary on save or null on cancel.
 * GitPanelBox flattens a GitRepoStatus into a line list of staged and unstaged changes under two
 * headers, and renders a scrolling window of that list around the selected line. Its keys and
 * buttons call the Actions delegates through Run, whose _working flag drops overlapping requests.
 * Any new status returned through Apply is swapped in and rebuilds the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.System;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using CaptainsDeck.App.Input;
using CaptainsDeck.App.Theming;
using CaptainsDeck.Core.Git;

namespace CaptainsDeck.App.Controls;

public sealed partial class DialogHost : Grid
{
    // --- File op ------------------------------------------------------------------

    public sealed partial class ProgressBox : BoxBase
    {
        // Steps: 0, 1 MB, 5 MB, 10 MB, 25 MB, 50 MB, 100 MB.
        public static readonly long[] Limits = { 0, 1<<20, 5<<20, 10<<20, 25<<20, 50<<20, 100<<20 };
    }

    // --- Multi-field form -----------------------------------------------------

    // `message` sits below the title; each field is a label beside a one-line
    // TextBox (with an optional browse ("…") button at the end), or a check box.
    // Enter saves; Esc completes with a null result.
    public sealed class FormBox : BoxBase
    {
        /// <summary>
        /// Kept after construction because Describe walks the field specs and Activate calls the
        /// spec's Validate.
        /// </summary>
        readonly FormSpec _spec;
        /// <summary>
        /// Shows the validator's message under the grid; it stays collapsed until Validate returns
        /// a non-null string.
        /// </summary>
        readonly TextBlock _problem;
        /// <summary>
        /// Text boxes and check boxes are keyed by field key so that Values, SetField and Describe
        /// can find them; a later field with the same key replaces the earlier entry here.
        /// </summary>
        readonly Dictionary<string, TextBox> _texts = new();
        readonly Dictionary<string, CheckBox> _checks = new();
        /// <summary>
        /// Holds the values dictionary when the user saves and null when the user cancels; it
        /// completes at most once because Activate returns early once the task is done.
        /// </summary>
        public TaskCompletionSource<IReadOnlyDictionary<string, string>> Completion { get; } = new();

        public FormBox(DialogHost host, FormSpec spec, ThemeBrushes t)
            : base(host, spec.Title, new[] { spec.SaveLabel, "Cancel" }, 0, false, t, spec.Width)
        {
            _spec = spec;
            if (spec.Message is { } msg) Body.Children.Add(Text(msg));

            // Three columns: the label sizes to its content, the input takes the remaining width,
            // and the browse button sizes to its content.
            var grid = new Grid { ColumnSpacing = 10, RowSpacing = T.IsRetro ? 2 : 6 };
            grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            // The local Add reads this counter at the moment it is called, so each control lands
            // on whatever row is current at that point.
            int row = 0;
            foreach (var f in spec.Fields)
            {
                grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
                if (f.IsCheck)
                {
                    // A check box carries its own label, so it starts in column 1 and spans
                    // columns 1–2, leaving column 0 empty.
                    var chk = new CheckBox { Content = Text(f.Label), IsChecked = f.Checked, IsTabStop = true, MinHeight = 0 };
                    _checks[f.Key] = chk;
                    Add(chk, 1, 2);
                }
                else
                {
                    var label = Text(f.Label);
                    label.VerticalAlignment = VerticalAlignment.Center;
                    Add(label, 0);
                    var tb = new TextBox
                    {
                        Text = f.Value, PlaceholderText = f.Placeholder ?? "",
                        FontFamily = T.IsRetro ? T.Font : new FontFamily("Segoe UI Variable Text"),
                        FontSize = T.IsRetro ? T.FontSize : 14,
                    };
                    if (T.IsRetro) StyleRetro(tb);
                    _texts[f.Key] = tb;
                    // Without a browse button the text box spans two columns so it reaches the
                    // right edge; with one, column 2 is left for the button.
                    Add(tb, 1, f.Browse is null ? 2 : 1);
                    if (f.Browse is { } browse)
                    {
                        var browseGlyph = Text(T.IsRetro ? "[…]" : "…");
                        browseGlyph.TextWrapping = TextWrapping.NoWrap;
                        browseGlyph.HorizontalAlignment = HorizontalAlignment.Center;
                        var pick = new Border
                        {
                            Child = browseGlyph,
                            Padding = T.IsRetro ? new Microsoft.UI.Xaml.Thickness(1, 0, 1, 0) : new Microsoft.UI.Xaml.Thickness(12, 5, 12, 6),
                            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(T.IsRetro ? 0 : 4),
                            Background = T.IsRetro ? BoxBrush : IdleButton,
                            VerticalAlignment = VerticalAlignment.Center,
                        };
                        if (!T.IsRetro && !Light) browseGlyph.Foreground = new SolidColorBrush(Colors.White);
                        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(pick, f.Label + ": choose");
                        ToolTipService.SetToolTip(pick, "Choose…");
                        pick.Tapped += async (_, _) =>
                        {
                            // A null path means the picker was closed without a choice. A result
                            // that arrives after the form has already completed is also ignored,
                            // so a closed form's box is not edited.
                            var path = await browse();
                            if (path is not null && !Completion.Task.IsCompleted)
                            {
                                // Focusing the box and setting SelectionStart to the path length
                                // puts the caret after the chosen path.
                                tb.Text = path; tb.Focus(FocusState.Programmatic); tb.SelectionStart = path.Length;
                            }
                        };
                        Add(pick, 2);
                    }
                }
                // Trace for a field on row 0 that has a note: r is 0, and row becomes 1, so the
                // note is placed on row 1. The next line then sets row to 2 for the next field.
                // Without a note, row simply stays at 1.
                int r = row++;   // the field's own row; a note, if any, gets the next one
                if (f.Note is not null)
                {
                    grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
                    var noteText = Text(f.Note, true);
                    if (!T.IsRetro) noteText.FontSize = 12.5;   // caption-sized in the native skin
                    Add(noteText, 1, 2);
                    row = r + 2;
                }
            }
            Body.Children.Add(grid);
            _problem = Text("");
            // The red tone depends on the skin: a fixed one in retro, and a darker or lighter one
            // for the light or dark native theme.
            _problem.Foreground = new SolidColorBrush(T.IsRetro ? C(170, 0, 0) : Light ? C(176, 42, 30) : C(255, 107, 107));
            _problem.Visibility = Visibility.Collapsed;
            Body.Children.Add(_problem);

            // A local function that captures grid and row. It sets row, column and span before
            // adding the element, so callers pass only a column and an optional span.
            void Add(FrameworkElement e, int col, int span = 1)
            { Grid.SetRow(e, row); Grid.SetColumn(e, col); Grid.SetColumnSpan(e, span); grid.Children.Add(e); }
        }

        /// <summary>
        /// Sets the normal, focused and pointer-over variants of each brush key. Leaving any one of
        /// them out would let the theme colour return on focus or hover.
        /// </summary>
        void StyleRetro(TextBox tb)
        {
            // Template resources resolve on the element: override the TextBox's
            // theme brushes with a fixed cyan field and black text.
            var field = new SolidColorBrush(C(0, 170, 170));
            foreach (var key in new[] { "TextControlBackground", "TextControlBackgroundFocused", "TextControlBackgroundPointerOver" })
                tb.Resources[key] = field;
            foreach (var key in new[] { "TextControlForeground", "TextControlForegroundFocused", "TextControlForegroundPointerOver" })
                tb.Resources[key] = new SolidColorBrush(Colors.Black);
            foreach (var key in new[] { "TextControlBorderBrush", "TextControlBorderBrushFocused", "TextControlBorderBrushPointerOver" })
                tb.Resources[key] = field;
            tb.CornerRadius = new Microsoft.UI.Xaml.CornerRadius(0);
            tb.Padding = new Microsoft.UI.Xaml.Thickness(4, 1, 4, 1);
            // Makes the field slightly taller than a retro text row so the single-line text is not
            // clipped.
            tb.MinHeight = T.RowHeight + 4;
        }

        public override void OnShown()
        {
            // A form made only of check boxes gets no initial focus.
            if (_texts.Count == 0) return;
            var first = _texts.Values.First();
            // Focus and select once the TextBox is actually attached.
            first.Loaded += (_, _) => { first.Focus(FocusState.Programmatic); first.SelectAll(); };
            first.Focus(FocusState.Programmatic);   // best effort until the Loaded fires
            first.SelectAll();
        }

        Dictionary<string, string> Values()
        {
            var d = new Dictionary<string, string>();
            // Text values are trimmed, so a field holding only spaces reads as an empty string for
            // Validate and for the caller.
            foreach (var kv in _texts) d[kv.Key] = kv.Value.Text.Trim();
            // A check box maps to "on" when ticked and to an empty string otherwise; SetField uses
            // the same "on" convention.
            foreach (var kv in _checks) d[kv.Key] = kv.Value.IsChecked == true ? "on" : "";
            return d;
        }

        // Replace the value in a field after Show. Focus stays put.
        public bool SetField(string key, string value)
        {
            if (_texts.TryGetValue(key, out var tb)) { tb.Text = value; return true; }
            // Any value other than exactly "on" unchecks the box.
            if (_checks.TryGetValue(key, out var cb)) { cb.IsChecked = value == "on"; return true; }
            return false;
        }

        /// <summary>
        /// A one-line text summary of the form. Check boxes show "on" or "off" here, unlike the
        /// empty string returned by Values, and the problem line appears only while it is visible.
        /// </summary>
        public override string Describe() =>
            _spec.Title + " (form): " +
            string.Join(" | ", _spec.Fields.Select(f => f.Key + "=" + (f.IsCheck ? (_checks[f.Key].IsChecked == true ? "on" : "off") : _texts[f.Key].Text)))
            + (_problem.Visibility == Visibility.Visible ? " | problem: " + _problem.Text : "");

        protected override void Activate(int index)
        {
            if (Completion.Task.IsCompleted) return;
            // Any index other than the save button counts as cancel. The box is popped before the
            // task completes with null.
            if (index != 0) { Host.Pop(this); Completion.TrySetResult(null!); return; }
            var vals = Values();
            // A non-null string from Validate blocks the save and is shown as the problem. A null
            // string, or no validator at all, lets the values through.
            if (_spec.Validate?.Invoke(vals) is { } problem)
            {
                _problem.Text = problem; _problem.Visibility = Visibility.Visible;   // box stays up
                return;
            }
            Host.Pop(this); Completion.TrySetResult(vals);
        }

        /// <summary>
        /// Dismissing the box takes the Cancel path, so awaiting callers receive null.
        /// </summary>
        public override void Dismiss() => Activate(1);

        public override bool HandleKey(VirtualKey key, KeyMods mods)
        {
            if (key == VirtualKey.Escape) { Activate(1); return true; }
            // Enter saves even while a text box has focus, because HandleKey checks only the key.
            if (key == VirtualKey.Enter) { Activate(0); return true; }
            return false;
        }
    }

    // --- Git ----------------------------------------------------------------------
    public sealed partial class GitPanelBox : BoxBase
    {
        // The panel scrolls rather than growing: a 300-file changeset must not
        // produce a screen-sized overlay.
        const int VisibleRows = 16;

        /// <summary>
        /// Supplies every git operation; most of them return a fresh GitRepoStatus that Apply swaps
        /// in.
        /// </summary>
        readonly Actions _actions;
        readonly TextBlock _header;
        readonly StackPanel _rowsPanel = new() { Spacing = 0 };
        readonly TextBlock _help;
        // Flat line model: section headers are unselectable lines, and the paging
        // below walks the same list, headers included.
        readonly List<(GitChange? Change, bool Staged, string Text)> _lines = new();
        /// <summary>
        /// Replaced whenever Apply receives a non-null status, and then rebuilt into _lines.
        /// </summary>
        GitRepoStatus _status;
        /// <summary>
        /// Index into _lines of the highlighted change, or -1 when no line holds a change.
        /// </summary>
        int _sel;
        /// <summary>
        /// Index of the first line drawn; Render adjusts it so that _sel stays inside the window.
        /// </summary>
        int _top;
        /// <summary>
        /// True while an action runs. HandleKey swallows every key and Activate ignores buttons
        /// until it is cleared.
        /// </summary>
        bool _working;
        /// <summary>
        /// Completes without a value when the panel closes.
        /// </summary>
        public TaskCompletionSource Completion { get; } = new();

        public GitPanelBox(DialogHost host, Actions actions, GitRepoStatus status, ThemeBrushes t)
            : base(host, "Git", new[] { "Commit", "Pull", "Push", "Close" }, 3, false, t, 820)
        {
            _actions = actions;
            _status = status;
            _header = Text("");
            Body.Children.Add(_header);
            Body.Children.Add(_rowsPanel);
            _help = Text("Space stage / unstage · a stage all · u unstage all · d diff · r revert · c commit · p pull · Shift+P push · o show in pane · g refresh · Esc close", true);
            Body.Children.Add(_help);
            Build();
        }

        void Build()
        {
            _lines.Clear();
            // A file with both staged and unstaged edits appears under both headers. Conflicted
            // files are listed under Changes even when they have no unstaged flag.
            var staged = _status.Changes.Where(c => c.HasStaged).ToList();
            var unstaged = _status.Changes.Where(c => c.HasUnstaged || c.IsConflict).ToList();
            _lines.Add((null, true, $"Staged ({staged.Count})"));
            foreach (var c in staged)
                _lines.Add((c, true, Line(c, c.X)));
            _lines.Add((null, false, $"Changes ({unstaged.Count})"));
            foreach (var c in unstaged)
                _lines.Add((c, false, Line(c, c.IsUntracked ? '?' : c.Y)));
            _header.Text = System.IO.Path.GetFileName(_status.Root) + " · " + _status.Describe();
            // The selection is kept by index, not by file. After a rebuild it can therefore land
            // on a different change, and it falls back to the first change when the index is out
            // of range or lands on a header.
            if (_sel < 0 || _sel >= _lines.Count || _lines[_sel].Change is null) _sel = NextSelectable(0, 1);
            Render();
        }

        static string Line(GitChange c, char state)
        {
            // A conflict always shows '!'. Recognised status letters pass through unchanged, and
            // any other letter is replaced by the badge for the change's mark.
            char code = c.IsConflict ? '!' : state switch
            {
                'M' => 'M', 'A' => 'A', 'D' => 'D', 'R' => 'R', 'C' => 'C', '?' => '?', 'T' => 'T',
                _ => GitMarks.Badge(c.Mark),
            };
            // Renamed or copied entries append their old path after an arrow.
            var ren = c.OriginalPath is { Length: > 0 } o ? "   ← " + o : "";
            return $"  {code}  {c.Path}{ren}";
        }

        /// <summary>
        /// Walks from `from` in steps of dir and returns the first line that holds a change, or -1
        /// past either end. For example, a start of -2 (Up pressed from -1) makes the loop body
        /// never run.
        /// </summary>
        int NextSelectable(int from, int dir)
        {
            for (int i = from; i >= 0 && i < _lines.Count; i += dir)
                if (_lines[i].Change is not null) return i;
            return -1;
        }

        void Render()
        {
            if (_sel >= 0)
            {
                // Keeps one line above the selection in view, so the first change also shows its
                // header. For example, _sel 1 gives _top 0.
                if (_sel < _top + 1) _top = Math.Max(0, _sel - 1);
                if (_sel >= _top + VisibleRows) _top = _sel - VisibleRows + 1;
            }
            // Every row is recreated on each render, so handlers from earlier renders go away with
            // their Borders.
            _rowsPanel.Children.Clear();
            for (int i = _top; i < Math.Min(_lines.Count, _top + VisibleRows); i++)
            {
                var (change, _, line) = _lines[i];
                var tb = Text(line, change is null);   // header rows read as headings
                tb.TextWrapping = TextWrapping.NoWrap;              // ellipsises, not wraps: one
                tb.TextTrimming = TextTrimming.CharacterEllipsis;   // changed path must be one row
                if (change is null) tb.FontWeight = FontWeights.SemiBold;
                bool cur = i == _sel;
                var row = new Border
                {
                    Child = tb,
                    Padding = new Microsoft.UI.Xaml.Thickness(T.IsRetro ? 1 : 6, T.IsRetro ? 0 : 2, 6, T.IsRetro ? 0 : 2),
                    CornerRadius = new Microsoft.UI.Xaml.CornerRadius(T.IsRetro ? 0 : 3),
                };
                if (cur)
                {
                    row.Background = T.IsRetro ? new SolidColorBrush(C(0, 170, 170)) : T.CursorBar;
                    if (!T.IsRetro && !Light) tb.Foreground = new SolidColorBrush(Colors.White);
                }
                else if (change is not null && !T.IsRetro)
                {
                    // in the native skin, colour the row by its change mark
                    var b = T.GitBrush(change.Mark, true);
                    if (b is not null) tb.Foreground = b;
                }
                // A per-iteration copy, so each row's handlers refer to their own line and not to
                // the final loop value.
                int index = i;
                // Tapping a header line does nothing; only change lines can be selected.
                row.Tapped += (_, _) => { if (_lines[index].Change is not null) { _sel = index; Render(); } };
                // Double-tapping a change opens its diff through Run, without replacing the
                // status.
                row.DoubleTapped += (_, _) => { if (_lines[index].Change is { } ch) _ = Run(() => _actions.Diff(ch)); };
                _rowsPanel.Children.Add(row);
            }
            if (_lines.Count > VisibleRows)
                _rowsPanel.Children.Add(Text($"  … {_lines.Count - VisibleRows} more (↑↓ scroll)", true));
        }

        /// <summary>
        /// Returns at once if another action is running. The finally block clears the flag and
        /// re-enables the buttons even when work throws; the exception then flows into the task,
        /// which callers discard.
        /// </summary>
        async Task Run(Func<Task> work)
        {
            if (_working) return;
            _working = true;
            SetEnabled(false);
            try { await work(); } finally { _working = false; SetEnabled(true); }
        }

        async Task Apply(Func<Task<GitRepoStatus>> work)
        {
            await Run(async () =>
            {
                var updated = await work();
                // A null status leaves the current list untouched.
                if (updated is not null) { _status = updated; Build(); }
            });
        }

        public override string Describe() =>
            "Git: " + _header.Text + " | " +
            string.Join(" | ", _lines.Select((l, i) => (i == _sel ? ">" : "") + l.Text.Trim()));

        protected override void Activate(int index)
        {
            // Button presses during a running action are ignored, matching HandleKey.
            if (_working) return;
            switch (index)
            {
                case 0: _ = Apply(_actions.Commit); break;
                case 1: _ = PullPush(false); break;
                case 2: _ = PullPush(true); break;
                default: Close(); break;
            }
        }

        // The header row is the panel's status bar: it narrates what it is doing.
        Task PullPush(bool push)
        {
            // Build overwrites this text when the operation returns a new status.
            _header.Text = System.IO.Path.GetFileName(_status.Root) + " · " + (push ? "pushing" : "pulling") + "…";
            return Apply(() => _actions.PullPush(push));
        }

        public override void Dismiss() => Close();

        void Close()
        {
            // Close can be reached from Esc, the Close button, Dismiss and the o key; the guard
            // makes it pop only once.
            if (Completion.Task.IsCompleted) return;
            Host.Pop(this);
            Completion.TrySetResult();
        }

        public override bool HandleKey(VirtualKey key, KeyMods mods)
        {
            // While an action runs, every key is consumed, including Esc.
            if (_working) return true;
            // With no valid selection, default gives a null change, so the keys that need a change
            // fall through.
            var (change, staged, _) = _sel >= 0 && _sel < _lines.Count ? _lines[_sel] : default;
            switch (key)
            {
                case VirtualKey.Escape: Close(); return true;
                case VirtualKey.Down:
                    int dn = NextSelectable(_sel + 1, 1);
                    if (dn >= 0) { _sel = dn; Render(); }
                    return true;
                case VirtualKey.Up:
                    int up = NextSelectable(_sel - 1, -1);
                    if (up >= 0) { _sel = up; Render(); }
                    return true;
                case VirtualKey.Space:
                    // Toggles the line's own section: a staged line is unstaged and an unstaged
                    // line is staged.
                    if (change is not null) _ = Apply(() => _actions.Stage(change, !staged));
                    return true;
                case VirtualKey.A when mods.None: _ = Apply(() => _actions.StageAll(true)); return true;
                case VirtualKey.U when mods.None: _ = Apply(() => _actions.StageAll(false)); return true;
                // Falls through to the Enter case, so d and Enter both open the diff of the
                // selected change.
                case VirtualKey.D when mods.None && change is not null:
                case VirtualKey.Enter when change is not null:
                    _ = Run(() => _actions.Diff(change!));
                    return true;
                case VirtualKey.R when mods.None && change is not null:
                    _ = Apply(() => _actions.Revert(change!));
                    return true;
                case VirtualKey.C when mods.None: _ = Apply(_actions.Commit); return true;
                case VirtualKey.P when mods.None: _ = PullPush(false); return true;
                // Shift+P pushes only when Ctrl and Alt are both up; plain p pulls.
                case VirtualKey.P when mods.Shift && !mods.Ctrl && !mods.Alt: _ = PullPush(true); return true;
                case VirtualKey.G when mods.None: _ = Apply(_actions.Refresh); return true;
                case VirtualKey.F5: _ = Apply(_actions.Refresh); return true;
                // Close, then show the change in the pane.
                case VirtualKey.O when mods.None && change is not null:
                    // The panel is popped before Reveal runs, so the change is shown in the pane
                    // with the overlay already gone.
                    Close();
                    _actions.Reveal(change);
                    return true;
            }
            // Every other key is also reported as handled, so no key reaches whatever lies behind
            // the panel.
            return true;
        }
    }
}
