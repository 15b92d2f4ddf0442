/*
 * Keeps a stack of modal boxes layered over the window, drawn as children of this grid in stack
 * order so the last pushed sits on top. Each Show method builds a box, pushes it and returns that
 * box's completion task, which the box settles when it closes itself through Pop. Only the top box
 * stays enabled, and only it receives routed keys, typed text and field edits. When the stack
 * empties, the host collapses again. The nested batch rename box rebuilds its rename plan from the
 * form on every edit and completes with the rules on Enter, or null on cancel.
 */
using CaptainsDeck.Core.Rename;
using CaptainsDeck.Core.Search;
using CaptainsDeck.Core.Settings;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using CaptainsDeck.App.Input;
using CaptainsDeck.App.Theming;
using Windows.System;

namespace CaptainsDeck.App.Controls;

/// <summary>Hosts the dialog boxes as stacked layers over the window content.</summary>
public sealed partial class DialogHost : Grid
{
    /// <summary>
    /// Bottom-to-top order of open boxes; index 0 is the lowest, and the order matches the order of
    /// their roots in Children.
    /// </summary>
    private readonly List<BoxBase> _stack = [];
    private ThemeBrushes? _theme;

    public DialogHost()
    {
        // Stays collapsed until the first Push, so the dimming background only shows while a box
        // is open.
        Visibility = Visibility.Collapsed;
        Background = new SolidColorBrush(ColorHelper.FromArgb(112, 0, 0, 0));
    }

    public bool IsOpen => _stack.Count > 0;

    public void ApplyTheme(ThemeBrushes t)
    {
        _theme = t;
        // Retro themes drop the dimming overlay; others get black at alpha 112 of 255, a partial
        // dim of the content beneath.
        Background = new SolidColorBrush(t.IsRetro ? Colors.Transparent : ColorHelper.FromArgb(112, 0, 0, 0));
        RequestedTheme = t.BaseTheme;
    }

    public Task<DialogResult> ShowAsync(DialogSpec spec)
    {
        // Each new box is constructed with whatever theme ApplyTheme last stored, or null if it
        // was never called.
        var box = new DialogBox(this, spec, _theme);
        Push(box);
        return box.Completion.Task;
    }

    public Task<bool> ShowConnectAsync(ConnectFormSpec spec)
    {
        var box = new ConnectBox(this, spec, _theme);
        Push(box);
        return box.Completion.Task;
    }

    public ProgressBox ShowProgress(string title, string cancelLabel = "Cancel", bool allowBackground = false)
    {
        var box = new ProgressBox(this, title, cancelLabel, _theme, allowBackground);
        // With nothing open, the progress box is pushed like any dialog. Otherwise it goes to the
        // bottom of the stack and of the visual children, disabled, so the dialog already on top
        // keeps focus and input. It gets no OnShown call until it becomes the top again through
        // Pop.
        if (_stack.Count == 0)
            Push(box);
        else
        {
            _stack.Insert(0, box);
            Children.Insert(0, box.Root);
            box.SetEnabled(false);
        }
        return box;
    }

    private void Push(BoxBase box)
    {
        // Disables the current top before the new box covers it, so at most the newest box takes
        // input.
        if (_stack.Count > 0) _stack[^1].SetEnabled(false);
        _stack.Add(box);
        Children.Add(box.Root);
        Visibility = Visibility.Visible;
        box.OnShown();
    }

    internal void Pop(BoxBase box)
    {
        // Remembers whether the closing box was the top, because only then does a new box become
        // the top and need re-enabling and refocusing. Closing a lower box, such as a progress box
        // under a dialog, leaves the current top untouched.
        var top = _stack.Count > 0 && ReferenceEquals(_stack[^1], box);
        _stack.Remove(box);
        Children.Remove(box.Root);
        if (_stack.Count > 0)
        {
            if (top)
            {
                _stack[^1].SetEnabled(true);
                _stack[^1].OnShown();
            }
        }
        else
            Visibility = Visibility.Collapsed;
        // Raised on every Pop, including ones that leave other boxes open.
        Closed?.Invoke();
    }

    public event Action? Closed;

