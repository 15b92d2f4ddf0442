using CaptainsDeck.App.Theming;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;

namespace CaptainsDeck.App.Controls;

public sealed partial class DialogHost : Grid
{
    public sealed partial class SettingsBox : BoxBase
    {
        // Every Settings element whose section, label or help mentions the typed words,
        // with the section heading it sits under. Each page is built once, so every
        // keystroke counts over them cheaply.
        IReadOnlyList<SettingsElement> SearchResults()
        {
            var query = _search.Text.Trim();
            var words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Every word has to appear somewhere in the text. With no words, All is true, so an
            // empty query matches everything.
            bool Match(string text) => words.All(w => text.Contains(w, StringComparison.OrdinalIgnoreCase));
            // Pages are built on the first search and reused for each later keystroke until
            // ClearSearch drops them.
            _searchCache ??= _spec.Pages.Select(p => (p, BuildPage(p))).ToList();
            var results = new List<SettingsElement>();
            for (var p = 0; p < _searchCache.Count; p++)
            {
                // A copy per page, because the loop variable is shared by every pass and the
                // OpenPage closures below would all see its last value.
                var target = p;
                var (page, elements) = _searchCache[target];
                var found = new List<SettingsElement>();
                // Resets for each page, so items above the page's first heading match without a
                // section.
                var section = "";
                foreach (var element in elements)
                {
                    if (element is SettingsSection heading) { section = heading.Title; continue; }
                    if (element is SettingItem item)
                    {
                        if (!Match($"{page.Title} {section} {item.Label} {item.Help}")) continue;
                        found.Add(item);
                    }
                    else if (element is SettingsButtons row)
                    {
                        // A row of buttons is kept whole when any one of its buttons matches.
                        if (!row.Buttons.Any(b => Match($"{page.Title} {section} {b.Label}"))) continue;
                        found.Add(row);
                    }
                    else if (element is SettingsTable table)
                    {
                        // Lists with a narrowing box filter themselves with the whole query. Other
                        // lists have their rows matched on label and value only, without the page
                        // or section title.
                        int inside;
                        try
                        {
                            // The boxes that narrow what the list shows ask the host of every
                            // word in the search, exactly as they do while a list is on screen.
                            inside = table.Placeholder != null ? table.Rows(query).Count
                                : table.Rows("").Count(row => Match(string.Join(" ", row.Cells.Take(2))));
                        }
                        catch (Exception e)
                        {
                            // A list whose rows throw is logged and left out, so the rest of the
                            // search still runs.
                            Diagnostics.AppLog.Crash("settings-search", e);
                            continue;
                        }
                        if (inside == 0) continue;
                        // One line stands for the whole list: 1 hit reads "1 matching entry", 3
                        // reads "3 matching entries".
                        found.Add(new SettingItem(
                            $"{inside} matching {(inside == 1 ? "entry" : "entries")} in the list on this page",
                            () => "",
                            null,
                            () => { OpenPage(target, table.Placeholder != null ? query : null); return Task.CompletedTask; },
                            "Opens " + page.Title + (table.Placeholder != null ? " with the list narrowed to what you typed." : "."),
                            null,
                            null,
                            "Show",
                            null));
                    }
                }
                // The page itself is offered only when its title matches and nothing on it matched
                // already.
                if (found.Count == 0 && Match(page.Title))
                    found.Add(new SettingItem($"The {page.Title} page", () => "", null, () => { OpenPage(target, null); return Task.CompletedTask; }, null, null, null, "Open", null));
                // Pages with no hits get no heading.
                if (found.Count == 0) continue;
                results.Add(new SettingsSection(page.Title));
                results.AddRange(found);
            }
            if (results.Count == 0)
                results.Add(new SettingsNote("Nothing in Settings matches \"" + query + "\". Try fewer or other words."));
            return results;
        }

        // Opens one Settings page and, when a filter is given, hands it over: the page's
        // narrowing box gets it and takes the keyboard.
        void OpenPage(int index, string? filter)
        {
            ClearSearch(false);
            _page = index;
            NavFocus = false;
            ShowPage(false);
            // Only the first list with a narrowing box on the opened page takes the filter. With
            // no filter or no such box, the keyboard stays where ShowPage left it.
            var boxAt = _stops.FindIndex(s => s is TableStop { Filter: not null });
            if (filter != null && boxAt >= 0)
            {
                _stop = boxAt;
                ((TableStop)_stops[boxAt]).Filter!.Text = filter;
            }
            Paint();
        }

        // Empties the search box and drops the pages built for it; shows the current
        // page again when asked.
        void ClearSearch(bool show)
        {
            _searchShown = "";
            _search.Text = "";
            _searchCache = null;
            if (show) ShowPage(false);
        }

