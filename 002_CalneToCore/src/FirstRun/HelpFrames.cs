/*
 * Computes, from elapsed milliseconds alone, every value the first-run canvas paints for its two
 * beats, and the wall-clock timing that places those frames after the spoken lines. HelpTimes
 * holds the timeline constants. Block and GrowFrame build a HelpFrame for any moment by starting
 * from Settled and overwriting each layer from its own time window, and HopAt supplies the shared
 * crouch, arc and settle motion. Frame chooses between the settled pose, an ease back to it, or
 * the running beat, and uses Mix to blend out of whatever frame was interrupted. HelpSayTimes lays
 * out the reading, the change and the title, and its Scene maps wall time onto the faster frame
 * clock these functions take.
 */
namespace CalneTo.Core.FirstRun;

using CalneTo.Core.Journey;

/// <summary>
/// Title and Intro have the shapes that HelpSayTimes takes as its title and intro.
/// </summary>
public sealed record HelpWords(string Title, IReadOnlyList<string> Intro);

/// <summary>
/// One frame of the first-run stage. Every number the canvas paints (positions inside the
/// stage's own space, opacities, fill levels, the ember state) with no time left in it.
/// </summary>
public struct HelpFrame(double kipX, double kipY, double kipW)
{
    // The Kip. Centre x, top y and width in stage space;
    // Hop lifts it (>0 up), Squash/Scale stretch it about its base; Face and Gesture are
    // the stopping moment's.
    public double KipX = kipX, KipY = kipY, KipW = kipW;
    /// <summary>
    /// SquashX and SquashY are multipliers about the base, where 1 means unstretched; HopAt and Mix
    /// are the only code here that moves them away from 1.
    /// </summary>
    public double KipAlpha = 1, SquashX = 1, SquashY = 1;
    public CalneTo.Core.Journey.EmberMood Face = CalneTo.Core.Journey.EmberMood.Proud;
    public CalneTo.Core.Journey.EmberPose Gesture = CalneTo.Core.Journey.EmberPose.Idle;
    /// <summary>
    /// Bob and Shadow run 0..1; Block and GrowFrame pull Bob to 0 while the Kip is busy and raise
    /// it again afterwards.
    /// </summary>
    public double Bob = 1, Shadow = 1, Hop = 0;

    // The ember (act 2).
    public CalneTo.Core.Journey.EmberStage Stage = CalneTo.Core.Journey.EmberStage.Spark;
    /// <summary>
    /// Grown is set only once the first growth stage has been reached (idx &gt;= 0 in GrowFrame),
    /// and Mix keeps it if either side has it.
    /// </summary>
    public bool Grown = false;
    /// <summary>
    /// Ring and Burst use -1 to mean "not running"; otherwise each holds its own 0..1 progress.
    /// </summary>
    public double Grow = 0, Pop = 1, Ring = -1, Burst = -1;

    // The scene (act 2).
    public double Grass = 0, Pill = 0, PillPulse = 1;
    /// <summary>
    /// Defaults to the full streak of 90, the same as HelpTimes.Days, so Settled(Grow) already
    /// shows the finished count.
    /// </summary>
    public int Day = HelpTimes.Days;
    public double Browser = 0, BrowserX = 0, BrowserY = 0, BrowserScale = 1;

    // The blocking (act 1).
    public double Typed = 1;
    public bool Caret = false;
    public double Press = 0;
    /// <summary>
    /// Load is -1 until HelpTimes.Load and then tracks the bar's crossing; LoadAlpha fades the bar
    /// out after it has crossed.
    /// </summary>
    public double Load = -1, LoadAlpha = 0;
    /// <summary>
    /// Copying a HelpFrame copies only this array reference, so Block and Mix assign a fresh array
    /// instead of writing into the shared one.
    /// </summary>
    public double[] Rows = new double[3];
    public double RowsAlpha = 0;
    public double Wipe = 1;
    /// <summary>
    /// Knock is a signed sideways offset that dies out to 0; Shield and Blocked are reveal levels
    /// from 0 to 1.
    /// </summary>
    public double Shield = 1, Blocked = 1, Knock = 0;

