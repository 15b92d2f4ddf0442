/*
 * Shows a stack of transfer rows anchored to the bottom-right corner. Show reuses a list of row
 * views, adding or dropping rows at the end to match the entry count, then rewriting each row in
 * place. The last applied theme is kept so rows built later get the same styling. Row taps and
 * context menus raise Clicked or CancelRequested with the row's current Id. The pause item instead
 * flips a shared flag on TransferControl.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace CaptainsDeck.App.Controls;

/// <summary>
/// The stack of transfers, shown over the pane: everything that is running or waiting its
/// turn. Renderer-independent: <see cref="Show"/> takes plain entries. Clicking a row asks for
/// its progress; right-clicked, it pauses, cancels or leaves the queue.
/// </summary>
public sealed class ActivityPanel : Grid
{
    /// <summary>
    /// Holds each row's Box in the same order as _rows; AddRow and Show change both together so the
    /// indexes stay aligned.
    /// </summary>
    private readonly StackPanel _stack = new() { Spacing = 6 };
    private readonly List<RowView> _rows = new();
    /// <summary>
    /// Null until ApplyTheme runs; rows built before then stay unstyled until it does.
    /// </summary>
    private Theming.ThemeBrushes? _theme;

    /// <summary>A click opened one: its id.</summary>
    public event Action<int>? Clicked;

    /// <summary>The user asked one to stop.</summary>
    public event Action<int>? CancelRequested;

    public ActivityPanel()
    {
        Children.Add(_stack);
        Width = 340;
        HorizontalAlignment = HorizontalAlignment.Right;
        VerticalAlignment = VerticalAlignment.Bottom;
        Margin = new Thickness(0, 0, 16, 40);
        // Starts hidden; Show makes it visible only when it is given at least one entry.
        Visibility = Visibility.Collapsed;
    }

    private RowView AddRow()
    {
        var row = new RowView();

        var text = new StackPanel { Spacing = 4 };
        text.Children.Add(row.Title);
        text.Children.Add(row.Bar);
        text.Children.Add(row.Detail);
        row.Box.Child = text;
        row.Box.Padding = new Thickness(12, 8, 12, 8);
        row.Box.BorderThickness = new Thickness(1);
        // The lambda reads row.Id when the tap happens, so a reused row reports the entry it shows
        // now. Taps on waiting rows are ignored.
        row.Box.Tapped += (_, _) => { if (!row.Waiting) Clicked?.Invoke(row.Id); };

        var menu = new MenuFlyout();
        var pause = new MenuFlyoutItem();
        // Toggles one global flag, so it pauses or resumes every transfer, not just this row.
        pause.Click += (_, _) => Core.IO.TransferControl.Paused = !Core.IO.TransferControl.Paused;
        var cancel = new MenuFlyoutItem();
        cancel.Click += (_, _) => CancelRequested?.Invoke(row.Id);
        var show = new MenuFlyoutItem { Text = "Show progress" };
        show.Click += (_, _) => Clicked?.Invoke(row.Id);
        menu.Items.Add(pause);
        menu.Items.Add(cancel);
        menu.Items.Add(show);
        // Labels are set on each opening because Paused and the row's Waiting state can change
        // after the menu is built.
        menu.Opening += (_, _) =>
        {
            pause.Text = Core.IO.TransferControl.Paused ? "Resume all" : "Pause all";
            cancel.Text = row.Waiting ? "Take out of the queue" : "Cancel";
            pause.Visibility = show.Visibility = row.Waiting ? Visibility.Collapsed : Visibility.Visible;
        };
        row.Box.ContextFlyout = menu;

        _rows.Add(row);
        _stack.Children.Add(row.Box);
        // Rows added after a theme was applied are styled at once.
        if (_theme is not null) StyleRow(row, _theme);
        return row;
    }

    private static void StyleRow(RowView row, Theming.ThemeBrushes t)
    {
        row.Box.Background = t.IsRetro ? t.CursorBar : t.StatusBackground;
        row.Box.BorderBrush = t.Border;
        row.Box.CornerRadius = new CornerRadius(t.IsRetro ? 0 : 6);
        foreach (var text in new[] { row.Title, row.Detail })
        {
            text.Foreground = t.IsRetro ? t.CursorText : t.StatusForeground;
            text.FontFamily = t.IsRetro ? t.Font : new FontFamily("Segoe UI Variable Text");
            text.FontSize = t.IsRetro ? t.FontSize : 12;
        }
        // Overrides the colour the loop gave the title, so outside retro mode the title uses the
        // main foreground while the detail keeps the status colour.
        row.Title.Foreground = t.IsRetro ? t.CursorText : t.Foreground;
    }

    public void ApplyTheme(Theming.ThemeBrushes t)
    {
        _theme = t;
        foreach (var row in _rows) StyleRow(row, t);
    }

    /// <summary>Show these, replacing what is there.</summary>
    public void Show(IReadOnlyList<Entry> entries)
    {
        while (_rows.Count < entries.Count) AddRow();
        // Surplus rows are removed from the end, so entry i always lands in row i.
        while (_rows.Count > entries.Count)
        {
            _stack.Children.Remove(_rows[^1].Box);
            _rows.RemoveAt(_rows.Count - 1);
        }

        for (var i = 0; i < entries.Count; i++)
        {
            var e = entries[i];
            var row = _rows[i];
            row.Id = e.Id;
            row.Waiting = e.Waiting;
            // Text is assigned only when it differs, so an unchanged entry leaves the TextBlock
            // untouched.
            if (row.Title.Text != e.Title) row.Title.Text = e.Title;
            if (row.Detail.Text != e.Detail) row.Detail.Text = e.Detail;
            row.Bar.Visibility = e.Waiting ? Visibility.Collapsed : Visibility.Visible;
            // A running entry with no progress gets an animated bar. For example, Fraction 0 is
            // indeterminate, 0.4 shows 40%, and 1.5 is clamped to a full bar.
            row.Bar.IsIndeterminate = !e.Waiting && e.Fraction <= 0;
            row.Bar.Value = Math.Clamp(e.Fraction, 0, 1);
            row.Box.Opacity = e.Waiting ? 0.8 : 1;
            ToolTipService.SetToolTip(row.Box, e.Waiting ? "Waiting for its turn. Right-click to take it out of the queue." : "Click to show the progress");
        }

        // An empty list collapses the panel; Hide relies on this.
        Visibility = entries.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    public void Hide() => Show(Array.Empty<Entry>());

    /// <summary>
    /// Reports hidden or empty as none. Otherwise rows are joined with " || ", and a running row's
    /// bar value is printed as a whole percent in invariant culture.
    /// </summary>
    public string Describe() => _rows.Count == 0 || Visibility != Visibility.Visible
        ? "activity: none"
        : "activity: " + string.Join(" || ", _rows.Select(r => $"{r.Title.Text} | {r.Detail.Text} | {(r.Waiting ? "waiting" : r.Bar.Value.ToString("P0", System.Globalization.CultureInfo.InvariantCulture))}"));

    /// <param name="Id">who is asked, when it is clicked or cancelled</param>
    /// <param name="Waiting">it has not started: nothing to show, and it can only be taken out of the queue</param>
    public readonly record struct Entry(int Id, string Title, double Fraction, string Detail, bool Waiting);

    private sealed class RowView
    {
        public readonly Border Box;
        public readonly TextBlock Title;
        public readonly TextBlock Detail;
        public readonly ProgressBar Bar;
        public int Id;
        public bool Waiting;

        public RowView()
        {
            Box = new Border();
            Title = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
            Detail = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, Opacity = 0.75 };
            // The range 0 to 1 matches the clamped Fraction that Show writes into Value.
            Bar = new ProgressBar { Minimum = 0, Maximum = 1, Height = 4, MinHeight = 4 };
        }
    }
}