        // Whether the stop that has the keyboard is a list whose narrowing box holds text.
        bool FilterHasText()
        {
            // Guards against an empty list of stops and a current stop past its end.
            if (_stops.Count > 0 && _stop < _stops.Count && _stops[_stop] is TableStop { Filter.Text: { Length: > 0 } })
                return true;
            return false;
        }

        // The text of a setting's current value: one line, cut short with an ellipsis.
        TextBlock ValueText()
        {
            var value = Text("", false);
            value.TextWrapping = TextWrapping.NoWrap;
            value.TextTrimming = TextTrimming.CharacterEllipsis;
            // Long values end in an ellipsis instead of widening the row.
            value.MaxWidth = 360;
            value.VerticalAlignment = VerticalAlignment.Center;
            return value;
        }

        // An on/off setting: the value's text and a track with a knob beside it.
        FrameworkElement Switch(RowStop row)
        {
            row.Knob = new Ellipse { Width = 12, Height = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(3, 0, 3, 0) };
            row.Track = new Border { Width = 38, Height = 20, CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Child = row.Knob, VerticalAlignment = VerticalAlignment.Center };
            row.Value = ValueText();
            row.Value.MinWidth = CheckWidth;
            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children = { row.Value, row.Track },
            };
        }

        // A piece of a setting line that can be interacted with: WHERE a click lands and HOW
        // it is told apart.
        Border Part(RowStop row, FrameworkElement content, string name, Action click)
        {
            var part = new Border { Child = content, CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(1), MinWidth = CheckWidth, MinHeight = 24, VerticalAlignment = VerticalAlignment.Center };
            AutomationProperties.SetName(part, name);
            // Marked handled so the tap does not also reach the row underneath.
            part.Tapped += (_, e) => { e.Handled = true; click(); };
            part.PointerEntered += (_, _) => { part.Opacity = .8; };
            part.PointerExited += (_, _) => { part.Opacity = 1; };
            row.Parts.Add(part);
            return part;
        }

        // An arrow glyph to click, in the icon font.
        Microsoft.UI.Xaml.Controls.FontIcon Glyph(string glyph, RowStop row)
        {
            var icon = new FontIcon { Glyph = glyph, FontSize = 11, FontFamily = ThemeBrushes.IconFont, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            row.Parts.Add(icon);
            return icon;
        }

        // A setting that takes a small closed set of values: a button showing the current
        // value and a caret, opening a selector.
        FrameworkElement Dropdown(RowStop row, int index)
        {
            var it = row.Item;
            row.Value = ValueText();
            row.Value.Margin = new Thickness(10, 0, 0, 0);
            var content = new Grid { ColumnSpacing = 10 };
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            content.Children.Add(row.Value);
            var caret = Glyph("\uE70D", row);
            caret.Margin = new Thickness(0, 0, 8, 0);
            Grid.SetColumn(caret, 1);
            content.Children.Add(caret);
            // Declared first so the click handler can point the menu at its own border. It is
            // assigned before any click can happen.
            Border? part = null;
            part = Part(row, content, it.Label + ": choose", () =>
            {
                // Focus moves even when the setting is disabled; only the menu stays shut.
                Focus(index);
                if (!IsEnabled(it)) return;
                var options = it.Options!();
                var now = it.Value!();
                var menu = new MenuFlyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedRight };
                for (var i = 0; i < options.Count; i++)
                {
                    // A copy per option for the same reason; capturing i would hand every item
                    // options.Count.
                    var target = i;
                    var option = new ToggleMenuFlyoutItem { Text = options[i], IsChecked = options[i] == now };
                    option.Click += (_, _) => Pick(it, target);
                    menu.Items.Add(option);
                }
                // A setting with an editor also offers a value of its own, below the options.
                if (it.Edit != null)
                {
                    menu.Items.Add(new MenuFlyoutSeparator());
                    var other = new MenuFlyoutItem { Text = it.EditLabel ?? "Other…" };
                    other.Click += (_, _) => Run(it.Edit);
                    menu.Items.Add(other);
                }
                menu.ShowAt(part!);
            });
            // A fixed least width keeps every caret lined up in its column.
            part.MinWidth = 170;
            return part;
        }

        // Steps the setting from its current option to the picked one.
        void Pick(SettingItem it, int target)
        {
            var options = it.Options!();
            // Change takes a step, not an option index, so the distance from the current option is
            // worked out here. With options A, B, C, a current value of C and a pick of A, Change
            // gets -2. A current value that is not among the options counts as the first one.
            var now = Math.Max(0, options.ToList().IndexOf(it.Value!()));
            if (target != now) Guarded(() => it.Change?.Invoke(target - now));
            // Runs even when the pick equals the current option.
            AfterChange();
        }

