/*
 * Draws a strip of numbered function-key cells with a trailing area for keyed status items, and
 * reports taps on a key cell through KeyClicked. The constructor only lays out the columns; key
 * cells appear once ApplyTheme runs, and each later call rebuilds them all from the given theme.
 * SetExtra adds, replaces or removes status items in Extras and styles new ones from the most
 * recently applied theme. ApplyTheme restyles items already present, so items added before any
 * theme get styled on the next call.
 */
using System;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using CaptainsDeck.App.Theming;

namespace CaptainsDeck.App.Controls;

/// <summary>Midnight Commander-style function-key strip: key numbers and action labels.</summary>
public sealed class FunctionKeyBar : UserControl
{
    /// <summary>
    /// Must keep the same length as Labels, because the grid's columns and the Extras column index
    /// come from Labels.Length.
    /// </summary>
    private static readonly string[] RetroLabels = ["Help", "Rename", "View", "Edit", "Copy", "RenMov", "Mkdir", "Delete", "PullDn", "Quit"];
    private static readonly string[] Labels = ["Help", "Rename", "View", "Edit", "Copy", "Move", "New Folder", "Delete", "Menu", "Quit"];
    private readonly Grid _grid = new();
    private ThemeBrushes? _theme;
    public StackPanel Extras { get; } = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

    public FunctionKeyBar()
    {
        // With ten labels, columns 0 to 9 share the width equally and column 10 sizes to fit
        // Extras.
        for (int i = 0; i < Labels.Length; i++)
            _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(Extras, Labels.Length);
        Content = _grid;
    }

    /// <summary>Trailing slot in the F-key row — a tappable status item. Re-calling with an
    /// existing key replaces its text, tooltip and handler; text null removes the item.</summary>
    public void SetExtra(string key, string? text, string? tooltip, Action? click)
    {
        // Items are found by their Tag, so each key has at most one item in the strip.
        var existing = Extras.Children.OfType<Border>().FirstOrDefault(b => (string?)b.Tag == key);
        if (text is null)
        {
            if (existing is not null) Extras.Children.Remove(existing);
            return;
        }
        var label = new TextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 8, 0),
        };
        // Before any theme has been applied, the item keeps default text styling until the next
        // ApplyTheme call restyles it.
        if (_theme is { } t)
        {
            label.Foreground = t.FKeyLabelForeground ?? t.FKey;
            label.FontFamily = t.Font;
            label.FontSize = t.IsRetro ? t.FontSize : 12;
        }
        var item = new Border
        {
            Tag = key,
            Child = label,
            Background = new SolidColorBrush(Colors.Transparent),
        };
        if (tooltip is not null) ToolTipService.SetToolTip(item, tooltip);
        if (click is not null) item.Tapped += (_, _) => click();
        if (existing is not null)
        {
            // Swapping at the same index keeps a replaced item in its place instead of moving it
            // to the end.
            int at = Extras.Children.IndexOf(existing);
            Extras.Children[at] = item;
        }
        else Extras.Children.Add(item);
    }

    public event System.Action<int>? KeyClicked;

    public void ApplyTheme(ThemeBrushes t)
    {
        _theme = t;
        _grid.Children.Clear();
        // Re-attach the trailing slot after the wipe so it stays in this row.
        _grid.Children.Add(Extras);
        foreach (var tb in Extras.Children.OfType<Border>().Select(b => b.Child).OfType<TextBlock>())
        {
            tb.Foreground = t.FKeyLabelForeground ?? t.FKey;
            tb.FontFamily = t.Font;
            tb.FontSize = t.IsRetro ? t.FontSize : 13;
        }
        _grid.Background = t.FKeyBarBackground;
        // In retro mode the bar is one row plus two, so a RowHeight of 20 gives 22; otherwise it
        // is a fixed 28.
        _grid.Height = Math.Round(t.IsRetro ? t.RowHeight + 2 : 28);
        var fLabels = t.IsRetro ? RetroLabels : Labels;
        for (int i = 0; i < fLabels.Length; i++)
        {
            // Key numbers are 1-based, so the first cell reports 1. This is a fresh copy for each
            // iteration, so every tap handler captures its own number.
            int key = i + 1;
            var cell = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Stretch };
            cell.Children.Add(new TextBlock
            {
                Text = t.IsRetro ? key.ToString() : "F" + key, Foreground = t.FKey, FontFamily = t.Font,
                FontSize = t.IsRetro ? t.FontSize : 13, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(t.IsRetro ? 2 : 10, 0, t.IsRetro ? 0 : 5, 0),
            });
            var label = new Border
            {
                Background = t.FKeyLabelBackground,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Child = new TextBlock
                {
                    Text = fLabels[i], Foreground = t.FKeyLabelForeground,
                    FontFamily = t.Font, FontSize = t.IsRetro ? t.FontSize : 13,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 4, 0),
                },
            };
            cell.Children.Add(label);
            var cellBorder = new Border { Child = cell, Background = new SolidColorBrush(Colors.Transparent), Margin = new Thickness(0, 0, t.IsRetro ? 6 : 0, 0) };
            // When labels have their own background, the label's minimum width follows the cell: a
            // 120-wide cell gives 96, so the shading fills the cell minus room for the number.
            // Math.Max keeps cells narrower than 24 at 0.
            if (t.FKeyLabelBackground is not null)
            {
                label.Width = double.NaN;
                cellBorder.SizeChanged += (_, e) =>
                {
                    label.MinWidth = Math.Max(0, e.NewSize.Width - 24);
                };
            }
            cellBorder.Tapped += (_, _) => KeyClicked?.Invoke(key);
            Grid.SetColumn(cellBorder, i);
            _grid.Children.Add(cellBorder);
        }
    }
}
