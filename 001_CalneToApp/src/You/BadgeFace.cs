/*
 * A badge's face at a given size: a streak badge is the journey's shield with its day count
 * (Art.Badge, in its rarity's colours when earned, grey when not); any other badge is a round
 * medal with the medal mark. With a name it is read out as that name; without one it is decoration.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using CalneTo.App.Journey;
using CalneTo.Core.Journey;
using CalneTo.Core.Me;

namespace CalneTo.App.You;

/// <summary>Draws one badge cell.</summary>
internal static class BadgeFace
{
    /// <summary>The badge of <paramref name="cell"/>, <paramref name="size"/> high.</summary>
    public static FrameworkElement Of(BadgeCell cell, double size, bool earned = false, string? named = null)
    {
        FrameworkElement face = cell.Days is { } days
            ? Art.Badge(days, cell.Rarity, size, earned)
            : Medal(size, earned);
        if (named is not null) AutomationProperties.SetName(face, named);
        else AutomationProperties.SetAccessibilityView(face, AccessibilityView.Raw);
        return face;
    }

    // A round medal for a badge that isn't a run of days: sun colours when earned, grey when not.
    private static FrameworkElement Medal(double size, bool earned)
    {
        double d = size * 168.0 / 216;
        var medal = new Grid
        {
            Width = d, Height = d, CornerRadius = new CornerRadius(d / 2),
            Background = earned ? JourneyColors.P(JourneyColors.Sun500) : JourneyColors.P(0xE8E6F0u, 0x3B355Bu),
            BorderBrush = earned ? JourneyColors.P(JourneyColors.Sun600) : JourneyColors.P(0xC3BED4u, 0x221D3Eu),
            BorderThickness = new Thickness(d / 16),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var trophy = Art.Glyph(TrailIcon.Medal, d * 0.5, 2.4, earned ? JourneyColors.P(0x7A5000u) : JourneyColors.P(0x8E8A9Cu));
        trophy.HorizontalAlignment = HorizontalAlignment.Center;
        trophy.VerticalAlignment = VerticalAlignment.Center;
        medal.Children.Add(trophy);
        return new Grid { Width = d, Height = size, Children = { medal } };
    }
}