    /// <summary>Passes keys to the top dialog while one is open.</summary>
    public bool HandleKey(VirtualKey key, KeyMods mods) => _stack.Count > 0 && _stack[^1].HandleKey(key, mods);

    /// <summary>Type into the top dialog's main input field.</summary>
    public bool SetInputText(string text) => _stack.Count > 0 && (_stack[^1] switch
    {
        DialogBox d => d.SetInput(text),
        SettingsBox s => s.SetSearch(text),
        PickerBox p => p.SetText(text),
        _ => false,
    });

    /// <summary>Jump the Settings box to a page.</summary>
    public bool ShowSettingsPage(string which) =>
        _stack.Count > 0 && _stack[^1] is SettingsBox s && s.ShowPage(which);

    public Task<PickerResult> PickAsync(PickerSpec spec)
    {
        var box = new PickerBox(this, spec, _theme);
        Push(box);
        return box.Completion.Task;
    }

    /// <summary>Dismiss the top dialog.</summary>
    public void DismissTop()
    {
        if (_stack.Count > 0) _stack[^1].Dismiss();
    }

    /// <summary>Cancel every open dialog, top-down, without ever stopping an in-flight operation.</summary>
    public void CloseAll()
    {
        // Works on a reversed snapshot because Dismiss can call Pop and change _stack mid-loop.
        // Progress boxes are left on the stack, so the host may stay visible afterwards.
        foreach (var box in _stack.AsEnumerable().Reverse().ToList())
            if (box is not ProgressBox) box.Dismiss();
    }

    /// <summary>Set a named field of the top search, form, connect or batch rename dialog. False if none is open.</summary>
    public bool SetDialogField(string field, string value)
    {
        // Search and batch rename fields always report success, while form and connect boxes
        // report whether their own SetField accepted the name.
        if (_stack.Count > 0 && _stack[^1] is SearchBox sf) { sf.SetField(field, value); return true; }
        if (_stack.Count > 0 && _stack[^1] is FormBox fb) return fb.SetField(field, value);
        if (_stack.Count > 0 && _stack[^1] is ConnectBox cb) return cb.SetField(field, value);
        if (_stack.Count > 0 && _stack[^1] is BatchRenameBox br) { br.SetField(field, value); return true; }
        return false;
    }

    public string DescribeTop() => _stack.Count > 0 ? _stack[^1].Describe() : "no dialog";

    public Task<IReadOnlyDictionary<string, string>?> ShowFormAsync(FormSpec spec)
    {
        var box = new FormBox(this, spec, _theme);
        Push(box);
        return box.Completion.Task;
    }

    /// <summary>The batch rename dialog: names are masks ([N] name, [E] extension, [C] counter),
    /// find/replace is literal or a regex, and the preview is of the actual outcome. Enter renames.</summary>
    public Task<RenameRules?> ShowBatchRenameAsync(IReadOnlyList<RenameSource> items, Func<string, bool> exists)
    {
        var box = new BatchRenameBox(this, items, exists, _theme);
        Push(box);
        return box.Completion.Task;
    }

    public Action? ReleaseFocus { get; set; }

    public Task ShowGitPanelAsync(CaptainsDeck.App.Controls.DialogHost.GitPanelBox.Actions actions,
        CaptainsDeck.Core.Git.GitRepoStatus status)
    {
        var box = new DialogHost.GitPanelBox(this, actions, status, _theme);
        Push(box);
        return box.Completion.Task;
    }

    public Task ShowReportAsync(ReportSpec spec)
    {
        // Needs ApplyTheme to have run first, since _theme is dereferenced unconditionally. Retro
        // themes size by their own font; others assume 13.
        var font = _theme!.IsRetro ? _theme.FontSize : 13.0;
        double lineHeight = font * 1.45;
        int lines = spec.Text.Split('\n').Length;
        // The height fits the text but stays between 120 and a cap of the host height minus 260,
        // itself kept within 160 to 620. Example: 10 lines at size 13 give 10 × 18.85 + 40 =
        // 228.5; with ActualHeight 800 the cap is 540, so 228.5 is used. Empty text still counts
        // as one line.
        double wantH = Math.Clamp(lines * lineHeight + 40, 120, Math.Clamp(ActualHeight - 260, 160, 620));
        // The width is the host width minus 80, kept within 420 to 1000.
        var box = new ReportBox(this, spec, _theme, Math.Clamp(ActualWidth - 80, 420, 1000), wantH);
        Push(box);
        return box.Completion.Task;
    }