    /// <summary>
    /// Copies the Kip half of <paramref name="k"/> onto this frame, leaving the beat's
    /// own half (the scene, the browser, the typing) untouched.
    /// </summary>
    internal void WithKip(HelpFrame k)
    {
        (KipX, KipY, KipW, KipAlpha, Hop, SquashX, SquashY) = (k.KipX, k.KipY, k.KipW, k.KipAlpha, k.Hop, k.SquashX, k.SquashY);
        (Face, Gesture, Bob, Shadow) = (k.Face, k.Gesture, k.Bob, k.Shadow);
        (Stage, Grow, Pop, Ring, Burst) = (k.Stage, k.Grow, k.Pop, k.Ring, k.Burst);
    }

    /// <summary>Whether two frames paint the same thing.</summary>
    internal readonly bool SameAs(HelpFrame o) =>
        KipX == o.KipX && KipY == o.KipY && KipW == o.KipW && KipAlpha == o.KipAlpha && Shadow == o.Shadow &&
        Browser == o.Browser && Grow == o.Grow && Grass == o.Grass && Pill == o.Pill && Stage == o.Stage;
}

/// <summary>
/// <para>
/// Every length in the first-run stage (ms), the canvas's rhythm and the audio cue's: the
/// two beats back-to-back.
/// </para>
/// <para>
/// Act 1 (Block): the Kip sits centered under the browser, breathes; the type bar's caret
/// then the reciting and its words one by one; the Enter press; the load bar crossing; the
/// three rows staggering in with the word reveal; the wipe, the shield hit with the
/// "blocked", the browser receding; then the Kip's startled knock, crouch flash, a hop up,
/// landing proud, the one word again, and done.
/// </para>
/// <para>
/// Act 2 (Grow): the Kip moves left and forward as the browser recedes; she hops onto the
/// grass; the pill eases to zero, the number counts up to 90, the flame grows through its
/// five shapes, the beacon finale and its ring and the word.
/// </para>
/// </summary>
public static class HelpTimes
{
    /// <summary>The seeded embers' age.</summary>
    public const int Days = 90;

    /// <summary>
    /// Act 1 timeline in frame milliseconds. Typing starts at Type and spreads its letters across
    /// TypeMs, finishing at 980. Each of the three rows starts RowStagger later than the one before
    /// it.
    /// </summary>
    public const double Type = 500, TypeMs = 480, Enter = 1050, Load = 1100, Rows = 1230, RowStagger = 90;
    /// <summary>
    /// The constants are grouped, not sorted: Hit (1900) falls before Land (1960) in time.
    /// </summary>
    public const double Surprise = 1450, Crouch = 1600, Jump = 1700, Land = 1960, Hit = 1900, Shield = 2150, Word = 2300, Proud = 2650;
    /// <summary>
    /// Landed ends act 2's hop onto the grass (120..640). BackMs is the length of the ease back to
    /// the settled pose.
    /// </summary>
    public const double Landed = 640, BackMs = 450;

    /// <summary>The frames' speed-up once the stage runs.</summary>
    public const double Tempo = 1.3;

    /// <summary>
    /// The growth stages and the day each one belongs to, lit ahead of that day. A pure
    /// function of the day (the medallion's own table, here staged in time too).
    /// </summary>
    public static readonly (double At, int Day, EmberStage Stage)[] GrowStages =
    [
        (800, 0, EmberStage.Spark), (1100, 1, EmberStage.Flicker), (1500, 7, EmberStage.Glow),
        (1850, 14, EmberStage.Flame), (2250, 30, EmberStage.Blaze), (2600, 60, EmberStage.Bonfire),
        (2950, 90, EmberStage.Beacon),
    ];

    /// <summary>The days the wording marks.</summary>
    public static readonly IReadOnlySet<int> Milestones = new HashSet<int>([7, 30, 90]);

    /// <summary>When a stage reads, in the growth beat's own time.</summary>
    public static double StageAt(int day) => GrowStages.First((g) => g.Day == day).At;

