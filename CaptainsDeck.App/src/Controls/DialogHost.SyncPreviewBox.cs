/*
 * Shows a modal preview of a two-way folder sync and completes with the actions the user leaves
 * checked, or null on cancel. Each Row wraps one file action with a checked flag; a filter key
 * makes Apply rebuild the visible subset, clamp the selection and call Render. Render redraws the
 * whole panel every time and first refreshes the header through Summary, which counts over all
 * rows. Key and tap handlers change the selection, scroll offset, filter or row flags and then
 * redraw. Finish pops the box and completes its task at most once, and ShowSearchAsync pushes a
 * search box and awaits its result the same way.
 */
using System.Runtime.InteropServices;
using CaptainsDeck.App.Input;
using CaptainsDeck.App.Theming;
using CaptainsDeck.Core.Compare;
using CaptainsDeck.Core.Search;
using CaptainsDeck.Plugins;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace CaptainsDeck.App.Controls;

public sealed partial class DialogHost
{
    /// <summary>
    /// Folder synchronization, as a modal preview rather than a suggestion. Both directions are computed
    /// up front; every path starts checked, and nothing moves until Synchronize is chosen. The preview
    /// lets you drop either side item by item before anything runs.
    /// </summary>
    public sealed partial class SyncPreviewBox : BoxBase
    {
        /// <summary>
        /// One file action plus its direction and checked state; every row starts checked.
        /// </summary>
        private sealed class Row(SyncAction action, string rel, bool toRight)
        {
            private string? _when;
            public SyncAction Action { get; } = action;
            public string Rel { get; } = rel;
            public bool ToRight { get; } = toRight;
            public bool On { get; set; } = true;
            /// <summary>
            /// True for the reasons "only left" and "only right", meaning the file exists on one
            /// side only; the New and Newer filters split rows on this.
            /// </summary>
            public bool IsNew => Action.Reason.StartsWith("only", StringComparison.Ordinal);
            /// <summary>
            /// Computed on first read and then cached, so only rows that are actually drawn pay for
            /// SafeTime.
            /// </summary>
            public string When => _when ??= SafeTime(Action.Source);
        }

        /// <summary>
        /// Indexed by (int)_filter in Summary, so the order must stay in step with the Filter enum.
        /// </summary>
        private static readonly string[] s_filterNames =
            ["all", "→ to the right", "← to the left", "new", "newer", "need a look"];

        // Each filter narrows the view to one question you'd ask before synchronizing. Toggling rows is
        // kept across filters; the set that actually runs is whatever is checked, whether or not it is
        // visible, so narrowing by direction or by age can't quietly drop decisions you made earlier.
        private enum Filter { All, ToRight, ToLeft, New, Newer, Conflicts }

        private void Apply()
        {
            // The Conflicts filter yields no rows, because Render lists the _conflicts strings for
            // it instead.
            IReadOnlyList<Row> shown = _filter switch
            {
                Filter.ToRight   => _rows.Where(r => r.ToRight).ToList(),
                Filter.ToLeft    => _rows.Where(r => !r.ToRight).ToList(),
                Filter.New       => _rows.Where(r => r.IsNew).ToList(),
                Filter.Newer     => _rows.Where(r => !r.IsNew).ToList(),
                Filter.Conflicts => [],
                _                => _rows
            };
            // Reuses the result when it is already a List, otherwise makes a copy.
            _shown = shown as List<Row> ?? shown.ToList();
            // Keeps the selection inside the new list: with 3 rows shown, a selection of 7 becomes
            // 2, and with none shown it becomes 0.
            _sel = Math.Clamp(_sel, 0, Math.Max(0, _shown.Count - 1));
            Render();
        }

        private void Summary()
        {
            // Counts every checked row, hidden or visible, so the header always describes what
            // would really run.
            var on = _rows.Where(r => r.On).ToList();
            long bytes = on.Sum(r => r.Action.Size);
            int right = on.Count(r => r.ToRight);
            int left = on.Count - right;
            // With 3 rows to the right and 2 to the left this gives "3 →, 2 ←"; with only 2 to the
            // left it gives "2 ←".
            var dir = (right > 0 ? $"{right:#,0} →" : "") +
                      (right > 0 && left > 0 ? ", " : "") +
                      (left > 0 ? $"{left:#,0} ←" : "");

            // The "(6)" names the key that selects the Conflicts filter.
            _header.Text = $"Copy {on.Count:#,0} of {_rows.Count:#,0} file{(_rows.Count == 1 ? "" : "s")} " +
                           $"({Core.Models.Formatting.FormatSize(bytes)}{(dir.Length > 0 ? "; " + dir : "")}). " +
                           "Nothing is deleted." +
                           (_conflicts.Count > 0 ? $"  {_conflicts.Count:#,0} need a look (6)." : "") +
                           $"  Showing: {s_filterNames[(int)_filter]}.";
        }

