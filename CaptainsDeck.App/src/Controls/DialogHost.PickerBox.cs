/*
 * Shows a modal picker: a text input, a fixed set of reusable row views and a hint line, with a
 * Completion task for the outcome. Each text change either resolves at once through the spec's
 * instant-pick callback or runs Query. Query ranks the spec's static items with the fuzzy matcher,
 * or calls an external source on a worker thread. SetItems swaps in the results and keeps the old
 * highlight when the text is unchanged, then Render paints the visible window starting at _top. A
 * 400 ms timer started in OnShown keeps re-querying and refreshing the hint while the spec asks
 * for it.
 */
using CaptainsDeck.App.Terminal;
using CaptainsDeck.App.Theming;
using CaptainsDeck.Core.Git;
using CaptainsDeck.Core.Search;
using CaptainsDeck.Core.Text;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System.Text.Json.Nodes;
using Windows.System;

namespace CaptainsDeck.App.Controls;

/// <summary>
/// Modal terminal-style dialogs: a flat box with a search input, a
/// highlighted single-select list and a hint line.
/// </summary>
public sealed partial class DialogHost : Grid
{
    // -- GIT PANEL ---------------------------------------------------------

    public sealed partial class GitPanelBox : BoxBase
    {
        /// <summary>
        /// Callbacks for the git panel; Stage, StageAll, Revert, Commit, Refresh and PullPush
        /// return the repository status after the operation, while Diff and Reveal return a plain
        /// Task.
        /// </summary>
        public sealed record Actions(
            Func<GitChange, bool, Task<GitRepoStatus>> Stage,
            Func<bool, Task<GitRepoStatus>> StageAll,
            Func<GitChange, Task> Diff,
            Func<GitChange, Task<GitRepoStatus>> Revert,
            Func<Task<GitRepoStatus>> Commit,
            Func<Task<GitRepoStatus>> Refresh,
            Func<GitChange, Task> Reveal,
            Func<bool, Task<GitRepoStatus>> PullPush);
    }
    
    // -- THE ONE PICKER ----------------------------------------------------

    public sealed partial class PickerBox : BoxBase
    {
        private readonly PickerSpec _spec;
        private readonly TextBox _input;
        private readonly TextBlock _hint;
        private readonly StackPanel _rows = new() { Spacing = 0 };
        /// <summary>
        /// One entry per on-screen row, created once from spec.Rows; items are painted into these
        /// rows by offset from _top, so the rows are recycled rather than built per item.
        /// </summary>
        private readonly List<(Border Box, TextBlock Label, TextBlock Detail, TextBlock Badge)> _rowViews = [];
        private IReadOnlyList<PickerItem> _items = [];
        /// <summary>
        /// Index of the item shown in the first row; _selected is an absolute index into _items,
        /// where -1 means nothing is highlighted.
        /// </summary>
        private int _top;
        private int _selected = -1;
        private CancellationTokenSource? _queryCts;
        /// <summary>
        /// Bumped on every Query; an async result is applied only if its captured number still
        /// equals this field, so a result from an older keystroke is dropped.
        /// </summary>
        private int _querySeq;
        private DispatcherTimer? _refreshTimer;
        /// <summary>
        /// Text of the last applied result set; SetItems compares against it to decide whether the
        /// highlight may be carried over.
        /// </summary>
        private string? _lastText;

        public TaskCompletionSource<PickerResult> Completion { get; } = new();