    /// <summary>When each of the first-run's letters lands (ms): the first .. the last.</summary>
    public static double[] KeysAt(int letters) => letters <= 0 ? [] :
        [.. Enumerable.Range(0, letters).Select((i) => Type + i * TypeMs / letters)];

    /// <summary>Each beat's own place for the Kip and the browser.</summary>
    public static (double X, double Y, double Width) Place(HelpBeat beat) => beat == HelpBeat.Block ? (84, 320, 156) : (180, 296, 168);

    /// <summary>A beat's steady look (both its intro and its reveal are this once changed).</summary>
    public static HelpFrame Settled(HelpBeat beat)
    {
        // Block: (84, 320, 156). Grow: (180, 296, 168). GrowFrame walks the Kip from the first
        // place to the second.
        var (kx, ky, kw) = Place(beat);
        // Every other field keeps its default from HelpFrame, so the block pose shows a finished
        // block with the shield and "blocked" word at 1.
        return beat == HelpBeat.Block ? new HelpFrame(kx, ky, kw) { Browser = 1 }
        : new HelpFrame(kx, ky, kw) { Stage = EmberStage.Beacon, Grown = true, Grow = 1, Grass = 1, Pill = 1 };
    }

    /// <summary>Nothing on the stage (the first change, to where a gesture starts).</summary>
    public static HelpFrame Empty => Settled(HelpBeat.Block) with { KipAlpha = 0, Shadow = 0, Browser = 0 };

    /// <summary>Out to 1.10 and back to 1 over 0.35 of the time, the emphasised ease.</summary>
    internal static double PopScale(double q) => q is <= 0 or >= 1 ? 1
        : q < 0.35 ? Time.Lerp(0.82, 1.10, Curve.Emph[q / 0.35])
        : Time.Lerp(1.10, 1, Curve.Std[(q - 0.35) / 0.65]);

    /// <summary>
    /// Where the stage is at <paramref name="t"/>: the beat's own frame when anything runs
    /// (from the frame <paramref name="from"/> it interrupted over 300 ms), the nod back
    /// to the pose while opening or going back (<paramref name="forward"/>).
    /// </summary>
    public static HelpFrame Frame(HelpBeat beat, HelpFrame? from, bool forward, double t)
    {
        // A null from means nothing is animating, so the beat's steady pose is returned at any t.
        if (from is not { } f) return Settled(beat);
        // Going back eases from the interrupted frame to the settled pose over BackMs (450 ms).
        if (!forward) return Mix(f, Settled(beat), Curve.Std[Time.Span(t, 0, BackMs)]);
        var runs = beat == HelpBeat.Block ? Block(t) : GrowFrame(t);
        // Starting from Empty needs no blend, since nothing is visible to carry over. Otherwise
        // the first 300 ms blend from the interrupted frame into the running beat, and after that
        // the beat is returned unchanged.
        return f.SameAs(Empty) || t >= 300 ? runs : Mix(f, runs, Curve.Emph[Time.Span(t, 0, 300)]);
    }

    /// <summary>
    /// The beat's own frame with the Kip speaking: the browser gone, the Kip standing in
    /// its own place (sitting it out for the block's own opening word), the happy face at
    /// the start.
    /// </summary>
    public static HelpFrame SaidFrame(HelpBeat beat, double t)
    {
        // kipOn keeps the Kip fully visible from the start, so it skips the fade and the 10-unit
        // offset it would otherwise arrive with.
        if (beat == HelpBeat.Block) return Block(t, kipOn: true);
        var (kx, ky, kw) = Place(HelpBeat.Grow);
        var f = GrowFrame(t);
        (f.KipX, f.KipY, f.KipW, f.Browser, f.BrowserX, f.BrowserScale) = (kx, ky, kw, 0, 0, 1);
        if (t < 160) f.Face = CalneTo.Core.Journey.EmberMood.Happy;
        return f;
    }

