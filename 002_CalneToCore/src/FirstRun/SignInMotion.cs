/*
 * Gives the sign-in card's badge face, body motion, rings and confetti as pure functions of the
 * current phase and the milliseconds since that phase began. Body takes a flag for whether the
 * card was just busy, so a phase can ease out of the busy lift instead of jumping. Keys is the
 * shared keyframe interpolator behind the saved and guest bounces.
 */
using CalneTo.Core.Journey;

namespace CalneTo.Core.FirstRun;

/// <summary>
/// The sign-in card's envelopes, as functions of elapsed milliseconds.
/// All pure: no drawing, no state, no clock.
/// </summary>
public static class SignInMotion
{
    public const double CelebrateMs = 1450;
    /// <summary>
    /// Sums to 800 ms.
    /// </summary>
    public const double GuestMs = 320 + 120 + 360;
    public const double PopMs = 150;

    /// <summary>What the badge shows this instant.</summary>
    public static EmberMood Face(SignInPhase phase, double t) => phase switch
    {
        SignInPhase.Busy   => EmberMood.Hopeful,
        SignInPhase.Saved  => t < 120 ? EmberMood.Wink : EmberMood.Proud,
        SignInPhase.Failed => t < 650 ? EmberMood.Confused : EmberMood.Happy,
        SignInPhase.Guest  => EmberMood.Love,
        _                  => EmberMood.Happy,
    };

    /// <summary>
    /// The whole-card motion for this instant: horizontal, vertical, and the two scales.
    /// </summary>
    public static (double Dx, double Dy, double Sx, double Sy) Body(SignInPhase phase, double t, bool wasBusy)
    {
        switch (phase)
        {
            case SignInPhase.Busy:
            {
                // Settles first, so the first breath happens at rest.
                var settle = wasBusy ? 1 : Curve.Std[Time.Span(t, 0, 300)];
                // The breath has a 1400 ms period and an amplitude of 1.5, scaled by settle so it
                // fades in with the lift; a card that was already busy starts at full settle.
                var breath = Math.Sin(2 * Math.PI * t / 1400) * 1.5 * settle;
                return (0, -2 * settle + breath, 1 + .025 * settle, 1 + .025 * settle);
            }

            case SignInPhase.Saved:
                // The keys begin at -2 and 1.025, the lift Busy holds once settled, so switching
                // from Busy to Saved does not jump.
                return (0,
                    Keys(t, (0, -2), (PopMs, 0), (250, 2), (300, 0), (450, -28), (620, 0)),
                    Keys(t, (0, 1.025), (PopMs, 1), (250, 1.08), (300, .95), (450, 1),
                            (600, .98), (640, 1.1), (730, .97), (820, 1.01), (900, 1)),
                    Keys(t, (0, 1.025), (PopMs, 1), (250, .9),  (300, 1.08), (450, 1),
                            (600, 1.03), (640, .88), (730, 1.04), (820, .99), (900, 1)));

            case SignInPhase.Failed:
            {
                // A decaying shake over 400ms.
                var s = t / 400;
                // At t = 200, s = 0.5 and the shake is 4·sin(2.5π)·0.5 = 2; from 400 ms on it is
                // 0.
                var shake = s < 1 ? 4 * Math.Sin(5 * Math.PI * s) * (1 - s) : 0;
                // Coming from Busy, the -2 lift and 1.025 swell ease back to rest over 250 ms;
                // otherwise the card is already at rest.
                var lift = wasBusy ? 1 - Curve.Std[Time.Span(t, 0, 250)] : 0;
                return (shake, -2 * lift, 1 + .025 * lift, 1 + .025 * lift);
            }

            // A swell and a bounce that settles back to rest.
            case SignInPhase.Guest:
                return (0, 0, Keys(t, (0, 1), (120, 1.05), (300, .97), (420, 1.01), (520, 1)),
                              Keys(t, (0, 1), (120, .93), (300, 1.04), (420, .99), (520, 1)));

            default:
            {
                var lift = wasBusy ? 1 - Curve.Std[Time.Span(t, 0, 260)] : 0;
                return (0, -2 * lift, 1 + .025 * lift, 1 + .025 * lift);
            }
        }
    }

    /// <summary>
    /// Rings around the finished shield: when each starts, its colour and its scale.
    /// Saved has two, Guest one.
    /// </summary>
    public static (double At, uint Color, double Scale)[] Rings(SignInPhase phase) => phase switch
    {
        SignInPhase.Saved =>
        [
            (110, 0xC4F28C, 1.7),
            (250, 0xFFDC7A, 2.3),
        ],
        SignInPhase.Guest =>
        [
            (60,  0xC8BBFF, 1.9),
        ],
        _ => [],
    };

    /// <summary>
    /// Each ring opens over the 650 ms after its delay.
    /// </summary>
    public static double Ring(double t, double delay) => Time.Open(Time.Span(t, delay, delay + 650));

    /// <summary>
    /// Keyframes pass exactly through their points; between neighbours the value eases
    /// in and out along a half cosine.
    /// </summary>
    public static double Keys(double t, params (double At, double Value)[] k)
    {
        // Keys must be sorted by time. An empty list yields 0, and times before the first key or
        // after the last hold those end values.
        if (k.Length == 0) return 0;
        if (t <= k[0].At) return k[0].Value;
        for (var i = 1; i < k.Length; i++)
        {
            if (t > k[i].At) continue;
            var (ta, va) = k[i - 1];
            var (tb, vb) = k[i];
            // Two keys at the same time make s equal 1, so the value steps to the later one. For
            // (0, 1) and (120, 1.05) at t = 60, s = 0.5, the ease gives 0.5, and the value is
            // 1.025.
            var s = tb > ta ? (t - ta) / (tb - ta) : 1.0;
            return va + (vb - va) * (0.5 - 0.5 * Math.Cos(Math.PI * s));
        }
        return k[^1].Value;
    }
    /// <summary>
    /// Built once, when the class is first used, and shared by every frame.
    /// </summary>
    public static readonly ConfettiBit[] ConfettiBits = Confetti.Bits(7, 22, -90, 110, 470, 300);
}
