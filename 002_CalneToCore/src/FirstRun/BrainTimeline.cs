/*
 * Works out the brain canvas at any moment of a beat, given the frame shown when the beat began.
 * Frame first trims that frame's colour waves with SettledForStart. Going forward it plays the
 * beat's own action; going back it eases to the beat's resting frame from Settled. Every action
 * starts from Carried, which keeps running clocks, fades leftover effects and clears one-shot ones
 * before the beat writes its own fields. All times are milliseconds from the start of the beat,
 * and BrainFrame is a value type rebuilt with `with` at each step.
 */
namespace CalneTo.Core.FirstRun;

using Garden;
using Journey;

/// <summary>The sentences a beat speaks, with its heading.</summary>
public sealed record BrainWords(IReadOnlyList<string> Intro, string Heading);

/// <summary>A beat's colour pair.</summary>
/// <param name="Body">The strong wash.</param>
/// <param name="Back">The sides and the hidden space, a step weaker.</param>
public readonly record struct BrainHue(Rgba Body, Rgba Back)
{
    /// <summary>
    /// Both colours move toward the other pair by the same fraction.
    /// </summary>
    public BrainHue Mix(BrainHue o, double f)
        => new(Body.Mix(o.Body, f), Back.Mix(o.Back, f));

    public static readonly BrainHue Green = new(Rgba.Hex(0x74D16A), Rgba.Hex(0x5DBE55));
    public static readonly BrainHue Red = new(Rgba.Hex(0xFF4F57), Rgba.Hex(0xE63D46));
    public static readonly BrainHue Dull = new(Rgba.Hex(0xB9565D), Rgba.Hex(0xA24951));
}

/// <summary>One wave, with the edge colour its front carries. Reach runs 0 to 1.</summary>
public readonly record struct BrainSpread(BrainHue Hue, double Reach, Rgba Edge, double Solid = 0.9);

/// <summary>The canvas mid-animation.</summary>
public struct BrainFrame
{
    /// <summary>A frame with every field at its starting value.</summary>
    public BrainFrame() { }

    /// <summary>
    /// Streams, HopAt, PillPop, Done and Sparkles hold -1 for "not running"; otherwise they hold a
    /// clock or moment in milliseconds.
    /// </summary>
    public double Streams = -1;
    public BrainHue Under;
    public double StreamsAlpha;
    public BrainSpread[] Spreads = Array.Empty<BrainSpread>();
    public Rgba Wash;
    public double Sheen;
    public double Lift;
    public double Sink;
    public double Shake;
    public double Bloom = 1;
    public double Wave;
    public EmberMood Face = EmberMood.Happy;
    public EmberPose Gesture = EmberPose.Idle;
    public double HopAt = -1;
    public double Pill;
    public double PillPop = -1;
    public int Day = 1;
    public double Heal;
    public double Done = -1;
    public double Lean, Step, Slump, Glow;
    public bool Sparked;
    public double Bounce, HopHeight = 1;
    public double Sparkles = -1;
    public double SparklesAlpha;

    /// <summary>
    /// A wave at full reach becomes the new underlay and drops every wave before it. Of the partial
    /// waves only the newest is kept; older ones past half reach hand their hue to the underlay.
    /// Example: reaches 1, .3, .7, .2 leave the first hue under, then the .7 wave's hue under, and
    /// keep only the .2 wave.
    /// </summary>
    internal readonly BrainFrame SettledForStart()
    {
        var under = Under;
        var live = new List<BrainSpread>();
        foreach (var sp in Spreads)
            if (sp.Reach >= 1)
            {
                under = sp.Hue;
                live.Clear();
            }
            else
                live.Add(sp);
        while (live.Count > 1)
        {
            var old = live[0];
            live.RemoveAt(0);
            if (old.Reach > .5)
                under = old.Hue;
        }
        return this with { Under = under, Spreads = [.. live] };
    }