        public PickerBox(DialogHost host, PickerSpec spec, ThemeBrushes t)
            : base(host, spec.Title, [], 0, false, t, spec.Width, letterKeys: false)
        {
            _spec = spec;

            _input = new TextBox
            {
                Text = spec.InitialText,
                PlaceholderText = spec.Placeholder ?? "",
                FontFamily = t.IsRetro ? t.Font : new FontFamily("Segoe UI Variable Text"),
                FontSize = t.IsRetro ? t.FontSize : 14
            };
            if (t.IsRetro)
                StyleRetroInput(_input);
            // An instant pick resolves the dialog as the user types; otherwise
            // the list is re-queried.
            _input.TextChanged += (_, _) =>
            {
                // A non-null result ends the dialog with that result and skips the re-query.
                var instant = spec.InstantPick?.Invoke(_input.Text);
                if (instant is not null)
                {
                    FinishWith(instant);
                    return;
                }
                Query();
            };
            Body.Children.Add(_input);

            var rowHeight = t.IsRetro ? t.RowHeight : 30d;
            for (var i = 0; i < spec.Rows; i++)
            {
                var label = RowText(muted: false);
                var detail = RowText(muted: true);
                var badge = RowText(muted: true);
                
                detail.TextTrimming = TextTrimming.CharacterEllipsis;
                label.TextTrimming = TextTrimming.CharacterEllipsis;

                var grid = new Grid { ColumnSpacing = 12 };
                // The label column sizes to its content but is capped at 45% of the dialog width
                // (width 600 gives at most 270), so the star detail column takes the rest and the
                // badge sits at the right.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto), MaxWidth = spec.Width * 0.45 });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                Grid.SetColumn(detail, 1);
                Grid.SetColumn(badge, 2);
                grid.Children.Add(label);
                grid.Children.Add(detail);
                grid.Children.Add(badge);

                var box = new Border
                {
                    Child = grid,
                    Height = rowHeight,
                    Padding = new Thickness(8, 0, 8, 0),
                    CornerRadius = new CornerRadius(t.IsRetro ? 0 : 4)
                };
                // A for-loop variable is shared by every closure in the loop, so each row captures
                // its own copy of its row offset.
                var index = i;
                box.Tapped += (_, _) => { Select(_top + index); Finish(PickerAction.Pick); };
                // Hovering moves the highlight only when the row shows an item; rows past the end
                // of the list ignore the pointer.
                box.PointerEntered += (_, _) => { if (_top + index < _items.Count) { _selected = _top + index; Render(); } };
                _rowViews.Add((box, label, detail, badge));
                _rows.Children.Add(box);
            }
            Body.Children.Add(_rows);

            _hint = Text(spec.Hint ?? "", mute: true);
            _hint.FontSize = t.IsRetro ? t.FontSize : 12;
            Body.Children.Add(_hint);

            // Fills the list for the initial text before the dialog is shown.
            Query();
        }

        private TextBlock RowText(bool muted)
        {
            var text = Text("", muted);
            text.TextWrapping = TextWrapping.NoWrap;
            text.VerticalAlignment = VerticalAlignment.Center;
            return text;
        }

        private void StyleRetroInput(TextBox box)
        {
            // Each key covers the rest, focused and pointer-over states, so the retro input keeps
            // cyan with black text in every state.
            var cyan = new SolidColorBrush(C(0, 170, 170));
            var black = new SolidColorBrush(Colors.Black);
            foreach (var key in new[] { "TextControlBackground", "TextControlBackgroundFocused",
                "TextControlBackgroundPointerOver" })
                box.Resources[key] = cyan;
            foreach (var key in new[] { "TextControlForeground", "TextControlForegroundFocused",
                "TextControlForegroundPointerOver" })
                box.Resources[key] = black;
            foreach (var key in new[] { "TextControlBorderBrush", "TextControlBorderBrushFocused",
                "TextControlBorderBrushPointerOver" })
                box.Resources[key] = cyan;
            box.CornerRadius = new CornerRadius(0);
            box.Padding = new Thickness(4, 1, 4, 1);
            box.MinHeight = T.RowHeight + 4;
        }

        public override void OnShown()
        {
            // The Loaded handler repeats the focus call once the box is in the visual tree, in
            // case the immediate call below runs too early to take effect.
            _input.Loaded += (_, _) => FocusInput();
            FocusInput();
            // Keep re-querying every 400 ms while the spec reports more pending
            // results, and take one final pass once it stops.
            // `DynamicHint` re-reads the hint each tick, so the timer keeps
            // running for it even when no refresh is pending.
            if (_spec.KeepRefreshing is null && _spec.DynamicHint is null) return;
            if (_spec.DynamicHint is not null)
            {
                _hint.Text = _spec.DynamicHint();
                _hint.Visibility = Visibility.Visible;
            }
            _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            // Records that the final pass after refreshing stopped has already run.
            var last = false;
            _refreshTimer.Tick += (_, _) =>
            {
                // Stops the timer once the dialog has been resolved.
                if (Completion.Task.IsCompleted) { _refreshTimer.Stop(); return; }
                if (_spec.DynamicHint is not null)
                    _hint.Text = _spec.DynamicHint();
                // Trace: while KeepRefreshing returns true, every tick queries; on the first tick
                // where it returns false, one more query runs and last becomes true; later ticks
                // query no more, and without DynamicHint the timer stops right there.
                var open = _spec.KeepRefreshing?.Invoke() == true;
                if (open || !last)
                    Query();
                if (open) return;
                last = true;
                if (_spec.DynamicHint is null) _refreshTimer.Stop();
            };
            _refreshTimer.Start();
        }

        private void FocusInput()
        {
            _input.Focus(FocusState.Programmatic);
            // Puts the caret after the existing text.
            _input.SelectionStart = _input.Text.Length;
        }

        public bool SetText(string text)
        {
            _input.Text = text;
            _input.SelectionStart = text.Length;
            return true;
        }

