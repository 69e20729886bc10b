/*
 * The numbered disc at the head of a setup step row: a tick when the step is done, its number on
 * brand when it is the current one, busy dots while it works, an exclamation mark on coral when it
 * was denied, and its number on the line colour when it waits for later.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using CalneTo.App.Shell;
using CalneTo.Core.Setup;

namespace CalneTo.App.FirstRun;

/// <summary>The pieces of the setup step list.</summary>
public static class StepList
{
    /// <summary>The step's disc, <paramref name="size"/> across, marked by its state.</summary>
    public static FrameworkElement Disc(int number, StepMark mark, double size)
    {
        var (face, ink) = mark switch
        {
            StepMark.Done => ("SXLeafBrush", "SXOnBrandBrush"),
            StepMark.Current => ("SXBrandBrush", "SXOnBrandBrush"),
            StepMark.Working => ("SXBrandTintBrush", "SXBrandInkBrush"),
            StepMark.Denied => ("SXCoralTintBrush", "SXCoralInkBrush"),
            _ => ("SXSunkBrush", "SXText3Brush"),
        };
        var disc = new Grid
        {
            Width = size, Height = size, CornerRadius = new CornerRadius(size / 2),
            Background = Theme.Get(face), VerticalAlignment = VerticalAlignment.Top,
        };
        UIElement inside = mark switch
        {
            StepMark.Done => new FontIcon { Glyph = "\uE73E", FontSize = size * 0.5, Foreground = Theme.Get(ink) },
            StepMark.Working => Dots.Make(size / 7, size / 14),
            _ => new TextBlock
            {
                Text = mark == StepMark.Denied ? "!" : number.ToString(System.Globalization.CultureInfo.CurrentCulture),
                FontSize = size * 0.5, FontWeight = FontWeights.Black, Foreground = Theme.Get(ink),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            },
        };
        disc.Children.Add(inside);
        // The row's title says what the step is; the disc is decoration.
        AutomationProperties.SetAccessibilityView(disc, AccessibilityView.Raw);
        return disc;
    }
}
