using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace CaptainsDeck.App.Controls;

/// <summary>
/// Lays its children out left to right and starts a new line when the next one does not fit,
/// with <see cref="Gap"/> pixels between neighbours and between lines.
/// </summary>
public sealed class WrapRow : Panel
{
    public double Gap { get; set; }

    protected override Size MeasureOverride(Size available)
    {
        double x = 0, y = 0, line = 0, width = 0;
        foreach (var child in Children)
        {
            child.Measure(new Size(available.Width, double.PositiveInfinity));
            var s = child.DesiredSize;
            // A child that would cross the right edge starts the next line, unless it is the first
            // on its line.
            if (x > 0 && x + s.Width > available.Width) { y += line + Gap; x = 0; line = 0; }
            x += s.Width + Gap;
            line = Math.Max(line, s.Height);
            width = Math.Max(width, x - Gap);
        }
        return new Size(width, y + line);
    }

    protected override Size ArrangeOverride(Size final)
    {
        double x = 0, y = 0, line = 0;
        foreach (var child in Children)
        {
            var s = child.DesiredSize;
            if (x > 0 && x + s.Width > final.Width) { y += line + Gap; x = 0; line = 0; }
            child.Arrange(new Rect(x, y, s.Width, s.Height));
            x += s.Width + Gap;
            line = Math.Max(line, s.Height);
        }
        return final;
    }
}