    /// <summary>Act 1: the block.</summary>
    internal static HelpFrame Block(double t, bool kipOn = false)
    {
        var f = Settled(HelpBeat.Block);
        // The browser arrives over 0..420 ms: it fades in, its 16-unit offset closes, and its
        // scale goes from 0.97 to 1.
        var arrive = Curve.Emph[Time.Span(t, 0, 420)];
        var kipIn = kipOn ? 1 : Curve.Emph[Time.Span(t, 60, 460)];
        // The stumble runs over 1910..2420 ms and drives only Knock below.
        var stumbleAt = Time.Span(t, 1910, 2420);
        // The crouch before the jump; the squash of the landing on the jump's own settle.
        var (hop, sqx, sqy) = HopAt(t, Crouch, Jump, Land, 2140, 20);
        (f.Browser, f.BrowserY, f.BrowserScale) = (arrive, 16 * (1 - arrive), 0.97 + 0.03 * arrive);
        (f.KipAlpha, f.Shadow, f.Hop) = (kipIn, kipIn, 10 * (1 - kipIn) + hop);
        (f.SquashX, f.SquashY) = (sqx, sqy);
        (f.Typed, f.Caret, f.Press) = (Time.Span(t, Type, 980), t is >= 360 and < Enter, Time.Hump(Time.Span(t, Enter, 1210)));
        (f.Load, f.LoadAlpha) = (t < Load ? -1 : Curve.Std[Time.Span(t, Load, 1650)], 1 - Time.Span(t, 1650, 1800));
        // Row i reveals from Rows + 90i to Surprise + 90i: row 0 over 1230..1450, row 1 over
        // 1320..1540, row 2 over 1410..1630.
        f.Rows = [.. Enumerable.Range(0, 3).Select((i) => Curve.Emph[Time.Span(t, Rows + i * RowStagger, Surprise + i * RowStagger)])];
        (f.RowsAlpha, f.Wipe) = (1 - Time.Span(t, Land, 2200), Curve.Emph[Time.Span(t, Hit, 2260)]);
        (f.Shield, f.Blocked) = (t < Shield ? 0 : Curve.Pop[Time.Span(t, Shield, 2520)], Curve.Emph[Time.Span(t, Word, 2560)]);
        // A damped wobble: 8·sin(2.5π·s)·(1−s)², which is 0 at both ends. At s = 0.2 it gives
        // 8·1·0.64 = 5.12.
        f.Knock = stumbleAt is > 0 and < 1 ? 8 * Math.Sin(stumbleAt * Math.PI * 2.5) * (1 - stumbleAt) * (1 - stumbleAt) : 0;
        // The burst progress exists only across 1880..2320 ms; outside that window it is -1.
        f.Burst = t is >= 1880 and <= 2320 ? Time.Span(t, 1880, 2320) : -1;
        // The face goes Surprised before 1450, Neutral before 1700, Determined before 2650, then
        // Proud.
        f.Face = t < Surprise ? CalneTo.Core.Journey.EmberMood.Surprised : t < Jump ? CalneTo.Core.Journey.EmberMood.Neutral : t < Proud ? CalneTo.Core.Journey.EmberMood.Determined : CalneTo.Core.Journey.EmberMood.Proud;
        f.Gesture = t is >= Jump and < Proud ? CalneTo.Core.Journey.EmberPose.Stop : CalneTo.Core.Journey.EmberPose.Idle;
        // Bob drops over 1300..1500, stays 0 while the Kip acts, and returns over 2700..3100. Min
        // caps the sum at 1 before the first drop.
        f.Bob = Math.Min(1 - Time.Span(t, 1300, 1500) + Time.Span(t, 2700, 3100), 1);
        return f;
    }

