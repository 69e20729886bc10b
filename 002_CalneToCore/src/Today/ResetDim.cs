/*
 * Maps a ceremony phase to the streak's scale, opacity and transition time for the dim-to-ember
 * fall.
 */
namespace CalneTo.Core.Today;

/// <summary>The streak's dim-to-ember fall on the Today page, by phase: scale 0.74 over 1.1s while dimming, opacity 0.85 over 0.35s at the ember, back to 1 over 0.35s.</summary>
public readonly record struct ResetDim(double Scale, double Opacity, double Seconds)
{
    /// <summary>
    /// Every other phase, Rekindled and Done included, restores full size and opacity.
    /// </summary>
    public static ResetDim Of(CeremonyPhase phase) => phase switch
    {
        CeremonyPhase.Dimming => new(Scale: 0.74, Opacity: 1, Seconds: 1.1),
        CeremonyPhase.Ember => new(Scale: 0.74, Opacity: 0.85, Seconds: 0.35),
        _ => new(Scale: 1, Opacity: 1, Seconds: 0.35),
    };
}
