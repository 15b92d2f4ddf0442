using CaptainsDeck.App.Diagnostics;
using CaptainsDeck.App.Theming;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace CaptainsDeck.App.Controls;

public sealed partial class DialogHost : Grid
{
    /// <summary>The frame of the Settings box: the page list with its search box on the left, the page
    /// title, the scrolling page and the help lines on the right, and how a page is turned into stops.</summary>
    public sealed partial class SettingsBox : BoxBase
    {
        private readonly List<Stop> _stops = new();
        private readonly TextBox _search;
        private string _searchShown = "";
        private readonly StackPanel _content;
        private readonly ScrollViewer _scroll;
        /// <summary>Alt+letter shortcuts of the buttons on the page shown.</summary>
        private readonly Dictionary<char, Action> _hot = new();
        private readonly List<(Border Row, TextBlock Label, FontIcon? Icon)> _navItems = new();

        /// <summary>True when the box closed so that it is shown again, built fresh.</summary>
        public TaskCompletionSource<bool> Completion { get; } = new();

        public SettingsBox(DialogHost host, SettingsSpec spec, ThemeBrushes t)
            : base(host, spec.Title, [], 0, false, t, BoxWidth(host, t, spec.Pages.Count == 1))
        {
            _spec = spec;
            _handle = spec.Handle ?? new SettingsHandle();

            _pageTitle = Text("", bold: true);
            if (!t.IsRetro) _pageTitle.FontSize = 16;
            _closeText = Text(t.IsRetro ? "[ Esc ]" : "Close", wrap: false);
            if (!t.IsRetro) _closeText.FontSize = 13;
            _close = new Border
            {
                Child = _closeText,
                Padding = t.IsRetro ? new Thickness(1, 0, 1, 0) : new Thickness(12, 4, 12, 5),
                CornerRadius = new CornerRadius(t.IsRetro ? 0 : 4),
                Background = t.IsRetro ? new SolidColorBrush(C(0, 170, 170)) : IdleButton,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
            };
            _close.Tapped += (_, e) => { e.Handled = true; Close(false); };
            _help = Text("", mute: true);
            _help.MaxLines = HelpLines;
            _help.Height = HelpLines * (t.IsRetro ? t.RowHeight : 19);
            _help.TextTrimming = TextTrimming.CharacterEllipsis;

            _content = new StackPanel { Spacing = t.IsRetro ? 0 : 2, Margin = new Thickness(0, 0, t.IsRetro ? 2 : 14, 0) };
            _scroll = new ScrollViewer
            {
                Content = _content,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Height = PageHeight(host),
            };
            // A table that fills its page is sized again whenever the page or the room changes.
            _scroll.SizeChanged += (_, _) => FitTables();
            _content.SizeChanged += (_, _) => FitTables();

            var right = new Grid { RowSpacing = t.IsRetro ? 0 : 8 };
            right.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            right.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            right.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            right.Children.Add(_pageTitle);
            right.Children.Add(_close);
            Grid.SetRow(_scroll, 1);
            right.Children.Add(_scroll);
            Grid.SetRow(_help, 2);
            right.Children.Add(_help);

            _search = new TextBox
            {
                PlaceholderText = "Search settings",
                FontFamily = t.IsRetro ? t.Font : new FontFamily("Segoe UI Variable Text"),
                FontSize = t.IsRetro ? t.FontSize : 14,
            };
            if (t.IsRetro) StyleRetroInput(_search);

            var layout = new Grid { ColumnSpacing = t.IsRetro ? t.CharWidth * 2 : 18 };
            if (Single)
                layout.Children.Add(right);
            else
            {
                layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(NavWidth) });
                layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var nav = new StackPanel { Spacing = t.IsRetro ? 0 : 2 };
                nav.Children.Add(_search);
                for (var i = 0; i < spec.Pages.Count; i++)
                {
                    var page = i;
                    var label = Text(spec.Pages[i].Title, wrap: false);
                    label.VerticalAlignment = VerticalAlignment.Center;
                    label.TextTrimming = TextTrimming.CharacterEllipsis;
                    // The retro font has no icon glyphs, so its list is text only.
                    var icon = t.IsRetro ? null : new FontIcon { Glyph = spec.Pages[i].Glyph, FontSize = 15, FontFamily = ThemeBrushes.IconFont };
                    var inside = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
                    if (icon != null) inside.Children.Add(icon);
                    inside.Children.Add(label);
                    var row = new Border
                    {
                        Child = inside,
                        Height = RowHeight,
                        Padding = new Thickness(t.IsRetro ? 1 : 10, 0, 8, 0),
                        CornerRadius = new CornerRadius(t.IsRetro ? 0 : 4),
                        Margin = new Thickness(0, i == 0 ? (t.IsRetro ? t.RowHeight / 2 : 8) : 0, 0, 0),
                    };
                    row.Tapped += (_, e) => { e.Handled = true; NavFocus = true; GoToPage(page); };
                    _navItems.Add((row, label, icon));
                    nav.Children.Add(row);
                }
                layout.Children.Add(nav);
                Grid.SetColumn(right, 1);
                layout.Children.Add(right);
            }
            Body.Children.Add(layout);

            // Typing in the search box filters live; the results stand in for the page.
            _search.TextChanged += (_, _) => { if (_search.Text != _searchShown) { NavFocus = true; ShowPage(false); } };
            _search.GotFocus += (_, _) => { if (!NavFocus) { NavFocus = true; Paint(); } };

            _handle.RefreshImpl = Refresh;
            _handle.RebuildImpl = () => { _searchCache = null; ShowPage(true); };
            _handle.ReopenImpl = () => Close(true);
            Host.SizeChanged += OnHostSizeChanged;

