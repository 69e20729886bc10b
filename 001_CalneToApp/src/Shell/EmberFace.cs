/*
 * Builds a round avatar disc: a brand-tint circle of the given size with the stage's art centred
 * in it, kept out of the accessibility tree.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace CalneTo.App.Shell;

/// <summary>
/// The avatar's ember face: the art for the given stage held above a brand
/// tint disc.
/// </summary>
public static class EmberFace
{
  /// <summary>
  /// The stage is clamped to 0..8, so -3 shows stage 0 and 12 shows stage 8. For size 40 the art is
  /// drawn 31.2 wide and decoded at (int)93.6 = 93 pixels.
  /// </summary>
  public static UIElement Disc(int stage, double size)
  {
    // The art fills 78% of the disc.
    var image = new Image
    {
      Source = new BitmapImage(
          new Uri($"ms-appx:///Assets/Ember/EmberStage{Math.Clamp(stage, 0, 8)}.png"))
        {
          // Decode at three times the drawn width rather than at full size.
          DecodePixelWidth = (int)(size * 0.78 * 3),
        },
      Width = size * 0.78,
      Stretch = Stretch.Uniform,
      HorizontalAlignment = HorizontalAlignment.Center,
      VerticalAlignment = VerticalAlignment.Center,
    };

    // A corner radius of half the size turns the square grid into a circle.
    var disc = new Grid { Width = size, Height = size, CornerRadius = new CornerRadius(size / 2) };
    disc.SetValue(Panel.BackgroundProperty, Theme.Get("SXBrandTintBrush"));
    disc.Children.Add(image);

    AutomationProperties.SetAccessibilityView(disc, AccessibilityView.Raw);
    return disc;
  }
}
