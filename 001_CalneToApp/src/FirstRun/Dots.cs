/*
 * The busy dots: three small brand-coloured dots whose opacity pulses one after another, forever,
 * while the row is in the tree. Shown in place of a button's words while something is checked.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using CalneTo.App.Shell;

namespace CalneTo.App.FirstRun;

/// <summary>Three pulsing dots that say "working on it".</summary>
public static class Dots
{
    /// <summary>A row of three dots of <paramref name="size"/>, <paramref name="gap"/> apart,
    /// pulsing in turn while loaded.</summary>
    public static StackPanel Make(double size = 6, double gap = 4)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = gap,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
        var pulse = new Storyboard { RepeatBehavior = RepeatBehavior.Forever };
        for (int i = 0; i < 3; i++)
        {
            var dot = new Ellipse { Width = size, Height = size, Fill = Theme.Get("SXBrandBrush"), Opacity = 0.3 };
            row.Children.Add(dot);
            // Each dot brightens 150 ms after the one before it, inside one 900 ms cycle.
            var fade = new DoubleAnimationUsingKeyFrames { BeginTime = TimeSpan.FromMilliseconds(150 * i) };
            fade.KeyFrames.Add(new LinearDoubleKeyFrame { KeyTime = TimeSpan.Zero, Value = 0.3 });
            fade.KeyFrames.Add(new LinearDoubleKeyFrame { KeyTime = TimeSpan.FromMilliseconds(300), Value = 1 });
            fade.KeyFrames.Add(new LinearDoubleKeyFrame { KeyTime = TimeSpan.FromMilliseconds(600), Value = 0.3 });
            fade.KeyFrames.Add(new DiscreteDoubleKeyFrame { KeyTime = TimeSpan.FromMilliseconds(900 - 150 * i), Value = 0.3 });
            Storyboard.SetTarget(fade, dot);
            Storyboard.SetTargetProperty(fade, "Opacity");
            pulse.Children.Add(fade);
        }
        row.Loaded += (_, _) => pulse.Begin();
        row.Unloaded += (_, _) => pulse.Stop();
        return row;
    }
}