    public Task<bool> ShowSettingsAsync(SettingsSpec spec)
    {
        var box = new SettingsBox(this, spec, _theme);
        Push(box);
        return box.Completion.Task;
    }

    public Task<List<CaptainsDeck.Core.Compare.SyncAction>> ShowSyncPreviewAsync(string left, string right,
        IReadOnlyList<CaptainsDeck.Core.Compare.SyncAction> actions, IReadOnlyList<string> conflicts)
    {
        var box = new SyncPreviewBox(this, left, right, actions, conflicts, _theme);
        Push(box);
        return box.Completion.Task;
    }

    public sealed class BatchRenameBox : BoxBase
    {
        /// <summary>
        /// Only this many plan rows are drawn. The summary still counts every item.
        /// </summary>
        private const int PreviewRows = 12;
        private readonly IReadOnlyList<RenameSource> _items;
        private readonly Func<string, bool> _exists;
        private readonly TextBox _name;
        private readonly TextBox _ext;
        private readonly TextBox _find;
        private readonly TextBox _replace;
        private readonly TextBox _start;
        private readonly TextBox _step;
        private readonly TextBox _digits;
        private readonly CheckBox _regex;
        private readonly CheckBox _matchCase;
        private readonly Button _case;
        private RenameCase _caseValue;
        private readonly TextBlock _summary;
        private readonly StackPanel _preview = new();
        /// <summary>
        /// The last computed plan, replaced on each Update and also read by Describe.
        /// </summary>
        private IReadOnlyList<RenamePreview> _plan = Array.Empty<RenamePreview>();

        public TaskCompletionSource<RenameRules?> Completion { get; } = new();

        public BatchRenameBox(DialogHost host, IReadOnlyList<RenameSource> items, Func<string, bool> exists, ThemeBrushes? t)
            : base(host, $"Rename {items.Count} items", ["Rename", "Cancel"], 0, false, t, 900, false)
        {
            _items = items;
            _exists = exists;
            _name = Input("[N]");
            _ext = Input("[E]");
            _find = Input("");
            _replace = Input("");
            _start = Input("1");
            _step = Input("1");
            _digits = Input("1");
            _regex = new CheckBox { Content = Text("Regular expression", false), IsTabStop = true };
            _matchCase = new CheckBox { Content = Text("Match case", false), IsTabStop = true };
            _case = new Button { Content = "Case: unchanged", Padding = new Thickness(10, 4, 10, 4) };
            _case.Click += (_, _) =>
            {
                // Cycles the case setting through the four values 0 to 3, then rebuilds the
                // preview so it reflects the new case.
                _caseValue = (RenameCase)(((int)_caseValue + 1) % 4);
                _case.Content = "Case: " + _caseValue.ToString().ToLowerInvariant();
                Update();
            };

            var grid = new Grid { ColumnSpacing = 10, RowSpacing = 6 };
            // Even columns size to their labels and odd columns share the remaining width, giving
            // two label and input pairs per row.
            for (int c = 0; c < 4; c++)
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = c % 2 == 0 ? GridLength.Auto : new GridLength(1, GridUnitType.Star) });
            for (int r = 0; r < 4; r++)
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            void Place(FrameworkElement e, int row, int col, int span = 1)
            {
                Grid.SetRow(e, row);
                Grid.SetColumn(e, col);
                Grid.SetColumnSpan(e, span);
                grid.Children.Add(e);
            }