            // Where the handle left off: the page, the stop, the focus and the search.
            _page = Math.Clamp(_handle.Page, 0, Math.Max(0, spec.Pages.Count - 1));
            _stop = Math.Max(0, _handle.Stop);
            NavFocus = _handle.NavFocus;
            if (!Single && _handle.Search.Length > 0) _search.Text = _handle.Search;
            ShowPage(true);
        }

        /// <summary>The page's height: the window's height less the box's frame, within sensible bounds.</summary>
        private double PageHeight(DialogHost host)
        {
            var room = host.ActualHeight > 0 ? host.ActualHeight : 800;
            return Math.Clamp(room - (T.IsRetro ? 8 : 11) * RowHeight, 6 * RowHeight, 26 * RowHeight);
        }

        private void OnHostSizeChanged(object sender, SizeChangedEventArgs e)
        {
            Root.Width = BoxWidth(Host, T, Single);
            _scroll.Height = PageHeight(Host);
            FitTables();
        }

        /// <summary>The page's elements, or a note saying why there are none when building it failed.</summary>
        private IReadOnlyList<SettingsElement> BuildPage(SettingsPage page)
        {
            try { return page.Build(); }
            catch (Exception e)
            {
                AppLog.Crash("settings-page", e);
                return [new SettingsNote("This page couldn't be shown: " + e.Message)];
            }
        }

        /// <summary>Shows page <paramref name="index"/> (kept within the pages), leaving any search.</summary>
        private void GoToPage(int index)
        {
            if (_spec.Pages.Count == 0) return;
            index = Math.Clamp(index, 0, _spec.Pages.Count - 1);
            if (Searching) { _searchShown = ""; _search.Text = ""; _searchCache = null; }
            _page = index;
            ShowPage(false);
        }

        /// <summary>Builds the current page, or the search results while the search box holds text, into
        /// stops. <paramref name="keepStop"/> keeps the marked stop and the scroll position (a rebuild of
        /// the same page); otherwise the page starts at its top.</summary>
        private void ShowPage(bool keepStop)
        {
            var searching = Searching;
            _searchShown = searching ? _search.Text : "";
            var elements = searching ? SearchResults() : _spec.Pages.Count > 0 ? BuildPage(_spec.Pages[_page]) : [];
            _pageTitle.Text = searching ? "Found in Settings" : _spec.Pages.Count > 0 ? _spec.Pages[_page].Title : "";

            _stops.Clear();
            _hot.Clear();
            _content.Children.Clear();
            var first = true;
            foreach (var element in elements)
            {
                switch (element)
                {
                    case SettingsSection s:
                        var heading = Text(T.IsRetro ? s.Title.ToUpperInvariant() : s.Title, bold: !T.IsRetro);
                        heading.Foreground = Muted;
                        heading.Margin = new Thickness(T.IsRetro ? 1 : 8, first ? 0 : T.IsRetro ? T.RowHeight : 14, 0, T.IsRetro ? 0 : 4);
                        _content.Children.Add(heading);
                        break;
                    case SettingsNote n:
                        var note = Text(n.Text, mute: true);
                        note.Margin = new Thickness(T.IsRetro ? 1 : 8, 2, 8, 4);
                        _content.Children.Add(note);
                        break;
                    case SettingItem item:
                        AddRow(item);
                        break;
                    case SettingsButtons b:
                        AddButtons(b.Buttons.Select(x => (x.Label, x.Run, x.Enabled, x.Help)).ToList(),
                            new Thickness(T.IsRetro ? 1 : 8, T.IsRetro ? 0 : 6, 0, T.IsRetro ? 0 : 4));
                        break;
                    case SettingsTable table:
                        AddTable(table);
                        break;
                }
                first = false;
            }

            _stop = keepStop ? Math.Clamp(_stop, 0, Math.Max(0, _stops.Count - 1)) : 0;
            // A page without anything to stop on keeps the keyboard in the page list.
            if (_stops.Count == 0) NavFocus = true;
            if (!keepStop) _scroll.ChangeView(null, 0, null, true);
            Refresh();
            Reveal();
        }

        /// <summary>One setting: its label on the left and, on the right, the control its kind calls for.</summary>
        private void AddRow(SettingItem it)
        {
            var index = _stops.Count;
            var label = Text(it.Label);
            label.VerticalAlignment = VerticalAlignment.Center;
            var grid = new Grid { ColumnSpacing = 12 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var chrome = new Border
            {
                Child = grid,
                MinHeight = RowHeight,
                Padding = new Thickness(T.IsRetro ? 1 : 8, T.IsRetro ? 0 : 3, T.IsRetro ? 1 : 8, T.IsRetro ? 0 : 3),
                CornerRadius = new CornerRadius(T.IsRetro ? 0 : 4),
            };
            var row = new RowStop { Item = it, Chrome = chrome, Label = label, Anchor = chrome };
            // A switch for on/off, a drop-down for a named set of values, a stepper for values that only
            // step, and the value with its editor for everything else.
            var control = it.IsOn != null ? Switch(row)
                : it.Options != null ? Dropdown(row, index)
                : it.Change != null && it.Edit == null ? Stepper(row, index)
                : EditValue(row, index);
            control.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(control, 1);
            grid.Children.Add(label);
            grid.Children.Add(control);
            // A click marks the row; on a switch it also flips it.
            chrome.Tapped += (_, _) =>
            {
                Focus(index);
                if (it.IsOn != null) _ = EditOrStep(row, 1);
            };
            _stops.Add(row);
            _content.Children.Add(chrome);
        }
    }
}
