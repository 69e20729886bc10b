/*
 * Lays the choice cards out in equal columns: two across, wrapping onto new rows, every card in a
 * row as tall as the tallest.
 */
using Windows.Foundation;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace CalneTo.App.Apps;

/// <summary>A two-column grid of equal cards with the given gap.</summary>
internal sealed class ChoiceGrid(double gap) : Panel
{
    const int Columns = 2;

    protected override Size MeasureOverride(Size available)
    {
        var width = double.IsInfinity(available.Width) ? 480 : available.Width;
        var cell = (width - gap * (Columns - 1)) / Columns;
        double height = 0, row = 0;
        for (var i = 0; i < Children.Count; i++)
        {
            Children[i].Measure(new Size(cell, double.PositiveInfinity));
            row = Math.Max(row, Children[i].DesiredSize.Height);
            if (i % Columns == Columns - 1 || i == Children.Count - 1) { height += row + (height > 0 ? gap : 0); row = 0; }
        }
        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        var cell = (final.Width - gap * (Columns - 1)) / Columns;
        double y = 0;
        for (var start = 0; start < Children.Count; start += Columns)
        {
            double row = 0;
            for (var i = start; i < Math.Min(start + Columns, Children.Count); i++) row = Math.Max(row, Children[i].DesiredSize.Height);
            for (var i = start; i < Math.Min(start + Columns, Children.Count); i++)
                Children[i].Arrange(new Rect((i - start) * (cell + gap), y, cell, row));
            y += row + gap;
        }
        return final;
    }
}
