#nullable enable annotations
#nullable disable warnings
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using CaptainsDeck.App.Input;
using CaptainsDeck.App.Theming;
using CaptainsDeck.Providers.Remote;

namespace CaptainsDeck.App.Controls;

/// <summary>Themed modal over the page: each dialog is a <see cref="BoxBase"/> whose root grid the host shows.
/// Retro: a double-framed box with its title set into the top edge and an underlined hot letter per button;
/// Windows: a rounded, bordered card.</summary>
public sealed partial class DialogHost : Grid
{
    /// <summary>The shell the dialog kinds build on - title, body, button row, themed colours and hot-letter labels;
    /// each concrete kind renders its own body.</summary>
    public abstract partial class BoxBase
    {
        /// <summary>
        /// Index into Buttons of the highlighted button, set from the constructor argument before
        /// RefreshButtons first runs.
        /// </summary>
        protected readonly DialogHost Host;
        protected readonly ThemeBrushes T;
        protected int Selected;
        protected readonly bool Danger;
        private readonly bool _letterKeys;
        private TextBlock? _titleBlock;

        /// <summary>The dialog as a one-line description for the verifier.</summary>
        public abstract string Describe();

        /// <summary>Runs button <paramref name="index"/> (left to right) - one path for the buttons, the keys and the API.</summary>
        protected abstract void Activate(int index);

        /// <summary>Sets the rendered title - the retro space-padded form, otherwise the plain text - for the dialogs
        /// that retitle as their content changes; a no-op until the title block exists.</summary>
        protected void SetTitle(string title)
        {
            // The retro title is padded with a space each side so the box background clears the
            // frame line around the text.
            if (_titleBlock != null) _titleBlock.Text = T.IsRetro ? " " + title + " " : title;
        }

        protected readonly StackPanel Body = new() { Spacing = 8 };
        private readonly Border _box = new();
        private readonly StackPanel _buttonsPanel = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Spacing = 10 };
        protected readonly List<(Border Border, TextBlock Face, string Text)> Buttons = new();

        /// <summary>The grid this dialog's box renders into.</summary>
        public Grid Root { get; } = new();
        protected readonly List<char> Hot = new();

