/*
 * Builds a connection dialog from a caller-supplied ConnectFormSpec. The constructor turns each
 * field definition into a Row that holds one input control inside a label/field/extra grid, and
 * stacks the rows under a saved-connections combo in a scroll area. Values reads every row back
 * into a string dictionary keyed by field key, choosing among rows that share a key by the current
 * "kind". SetValue writes one key back, and its '?' and '+' prefixes address placeholders and
 * section open state instead. Fill loads a whole record with _filling raised, so control events do
 * not re-enter OnChanged, and then lets the spec's Changed hook adjust the record. Each edit goes
 * through OnChanged, which applies the hook's returned changes and calls Relayout to show or
 * collapse each row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CaptainsDeck.App.Theming;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace CaptainsDeck.App.Controls;

public sealed partial class DialogHost
{
    /// <summary>
    /// The server-connection form: one ordered list of labelled fields, their order, grouping and the
    /// controls behind them all defined by the caller. Nothing here is about SFTP, FTP, SMTP or any
    /// other specific service, so a new connection type needs no change to this file.
    ///
    ///   column 1 - the label. Every label is one fixed width, so "host", "port" and "password" end
    ///              at the same x and their fields share a left edge.
    ///   column 2 - where the control goes.
    ///   extra    - a third column for the odd button, here Browse….
    ///
    /// Hiding a field (Kinds, Section, VisibleWhen) collapses it out of the panel.
    /// </summary>
    public sealed partial class ConnectBox : BoxBase
    {
        /// <summary>
        /// One entry per field definition, in spec order; this order is the panel order and also
        /// the order in which SetValue and Relayout walk the rows.
        /// </summary>
        private readonly List<Row> _rows = [];
        // The collapsible sections the user has opened, kept here so they stay open across relayouts.
        private readonly HashSet<string> _openSections = [];
        private List<(string Text, object Tag)> _savedItems = [];

        public TaskCompletionSource<bool> Completion { get; } = new();

        /// <summary>
        /// Builds the whole form once. Rows are added only here and afterwards are only shown or
        /// collapsed, so every per-kind variant of a field must already be in spec.Fields.
        /// </summary>
        public ConnectBox(DialogHost host, ConnectFormSpec spec, ThemeBrushes t)
            : base(host, spec.Title, ["Connect", "Test", "Cancel"], 0, false, t, 720, false)
        {
            _spec = spec;

            // The retro theme packs rows tighter, with a spacing of 2 instead of 6.
            var stack = new StackPanel { Spacing = T.IsRetro ? 2 : 6 };

            _saved = MakeCombo();
            // Selection changes made while _filling is set are ignored, so only selections made
            // outside a fill reach PickSaved.
            _saved.SelectionChanged += (_, _) =>
            {
                if (!_filling)
                    PickSaved(_saved.SelectedIndex);
            };
            _delete = SmallButton(T.IsRetro ? "[Del]" : "Delete", "Remove the selected saved connection");
            _delete.Tapped += async (_, _) => await DeleteSelectedAsync();
            stack.Children.Add(Line(
                "Saved",
                _saved,
                _delete
            ));

            // A hairline between the saved-connections combo - which is about selecting whole records
            // - and the fields themselves, which is about editing the one currently open.
            stack.Children.Add(new Border
            {
                Height = 1,
                Background = FrameBrush,
                Margin = new Thickness(0, T.IsRetro ? 2 : 4, 0, T.IsRetro ? 2 : 4),
            });

            // Section headers become rows too. Which fields belong to a section is decided by each
            // field's Section key in IsVisible, not by its position after the header.
            foreach (var def in spec.Fields)
            {
                var row = MakeRow(def);
                _rows.Add(row);
                stack.Children.Add(row.Root);
            }

            // Capped at 560 so that a long form scrolls inside the dialog; the right padding keeps
            // the scrollbar off the field edges.
            var scroll = new ScrollViewer
            {
                Content = stack,
                MaxHeight = 560,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(0, 0, 12, 0)
            };
            Body.Children.Add(scroll);

            // Added after the scroll area, so the status line sits below the fields rather than
            // scrolling with them.
            _status = Text("");
            _status.Visibility = Visibility.Collapsed;
            _status.TextAlignment = TextAlignment.Center;
            Body.Children.Add(_status);

            ReloadSaved(spec.Initial);
            // Fill ends with Relayout, which is the first point at which hidden rows collapse;
            // until this call every row is visible.
            Fill(spec.Load(spec.Initial));
        }

        /// <summary>
        /// Lays out one labelled row as a three-column grid. When def has a Note, the grid is
        /// wrapped in a StackPanel with the note beneath it.
        /// </summary>
        private FrameworkElement Line(string label, FrameworkElement field, FrameworkElement? extra = null, ConnectFieldDef? def = null)
        {
            // In retro mode the label column is sized for about 15 characters of the theme font,
            // so at FontSize 16 it is 15 * 16 * 0.62 = 148.8. Otherwise it is a fixed 132.
            var labelWidth = T.IsRetro ? 15 * T.FontSize * 0.62 : 132;

            var grid = new Grid { ColumnSpacing = 10 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(labelWidth) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // An Auto width means this column takes no space when no extra control is added.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var caption = Text(label);
            caption.VerticalAlignment = VerticalAlignment.Center;
            caption.TextAlignment = TextAlignment.Right;
            caption.HorizontalAlignment = HorizontalAlignment.Stretch;
            Grid.SetColumn(caption, 0);
            grid.Children.Add(caption);

            Grid.SetColumn(field, 1);
            grid.Children.Add(field);

            if (extra is not null)
            {
                Grid.SetColumn(extra, 2);
                grid.Children.Add(extra);
            }

            // The tooltip is set on the whole grid, so hovering over the label shows it too.
            if (def?.Tooltip is not null)
                ToolTipService.SetToolTip(grid, def.Tooltip);

            if (def?.Note is null)
                return grid;

            var withNote = new StackPanel { Spacing = 1, Children = { grid } };
            var note = Text(def.Note, true);
            if (!T.IsRetro)
                note.FontSize = 12.5;
            // labelWidth + 10 is the label column plus the grid's ColumnSpacing, so the note's
            // left edge lines up with the field in column 1.
            note.Margin = new Thickness(labelWidth + 10, 0, 0, 0);
            withNote.Children.Add(note);
            return withNote;
        }

        /// <summary>
        /// Chooses the control by def.Type, and any type other than Section, Check, Choice or
        /// Password gets a TextBox. Each input control's change event reports def.Key to OnChanged.
        /// </summary>
        private Row MakeRow(ConnectFieldDef def)
        {
            var labelWidth = T.IsRetro ? 15 * T.FontSize * 0.62 : 132;

            switch (def.Type)
            {
                case ConnectFieldType.Section:
                {
                    // The header text starts empty. SetSectionText adds the open/closed marker and
                    // the label, and Relayout refreshes it after each toggle.
                    var header = Text("");
                    header.Foreground = Muted;
                    var link = new HyperlinkButton
                    {
                        Content = header,
                        Padding = new Thickness(0, 4, 0, 0),
                        Foreground = Muted,
                        FontFamily = FieldFont,
                        FontSize = FieldSize,
                    };
                    var row = new Row { Def = def, Root = link, Header = header };
                    link.Click += (_, _) => ToggleSection(def.Key);
                    // The accessible name is the plain label, without the marker. A Section row
                    // holds no input control, so Values skips it and RowValue reads it as "".
                    AutomationProperties.SetName(link, def.Label);
                    SetSectionText(row);
                    return row;
                }

                // A checkbox carries its label in its own content, so Line is not used. Instead,
                // an empty first column of labelWidth + 10 pushes the box to where the other
                // fields start.
                case ConnectFieldType.Check:
                {
                    var check = new CheckBox
                    {
                        Content = Text(def.Label),
                        IsTabStop = true,
                        MinHeight = 0,
                    };
                    // Both handlers are needed because checking and unchecking raise separate
                    // events.
                    check.Checked += (_, _) => OnChanged(def.Key);
                    check.Unchecked += (_, _) => OnChanged(def.Key);

                    var grid = new Grid();
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(labelWidth + 10) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    Grid.SetColumn(check, 1);
                    grid.Children.Add(check);

                    if (def.Tooltip is not null)
                        ToolTipService.SetToolTip(check, def.Tooltip);

                    FrameworkElement root = grid;
                    if (def.Note is not null)
                    {
                        var withNote = new StackPanel { Spacing = 1, Children = { grid } };
                        var note = Text(def.Note, true);
                        if (!T.IsRetro)
                            note.FontSize = 12.5;
                        note.Margin = new Thickness(labelWidth + 10, 0, 0, 0);
                        withNote.Children.Add(note);
                        root = withNote;
                    }
                    return new Row { Def = def, Root = root, Check = check };
                }

                case ConnectFieldType.Choice:
                {
                    var combo = MakeCombo();
                    // When Options is null the combo starts empty and is free-form; its items then
                    // come only from SetValue adding values it has not seen.
                    foreach (var option in def.Options ?? Array.Empty<string>())
                        combo.Items.Add(option);
                    combo.SelectionChanged += (_, _) => OnChanged(def.Key);
                    return new Row { Def = def, Root = Line(def.Label, combo, null, def), Choice = combo };
                }

                case ConnectFieldType.Password:
                {
                    var pwd = new PasswordBox
                    {
                        PlaceholderText = def.Placeholder ?? "",
                        FontFamily = FieldFont,
                        FontSize = FieldSize,
                    };
                    StyleRetro(pwd);
                    pwd.PasswordChanged += (_, _) => OnChanged(def.Key);
                    return new Row { Def = def, Root = Line(def.Label, pwd, null, def), Pwd = pwd };
                }

                default:
                {
                    var tb = new TextBox
                    {
                        PlaceholderText = def.Placeholder ?? "",
                        FontFamily = FieldFont,
                        FontSize = FieldSize,
                    };
                    StyleRetro(tb);
                    tb.TextChanged += (_, _) => OnChanged(def.Key);

                    FrameworkElement? extra = null;
                    if (def.Browse is not null)
                    {
                        var browseButton = SmallButton(T.IsRetro ? "[…]" : "…", "Choose…");
                        // The delegate is held in a local, so the handler calls that delegate.
                        var browse = def.Browse;
                        browseButton.Tapped += async (_, _) =>
                        {
                            var picked = await browse();
                            // A null or empty result, such as from a cancelled picker, leaves the
                            // box as it was. Setting tb.Text otherwise goes through TextChanged
                            // and so reaches OnChanged.
                            if (!string.IsNullOrEmpty(picked))
                                tb.Text = picked;
                        };
                        extra = browseButton;
                    }
                    return new Row { Def = def, Root = Line(def.Label, tb, extra, def), Text = tb };
                }
            }
        }

        /// <summary>
        /// Retro mode uses the theme's own font and size; otherwise the font is a fixed Segoe UI
        /// Variable Text at 14.
        /// </summary>
        private FontFamily FieldFont => T.IsRetro ? T.Font : new FontFamily("Segoe UI Variable Text");

        private double FieldSize => T.IsRetro ? T.FontSize : 14;

        /// <summary>
        /// In retro mode the theme resource keys are overridden on this combo's own Resources. This
        /// restyles only this instance, across its pointer-over, pressed and focused states.
        /// </summary>
        private ComboBox MakeCombo()
        {
            var combo = new ComboBox
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                FontFamily = FieldFont,
                FontSize = FieldSize,
                MinHeight = 0,
            };
            if (T.IsRetro)
            {
                var fill = new SolidColorBrush(C(0, 170, 170));
                var ink = new SolidColorBrush(Colors.Black);
                foreach (var key in new[] { "ComboBoxBackground", "ComboBoxBackgroundPointerOver", "ComboBoxBackgroundPressed", "ComboBoxBackgroundFocused", "ComboBoxBackgroundUnfocused" })
                    combo.Resources[key] = fill;
                foreach (var key in new[] { "ComboBoxForeground", "ComboBoxForegroundPointerOver", "ComboBoxForegroundPressed", "ComboBoxForegroundFocused", "ComboBoxForegroundFocusedPressed", "ComboBoxDropDownGlyphForeground" })
                    combo.Resources[key] = ink;
                foreach (var key in new[] { "ComboBoxBorderBrush", "ComboBoxBorderBrushPointerOver", "ComboBoxBorderBrushPressed", "ComboBoxBorderBrushFocused" })
                    combo.Resources[key] = fill;
                combo.Resources["ComboBoxDropDownBackground"] = new SolidColorBrush(C(170, 170, 170));
                combo.Resources["ComboBoxItemForeground"] = ink;
                combo.CornerRadius = new CornerRadius(0);
                combo.Padding = new Thickness(4, 0, 4, 0);
                // This minimum height matches the one StyleRetro gives text boxes, so combos and
                // text fields line up.
                combo.MinHeight = T.RowHeight + 4;
            }
            return combo;
        }

        /// <summary>
        /// Does nothing outside retro mode. Otherwise it applies the same per-instance resource
        /// override as MakeCombo, here for text and password boxes.
        /// </summary>
        private void StyleRetro(Control box)
        {
            if (!T.IsRetro)
                return;

            var fill = new SolidColorBrush(C(0, 170, 170));
            foreach (var key in new[] { "TextControlBackground", "TextControlBackgroundFocused", "TextControlBackgroundPointerOver" })
                box.Resources[key] = fill;
            foreach (var key in new[] { "TextControlForeground", "TextControlForegroundFocused", "TextControlForegroundPointerOver" })
                box.Resources[key] = new SolidColorBrush(Colors.Black);
            foreach (var key in new[] { "TextControlBorderBrush", "TextControlBorderBrushFocused", "TextControlBorderBrushPointerOver" })
                box.Resources[key] = fill;
            foreach (var key in new[] { "TextControlPlaceholderForeground", "TextControlPlaceholderForegroundFocused", "TextControlPlaceholderForegroundPointerOver" })
                box.Resources[key] = new SolidColorBrush(C(0, 112, 112));
            box.CornerRadius = new CornerRadius(0);
            box.Padding = new Thickness(4, 1, 4, 1);
            box.MinHeight = T.RowHeight + 4;
        }

        /// <summary>
        /// Returns a Border rather than a Button, so callers hook Tapped. The tip also becomes the
        /// accessible name, because the caption may be only an ellipsis or bracketed text.
        /// </summary>
        private Border SmallButton(string label, string tip)
        {
            var caption = Text(label);
            caption.TextWrapping = TextWrapping.NoWrap;
            caption.HorizontalAlignment = HorizontalAlignment.Center;
            // The caption is turned white only when neither retro mode nor Light is set.
            if (!T.IsRetro && !Light)
                caption.Foreground = new SolidColorBrush(Colors.White);

            var button = new Border { Child = caption };
            button.Padding = T.IsRetro ? new Thickness(1, 0, 1, 0) : new Thickness(12, 5, 12, 6);
            button.CornerRadius = new CornerRadius(T.IsRetro ? 0 : 4);
            button.Background = T.IsRetro ? BoxBrush : IdleButton;
            button.VerticalAlignment = VerticalAlignment.Center;
            ToolTipService.SetToolTip(button, tip);
            AutomationProperties.SetName(button, tip);
            return button;
        }

        /// <summary>
        /// Each read rebuilds the full Values dictionary.
        /// </summary>
        private string Kind
        {
            get
            {
                // Values("kind") always returns something: "" when there is no Kind field, otherwise
                // the chosen option.
                return Value("kind");
            }
        }

        /// <summary>
        /// values comes from a single Values call per Relayout, so every row is judged against the
        /// same snapshot. A row whose Kinds is null shows for every kind, while an empty Kinds list
        /// hides it for all kinds.
        /// </summary>
        private bool IsVisible(Row r, IReadOnlyDictionary<string, string> values)
        {
            var def = r.Def;
            // A row shows only for the kinds it lists, only while its section is open, and only if
            // its own VisibleWhen agrees.
            if (def.Kinds is not null
                && !def.Kinds.Contains(values.GetValueOrDefault("kind", "")))
                return false;
            if (def.Section is not null && !_openSections.Contains(def.Section))
                return false;
            return def.VisibleWhen?.Invoke(values) ?? true;
        }

        /// <summary>
        /// Reads the first control present, checking text, password, check and choice in that
        /// order. A check reads as "on" or "", which are the strings SetValue accepts.
        /// </summary>
        private static string RowValue(Row r)
        {
            if (r.Text is not null) return r.Text.Text;
            if (r.Pwd is not null) return r.Pwd.Password;
            if (r.Check is not null) return r.Check.IsChecked == true ? "on" : "";
            if (r.Choice is not null) return r.Choice.SelectedItem as string ?? "";
            return "";
        }

        public Dictionary<string, string> Values()
        {
            var result = new Dictionary<string, string>();
            // Only the first row keyed "kind" counts. With no such row, "kind" is "", so in each
            // group the first row with no Kinds list is chosen, or failing that the group's first
            // row.
            var kindRow = _rows.FirstOrDefault(r => r.Def.Key == "kind");
            var kind = kindRow is not null ? RowValue(kindRow) : "";
            result["kind"] = kind;
            // A control appearing more than once under the same Key is taken as alternatives, and the
            // one visible under the current value of "kind" is used rather than the first in the list,
            // so that Ftp's "username" and Smtp's "username" read back as whichever the box is showing.
            foreach (var group in _rows
                .Where(r => r.Def.Type != ConnectFieldType.Section && r.Def.Key != "kind")
                .GroupBy(r => r.Def.Key))
            {
                // For example, with two "username" rows whose Kinds are [Ftp] and [Smtp], kind
                // Smtp reads the second row. When no row matches, the first row is used anyway, so
                // every non-section key is present in the result.
                var r = group.FirstOrDefault(r => r.Def.Kinds is null || r.Def.Kinds.Contains(kind))
                    ?? group.First();
                result[group.Key] = RowValue(r);
            }
            return result;
        }

        /// <summary>
        /// Builds the whole dictionary for a single lookup; a key that is absent reads as "".
        /// </summary>
        private string Value(string key) => Values().GetValueOrDefault(key, "");

        /// <summary>
        /// Writes to every row that has the key, not only the visible one, so each per-kind
        /// alternative ends up holding the same value.
        /// </summary>
        private void SetValue(string key, string value)
        {
            // A key of '?' plus a field key sets the placeholder of the matching text and password
            // rows instead of their content. For example, ("?port", "22") shows 22 as a hint.
            if (key.StartsWith('?'))
            {
                foreach (var r in _rows.Where(r => r.Def.Key == key[1..]))
                {
                    if (r.Text is not null) r.Text.PlaceholderText = value;
                    if (r.Pwd is not null) r.Pwd.PlaceholderText = value;
                }
                return;
            }
            // A key of '+' plus a section key opens that section for "on" and closes it for any
            // other value. The header text and row visibility follow only at the next Relayout.
            if (key.StartsWith('+'))
            {
                if (value == "on") _openSections.Add(key[1..]);
                else _openSections.Remove(key[1..]);
                return;
            }

            foreach (var r in _rows.Where(r => r.Def.Key == key))
            {
                if (r.Text is not null && r.Text.Text != value) r.Text.Text = value;
                if (r.Pwd is not null && r.Pwd.Password != value) r.Pwd.Password = value;
                // Any value other than "on" unchecks the box.
                if (r.Check is not null) r.Check.IsChecked = value == "on";
                if (r.Choice is not null)
                {
                    var i = r.Choice.Items.IndexOf(value);
                    // A combo without fixed options holds whatever it was saved as even when that is
                    // not in the list, so an unknown value is added rather than blanked. Not for a
                    // fixed Choice, where an unknown value really is the first option.
                    if (i < 0 && value.Length > 0 && r.Def.Options is null)
                    {
                        r.Choice.Items.Add(value);
                        i = r.Choice.Items.Count - 1;
                    }
                    // An unmatched value on a fixed Choice falls back to the first item, or to no
                    // selection when the combo is empty; a free-form combo falls back to no selection.
                    // For example, "" on a fixed Choice selects its first option.
                    r.Choice.SelectedIndex = i >= 0 ? i : (r.Choice.Items.Count > 0 && r.Def.Options is not null ? 0 : -1);
                }
            }
        }

        /// <summary>
        /// The order of steps matters: reset every missing key to its default, set kind, set the
        /// rest, then ask the hook. All of it runs with _filling set, and the finally block clears
        /// the flag even if a setter or the hook throws.
        /// </summary>
        private void Fill(Dictionary<string, string> values)
        {
            _filling = true;
            try
            {
                // Every section starts closed for each record, unless the values include a '+'
                // section key set to "on".
                _openSections.Clear();
                // A control a caller did not include keeps a sensible starting value rather than
                // whatever it last showed: the first option of a Choice, otherwise "".
                foreach (var r in _rows)
                    if (r.Def.Type != ConnectFieldType.Section && !values.ContainsKey(r.Def.Key))
                        SetValue(r.Def.Key, r.Def.Type == ConnectFieldType.Choice && r.Def.Options is { Count: > 0 }
                            ? r.Def.Options[0]
                            : "");

                // Set "kind" first so the second pass that shows a Private-key or a Password row does
                // so with the right boxes already present.
                if (values.TryGetValue("kind", out var pickedKind))
                    SetValue("kind", pickedKind);
                foreach (var kv in values)
                {
                    if (kv.Key == "kind") continue;
                    SetValue(kv.Key, kv.Value);
                }

                // The hook is called as though "kind" had just changed, so it can derive fields
                // for the loaded record. Its answers fill only keys the record lacked, except '?'
                // placeholder keys, which always apply, so saved values are never overwritten.
                var changed = _spec.Changed?.Invoke("kind", Values());
                if (changed is not null)
                    foreach (var kv in changed)
                        if (!values.ContainsKey(kv.Key) || kv.Key.StartsWith('?'))
                            SetValue(kv.Key, kv.Value);
            }
            finally
            {
                _filling = false;
            }

            // Runs once, after the flag is cleared and all values are in place.
            Relayout();
            SetStatus("", ConnectStatus.Info);
        }

        /// <summary>
        /// The hook receives the changed key and a fresh Values snapshot, and the pairs it returns
        /// are written back with _filling set, so those writes do not re-enter OnChanged. Relayout
        /// runs on every change, even when the hook returns nothing.
        /// </summary>
        private void OnChanged(string key)
        {
            if (_filling) return;
            // Switching kind clears the status, except while _running is set.
            if (key == "kind" && _running is null)
                SetStatus("", ConnectStatus.Info);

            var changed = _spec.Changed?.Invoke(key, Values());
            if (changed is { Count: > 0 })
            {
                _filling = true;
                try
                {
                    foreach (var kv in changed)
                        SetValue(kv.Key, kv.Value);
                }
                finally
                {
                    _filling = false;
                }
            }
            Relayout();
        }

        /// <summary>
        /// Takes one Values snapshot up front and then decides each row against it, refreshing
        /// section headers along the way so their markers match _openSections.
        /// </summary>
        private void Relayout()
        {
            var values = Values();
            foreach (var r in _rows)
            {
                r.Root.Visibility = IsVisible(r, values) ? Visibility.Visible : Visibility.Collapsed;
                if (r.Def.Type == ConnectFieldType.Section)
                    SetSectionText(r);
            }
        }

        private void SetSectionText(Row r)
        {
            var open = _openSections.Contains(r.Def.Key);
            // For example, an open section labelled Advanced reads "▾  Advanced", or "[-]
            // Advanced" in retro mode.
            r.Header.Text = (open ? (T.IsRetro ? "[-] " : "▾  ") : (T.IsRetro ? "[+] " : "▸  ")) + r.Def.Label;
        }

        private void ToggleSection(string key)
        {
            // Remove returns false when the key was absent, so this one call both closes an open
            // section and opens a closed one.
            if (!_openSections.Remove(key))
                _openSections.Add(key);
            Relayout();
        }
    }
}