            Place(Label("Name"), 0, 0);
            Place(_name, 0, 1);
            Place(Label("Extension"), 0, 2);
            Place(_ext, 0, 3);
            Place(Label("Find"), 1, 0);
            Place(_find, 1, 1);
            Place(Label("Replace with"), 1, 2);
            Place(_replace, 1, 3);
            Place(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, Children = { _regex, _matchCase, _case } }, 2, 1, 3);
            var counter = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            counter.Children.Add(Label("Counter [C] from"));
            counter.Children.Add(Small(_start));
            counter.Children.Add(Label("step"));
            counter.Children.Add(Small(_step));
            counter.Children.Add(Label("digits"));
            counter.Children.Add(Small(_digits));
            // An empty label fills column 0 of the counter row, so the counter controls line up
            // with the inputs above.
            Place(Label(""), 3, 0);
            Place(counter, 3, 1, 3);

            Body.Children.Add(grid);
            Body.Children.Add(Text("Tokens: [N] name  [N1-3] characters 1–3  [N-3] last 3  [E] extension  [C] counter  [D] date  [T] time  [P] parent folder", true));
            Body.Children.Add(_preview);
            _summary = Text("", true);
            Body.Children.Add(_summary);

            // Handlers are attached only after the initial texts are set, so building the inputs
            // triggers no Update; the single explicit call below draws the first preview.
            foreach (var tb in new[] { _name, _ext, _find, _replace, _start, _step, _digits })
                tb.TextChanged += (_, _) => Update();
            _regex.Checked += (_, _) => Update();
            _regex.Unchecked += (_, _) => Update();
            _matchCase.Checked += (_, _) => Update();
            _matchCase.Unchecked += (_, _) => Update();
            Update();
        }

        private TextBox Input(string text)
        {
            var tb = new TextBox
            {
                Text = text,
                FontFamily = T.IsRetro ? T.Font : new FontFamily("Cascadia Mono, Consolas"),
                FontSize = T.IsRetro ? T.FontSize : 13,
            };
            // Retro themes override the text box's resource brushes for its normal, focused and
            // hover states and square its corners, so the box keeps fixed colours whatever its
            // state.
            if (T.IsRetro)
            {
                var background = new SolidColorBrush(C(0, 170, 170));
                foreach (var key in new[] { "TextControlBackground", "TextControlBackgroundFocused", "TextControlBackgroundPointerOver" })
                    tb.Resources[key] = background;
                foreach (var key in new[] { "TextControlForeground", "TextControlForegroundFocused", "TextControlForegroundPointerOver" })
                    tb.Resources[key] = new SolidColorBrush(Colors.Black);
                tb.CornerRadius = new CornerRadius(0);
            }
            return tb;
        }

        private static TextBox Small(TextBox tb)
        {
            tb.Width = 64;
            return tb;
        }

        private TextBlock Label(string s)
        {
            var label = Text(s, false);
            label.VerticalAlignment = VerticalAlignment.Center;
            return label;
        }

        /// <summary>
        /// Unparsable counter fields fall back to 1, and digits are clamped to 1 to 12: "20"
        /// becomes 12, "0" becomes 1, "x" becomes 1. Start and step are not range-limited.
        /// </summary>
        public RenameRules Rules() => new()
        {
            NameMask = _name.Text,
            ExtMask = _ext.Text,
            Find = _find.Text,
            Replace = _replace.Text,
            UseRegex = _regex.IsChecked == true,
            MatchCase = _matchCase.IsChecked == true,
            Case = _caseValue,
            CounterStart = int.TryParse(_start.Text, out var start) ? start : 1,
            CounterStep = int.TryParse(_step.Text, out var step) ? step : 1,
            CounterDigits = int.TryParse(_digits.Text, out var digits) ? Math.Clamp(digits, 1, 12) : 1,
        };

        private void Update()
        {
            // Recomputes the whole plan through BatchRenamer.Preview and redraws the preview rows
            // from scratch on every edit, so the rows always match the current rules.
            _plan = BatchRenamer.Preview(_items, Rules(), _exists);
            _preview.Children.Clear();
            foreach (var p in _plan.Take(PreviewRows))
            {
                var row = new Grid { ColumnSpacing = 12 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var oldName = Text(p.OldName, true);
                oldName.TextWrapping = TextWrapping.NoWrap;
                oldName.TextTrimming = TextTrimming.CharacterEllipsis;
                var arrow = Text("→", true);
                // A problem message replaces the new name and is coloured as a warning; names that
                // don't change are dimmed instead.
                var newName = Text(p.Problem ?? p.NewName, false);
                newName.TextWrapping = TextWrapping.NoWrap;
                newName.TextTrimming = TextTrimming.CharacterEllipsis;
                if (p.Problem != null)
                    newName.Foreground = new SolidColorBrush(T.IsRetro ? C(255, 255, 85) : C(255, 107, 107));
                else if (!p.Changes)
                    newName.Opacity = 0.6;
                Grid.SetColumn(arrow, 1);
                Grid.SetColumn(newName, 2);
                row.Children.Add(oldName);
                row.Children.Add(arrow);
                row.Children.Add(newName);
                _preview.Children.Add(row);
            }
            int renamed = _plan.Count(p => p.Changes);
            int blocked = _plan.Count(p => p.Problem != null);
            // Example: 30 items, 25 changing and 2 blocked, give "…and 18 more. 25 will be
            // renamed, 2 can't be (see above) and will be left alone. Enter renames, Esc cancels."
            _summary.Text = (_plan.Count > PreviewRows ? $"…and {_plan.Count - PreviewRows} more. " : "")
                + $"{renamed} will be renamed"
                + (blocked > 0 ? $", {blocked} can't be (see above) and will be left alone" : "")
                + ". Enter renames, Esc cancels.";
        }

        public override void OnShown()
        {
            // Focus is set now and again on Loaded, because a text box that isn't loaded yet may
            // not accept programmatic focus when first shown.
            _name.Loaded += (_, _) =>
            {
                _name.Focus(FocusState.Programmatic);
                _name.SelectAll();
            };
            _name.Focus(FocusState.Programmatic);
            _name.SelectAll();
        }

        /// <summary>
        /// A text snapshot for automation: the rules, up to eight plan entries with problems marked
        /// by "!", and the summary.
        /// </summary>
        public override string Describe() =>
            $"BatchRename: rules={Rules()} | "
            + string.Join(" | ", _plan.Take(8).Select(p => p.OldName + "→" + (p.Problem != null ? "!" + p.Problem : p.NewName)))
            + " | " + _summary.Text;

        public void SetField(string field, string value)
        {
            // Unknown field names are ignored. "regex" is checked only for the exact value "on".
            // "case" is parsed without regard to letter case, throws on names that aren't
            // RenameCase values, and shows the value as given.
            switch (field)
            {
                case "name": _name.Text = value; return;
                case "ext": _ext.Text = value; return;
                case "find": _find.Text = value; return;
                case "replace": _replace.Text = value; return;
                case "start": _start.Text = value; return;
                case "step": _step.Text = value; return;
                case "digits": _digits.Text = value; return;
                case "regex": _regex.IsChecked = value == "on"; return;
                case "case":
                    _caseValue = Enum.Parse<RenameCase>(value, true);
                    _case.Content = "Case: " + value;
                    // Unlike the text boxes, the case field raises no change event, so the preview
                    // is rebuilt explicitly.
                    Update();
                    break;
            }
        }

        protected override void Activate(int index)
        {
            // Leaves the stack before completing, so code awaiting the task resumes after the box
            // is gone. Index 0 is the Rename button and yields the current rules; any other index
            // yields null.
            Host.Pop(this);
            Completion.TrySetResult(index == 0 ? Rules() : null);
        }

        public override void Dismiss() => Activate(1);

        public override bool HandleKey(VirtualKey key, KeyMods mods)
        {
            // Escape cancels and Enter renames. Other keys return false, so the caller can still
            // handle them.
            if (key == VirtualKey.Escape) { Activate(1); return true; }
            if (key == VirtualKey.Enter) { Activate(0); return true; }
            return false;
        }
    }

    public sealed partial class ConnectBox : BoxBase
    {
        private readonly ConnectFormSpec _spec;
        private readonly ComboBox _saved;
        private readonly Border _delete;
        private readonly TextBlock _status;
        /// <summary>
        /// Cancellation source for connection work that may be in progress; null when nothing is
        /// running.
        /// </summary>
        private CancellationTokenSource? _running;
        private bool _filling;
    }
}
