/*
 * The short-video apps' marks for the Reels switches: a rounded tile in the app's own colour with
 * its initial, drawn rather than shipped as pictures.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using CalneTo.Core.Policy;

namespace CalneTo.App.Protect;

/// <summary>One mark per VideoSwitch.</summary>
internal static class BrandLogos
{
    /// <summary>The mark for which, size pixels square.</summary>
    public static FrameworkElement Of(VideoSwitch which, double size)
    {
        var (letter, color) = which switch
        {
            VideoSwitch.YoutubeShorts => ("▶", Windows.UI.Color.FromArgb(255, 0xFF, 0x00, 0x33)),
            VideoSwitch.InstagramReels => ("◎", Windows.UI.Color.FromArgb(255, 0xD6, 0x24, 0x9F)),
            _ => ("♪", Windows.UI.Color.FromArgb(255, 0x10, 0x10, 0x10)),
        };
        return new Border
        {
            Width = size, Height = size, CornerRadius = new CornerRadius(size * 0.28),
            Background = new SolidColorBrush(color),
            Child = new TextBlock
            {
                Text = letter, FontSize = size * 0.5, FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            },
        };
    }
}
