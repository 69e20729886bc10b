/*
 * Defines two stateful help-screen controls. BreathRing stacks a scalable glow, a grey track, a
 * lit arc and the caller's content in one grid, and keeps the last fraction so Size and Set can be
 * called in either order, drawing the arc with SosKit.Arc. Segmented turns option strings into a
 * row of equal buttons and rebuilds them all on every pick. It carries keyboard focus across that
 * rebuild, then reports the new choice through the select callback.
 */
namespace CalneTo.App.Sos;

using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using CalneTo.App.Shell;
using CalneTo.Core.Languages;
using Windows.Foundation;
using Path = Microsoft.UI.Xaml.Shapes.Path;

/// <summary>The breathing ring and the segmented picker of the help screens.</summary>
internal static partial class SosKit
{
    /// <summary>The breathing ring around the circle content: a soft brand
    /// glow behind, a dim track and the lit arc of the remaining fraction,
    /// sized by <see cref="Size"/>.</summary>
    public sealed class BreathRing : Grid
    {
        private readonly Microsoft.UI.Xaml.Shapes.Ellipse _glow;
        private readonly ScaleTransform _glowScale;
        private readonly Microsoft.UI.Xaml.Shapes.Ellipse _track;
        private readonly Path _arc;
        /// <summary>
        /// Holds the last fraction given to Set, starting at 1 so the first Size draws a full ring
        /// even before any Set.
        /// </summary>
        private double _fraction;

        public BreathRing(FrameworkElement content)
        {
            _glow = new Microsoft.UI.Xaml.Shapes.Ellipse();
            // The glow fades from alpha 66 at its centre to 12 at its rim, measured against the
            // ellipse's own bounds.
            var flare = new RadialGradientBrush { MappingMode = BrushMappingMode.RelativeToBoundingBox };
            var c = Brand;
            flare.GradientStops.Add(new GradientStop { Color = Windows.UI.Color.FromArgb(66, c.R, c.G, c.B), Offset = 0 });
            flare.GradientStops.Add(new GradientStop { Color = Windows.UI.Color.FromArgb(12, c.R, c.G, c.B), Offset = 1 });
            _glow.Fill = flare;
            _glowScale = new ScaleTransform();
            _glow.RenderTransform = _glowScale;
            _glow.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);
            _glow.HorizontalAlignment = HorizontalAlignment.Center;
            _glow.VerticalAlignment = VerticalAlignment.Center;
            // The track is size-6 wide with a margin of 3, and its 6px stroke is drawn inside its
            // bounds. The stroke therefore spans 3 to 9 in from the edge, with its centre line at
            // 6, matching the inset of 6 that Arc gets. For size 200: the track is 194, the arc
            // radius 94 and the glow 158.
            _track = new Microsoft.UI.Xaml.Shapes.Ellipse { StrokeThickness = 6 };
            _track.Stroke = B("SXLineSoftBrush");
            _track.Margin = new Thickness(3);
            _arc = new Path { StrokeThickness = 6, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
            _arc.Stroke = new SolidColorBrush(Brand);
            _fraction = 1;
            // Grid draws later children on top, so the glow is lowest, then the track and arc,
            // with the content above them all.
            Children.Add(_glow);
            Children.Add(_track);
            Children.Add(_arc);
            content.HorizontalAlignment = HorizontalAlignment.Center;
            content.VerticalAlignment = VerticalAlignment.Center;
            Children.Add(content);
            AutomationProperties.SetAccessibilityView(_glow, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
        }

        /// <summary>Size in logical pixels (width is height).</summary>
        public void Size(double size)
        {
            // Size lays out every layer and then redraws the arc with the stored fraction.
            Width = Height = size;
            _glow.Width = _glow.Height = size * 0.79;
            _track.Width = _track.Height = size - 6;
            Arc(_arc, size, 6, _fraction);
        }

        public void Set(double fraction)
        {
            _fraction = fraction;
            // Before Size, Width is unset (NaN), so this test fails and the fraction is only
            // stored, ready for Size to draw.
            if (Width > 0) Arc(_arc, Width, 6, fraction);
        }

        /// <summary>The glow's breath as a render-scale transform centred on
        /// the circle.</summary>
        public void Breathe(double scale) { _glowScale.ScaleX = _glowScale.ScaleY = scale; }
    }

    // ------------------- Segmented picker -------------------