    /// <summary>
    /// Running stream and sparkle clocks advance by t. Their alpha fades over 250 ms, shake over
    /// HealKip and the pill over 200 ms unless keepPill. Bloom, wave, hop, pop and bounce reset,
    /// and a finished Done jumps to LongAgo so it reads as long over.
    /// </summary>
    internal readonly BrainFrame Carried(double t, bool keepPill = false)
        => this with
        {
            Streams = Streams >= 0 ? Streams + t : -1,
            StreamsAlpha = StreamsAlpha * (1 - Time.Span(t, 0, 250)),
            Shake = Shake * (1 - Time.Span(t, 0, BrainTimes.HealKip)),
            Bloom = 1, Wave = 0, HopAt = -1,
            Pill = keepPill ? Pill : Pill * (1 - Time.Span(t, 0, 200)),
            PillPop = -1,
            Done = Done >= 0 ? BrainTimes.LongAgo : -1, Bounce = 0, HopHeight = 1,
            Sparkles = Sparkles >= 0 ? Sparkles + t : -1, SparklesAlpha = SparklesAlpha * (1 - Time.Span(t, 0, 250)),
        };

    internal readonly BrainFrame EmberAtRest()
        => this with { Lean = 0, Step = 0, Slump = 0, Glow = 0, Sparked = false };

    /// <summary>
    /// Copies only the mascot's posture fields from the other frame.
    /// </summary>
    internal readonly BrainFrame WithEmber(BrainFrame o)
        => this with { Lean = o.Lean, Step = o.Step, Slump = o.Slump, Glow = o.Glow, Sparked = o.Sparked };
}

/// <summary>How long each beat lasts and every path through it, in
/// milliseconds.</summary>
public static class BrainTimes
{
    /// <summary>
    /// Streams and Pill share this moment, so the streams in the flood beat and the pill in the
    /// heal beat begin together with the mascot's start.
    /// </summary>
    public const double FloodKip = 250;
    public const double Streams = FloodKip;
    /// <summary>
    /// The flood wave grows from 450 ms and is full at 2250 ms.
    /// </summary>
    public const double Spread = 450;
    public const double SpreadMs = 1800;
    public const double StreamsOut = 2000;
    public const double Shudder = 2200;
    public const double ShudderMs = 600;
    public const double Dim = 200;
    public const double DimMs = 1500;
    public const double DimKip = 300;
    public const double HealKip = 150;
    public const double Pill = FloodKip;
    /// <summary>
    /// Done equals Count + CountMs, so the day counter runs from 700 ms to 3700 ms.
    /// </summary>
    public const double Count = 700;
    public const double CountMs = 3000;
    public const double Done = 3700;
    public const double BloomMs = 520;
    public const double WaveMs = 900;
    public const double BackMs = 450;
    public const double LandAt = 380;
    public const double StartleMs = 220;
    public const double LeanBack = -8, StepBack = -8, LeanRest = -3;
    public const double LeanRestMs = 400;
    public const double Brace = 900, BraceFace = 1300;
    public const double FloodGlow = .5;
    public const double SparkAt = 1000;
    public const double ShakeOffMs = 400;
    public const double BounceMs = 260;
    public const double NinetyHop = 1.6;
    public const double Drop = 46, DropMs = 560, DropFadeMs = 200;
    public const double Tempo = 1;
    public const double StreamMs = 650, StreamStagger = 70, DriftMs = 4200;
    /// <summary>
    /// A clock value so far past any effect that it reads as already finished.
    /// </summary>
    internal const double LongAgo = 1000000;

    /// <summary>
    /// Passed as the heal wave's Solid in place of the default 0.9.
    /// </summary>
    private const double HealSolid = .72;

    public static readonly Ease StreamEase = new(.2, .6, .35, 1);
    private static readonly Ease SpreadEase = new(.45, 0, .35, 1);
    private static readonly Ease CountEase = new(.42, 0, .2, 1);
    private static readonly Ease OutEase = new(0, 0, .2, 1);
    public static readonly Rgba WashGreen = Rgba.Argb(0x2E3DB94F);
    public static readonly Rgba WashRed = Rgba.Argb(0x3DFF4F57);
    public static readonly Rgba WashDull = Rgba.Argb(0x29B9565D);
    private static readonly Rgba FloodEdge = Rgba.Hex(0xFF8F6B);
    private static readonly Rgba HealEdge = Rgba.Hex(0x9BE38F);

    private static double CountOf(double t)
        => CountEase[Time.Span(t, Count, Done)];

    /// <summary>
    /// Before Count the eased count is 0, giving day 1; from Done it is 1, giving 1 + 89 = 90.
    /// </summary>
    public static int DayOf(double t)
        => 1 + (int)Math.Round(89 * CountOf(t), MidpointRounding.AwayFromZero);

    /// <summary>
    /// Steps in 10 ms from Count until the counter shows the day, so it lands within 10 ms of the
    /// first such moment. Day 1 or less returns 700; days past 90 stop at Done, 3700.
    /// </summary>
    public static double DayAt(int day)
    {
        var t = Count;
        while (t < Done && DayOf(t) < day)
            t += 10;
        return t;
    }