    /// <summary>Act 2: the growth.</summary>
    internal static HelpFrame GrowFrame(double t)
    {
        // Starts from the finished grow pose, so every field not overwritten below reads as fully
        // grown.
        var f = Settled(HelpBeat.Grow);
        var (fromX, fromY, fromW) = Place(HelpBeat.Block);
        var (toX, toY, toW) = Place(HelpBeat.Grow);
        // The browser recedes over 0..380 ms: it fades, slides 40 units along x, and scales down
        // to 0.95.
        var recede = Curve.Exit[Time.Span(t, 0, 380)];
        var move = Curve.Emph[Time.Span(t, 120, 760)];
        // The cheer hop: a crouch at 2250, in the air 2300..2560 with height 16, and settled by
        // 2720.
        var (hop, sqx, sqy) = HopAt(t, 2250, Word, 2560, 2720, 16);
        // The index of the last stage whose At has passed, or -1 before 800 ms. That -1 leaves the
        // Spark defaults and ungrown.
        var idx = Array.FindLastIndex(GrowStages, (g) => t >= g.At);
        var (stage, day, pop, pulse, ring) = (EmberStage.Spark, 0, 1.0, 1.0, -1.0);
        if (idx >= 0)
        {
            stage = GrowStages[idx].Stage;
            // Between two stages (idx 1..5) the day counts from this stage's day toward the next
            // one's and is floored. For example, at t = 1300, partway from (1100, day 1) to (1500,
            // day 7), it reads between 1 and 7. Index 0 stays on 0 and index 6 stays on 90, so idx
            // + 1 never passes the end of the table.
            day = idx is >= 1 and < 6
                ? (int)Math.Floor(Time.Lerp(GrowStages[idx].Day, GrowStages[idx + 1].Day, Time.Span(t, GrowStages[idx].At, GrowStages[idx + 1].At)))
                : GrowStages[idx].Day;
            // The opening spark at 800 neither pops nor pulses the pill; only the later stages do.
            if (idx > 0)
            {
                // Each new stage runs PopScale over 340 ms, and the pill pulses up to 1.10 over
                // the first 260 ms.
                pop = PopScale(Time.Span(t, GrowStages[idx].At, GrowStages[idx].At + 340));
                pulse = 1 + 0.10 * Time.Hump(Time.Span(t, GrowStages[idx].At, GrowStages[idx].At + 260));
                if (Milestones.Contains(GrowStages[idx].Day))
                {
                    // Only milestone days (7, 30, 90) show the ring; it runs for 650 ms and then
                    // returns to -1.
                    var q = Time.Span(t, GrowStages[idx].At, GrowStages[idx].At + 650);
                    ring = q < 1 ? q : -1;
                }
            }
        }
        (f.Browser, f.BrowserX, f.BrowserScale) = (1 - recede, 40 * recede, 1 - 0.05 * recede);
        (f.KipX, f.KipY, f.KipW) = (Time.Lerp(fromX, toX, move), Time.Lerp(fromY, toY, move), Time.Lerp(fromW, toW, move));
        (f.Hop, f.SquashX, f.SquashY) = (-18 * Math.Sin(Math.PI * Time.Span(t, 120, Landed)) + hop, sqx, sqy);
        // The face is Proud for the first 160 ms, Calm through the growth, Excited from the cheer
        // at 2250, and Proud again once Beacon lands at 2950.
        f.Face = t < 160 ? CalneTo.Core.Journey.EmberMood.Proud : t < 2250 ? CalneTo.Core.Journey.EmberMood.Calm : t < 2950 ? CalneTo.Core.Journey.EmberMood.Excited : CalneTo.Core.Journey.EmberMood.Proud;
        f.Gesture = t is >= 2250 and < 2950 ? CalneTo.Core.Journey.EmberPose.Cheer : CalneTo.Core.Journey.EmberPose.Idle;
        // Bob rises over 760..1000, drops out during 2200..2300 for the cheer hop, and returns
        // over 2720..3000.
        f.Bob = Math.Min(Time.Span(t, 760, 1000) * (1 - Time.Span(t, 2200, Word)) + Time.Span(t, 2720, 3000), 1);
        f.Grass = Curve.Emph[Time.Span(t, 420, 820)];
        f.Pill = Curve.Emph[Time.Span(t, 700, 960)];
        f.PillPulse = pulse;
        f.Stage = stage;
        f.Grown = idx >= 0;
        // The flame's size pops in once, over 800..1060 ms; the later stages change only Stage and
        // Pop.
        f.Grow = idx < 0 ? 0 : Curve.Pop[Time.Span(t, 800, 1060)];
        f.Pop = pop;
        f.Ring = ring;
        f.Day = day;
        (f.Typed, f.Wipe, f.Shield, f.Blocked) = (1, 1, 1, 1);
        return f;
    }