        // A minus and a plus on either side of the current value, each stepping it once.
        FrameworkElement Stepper(RowStop row, int index)
        {
            row.Value = ValueText();
            row.Value.MinWidth = 96;
            row.Value.TextAlignment = TextAlignment.Center;
            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    Part(row, Glyph("\uE738", row), row.Item.Label + ": less", () => Step(row, index, -1)),
                    row.Value,
                    Part(row, Glyph("\uE710", row), row.Item.Label + ": more", () => Step(row, index, 1)),
                },
            };
        }

        // Focuses the setting, then steps the value.
        void Step(RowStop row, int index, int delta)
        {
            // Same order as in the drop-down: focus first, and a disabled setting takes focus but
            // does not change.
            Focus(index);
            if (!IsEnabled(row.Item)) return;
            Guarded(() => row.Item.Change?.Invoke(delta));
            AfterChange();
        }

        // A setting changed through an editor: the value and, beside it, the control that
        // opens the editor.
        FrameworkElement EditValue(RowStop row, int index)
        {
            row.Value = ValueText();
            var panel = new StackPanel { Spacing = 10, Orientation = Orientation.Horizontal };
            panel.Children.Add(row.Value);
            if (row.Item.Edit != null)
            {
                var open = Text(row.Item.EditLabel ?? "Change…", false);
                open.FontSize = 12.5;
                open.TextWrapping = TextWrapping.NoWrap;
                open.Margin = new Thickness(10, 2, 10, 3);
                row.Parts.Add(open);
                panel.Children.Add(Part(row, open, row.Item.Label + ": " + (row.Item.EditLabel ?? "change"), () =>
                {
                    Focus(index);
                    // Edit is set in this branch, so this opens the editor unless the setting is
                    // disabled; the step only matters for settings without one.
                    _ = EditOrStep(row, 1);
                }));
            }
            return panel;
        }

        // Whether the setting can be changed right now.
        static bool IsEnabled(SettingItem it) => it.Enabled?.Invoke() ?? true;

        // Opens the setting's editor when it has one, otherwise steps its value.
        async Task EditOrStep(RowStop row, int delta)
        {
            var it = row.Item;
            if (!IsEnabled(it)) return;
            if (it.Edit != null) await Run(it.Edit);
            else { Guarded(() => it.Change?.Invoke(delta)); AfterChange(); }
        }

        ButtonsStop AddButtons(IReadOnlyList<(string Label, Func<Task> Run, Func<bool>? Enabled, string? Help)> buttons, Thickness margin)
        {
            // The count before adding is the index this stop gets when it is appended below.
            var index = _stops.Count;
            var stop = new ButtonsStop();
            var anchor = new WrapRow { Gap = T.IsRetro ? T.CharWidth : 8, Margin = margin };
            for (var i = 0; i < buttons.Count; i++)
            {
                var (label, run, enabled, help) = buttons[i];
                // The first letter of the label that no other shortcut has taken.
                var ownHot = PickPageHot(label);
                var text = Text("", false);
                text.TextWrapping = TextWrapping.NoWrap;
                if (!T.IsRetro) text.FontSize = 13;
                SetLabel(text, T.IsRetro ? "[ " : "", label, ownHot, T.IsRetro ? " ]" : "");
                var border = new Border { Child = text, Padding = T.IsRetro ? new Thickness(1, 0, 1, 0) : new Thickness(13, 5, 13, 6), CornerRadius = new CornerRadius(T.IsRetro ? 0 : 4) };
                AutomationProperties.SetName(border, label);
                var bi = i;
                // Focus and selection are painted before the button runs, so the pressed button
                // shows as current while its task is underway.
                Func<Task> press = () => { Focus(index); stop.Index = bi; Paint(); return Press(stop, bi); };
                border.Tapped += (_, e) => { e.Handled = true; _ = press(); };
                // Hovering moves the selection only when NavFocus is clear and no narrowing box
                // holds text, so the pointer never pulls the keyboard away from typed filter text.
                border.PointerEntered += (_, _) => { if (!NavFocus && !FilterHasText()) { _stop = index; stop.Index = bi; Paint(); } };
                // The dictionary never overwrites an earlier shortcut, because PickPageHot only
                // returns letters not yet taken. A label with no free letter gets no shortcut.
                if (ownHot >= 0) _hot[char.ToUpperInvariant(label[ownHot])] = () => { _ = press(); };
                stop.Items.Add((border, text, label, ownHot, run, enabled, help));
                anchor.Children.Add(border);
            }
            stop.Anchor = anchor;
            _stops.Add(stop);
            _content.Children.Add(anchor);
            return stop;
        }

        // The first letter in the label that no shortcut has gone to yet.
        int PickPageHot(string label)
        {
            for (var k = 0; k < label.Length; k++)
            {
                var c = char.ToUpperInvariant(label[k]);
                // Only A to Z after upper-casing count, so digits, spaces and accented letters
                // never become shortcuts.
                if (c is >= 'A' and <= 'Z' && !_hot.ContainsKey(c)) return k;
            }
            return -1;
        }

        async Task Press(ButtonsStop stop, int i)
        {
            if (i < 0 || i >= stop.Items.Count) return;
            var it = stop.Items[i];
            // Only an explicit false blocks; a button without an Enabled check always runs.
            if (it.Enabled?.Invoke() == false) return;
            await Run(it.Run);
        }

        // A list with its column header, an optional box that narrows it, the count under
        // it and, when it has any, its buttons.
        void AddTable(SettingsTable t)
        {
            var index = _stops.Count;
            var stop = new TableStop { Table = t };
            var panel = new StackPanel { Spacing = T.IsRetro ? 0 : 4, Margin = new Thickness(T.IsRetro ? 1 : 8, T.IsRetro ? 0 : 2, 0, 0) };
            if (t.Placeholder != null)
            {
                var box = new TextBox
                {
                    PlaceholderText = t.Placeholder,
                    FontFamily = T.IsRetro ? T.Font : new FontFamily("Segoe UI Variable Text"),
                    FontSize = T.IsRetro ? T.FontSize : 14,
                    IsTabStop = true,
                };
                if (T.IsRetro) StyleRetroInput(box);
                // Each keystroke re-queries and sends the selection and the scroll back to the
                // top.
                box.TextChanged += (_, _) => { Query(stop); stop.Sel = 0; stop.Top = 0; RenderTable(stop); Paint(); };
                // Clicking or tabbing into the box makes this list the current stop.
                box.GotFocus += (_, _) => { if (NavFocus || _stop != index) { NavFocus = false; _stop = index; Paint(); } };
                box.Loaded += (_, _) => SyncTextFocus();
                stop.Filter = box;
                panel.Children.Add(box);
            }
            var head = ColumnsGrid(t, out var headCells);
            for (var i = 0; i < t.Columns.Count; i++)
            {
                headCells[i].Text = t.Columns[i].Title;
                headCells[i].Foreground = Muted;
                if (!T.IsRetro) headCells[i].FontSize = 12.5;
            }
            stop.HeadGrid = head;
            var headBorder = new Border { Child = head, Padding = new Thickness(T.IsRetro ? 1 : 8, T.IsRetro ? 0 : 4, T.IsRetro ? 1 : 8, T.IsRetro ? 0 : 4), BorderBrush = FrameBrush, BorderThickness = new Thickness(0, 0, 0, 1) };
            panel.Children.Add(headBorder);
            stop.Empty = Text("", true);
            stop.Empty.Margin = new Thickness(T.IsRetro ? 1 : 8, T.IsRetro ? 0 : 6, 8, 0);
            // The hint lies over the rows, so it lets clicks through to them.
            stop.Empty.IsHitTestVisible = false;
            // The rows and the hint to clear what's typed share one spot:
            // you type one letter and the list empties, so the hint has to turn up where the
            // list was, not further down below where you'd look.
            var listArea = new Grid();
            listArea.Children.Add(stop.RowsPanel);
            listArea.Children.Add(stop.Empty);
            panel.Children.Add(listArea);
            stop.Count = Text("", true);
            if (!T.IsRetro) stop.Count.FontSize = 12;
            stop.Count.Margin = new Thickness(T.IsRetro ? 1 : 8, 0, 0, 0);
            panel.Children.Add(stop.Count);
            panel.PointerWheelChanged += (_, e) =>
            {
                var d = e.GetCurrentPoint(panel).Properties.MouseWheelDelta;
                // No scrolling when every row already fits.
                if (d == 0 || stop.Rows.Count <= stop.Views.Count) return;
                // Three rows per notch, kept between 0 and Rows minus Views: with 50 rows and 10
                // shown, Top stays within 0 to 40.
                stop.Top = Math.Clamp(stop.Top + (d > 0 ? -3 : 3), 0, Math.Max(0, stop.Rows.Count - stop.Views.Count));
                RenderTable(stop);
                // Handled so the wheel is not passed on to the containers as well.
                e.Handled = true;
            };
            stop.Anchor = panel;
            _stops.Add(stop);
            _content.Children.Add(panel);
            Query(stop);
            SetVisibleRows(stop, t.MinRows);
            // The list's buttons are added after the list, so they come right after it in stop
            // order. Buttons that need a row stay off until a row is current.
            if (t.Buttons.Count > 0)
                AddButtons(t.Buttons.Select<SettingsTableButton, (string, Func<Task>, Func<bool>?, string?)>(b => (b.Label, () => RunTableButton(stop, b), () => !b.NeedsRow || Current(stop) != null, b.Help)).ToList(), new Thickness(T.IsRetro ? 1 : 8, T.IsRetro ? 0 : 6, 0, T.IsRetro ? 0 : 2));
        }
    }
}