    /// <summary>
    /// Must stay below CountEase, because static initialisers run in text order and DayAt reads
    /// CountEase through CountOf.
    /// </summary>
    public static readonly double[] BounceDays = { DayAt(7), DayAt(30), DayAt(60) };

    /// <summary>
    /// Any beat not named here falls to the default, the finished healing frame with the pill
    /// shown, day 90 and heal at 1.
    /// </summary>
    public static BrainFrame Settled(BrainBeat beat)
    {
        switch (beat)
        {
            case BrainBeat.Healthy:
                return new BrainFrame
                {
                    Under = BrainHue.Green, Wash = WashGreen, Sheen = 1, Lift = 6,
                    Face = EmberMood.Happy, Gesture = EmberPose.Point,
                    Sparkles = LongAgo, SparklesAlpha = 1,
                };
            case BrainBeat.Flooded:
                return new BrainFrame
                {
                    Under = BrainHue.Red, Wash = WashRed, Sheen = 1, Lift = 6,
                    Face = EmberMood.Worried, Gesture = EmberPose.Stop,
                    Lean = LeanRest, Step = StepBack, Glow = FloodGlow,
                };
            case BrainBeat.Dulled:
                return new BrainFrame
                {
                    Under = BrainHue.Dull, Wash = WashDull, Sheen = .45, Sink = 8,
                    Face = EmberMood.Sad, Gesture = EmberPose.Idle,
                    Slump = 1, Sparked = true,
                };
            default:
                return new BrainFrame
                {
                    Under = BrainHue.Green, Wash = WashGreen, Sheen = 1, Lift = 6,
                    Face = EmberMood.Joy, Gesture = EmberPose.Cheer,
                    Pill = 1, Day = 90, Heal = 1, Done = LongAgo,
                };
        }
    }

    /// <summary>Where the animation is t milliseconds into <paramref name="beat"/>.
    /// Going forward it plays the beat's action; going back, it eases to the
    /// beat's settled frame.</summary>
    public static BrainFrame Frame(BrainBeat beat, BrainFrame? from, bool forward, double t)
    {
        // With no previous frame the beat is shown already at rest.
        if (from is not BrainFrame s)
            return Settled(beat);
        var start = s.SettledForStart();
        // Going back runs no action, only a BackMs ease toward the resting frame.
        if (!forward)
            return EaseTo(start, Settled(beat), t);
        return beat switch
        {
            BrainBeat.Healthy => Land(start, t),
            BrainBeat.Flooded => Flood(start, t),
            BrainBeat.Dulled => DimFrame(start, t),
            _ => HealFrame(start, t),
        };
    }

    private static BrainFrame Land(BrainFrame s, double t)
    {
        // Sparkles get a clock that is negative until LandAt and so only start then; the hop is
        // pinned to LandAt once it is reached.
        var f = EaseTo(s, Settled(BrainBeat.Healthy), t) with
        {
            Sparkles = t - LandAt,
            SparklesAlpha = 1,
        };
        if (t >= LandAt)
            f = f with { HopAt = LandAt };
        return f;
    }

    private static BrainFrame Flood(BrainFrame s, double t)
    {
        // The red wave's reach eases from 0 before 450 ms to 1 at 2250 ms.
        var reach = SpreadEase[Time.Span(t, Spread, Spread + SpreadMs)];
        // Undoes the previous beat's dulled look (sheen, lift, sink, slump, glow) over the first
        // 600 ms.
        var un = OutEase[Time.Span(t, 0, BrainTimes.ShudderMs)];
        var startled = t >= FloodKip;
        // The red wave goes after the waves SettledForStart left, so it is drawn over them.
        var f = s.Carried(t) with
        {
            Spreads = [.. s.Spreads, new BrainSpread(BrainHue.Red, reach, FloodEdge)],
            Streams = t - FloodKip,
            StreamsAlpha = 1 - Time.Span(t, StreamsOut, 2500),
            Wash = s.Wash.Mix(WashRed, reach),
            Sheen = Time.Lerp(s.Sheen, 1, un),
            Lift = Time.Lerp(s.Lift, 6, un),
            Sink = Time.Lerp(s.Sink, 0, un),
            Shake = s.Shake * (1 - Time.Span(t, 0, BrainTimes.HealKip)) + ShudderAt(t - Shudder),
            Lean = Time.Lerp(Time.Lerp(s.Lean * (1 - un), LeanBack, Curve.Pop[Time.Span(t, FloodKip, 470)]),
                LeanRest,
                Curve.InOut[Time.Span(t, 2800, 3200)]),
            Step = Time.Lerp(s.Step * (1 - un), StepBack, Curve.Pop[Time.Span(t, FloodKip, 470)]),
            Glow = Math.Max(s.Glow * (1 - un), FloodGlow * reach),
            Slump = s.Slump * (1 - un),
            Sparked = s.Sparked && !startled,
        };
        // The faces follow in order: surprised with a point at 250 ms, a stop gesture from 900 ms,
        // worried from 1300 ms; later checks override earlier ones.
        if (startled)
            f = f with { Face = EmberMood.Surprised, Gesture = EmberPose.Point, HopAt = FloodKip };
        if (t >= Brace)
            f = f with { Gesture = EmberPose.Stop };
        if (t >= BraceFace)
            f = f with { Face = EmberMood.Worried };
        return f;
    }