    /// <summary>
    /// The hop's three phases: the crouch (and its squash), the arc and its landing squash,
    /// the settle back to full stature.
    /// </summary>
    internal static (double Hop, double SqX, double SqY) HopAt(double t, double crouch, double jump, double land, double end, double height)
    {
        // Outside crouch..end the Kip stands at rest, with no lift and no squash.
        if (t < crouch || t >= end) return (0, 1, 1);
        if (t < jump)
        {
            var c = Curve.Std[Time.Span(t, crouch, jump)];
            // At the deepest crouch the Kip is 5% wider and 7% shorter.
            return (0, 1 + 0.05 * c, 1 - 0.07 * c);
        }
        if (t < land)
        {
            var p = Time.Span(t, jump, land);
            // During the arc the Kip stretches, at most 3% narrower and 5% taller where Hump
            // peaks. The lift is the negated height times sin(π·p).
            return (-height * Math.Sin(Math.PI * p), 1 - 0.03 * Time.Hump(p), 1 + 0.05 * Time.Hump(p));
        }
        // The landing starts at the deepest squash (7% wider, 8% shorter) and eases back to full
        // stature by end.
        var s = 1 - Curve.Emph[Time.Span(t, land, end)];
        return (0, 1 + 0.07 * s, 1 - 0.08 * s);
    }

    /// <summary>
    /// <paramref name="p"/>'s frame between the two (the discrete parts snap at the middle),
    /// the stage kept from whichever side has grown.
    /// </summary>
    internal static HelpFrame Mix(HelpFrame a, HelpFrame b, double p)
    {
        // Values that can't be blended (Face, Gesture, Caret, Load, Ring, Burst) come from a
        // before the midpoint and from b after it.
        var half = p >= 0.5;
        var m = b with
        {
            KipX = Time.Lerp(a.KipX, b.KipX, p), KipY = Time.Lerp(a.KipY, b.KipY, p), KipW = Time.Lerp(a.KipW, b.KipW, p),
            KipAlpha = Time.Lerp(a.KipAlpha, b.KipAlpha, p), Hop = Time.Lerp(a.Hop, b.Hop, p), SquashX = Time.Lerp(a.SquashX, b.SquashX, p),
            SquashY = Time.Lerp(a.SquashY, b.SquashY, p), Face = half ? b.Face : a.Face, Gesture = half ? b.Gesture : a.Gesture,
            Bob = Time.Lerp(a.Bob, b.Bob, p), Shadow = Time.Lerp(a.Shadow, b.Shadow, p),
            Stage = a.Grow > 0 && b.Grow <= 0 ? a.Stage : b.Grow > 0 && a.Grow <= 0 ? b.Stage : half ? b.Stage : a.Stage,
            Grown = a.Grown || b.Grown, Grow = Time.Lerp(a.Grow, b.Grow, p), Pop = Time.Lerp(a.Pop, b.Pop, p), Ring = half ? b.Ring : a.Ring,
            Grass = Time.Lerp(a.Grass, b.Grass, p), Pill = Time.Lerp(a.Pill, b.Pill, p), PillPulse = Time.Lerp(a.PillPulse, b.PillPulse, p),
            Day = b.Pill > 0 ? b.Day : a.Day, Browser = Time.Lerp(a.Browser, b.Browser, p), BrowserX = Time.Lerp(a.BrowserX, b.BrowserX, p),
            BrowserY = Time.Lerp(a.BrowserY, b.BrowserY, p), BrowserScale = Time.Lerp(a.BrowserScale, b.BrowserScale, p),
            Typed = Time.Lerp(a.Typed, b.Typed, p), Caret = half ? b.Caret : a.Caret, Press = Time.Lerp(a.Press, b.Press, p),
            Load = half ? b.Load : a.Load, LoadAlpha = Time.Lerp(a.LoadAlpha, b.LoadAlpha, p),
            Rows = [.. a.Rows.Zip(b.Rows, (x, y) => Time.Lerp(x, y, p))],
            RowsAlpha = Time.Lerp(a.RowsAlpha, b.RowsAlpha, p), Wipe = Time.Lerp(a.Wipe, b.Wipe, p),
            Shield = Time.Lerp(a.Shield, b.Shield, p), Blocked = Time.Lerp(a.Blocked, b.Blocked, p), Knock = Time.Lerp(a.Knock, b.Knock, p),
            Burst = half ? b.Burst : a.Burst,
        };
        // Stage follows whichever side has a visible flame (Grow > 0), so a shrinking or growing
        // flame keeps its shape for the whole blend. Day comes from b once b's pill shows.
        return m;
    }
}