        private void Render()
        {
            Summary();
            _rowsPanel.Children.Clear();

            if (_filter == Filter.Conflicts)
            {
                if (_conflicts.Count == 0)
                    _rowsPanel.Children.Add(Text("  Nothing needs a look.", bold: true));
                // Conflict lines get no index, so they cannot be selected or toggled.
                foreach (var c in _conflicts.Take(VisibleRows))
                    _rowsPanel.Children.Add(Line("  !  " + c + "   (skipped: no safe winner)", sel: false, null));
                if (_conflicts.Count > VisibleRows)
                    _rowsPanel.Children.Add(Text($"  … {_conflicts.Count - VisibleRows:#,0} more", bold: true));
                return;
            }
            if (_shown.Count == 0)
            {
                _rowsPanel.Children.Add(Text("  Nothing here.", bold: true));
                return;
            }

            // Scrolls just enough to keep the selection in view: with a 10-row window, _top 0 and
            // selection 12, _top becomes 3.
            if (_sel < _top) _top = _sel; if (_sel >= _top + VisibleRows) _top = _sel - VisibleRows + 1;
            // Stops the window from scrolling past the end, so the last page stays full when there
            // are enough rows.
            _top = Math.Clamp(_top, 0, Math.Max(0, _shown.Count - VisibleRows));
            for (int i = _top; i < Math.Min(_shown.Count, _top + VisibleRows); i++)
            {
                var row = _shown[i];
                var left = $"{(row.On ? "[x]" : "[ ]")} {(row.ToRight ? "→" : "←")}  {row.Rel}";
                var meta = $"{Core.Models.Formatting.FormatSize(row.Action.Size),10}  {row.When,VisibleRows}  {Reason(row.Action.Reason),-18}";
                _rowsPanel.Children.Add(Line(left, sel: i == _sel, i, detail: meta, off: !row.On));
            }
            // The footer shows a 1-based range, such as "4–13 of 40".
            if (_shown.Count > VisibleRows)
                _rowsPanel.Children.Add(Text($"  {_top + 1:#,0}–{Math.Min(_shown.Count, _top + VisibleRows):#,0} of {_shown.Count:#,0} (↑↓ PgUp PgDn)",
                    bold: true));
        }

        /// <summary>
        /// Turns the known reason codes into readable phrases and passes any other code through
        /// unchanged.
        /// </summary>
        private static string Reason(string r) => r switch
        {
            "only left"  => "only on the left",
            "only right" => "only on the right",
            "left newer" => "newer on the left",
            "right newer"=> "newer on the right",
            _            => r
        };

        /// <summary>
        /// One row: its text on the left, an optional detail column on the right. Tapping selects
        /// the row, double-tapping toggles it.
        /// </summary>
        private FrameworkElement Line(string text, bool sel, int? index,
            string? detail = null, bool off = false)
        {
            var grid = new Grid();
            // The star column takes the remaining width, so long paths are trimmed with an
            // ellipsis while the auto-sized detail column keeps its full text.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var left = Text(text, off);
            left.TextWrapping = TextWrapping.NoWrap;
            left.TextTrimming = TextTrimming.CharacterEllipsis;
            grid.Children.Add(left);

            TextBlock? right = null;
            if (detail is not null)
            {
                right = Text(detail, bold: true);
                right.TextWrapping = TextWrapping.NoWrap;
                right.FontFamily = new FontFamily("Cascadia Mono, Consolas");
                right.Margin = new Thickness(12, 0, 0, 0);
                Grid.SetColumn(right, 1);
                grid.Children.Add(right);
            }

            // The retro theme uses tighter padding and square corners.
            var row = new Border { Child = grid,
                Padding = new Thickness(T.IsRetro ? 1 : 6, T.IsRetro ? 0 : 2, 6, T.IsRetro ? 0 : 2),
                CornerRadius = new CornerRadius(T.IsRetro ? 0 : 3) };
            if (sel)
            {
                row.Background = T.IsRetro ? new SolidColorBrush(C(0, 170, 170)) : T.CursorBar;
                // On the non-retro dark theme, the selected row's text is forced to white so it
                // stays readable on the cursor bar.
                if (!T.IsRetro && !Light)
                {
                    left.Foreground = new SolidColorBrush(global::Microsoft.UI.Colors.White);
                    if (right is not null) right.Foreground = left.Foreground;
                }
            }
            if (index is int i)
            {
                // A tap only moves the selection; a double tap also toggles that row, and Toggle
                // then moves to the next one.
                row.Tapped += (_, _) => { _sel = i; Render(); };
                row.DoubleTapped += (_, _) => { _sel = i; Toggle(); };
            }
            return row;
        }

