/*
 * Lays out panes by deciding, in the measure pass, whether exactly two children fit side by side,
 * and caching that choice and the row height in fields. ArrangeOverride then places the children
 * from those cached values, so it depends on a measure pass having run first with the same
 * children.
 */
using System;
using System.Linq;
using Windows.Foundation;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace CalneTo.App.Protect
{
    // A minimal “equal column / single column” container. Each child is measured at
    // half the available width, less the gap, and both are arranged into equal columns.
    // Below the breakpoint, or with any number of children other than two, it stacks
    // them at full width.
    internal sealed class PairPanel : Panel
    {
        private readonly double _gap;          // gap between the two columns
        private readonly double _sideBySide;   // side-by-side needs at least this much width
        private bool   _beside;                // last measure decided stacked vs side-by-side
        private double _height;

        public PairPanel(double gap, double sideBySide)
        {
            _gap        = gap;
            _sideBySide = sideBySide;
        }

        protected override Size MeasureOverride(Size available)
        {
            // Unbounded width falls back to the breakpoint itself, which counts as wide enough.
            var width = double.IsInfinity(available.Width) ? _sideBySide : available.Width;
            _beside = width >= _sideBySide && Children.Count == 2;

            // Both columns as tall as the taller of them; stacked, the children sum.
            var col = _beside ? (width - _gap) / 2 : width;
            // Reset each pass; _height becomes the shared row height used when arranging.
            double sum = 0; _height = 0;
            foreach (UIElement c in Children) {
                c.Measure(new Size(col, double.PositiveInfinity));
                _height = Math.Max(_height, c.DesiredSize.Height);
                sum    += c.DesiredSize.Height;
            }
            // Stacked height adds one gap between each pair of children: three of height 100 with
            // gap 20 give 340, and no children give 0.
            return new Size(width, _beside
                ? _height
                : sum + Math.Max(0, Children.Count - 1) * _gap);
        }

        protected override Size ArrangeOverride(Size final)
        {
            if (_beside)
            {
                // Width 500 and gap 20 give columns of 240, the second starting at x 260.
                var col = (final.Width - _gap) / 2;
                for (var i = 0; i < Children.Count; i++)
                    Children[i].Arrange(new Rect(i * (col + _gap), 0, col, _height));
            }
            else
            {
                double y = 0;
                foreach (UIElement c in Children)
                {
                    c.Arrange(new Rect(0, y, final.Width, c.DesiredSize.Height));
                    // The gap added after the last child is never used, which matches measure
                    // counting only the gaps between children.
                    y += c.DesiredSize.Height + _gap;
                }
            }
            return final;
        }
    }
}