        protected BoxBase(DialogHost host, string title, string[] buttons,
            int selected, bool danger, ThemeBrushes t, double width, bool letterKeys = false)
        {
            Host = host;
            T = t;
            Selected = selected;
            Danger = danger;
            _letterKeys = letterKeys;
            Root.HorizontalAlignment = HorizontalAlignment.Center;
            Root.VerticalAlignment = VerticalAlignment.Center;
            Root.Width = width;
            var stack = new StackPanel { Spacing = t.IsRetro ? 6 : 14 };
            // Only the modern card has its title inside the stack; the retro title is set into the
            // frame further down.
            if (!t.IsRetro) stack.Children.Add(_titleBlock = new TextBlock { Text = title, FontSize = 18, FontWeight = FontWeights.SemiBold, Foreground = Fg });
            stack.Children.Add(Body);
            // The button row is left out entirely when there are no buttons, so it adds no
            // spacing.
            if (buttons.Length > 0) stack.Children.Add(_buttonsPanel);
            for (var i = 0; i < buttons.Length; i++) AddButton(buttons[i], i);

            if (t.IsRetro)
            {
                // Two nested 1px borders with 2px between them draw the retro double frame.
                var innerFrame = new Border { BorderBrush = FrameBrush, BorderThickness = new Thickness(1), Padding = new Thickness(14, 16, 14, 10), Child = stack };
                var outerFrame = new Border { BorderBrush = FrameBrush, BorderThickness = new Thickness(1), Padding = new Thickness(2), Child = innerFrame };
                var grid = new Grid();
                grid.Children.Add(outerFrame);
                grid.Children.Add(new Border
                {
                    Background = BoxBrush,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, -Math.Round(t.RowHeight / 2d) + 1, 0, 0),
                    Child = _titleBlock = new TextBlock { Text = " " + title + " ", Foreground = Fg, FontFamily = t.Font, FontSize = t.FontSize },
                });
                // The extra top padding leaves room for the title lifted above the frame.
                _box.Padding = new Thickness(8, 12, 8, 8);
                _box.Child = grid;
            }
            else
            {
                _box.Padding = new Thickness(24, 20, 24, 20);
                _box.CornerRadius = new CornerRadius(8);
                _box.BorderThickness = new Thickness(1);
                _box.BorderBrush = FrameBrush;
                _box.Child = stack;
            }
            _box.Background = BoxBrush;
            Root.Children.Add(_box);
            // Runs after the buttons and panels exist so the highlight reflects Selected from the
            // start.
            RefreshButtons();
        }

        protected bool Light => T.BaseTheme == ElementTheme.Light;

        /// <summary>Theme colours: retro a grey box with black text (red with white text for a dangerous one);
        /// windows a light or dark card.</summary>
        protected SolidColorBrush BoxBrush => new(T.IsRetro
            ? (Danger ? C(0xAA, 0, 0) : C(0xAA, 0xAA, 0xAA))
            : (Light ? C(0xFB, 0xF9, 0xF4) : C(0x2B, 0x2B, 0x2B)));
        protected SolidColorBrush Fg => new(T.IsRetro ? (Danger ? Colors.White : Colors.Black) : (Light ? C(0x2A, 0x28, 0x26) : C(0xEE, 0xEE, 0xEE)));
        protected SolidColorBrush FrameBrush => new(T.IsRetro ? (Danger ? Colors.White : Colors.Black)
            : (Light ? C(0xD0, 0xC9, 0xBC) : C(0x45, 0x45, 0x45)));
        protected SolidColorBrush Muted => new(T.IsRetro
            ? (Danger ? C(0xFF, 0xFF, 0x55) : C(0x20, 0x20, 0x20))
            : (Light ? C(0x6A, 0x66, 0x5F) : C(0xA8, 0xA8, 0xA8)));
        protected SolidColorBrush IdleButton => new(Light ? C(0xE6, 0xE1, 0xD6) : C(0x3A, 0x3A, 0x3A));

        /// <summary>
        /// Always fully opaque.
        /// </summary>
        protected static Windows.UI.Color C(byte r, byte g, byte b) => ColorHelper.FromArgb(255, r, g, b);

        protected TextBlock Text(string s, bool mute = false, bool wrap = true, bool bold = false) => new()
        {
            Text = s,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = mute ? Muted : Fg,
            FontFamily = T.IsRetro ? T.Font : new FontFamily("Segoe UI Variable Text"),
            FontSize = T.IsRetro ? T.FontSize : 14,
        };

        /// <summary>The hotkey letter for a label: the preferred one if present and free, else the first free letter
        /// before any '(', skipping one already in use; -1 when there is none.</summary>
        protected int PickHot(string label, char prefer = '\0')
        {
            var idx = -1;
            // The preferred letter is matched case-insensitively; Hot holds upper-case letters
            // only.
            if (prefer != '\0') idx = label.IndexOf(prefer.ToString(), StringComparison.OrdinalIgnoreCase);
            // A preferred letter that is already taken falls back to the scan below.
            if (idx >= 0 && Hot.Contains(char.ToUpperInvariant(label[idx]))) idx = -1;
            // The scan stops at the first free letter, e.g. "Open" with 'O' taken yields 1, the
            // 'p'.
            for (var j = 0; idx < 0 && j < label.Length; j++)
            {
                // Letters from a '(' onward are never picked, so "Delete (all)" can only use
                // letters of "Delete".
                if (label[j] == '(') break;
                var c = char.ToUpperInvariant(label[j]);
                // Only ASCII A-Z qualify; digits, spaces and accented letters are skipped. Picking
                // a letter does not add it to Hot.
                if (c is >= 'A' and <= 'Z' && !Hot.Contains(c)) idx = j;
            }
            return idx;
        }

        /// <summary>Renders <c>before[hot]after</c> with the hot letter underlined; plain text when
        /// <paramref name="hot"/> is outside the label.</summary>
        protected static void SetLabel(TextBlock tb, string before, string label, int hot, string after = "")
        {
            // Cleared first so a relabel does not append to the old inlines.
            tb.Inlines.Clear();
            if (hot < 0 || hot >= label.Length) tb.Text = before + label + after;
            else
            {
                // Empty runs are skipped. For example, before "[ ", label "Yes", hot 0 gives "[ "
                // then an underlined "Y" then "es ]".
                if (before.Length + hot > 0) tb.Inlines.Add(new Run { Text = before + label[..hot] });
                var u = new Underline();
                u.Inlines.Add(new Run { Text = label[hot].ToString() });
                tb.Inlines.Add(u);
                if (label.Length - hot - 1 + after.Length > 0) tb.Inlines.Add(new Run { Text = label[(hot + 1)..] + after });
            }
        }
    }
}