        private void Toggle()
        {
            // Does nothing when no row is selected, or in the Conflicts view, where nothing can be
            // toggled.
            if (_sel < 0 || _sel >= _shown.Count || _filter == Filter.Conflicts) return;
            _shown[_sel].On = !_shown[_sel].On;
            // Moving down after each toggle lets repeated Space presses walk through the list; on
            // the last row the selection stays put.
            if (_sel < _shown.Count - 1) _sel++;
            Render();
        }

        private void SetAll(bool on)
        {
            // Only the visible rows change, so a filter followed by A or N checks or clears just
            // that subset.
            foreach (var r in _shown) r.On = on;
            Render();
        }

        /// <summary>Checked files, preceded by the folders that either hold no listed file or hold
        /// at least one checked one.</summary>
        private List<SyncAction> Chosen()
        {
            var files = _rows.Where(r => r.On).Select(r => r.Action).ToList();
            var targets = files.Select(f => f.Target).ToList();
            var folders = _folders.Where(d =>
            {
                // The trailing backslash keeps "a\b" from matching files under "a\bc".
                var prefix = d.Target.TrimEnd('\\') + '\\';
                // A folder is kept when no listed file lies under it, or when at least one checked
                // file does; it is dropped only when all of its files are unchecked.
                return !_rows.Any(r => r.Action.Target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    || targets.Any(t => t.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            });
            // Folders come before files in the returned list.
            return [.. folders, .. files];
        }

        /// <summary>
        /// Gives a one-line text form of the header and the visible window, with "&gt;" marking the
        /// selected row.
        /// </summary>
        public override string Describe() =>
            "Synchronize folders: " + _header.Text + " | " +
            string.Join(" | ", _shown.Skip(_top).Take(VisibleRows).Select((r, i) =>
                (i + _top == _sel ? ">" : "") + (r.On ? "[x] " : "[ ] ") + (r.ToRight ? "→ " : "← ") + r.Rel));

        /// <summary>
        /// Index 0 completes with the chosen actions; any other index completes with null, the same
        /// as cancelling.
        /// </summary>
        protected override void Activate(int index) => Finish(index == 0 ? Chosen() : null);

        public override void Dismiss() => Finish(null);

        private void Finish(List<SyncAction>? result)
        {
            // A second call returns at once, so the box is popped once and the result is set once.
            if (Completion.Task.IsCompleted) return;
            Host.Pop(this);
            Completion.TrySetResult(result);
        }

        public override bool HandleKey(VirtualKey key, KeyMods mods)
        {
            switch (key)
            {
                case VirtualKey.Escape: Finish(null); return true;
                case VirtualKey.Enter:  Activate(Selected); return true;
                case VirtualKey.Down: if (_sel < _shown.Count - 1) { _sel++; Render(); } return true;
                case VirtualKey.Up:   if (_sel > 0) { _sel--; Render(); } return true;
                // Jumps one window at a time, and Render then scrolls to follow the selection.
                case VirtualKey.PageDown: _sel = Math.Min(_shown.Count - 1, _sel + VisibleRows); Render(); return true;
                case VirtualKey.PageUp:   _sel = Math.Max(0, _sel - VisibleRows); Render(); return true;
                case VirtualKey.Home: _sel = 0; Render(); return true;
                case VirtualKey.End:  _sel = Math.Max(0, _shown.Count - 1); Render(); return true;
                case VirtualKey.Space:
                case VirtualKey.Insert: Toggle(); return true;
                case VirtualKey.A when mods.None: SetAll(true); return true;
                case VirtualKey.N when mods.None: SetAll(false); return true;
                // Digit keys 1 to 6 on either keyboard row pick a filter by their offset, so 3
                // selects ToLeft.
                case >= VirtualKey.Number1 and <= VirtualKey.Number6 when mods.None:
                case >= VirtualKey.NumberPad1 and <= VirtualKey.NumberPad6 when mods.None:
                    _filter = key is >= VirtualKey.Number1 and <= VirtualKey.Number6
                        ? (Filter)(key - VirtualKey.Number1)
                        : (Filter)(key - VirtualKey.NumberPad1);
                    // The selection and scroll reset because the old positions index the previous
                    // list.
                    _sel = 0; _top = 0; Apply();
                    return true;
            }
            // Keys not handled here fall through to the base box.
            return base.HandleKey(key, mods);
        }
    }

    /// <summary>
    /// Shows the search box and waits for its criteria, and for whether the search should run
    /// in the other pane.
    /// </summary>
    public async Task<(CaptainsDeck.Core.Search.SearchOptions? Criteria, bool ToOtherPane)> ShowSearchAsync(
        CaptainsDeck.Core.Search.SearchOptions? initial)
    {
        // Without initial criteria, the box starts from default search options.
        var box = new SearchBox(this, initial ?? new CaptainsDeck.Core.Search.SearchOptions(), _theme);
        Push(box);
        var criteria = await box.Completion.Task;
        // ToOtherPane is read only after the box has completed, so it holds the user's final
        // choice.
        return (criteria, box.ToOtherPane);
    }
}