        private void Query()
        {
            var text = _input.Text;
            // The sequence number is captured here so the worker's result can be checked against
            // later queries.
            var seq = ++_querySeq;
            if (_spec.Source is null)
            {
                // Items are matched on label plus detail, so typed text can hit words that appear
                // only in the detail.
                IReadOnlyList<PickerItem> items = FuzzyMatcher.Rank(_spec.Items,
                    text, i => i.Detail is null ? i.Label : $"{i.Label} {i.Detail}");
                SetItems(items, text);
                return;
            }
            // An external source may be slow: run it off the UI thread, cancel
            // the stale one, and ignore a result that lands after a newer
            // keystroke started.
            _queryCts?.Cancel();
            // Each query gets a fresh token source; the previous one is cancelled so its source
            // call can stop early.
            var cts = _queryCts = new CancellationTokenSource();
            // Captured on the UI thread so the worker can post its result back to it.
            var dq = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
            var source = _spec.Source;
            _ = Task.Run(() =>
            {
                IReadOnlyList<PickerItem> items;
                try { items = source(text, cts.Token); }
                catch (OperationCanceledException) { return; }
                catch (Exception ex) { items = [new PickerItem(ex.Message, null)]; }
                CaptainsDeck.App.Diagnostics.UiSafe.SafeEnqueue(dq, () =>
                {
                    // The sequence is compared on the UI thread, where _querySeq is written.
                    if (seq == _querySeq) SetItems(items, text);
                });
            });
        }

        private void SetItems(IReadOnlyList<PickerItem> items, string text)
        {
            // Keep the highlighted item across a re-query with the same text:
            // follow it to its new index rather than jumping to the top, which
            // would highlight the wrong entry and let an Enter launch it.
            var previous = text == _lastText && _selected > 0 && _selected < _items.Count
                ? _items[_selected] : null;
            var previousTop = _top;
            _lastText = text;
            _items = items;
            _top = 0;
            // Default highlight: none when the list is empty or PreferText says the typed text
            // should win, otherwise the first item.
            _selected = items.Count == 0 || _spec.PreferText?.Invoke(text) == true ? -1 : 0;
            if (previous is not null)
            {
                // Items are matched by Tag, or by Label when Tag is null, and the first match
                // wins.
                var kept = items.ToList().FindIndex(x => Equals(x.Tag ?? x.Label, previous.Tag ?? previous.Label));
                if (kept >= 0)
                {
                    _selected = kept;
                    // Keeps the old scroll offset unless the kept item would sit above it;
                    // previous top 5 and kept index 3 give a top of 3.
                    _top = Math.Min(previousTop, kept);
                }
            }
            Render();
        }

        private void Select(int i)
        {
            // With no items the highlight is cleared, whatever index was asked for.
            if (_items.Count == 0) { _selected = -1; Render(); return; }
            _selected = Math.Clamp(i, 0, _items.Count - 1);
            if (_selected < _top) _top = _selected;
            // Scrolls just enough to show the selection: with 8 rows, top 0 and selecting 10, top
            // becomes 3, so item 10 lands in the last row.
            if (_selected >= _top + _rowViews.Count) _top = _selected - _rowViews.Count + 1;
            Render();
        }

        private void Render()
        {
            SolidColorBrush selectedBg = T.IsRetro
                ? new SolidColorBrush(C(0, 170, 170))
                : T.ActiveTab;
            for (var i = 0; i < _rowViews.Count; i++)
            {
                var (box, label, detail, badge) = _rowViews[i];
                var index = _top + i;
                if (index >= _items.Count)
                {
                    // When the list is empty only the first row stays visible, and only if the
                    // spec gives EmptyText; every other unused row collapses.
                    box.Visibility = i == 0 && _items.Count == 0 && _spec.EmptyText is not null
                        ? Visibility.Visible : Visibility.Collapsed;
                    label.Text = i == 0 ? (_spec.EmptyText ?? "") : "";
                    detail.Text = "";
                    badge.Text = "";
                    box.Background = null;
                    continue;
                }
                var item = _items[index];
                box.Visibility = Visibility.Visible;
                label.Text = item.Label;
                detail.Text = item.Detail ?? "";
                badge.Text = item.Badge ?? "";
                var selected = index == _selected;
                box.Background = selected ? selectedBg : null;
                
                // Text on the highlighted row contrasts with its background: black on retro cyan,
                // white on the active-tab brush.
                Brush fg = selected ? new SolidColorBrush(T.IsRetro ? Colors.Black : Colors.White) : Fg;
                label.Foreground = fg;
                detail.Foreground = selected ? fg : Muted;
                badge.Foreground = selected ? fg : Muted;
            }
            // The hint line was built from Hint ?? "", so it is hidden when the spec supplies
            // neither a fixed nor a dynamic hint.
            if (_spec.Hint is null && _spec.DynamicHint is null)
                _hint.Visibility = Visibility.Collapsed;
        }
    }
}