/// <summary>
/// When a beat's voice lines read and when its frames change: the reading first when
/// asked, then over to the frames at their own quicker tempo.
/// </summary>
public sealed class HelpSayTimes
{
    /// <summary>After the last line to the first change.</summary>
    public const double ChangeAfter = 150;

    /// <summary>The reading's end and each of its lines.</summary>
    public HelpSayTimes(HelpBeat beat, IReadOnlyList<string> intro, string title, bool sayFirst, SayPace pace = SayPace.Read)
    {
        // Without sayFirst there are no lines, and every time below collapses so the frames start
        // at 0.
        Said = sayFirst ? SayTimes.Sentences(intro, pace, SayTimes.SayAt) : [];
        // Relies on the last line having an Until value, because of the null-forgiving operator.
        StageIn = Said.Count == 0 ? 0 : Said[^1].Until!.Value + SayTimes.Exit;
        Change = Said.Count == 0 ? 0 : StageIn + ChangeAfter;
        // The frames run at 1.3x tempo, so the frame clock's own time is the change's plus
        // the beat's own span over the tempo.
        var span = beat == HelpBeat.Block ? HelpTimes.Word : HelpTimes.StageAt(HelpTimes.Days);
        var titleMs = SaidTiming.TextMs(title, SaidPace.Brisk);
        // Times the title to end 120 ms after the beat's span plays out at 1.3×, but never sooner
        // than 200 ms after the stage opens. With no reading, a block beat and a 900 ms title:
        // 2300/1.3 + 120 − 900 ≈ 989.
        HeadAt = Math.Max(StageIn + SayTimes.HeadAfterIn, Change + span / HelpTimes.Tempo + SayTimes.HeadSettle - titleMs);
        LastUntil = Said.Count == 0 ? 0 : Said[^1].Until!.Value;
        // The beat's last moving frame: 2650 (Proud) for the block, and 2950 + 340 for the growth,
        // when Beacon's pop ends.
        var last = beat == HelpBeat.Block ? HelpTimes.Proud : HelpTimes.StageAt(HelpTimes.Days) + 340;
        // A block beat with no reading ends its frames at 2650/1.3 + 300 ≈ 2338 ms.
        var frames = Change + last / HelpTimes.Tempo + 300;
        // The head settles after the title is said, or when the frames end if that is later.
        End = Said.Count == 0 ? frames : Math.Max(frames, HeadAt + titleMs + 500);
    }

    /// <summary>The beat's lines in order.</summary>
    public IReadOnlyList<Said> Said { get; }

    /// <summary>When the stage opens (after the reading).</summary>
    public double StageIn { get; }

    /// <summary>When the frames begin.</summary>
    public double Change { get; }

    /// <summary>When the head starts taking the title.</summary>
    public double HeadAt { get; }

    /// <summary>When the last line ends.</summary>
    public double LastUntil { get; }

    /// <summary>When the frames settle (after the finale's words and milestone).</summary>
    public double End { get; }

    /// <summary>
    /// The action clock in frame-time: after <see cref="Change"/> it runs at <see cref="HelpTimes.Tempo"/>,
    /// so the frame settles at <see cref="Change"/> plus its span over that tempo.
    /// </summary>
    public double Scene(double t) => Math.Max(t - Change, 0) * HelpTimes.Tempo;

    /// <summary>How far up the Kip's walk is (the reading's settling during it): 0
    /// offscreen below .. 1 standing in place; without a reading it needs no walk in.</summary>
    public double StageRise(double t) => Said.Count == 0 ? 1 : SayTimes.StageIn(t, StageIn);
}