    /// <summary>A segmented picker: equal segments on a sunk track, the chosen
    /// one drawn as a raised thumb. With <c>untick</c> a second tap on the
    /// chosen segment clears the choice; otherwise one segment stays chosen.</summary>
    public sealed class Segmented : Grid
    {
        private readonly IReadOnlyList<string> _options;
        private readonly Action<int?> _select;
        private readonly bool _untick;
        /// <summary>
        /// A null value means no segment is chosen.
        /// </summary>
        private int? _picked;
        /// <summary>
        /// Draw rebuilds this inner grid; the outer grid only provides the sunk track, padding and
        /// rounding.
        /// </summary>
        private readonly Grid _row = new();

        /// <param name="select">Fires with the new index, or null once the
        /// chosen segment is released (<paramref name="untick"/> only).</param>
        public Segmented(IReadOnlyList<string> options, int? picked, string label, Action<int?> select, bool untick = false)
        {
            // picked is not checked against the option count; an index out of range simply draws
            // no segment as chosen.
            _options = options; _picked = picked; _select = select; _untick = untick;
            Height = 34;
            CornerRadius = new CornerRadius(17);
            Background = B("SXSunkBrush");
            // A height of 34 less 3px of padding on each side leaves 28 for the segments, so their
            // radius of 14 gives pill-shaped ends.
            Padding = new Thickness(3);
            _row.ColumnSpacing = 2;
            for (var i = 0; i < options.Count; i++)
                _row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Children.Add(_row);
            AutomationProperties.SetName(this, label);
            XYFocusKeyboardNavigation = Microsoft.UI.Xaml.Input.XYFocusKeyboardNavigationMode.Enabled; // arrow keys reach the segments
            TabFocusNavigation = Microsoft.UI.Xaml.Input.KeyboardNavigationMode.Once;                  // one tab stop
            Draw();
        }

        /// <summary>Redraws the segments, the chosen one as a raised thumb.</summary>
        private void Draw()
        {
            // Draw clears and recreates every segment button, so buttons from a previous draw are
            // thrown away along with their focus.
            _row.Children.Clear();
            for (var i = 0; i < _options.Count; i++)
            {
                // The copy gives each click handler its own index, rather than the single loop
                // variable shared by all iterations.
                var index = i;
                var chosen = i == _picked;
                var label = Kit.Nunito(_options[i], 13.5, chosen ? FontWeights.Black : FontWeights.ExtraBold, chosen ? "SXTextBrush" : "SXText3Brush", wrap: false);
                label.HorizontalAlignment = HorizontalAlignment.Center;
                label.VerticalAlignment = VerticalAlignment.Center;
                var thumb = new Border
                {
                    CornerRadius = new CornerRadius(14), Padding = new Thickness(4, 0, 4, 0),
                    Background = chosen ? B("SXSurfaceBrush") : Theme.Clear,
                    BorderBrush = chosen ? B("SXLineSoftBrush") : null, BorderThickness = new Thickness(chosen ? 1 : 0),
                    Child = label
                };
                var segment = new Button
                {
                    Style = (Style)Application.Current.Resources["SXPlainButton"], Content = thumb,
                    CornerRadius = new CornerRadius(14), HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch
                };
                AutomationProperties.SetName(segment, _options[i]);
                if (chosen) AutomationProperties.SetItemStatus(segment, Lang.T("Selected"));
                segment.Click += (_, _) => Pick(index);
                Grid.SetColumn(segment, i);
                _row.Children.Add(segment);
            }
        }

        private void Pick(int index)
        {
            // With untick on, tapping the chosen segment gives null. Without untick it gives the
            // same index, which the next line treats as no change. For example, when segment 2 is
            // chosen and untick is off, tapping 2 returns early with no redraw and no callback,
            // while tapping 1 picks 1.
            int? picked = index == _picked ? _untick ? null : index : index;
            if (picked == _picked) return;
            _picked = picked;
            // Redrawing replaces the focused segment, so focus is carried over
            // to the tapped segment when it was inside this picker.
            var carried = FocusManager.GetFocusedElement(XamlRoot) as DependencyObject;
            var keep = carried != null && IsInside(carried);
            Draw();
            // Children line up with option indices because Draw adds exactly one button per option
            // in order.
            if (keep && _row.Children[index] is Control control) control.Focus(FocusState.Keyboard);
            // The callback runs only after the redraw and the focus move, so it sees the picker
            // already showing the new choice.
            _select(picked);
        }

        // Whether the element sits inside this picker.
        private bool IsInside(DependencyObject element)
        {
            // Walks up the visual tree from the focused element until it reaches this picker or
            // runs out of parents.
            for (var node = element; node != null; node = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(node))
                if (ReferenceEquals(node, this)) return true;
            return false;
        }
    }
}