    private static BrainFrame DimFrame(BrainFrame s, double t)
    {
        // Dimming runs from 200 ms to 1700 ms.
        var dim = Curve.InOut[Time.Span(t, Dim, Dim + DimMs)];
        // Each wave's edge moves toward its own dulled body colour, so at full dim the front melts
        // into the wave.
        var f = s.Carried(t) with
        {
            Under = s.Under.Mix(BrainHue.Dull, dim),
            Spreads = s.Spreads.Select(sp => sp with
            {
                Hue = sp.Hue.Mix(BrainHue.Dull, dim),
                Edge = sp.Edge.Mix(sp.Hue.Mix(BrainHue.Dull, dim).Body, dim),
            }).ToArray(),
            Wash = s.Wash.Mix(WashDull, dim),
            Sheen = Time.Lerp(s.Sheen, .45, dim),
            Lift = Time.Lerp(s.Lift, 0, dim),
            Sink = Time.Lerp(s.Sink, 8, dim),
            Lean = s.Lean * (1 - Curve.Out[Time.Span(t, 0, BrainTimes.LeanRestMs)]),
            Step = s.Step * (1 - Curve.Out[Time.Span(t, 0, BrainTimes.LeanRestMs)]),
            Glow = s.Glow * (1 - Curve.Out[Time.Span(t, 0, BrainTimes.LeanRestMs)]),
            Slump = Time.Lerp(s.Slump, 1, dim),
            Sparked = s.Sparked || t >= SparkAt,
        };
        // The mascot turns sad at 300 ms, well before the dim completes.
        if (t >= DimKip)
            f = f with { Face = EmberMood.Sad, Gesture = EmberPose.Idle };
        return f;
    }

    private static BrainFrame HealFrame(BrainFrame s, double t)
    {
        // One eased count drives the heal wave, wash, sheen, lift, sink, the heal amount and the
        // day counter together.
        var count = CountOf(t);
        // Negative until Done; from then it measures time since the finish, which Bloom and Wave
        // use.
        var settle = t - Done;
        var started = t >= HealKip;
        var f = s.Carried(t) with
        {
            Spreads = [.. s.Spreads, new BrainSpread(BrainHue.Green, HealReach(count), HealEdge, HealSolid)],
            Wash = s.Wash.Mix(WashGreen, count),
            Sheen = Time.Lerp(s.Sheen, 1, count),
            Lift = Time.Lerp(s.Lift, 6, count),
            Sink = Time.Lerp(s.Sink, 0, count),
            Bloom = 1 + BloomAt(settle),
            Wave = settle >= 0 ? Time.Span(settle, 0, BrainTimes.WaveMs) : 0,
            Lean = s.Lean * (1 - Curve.Out[Time.Span(t, 0, 400)]),
            Step = s.Step * (1 - Curve.Out[Time.Span(t, 0, 400)]),
            Glow = s.Glow * (1 - Curve.Out[Time.Span(t, 0, 400)]),
            Slump = s.Slump * (1 - Curve.InOut[Time.Span(t, 0, 400)]),
            Sparked = s.Sparked && !started,
            Bounce = BounceDays.Select(d => Time.Hump(Time.Span(t, d, d + BounceMs))).Max(),
        };
        // The finish check comes first, so the joy pose replaces the determined one once Done is
        // passed.
        if (settle >= 0)
            f = f with { Face = EmberMood.Joy, Gesture = EmberPose.Cheer, HopAt = Done, HopHeight = NinetyHop };
        else if (started)
            f = f with { Face = EmberMood.Determined, Gesture = EmberPose.Stop, HopAt = HealKip };

        // Applied last so these fields take the heal beat's values, not what Carried left. Done
        // keeps -1 until the finish, then the time since it.
        return f with
        {
            Pill = t >= BrainTimes.Pill ? 1 : 0,
            PillPop = t - BrainTimes.Pill,
            Day = DayOf(t),
            Heal = count,
            Done = settle >= 0 ? settle : -1,
        };
    }

