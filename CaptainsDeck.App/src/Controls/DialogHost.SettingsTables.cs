/*
 * Builds and repaints the tables, value rows and button rows of a settings box. SetVisibleRows
 * creates a fixed pool of row views for each table. RenderTable maps the window of rows starting
 * at Top onto that pool, so scrolling only rewrites text and brushes and creates no controls.
 * Query fetches a table's rows through its Rows callback, using the filter text, and keeps the
 * highlight on the same row; Refresh does this for every table, re-reads each row's value, then
 * calls Paint. Paint recolours the page list and every stop from NavFocus and _stop, then rebuilds
 * the help line and settles text focus. FitTables resizes the table marked Fill to the free height
 * of the scroll view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CaptainsDeck.App.Diagnostics;
using CaptainsDeck.App.Theming;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace CaptainsDeck.App.Controls;

public sealed partial class DialogHost : Grid
{
    public sealed partial class SettingsBox : BoxBase
    {
        /// <summary>
        /// Overrides the box's text-control resources for the rest, focused and pointer-over
        /// states, so the box keeps one look in all three. The border uses the fill brush, so no
        /// separate outline shows. Corners are square and the box is four pixels taller than a row.
        /// </summary>
        private void StyleRetroInput(TextBox box)
        {
            var fill = new SolidColorBrush(C(0, 170, 170));
            var ink = new SolidColorBrush(Colors.Black);
            foreach (var key in new[] { "TextControlBackground", "TextControlBackgroundFocused", "TextControlBackgroundPointerOver" })
                box.Resources[key] = fill;
            foreach (var key in new[] { "TextControlForeground", "TextControlForegroundFocused", "TextControlForegroundPointerOver" })
                box.Resources[key] = ink;
            foreach (var key in new[] { "TextControlBorderBrush", "TextControlBorderBrushFocused", "TextControlBorderBrushPointerOver" })
                box.Resources[key] = fill;
            box.CornerRadius = new CornerRadius(0);
            box.Padding = new Thickness(4, 1, 4, 1);
            box.MinHeight = T.RowHeight + 4;
        }

        /// <summary>
        /// Builds the grid for one row. Column 0 is the check column and starts at width 0; then
        /// there is one column per table column. A column with Width &gt; 0 gets a fixed width,
        /// scaled by 1.15 when IsRetro is set, plus the gap. Otherwise it takes a star share of
        /// Star. For example, with IsRetro set, CharWidth 8 (so gap 16) and Width 100, the column
        /// is 131 wide. The cells come back in column order for RenderTable to fill.
        /// </summary>
        private Grid ColumnsGrid(SettingsTable t, out List<TextBlock> cells)
        {
            var gap = T.IsRetro ? T.CharWidth * 2 : 14.0;
            var g = new Grid();
            // The first column holds the row's check; its width is set when the table is drawn.
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0) });
            cells = new();
            for (var c = 0; c < t.Columns.Count; c++)
            {
                var col = t.Columns[c];
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = col.Width > 0
                    ? new GridLength((T.IsRetro ? col.Width * 1.15 : col.Width) + gap) : new GridLength(col.Star, GridUnitType.Star) });
                var cell = Text("");
                cell.TextWrapping = TextWrapping.NoWrap;
                cell.TextTrimming = TextTrimming.CharacterEllipsis;
                cell.VerticalAlignment = VerticalAlignment.Center;
                // Only the last cell has no right margin, so the gap sits between columns and not
                // after the last one.
                if (c < t.Columns.Count - 1) cell.Margin = new Thickness(0, 0, gap, 0);
                Grid.SetColumn(cell, c + 1);
                g.Children.Add(cell);
                cells.Add(cell);
            }
            return g;
        }

        /// <summary>
        /// Rebuilds the view pool only when the count changes. A count below 1 is raised to 1, so a
        /// table always has at least one row view.
        /// </summary>
        private void SetVisibleRows(TableStop s, int n)
        {
            n = Math.Max(1, n);
            if (s.Views.Count == n) return;

            s.RowsPanel.Children.Clear();
            s.Views.Clear();
            // The stop's index is looked up once here and used by every tap handler built below.
            var stopIndex = _stops.IndexOf(s);
            for (var i = 0; i < n; i++)
            {
                var body = ColumnsGrid(s.Table, out var cells);
                var chrome = new Border
                {
                    Child = body,
                    Height = RowHeight,
                    Padding = new Thickness(T.IsRetro ? 1 : 8, 0, T.IsRetro ? 1 : 8, 0),
                    CornerRadius = new CornerRadius(T.IsRetro ? 0 : 4),
                    Background = new SolidColorBrush(Colors.Transparent),
                };
                var view = new RowView { Chrome = chrome, Cells = cells };
                if (T.IsRetro)
                {
                    view.CheckText = Text("");
                    view.CheckText.VerticalAlignment = VerticalAlignment.Center;
                    body.Children.Add(view.CheckText);
                }
                else
                {
                    view.Check = new FontIcon
                    {
                        FontSize = 15,
                        FontFamily = ThemeBrushes.IconFont,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Center,
                    };
                    body.Children.Add(view.Check);
                }

                // Each handler keeps its position in the window, not a row index. The row is
                // worked out at tap time as Top plus slot, so it follows scrolling.
                var slot = i;
                // A tap selects the row, makes this table the current stop and redraws it. If the
                // row has a check and the table can toggle, a tap inside the leftmost strip (five
                // characters when IsRetro is set, 36 pixels otherwise) also toggles it.
                chrome.Tapped += (_, e) =>
                {
                    var idx = s.Top + slot;
                    // Blank views below the last row ignore taps.
                    if (idx >= s.Rows.Count) return;
                    s.Sel = idx;
                    Focus(stopIndex);
                    RenderTable(s);
                    if (s.Table.Toggle != null && s.Rows[idx].Checked != null &&
                        e.GetPosition(chrome).X < (T.IsRetro ? T.CharWidth * 5 : 36))
                        Run(() => s.Table.Toggle(s.Rows[idx]));
                };
                chrome.DoubleTapped += (_, _) =>
                {
                    var idx = s.Top + slot;
                    // A double tap past the last row, or on a table without Activate, does
                    // nothing.
                    if (idx < s.Rows.Count && s.Table.Activate != null) Run(() => s.Table.Activate(s.Rows[idx]));
                };
                s.Views.Add(view);
                s.RowsPanel.Children.Add(chrome);
            }

            // Fills the newly built views with the current window of rows.
            RenderTable(s);
        }

        private void Query(TableStop s)
        {
            // The highlight follows the row it was on, not the number it was on.
            var had = s.Sel >= 0 && s.Sel < s.Rows.Count ? s.Rows[s.Sel] : null;
            // Queried records the filter text that produced Rows; RunTableButton compares against
            // it.
            s.Queried = s.Filter?.Text ?? "";
            // If the table's Rows callback throws, the failure is logged and the table shows as
            // empty instead of breaking the box.
            try { s.Rows = s.Table.Rows(s.Queried); }
            catch (Exception ex) { AppLog.Crash("settings-table", ex); s.Rows = Array.Empty<SettingsTableRow>(); }
            // The check column only gets width when at least one row has a non-null Checked.
            s.HasChecks = s.Rows.Any(r => r.Checked != null);
            if (had != null)
            {
                // The old row is matched by Tag when it had one, otherwise by the text of its
                // first cell. The first match wins; with no match, Sel keeps its old number.
                int same = -1;
                for (var i = 0; i < s.Rows.Count && same < 0; i++)
                    if (had.Tag != null ? Equals(s.Rows[i].Tag, had.Tag) : s.Rows[i].Cells.Count > 0 && had.Cells.Count > 0 && s.Rows[i].Cells[0] == had.Cells[0])
                        same = i;
                if (same >= 0) s.Sel = same;
            }
            // Keeps Sel in range. With 5 rows and Sel 7 it becomes 4; with no rows it becomes 0,
            // which Current then treats as no row.
            s.Sel = Math.Clamp(s.Sel, 0, Math.Max(0, s.Rows.Count - 1));
        }

        /// <summary>
        /// Returns null when the table has no rows or Sel is out of range.
        /// </summary>
        private static SettingsTableRow? Current(TableStop s) => s.Sel >= 0 && s.Sel < s.Rows.Count ? s.Rows[s.Sel] : null;

        /// <summary>
        /// Does nothing on an empty table. Otherwise an out-of-range target stops at the first or
        /// last row, so large moves never wrap.
        /// </summary>
        private void Select(TableStop s, int i)
        {
            if (s.Rows.Count == 0) return;
            s.Sel = Math.Clamp(i, 0, s.Rows.Count - 1);
            RenderTable(s);
            Paint();
        }

        private void RenderTable(TableStop s)
        {
            var n = s.Views.Count;
            // Scrolls the window so the highlight stays in view.
            if (s.Sel < s.Top) s.Top = s.Sel;
            // Example: with 6 views, Top 0 and Sel 8, Top becomes 3 and row 8 is the last one
            // shown.
            if (s.Sel >= s.Top + n) s.Top = s.Sel - n + 1;
            // Keeps the window full where possible. With 10 rows and 6 views, Top can be at most
            // 4.
            s.Top = Math.Clamp(s.Top, 0, Math.Max(0, s.Rows.Count - n));

            // The highlight is lit with the accent only when this table is the current stop and
            // the page list does not hold the beam. Otherwise it gets a soft tint of Fg.
            var lit = !NavFocus && _stop < _stops.Count && ReferenceEquals(_stops[_stop], s);
            var accent = Accent;
            var onAccent = OnAccent;
            // A width of zero hides the check column. The header grid gets the same width, so
            // headings stay over their columns.
            var checkW = s.HasChecks ? (T.IsRetro ? T.CharWidth * 4 : CheckWidth) : 0;
            if (s.HeadGrid != null) s.HeadGrid.ColumnDefinitions[0].Width = new GridLength(checkW);
            for (var vi = 0; vi < n; vi++)
            {
                var v = s.Views[vi];
                var i = s.Top + vi;
                ((Grid)v.Chrome.Child).ColumnDefinitions[0].Width = new GridLength(checkW);
                // Views past the end are blanked, so a shorter result list leaves no old text
                // behind.
                if (i >= s.Rows.Count)
                {
                    foreach (var c in v.Cells) c.Text = "";
                    if (v.Check != null) v.Check.Glyph = "";
                    if (v.CheckText != null) v.CheckText.Text = "";
                    v.Chrome.Background = new SolidColorBrush(Colors.Transparent);
                    continue;
                }
                var item = s.Rows[i];
                var beam = i == s.Sel;
                var foreground = beam && lit ? onAccent : item.Dim ? Muted : Fg;
                v.Chrome.Background = beam ? lit ? accent : Soft(Fg) : new SolidColorBrush(Colors.Transparent);
                for (var c = 0; c < v.Cells.Count; c++)
                {
                    v.Cells[c].Text = c < item.Cells.Count ? item.Cells[c] : "";
                    v.Cells[c].Foreground = c == 0 || (beam && lit) ? foreground : item.Dim ? Muted : Fg;
                }
                if (v.Check != null)
                {
                    // Shows nothing when Checked is null, and otherwise one of two icon-font
                    // glyphs for the checked and unchecked states.
                    v.Check.Glyph = item.Checked == null ? "" : item.Checked.Value ? "\uE73A" : "\uE739";
                    v.Check.Foreground = foreground;
                }
                if (v.CheckText != null)
                {
                    v.CheckText.Text = item.Checked == null ? "" : item.Checked.Value ? "[x]" : "[ ]";
                    v.CheckText.Foreground = foreground;
                }
            }

            // An empty table shows nothing when it has rows, a no-match line when filter text is
            // present, and otherwise the table's own EmptyText.
            s.Empty.Text = s.Rows.Count > 0 ? "" : (s.Filter?.Text.Length ?? 0) > 0 ? "Nothing matches what you typed." : s.Table.EmptyText;
            // Example: 25 rows, 6 views and Top 3 give "4–9 of 25". The counter is hidden whenever
            // every row fits.
            s.Count.Text = s.Rows.Count > n ? $"{s.Top + 1}–{Math.Min(s.Rows.Count, s.Top + n)} of {s.Rows.Count}" : "";
            s.Count.Visibility = s.Rows.Count > n ? Visibility.Visible : Visibility.Collapsed;
        }

        private Task RunTableButton(TableStop s, SettingsTableButton b)
        {
            // A filter that has changed since the last query is brought up to date first.
            if (s.Filter != null && s.Queried != s.Filter.Text) { Query(s); s.Sel = 0; s.Top = 0; RenderTable(s); }
            // The current row is read after any new query, so the button sees the row that is now
            // highlighted.
            var item = Current(s);
            // A button that needs a row does nothing when there is none. Otherwise it gets the
            // current row, which may be null.
            return b.NeedsRow && item == null ? Task.CompletedTask : b.Run(item);
        }
        /// <summary>
        /// Sizes the table that fills its page to the free room of the scroll view: the part of the page
        /// that is not the table is taken off the viewport and the rest divided by the row height.
        /// </summary>
        private void FitTables()
        {
            // Only the first table marked Fill is sized.
            var s = _stops.OfType<TableStop>().FirstOrDefault(x => x.Table.Fill);
            if (s == null || s.Views.Count == 0) return;
            var viewport = _scroll.ActualHeight;
            // Before layout has run these heights are zero, so the method returns and waits for a
            // later call.
            if (viewport <= 0 || _content.ActualHeight <= 0 || s.RowsPanel.ActualHeight <= 0) return;

            // The part of the page that is not the table.
            var chrome = _content.ActualHeight - s.RowsPanel.ActualHeight;
            // Example: viewport 500, content 400 and rows panel 200 give a chrome of 200. With
            // RowHeight 30 the result is floor((500 − 200 − 2) / 30) = 9 rows, and it is never
            // fewer than MinRows.
            var n = Math.Max(s.Table.MinRows, (int)Math.Floor((viewport - chrome - 2) / RowHeight));
            if (n != s.Views.Count) SetVisibleRows(s, n);
        }

        private SolidColorBrush Accent => T.IsRetro ? new SolidColorBrush(C(0, 170, 170)) : T.CursorBar;
        /// <summary>
        /// Chooses white or black by which one contrasts more with the cursor bar colour. A tie
        /// goes to white.
        /// </summary>
        private SolidColorBrush OnAccent => T.IsRetro
            ? new SolidColorBrush(Colors.Black)
            : new SolidColorBrush(ThemeBrushes.Contrast(Colors.White, T.CursorBar.Color) >= ThemeBrushes.Contrast(Colors.Black, T.CursorBar.Color) ? Colors.White : Colors.Black);

        /// <summary>
        /// A see-through copy of a brush's colour, used for a highlight that is not lit.
        /// </summary>
        private static SolidColorBrush Soft(SolidColorBrush of, byte alpha = 34) => new(global::Windows.UI.Color.FromArgb(alpha, of.Color.R, of.Color.G, of.Color.B));

        private void Refresh()
        {
            foreach (var stop in _stops)
            {
                if (stop is RowStop r)
                {
                    string v;
                    // A Value getter that throws is logged and shows as empty text.
                    try { v = r.Item.Value(); } catch (Exception ex) { AppLog.Crash("settings-value", ex); v = ""; }
                    // A retro choice shows its arrows: < Auto >.
                    if (r.Value != null) r.Value.Text = T.IsRetro && r.Item.Change != null && r.Item.Edit is null ? $"< {v} >" : v;
                }
                else if (stop is TableStop t) { Query(t); RenderTable(t); }
            }

            // Tables have already been redrawn above; Paint still recolours every stop and the
            // page list.
            Paint();
        }

        private void Paint()
        {
            var accent = Accent;
            var onAccent = OnAccent;
            var transparent = new SolidColorBrush(Colors.Transparent);

            for (var i = 0; i < _navItems.Count; i++)
            {
                var (row, label, icon) = _navItems[i];
                // While a search is running, no page in the list is marked current.
                var current = i == _page && !Searching;
                SolidColorBrush bg, fg;
                // The current page is filled with the accent when the list has the beam, shown
                // with a softer highlight otherwise, and other pages stay transparent.
                if (current && NavFocus) { bg = accent; fg = onAccent; }
                else if (current) { bg = T.IsRetro ? new SolidColorBrush(Colors.Black) : Soft(Fg, 34); fg = T.IsRetro ? new SolidColorBrush(Colors.White) : Fg; }
                else { bg = transparent; fg = Fg; }
                row.Background = bg;
                label.Foreground = fg;
                label.FontWeight = current && !T.IsRetro ? FontWeights.SemiBold : FontWeights.Normal;
                if (icon != null) icon.Foreground = fg;
            }

            for (var i = 0; i < _stops.Count; i++)
            {
                var lit = !NavFocus && i == _stop;
                switch (_stops[i])
                {
                    case RowStop r:
                    {
                        // A disabled row is still drawn, at 45% opacity.
                        var live = IsEnabled(r.Item);
                        r.Chrome.Background = lit ? accent : transparent;
                        r.Chrome.Opacity = live ? 1 : .45;
                        var fg = lit ? onAccent : Fg;
                        r.Label.Foreground = fg;
                        if (r.Value != null) r.Value.Foreground = fg;
                        // The ghost fill (alpha 38) and button outline (alpha 112) come from the
                        // text colour, so they follow the lit or unlit colour of the row.
                        var ghost = new SolidColorBrush(global::Windows.UI.Color.FromArgb(38, fg.Color.R, fg.Color.G, fg.Color.B));
                        var buttonLine = new SolidColorBrush(global::Windows.UI.Color.FromArgb(112, fg.Color.R, fg.Color.G, fg.Color.B));
                        foreach (var part in r.Parts)
                        {
                            if (part is Border b) { b.Background = ghost; b.BorderBrush = buttonLine; }
                            else if (part is FontIcon ic) ic.Foreground = fg;
                            else if (part is TextBlock t) t.Foreground = fg;
                        }
                        // For a switch row, the on state fills the track with the text colour and
                        // moves the knob to the right.
                        if (r.Track != null && r.Knob != null)
                        {
                            var on = r.Item.IsOn();
                            r.Track.Background = on ? fg : transparent;
                            r.Track.BorderBrush = on ? fg : buttonLine;
                            r.Knob.HorizontalAlignment = on ? HorizontalAlignment.Right : HorizontalAlignment.Left;
                            // When the switch is on, the knob takes the accent on a lit row and
                            // BoxBrush otherwise, so it stands out against the filled track.
                            r.Knob.Fill = on ? (lit ? accent : BoxBrush) : fg;
                        }
                        break;
                    }
                    case ButtonsStop b:
                        for (var k = 0; k < b.Items.Count; k++)
                        {
                            var cur = lit && k == b.Index;
                            // A button with no Enabled callback counts as enabled.
                            var enabled = b.Items[k].Enabled?.Invoke() ?? true;
                            b.Items[k].Row.Opacity = enabled ? 1 : .45;
                            if (T.IsRetro)
                            {
                                b.Items[k].Row.Background = cur ? accent : BoxBrush;
                                b.Items[k].Label.Foreground = new SolidColorBrush(Colors.Black);
                            }
                            else
                            {
                                b.Items[k].Row.Background = cur ? T.ActiveTab : IdleButton;
                                // Outside retro mode, a label is white on the current button or in
                                // a dark theme, and Fg otherwise.
                                b.Items[k].Label.Foreground = cur || !Light ? new SolidColorBrush(Colors.White) : Fg;
                            }
                        }
                        break;
                    case TableStop t: RenderTable(t); break;
                }
            }

            _closeText.Foreground = T.IsRetro ? new SolidColorBrush(Colors.Black) : Light ? Fg : new SolidColorBrush(Colors.White);

            // The help line and text focus are refreshed on every Paint, so they always match the
            // current beam.
            _help.Text = HelpText();
            SyncTextFocus();
        }

        private string HelpText()
        {
            // The page-switching hint is left out when Single is set, and the save note is left
            // out when the spec is ReadOnly.
            var footer = (Single ? "" : "Ctrl+Tab next page · ") + (_spec.ReadOnly ? "Esc close" : "Esc close · saved automatically");
            if (Searching && (NavFocus || _stops.Count == 0)) return "↓ or Enter to what was found · Esc clears the search\n" + footer;
            // While the page list has the beam the box explains how to use the list, not what row is under it.
            if (NavFocus || _stops.Count == 0) return (Single ? "" : "Type to search all settings · ") + "↑↓ choose a page · Enter or → go to its settings\n" + footer;
            switch (_stops[_stop])
            {
                case RowStop r:
                    // The first match wins: a switch, then a row that both edits and changes, then
                    // edit only, then change only. The edit label loses a trailing ellipsis and is
                    // lowercased, so "Rename…" shows as "rename".
                    var way = r.Item.IsOn != null ? "Space or Enter switches it"
                        : r.Item.Edit != null && r.Item.Change != null ? "←→ change · Enter: " + (r.Item.EditLabel ?? "change").TrimEnd('…').ToLowerInvariant()
                        : r.Item.Edit != null ? "Enter: " + (r.Item.EditLabel ?? "change").TrimEnd('…').ToLowerInvariant()
                        : "←→ or Space change";
                    return (r.Item.Help != null ? r.Item.Help + "\n" : "") + "↑↓ choose · " + way + " · " + footer;
                case ButtonsStop b:
                    // An Index past the last button gives no hint line.
                    var hint = b.Index < b.Items.Count ? b.Items[b.Index].Help : null;
                    return (hint != null ? hint + "\n" : "")
                        + "←→ choose a button · Enter presses it · Alt+the underlined letter presses it from anywhere · " + footer;
                case TableStop t:
                    // The current row's help comes first; the table's own help is used when the
                    // row has none.
                    var det = Current(t)?.Help ?? t.Table.Help;
                    var step = "↑↓ choose" + (t.Table.Activate != null ? " · Enter opens" : "") +
                               (t.Table.Toggle != null && t.Filter == null ? " · Space switches" : "") +
                               (t.Filter != null ? " · type to search" : "") + " · Tab to the buttons";
                    return (det != null ? det + "\n" : "") + step + " · " + footer;
                default: return footer;
            }
        }

        /// Keeps keyboard focus in the text box that goes with the beam: the current table's filter, or the
        /// search box while the page list has the beam. When no box should have it but another one holds it,
        /// focus is handed back to the host.
        private void SyncTextFocus()
        {
            var keep = NavFocus
                ? (Single ? null : _search)
                : _stop < _stops.Count && _stops[_stop] is TableStop t ? t.Filter : null;
            var handedAway = false;
            // The search box joins the table filters unless Single is set, and null filters are
            // skipped.
            foreach (var f in _stops.OfType<TableStop>().Select(t => t.Filter).Append(Single ? null : _search))
            {
                if (f == null) continue;
                if (ReferenceEquals(f, keep))
                {
                    if (f.FocusState == FocusState.Unfocused) f.Focus(FocusState.Programmatic);
                }
                else if (f.FocusState != FocusState.Unfocused) handedAway = true;
            }
            // The host takes focus back only when no box should hold it and some box still does.
            if (keep == null && handedAway) Host.ReleaseFocus?.Invoke();
        }

        /// <summary>
        /// Painting on show makes the colours, help line and focus match the state built before the
        /// box appeared.
        /// </summary>
        public override void OnShown() => Paint();

        /// <summary>
        /// Moves the beam out of the page list onto a stop. With no stops, _stop becomes 0.
        /// </summary>
        private void Focus(int stop)
        {
            NavFocus = false;
            _stop = Math.Clamp(stop, 0, Math.Max(0, _stops.Count - 1));
            Paint();
        }

        /// <summary>
        /// Brings the current stop into view; the first one scrolls the page back to its top.
        /// </summary>
        private void Reveal()
        {
            // Does nothing while the page list has the beam or when _stop is out of range.
            if (NavFocus || _stop < 0 || _stop >= _stops.Count) return;
            if (_stop == 0) _scroll.ChangeView(null, 0, null, true);
            else _stops[_stop].Anchor.StartBringIntoView(new() { AnimationDesired = false, VerticalAlignmentRatio = double.NaN });
        }

        /// <summary>
        /// Moves by delta without wrapping; the first and last stops hold. It repaints before
        /// scrolling the stop into view.
        /// </summary>
        private void MoveStop(int delta)
        {
            if (_stops.Count == 0) return;
            _stop = Math.Clamp(_stop + delta, 0, _stops.Count - 1);
            Paint();
            Reveal();
        }

        /// <summary>
        /// Runs the action, then logs any exception it throws under "settings" and goes on, so a
        /// failing action cannot break the box.
        /// </summary>
        private void Guarded(Action a)
        {
            try { a(); }
            catch (Exception ex) { AppLog.Crash("settings", ex); }
        }
    }
}