    /// <summary>
    /// Serves both backward moves and the healthy landing.
    /// </summary>
    private static BrainFrame EaseTo(BrainFrame s, BrainFrame to, double t)
    {
        var e = Curve.InOut[Time.Span(t, 0, BrainTimes.BackMs)];
        var f = s.Carried(t, keepPill: to.Pill > 0) with
        {
            Under = s.Under.Mix(to.Under, e),
            Spreads = s.Spreads.Select(sp => sp with
            {
                Hue = sp.Hue.Mix(to.Under, e),
                Edge = sp.Edge.Mix(sp.Hue.Mix(to.Under, e).Body, e),
            }).ToArray(),
            Wash = s.Wash.Mix(to.Wash, e),
            Sheen = Time.Lerp(s.Sheen, to.Sheen, e),
            Lift = Time.Lerp(s.Lift, to.Lift, e),
            Sink = Time.Lerp(s.Sink, to.Sink, e),
            Lean = Time.Lerp(s.Lean, to.Lean, e),
            Step = Time.Lerp(s.Step, to.Step, e),
            Slump = Time.Lerp(s.Slump, to.Slump, e),
            Glow = Time.Lerp(s.Glow, to.Glow, e),
            SparklesAlpha = Time.Lerp(s.SparklesAlpha, to.SparklesAlpha, e),
        };
        // A target that shows sparkles but has none running gets a LongAgo clock, so they appear
        // as if long started.
        if (to.SparklesAlpha > 0 && f.Sparkles < 0)
            f = f with { Sparkles = BrainTimes.LongAgo };
        // Face, gesture and spark switch at once at 150 ms instead of blending.
        if (t >= HealKip)
            f = f with { Face = to.Face, Gesture = to.Gesture, Sparked = to.Sparked };
        // The counter jumps to the target's day only when the target shows the pill; otherwise it
        // keeps its old number while the pill fades.
        return f with
        {
            Pill = Time.Lerp(s.Pill, to.Pill, e),
            Day = to.Pill > 0 ? to.Day : s.Day,
            Heal = Time.Lerp(s.Heal, to.Heal, e),
        };
    }

    private static readonly double[] HealReachTable = { 0, .132, .187, .229, .265, .296, .324, .352, .379, .407, .434, .46, .485, .511, .537, .562, .586, .611, .638, .674, 1 };

    /// <summary>
    /// Maps progress onto 20 equal segments of the table and interpolates within one. Example: p =
    /// .5 gives i = 10, j = 10 and exactly the eleventh entry, .434.
    /// </summary>
    public static double HealReach(double p)
    {
        var i = Math.Clamp(p, 0, 1) * (HealReachTable.Length - 1);
        // At p = 1, i is 20; capping j at 19 keeps j + 1 in range and returns the last entry, 1.
        var j = Math.Min((int)i, HealReachTable.Length - 2);
        return Time.Lerp(HealReachTable[j], HealReachTable[j + 1], i - j);
    }

    /// <summary>A few fast swings, amplitude falling to nothing by ShudderMs.</summary>
    internal static double ShudderAt(double dt)
    {
        if (dt < 0 || dt > ShudderMs)
            return 0;
        // Four and a half cycles over 600 ms with amplitude falling linearly from 4.5. At 300 ms,
        // u = .5 and the sine is 1, giving 2.25.
        var u = dt / ShudderMs;
        return 4.5 * Math.Sin(u * 2 * Math.PI * 4.5) * (1 - u);
    }

    /// <summary>Scale pushed out past 1 and home.</summary>
    internal static double BloomAt(double dt)
    {
        if (dt < 0 || dt > BloomMs)
            return 0;
        // A half sine peaking at .06 halfway, 260 ms in, so the scale tops out at 1.06.
        return .06 * Math.Sin(Math.PI * dt / BloomMs);
    }
}
