/*
 * Plays one beat of the brain scene: it picks that beat's words, builds their timings, and answers
 * per-frame queries from a single scene time n. Those queries cover stage fade and shift, the side
 * character's walk, lift, hop, squash and face, and the heading. First builds the opening
 * instance, and Next builds each following one from what the current one shows at that moment, so
 * fades, frames and walks carry over without a jump. Callers map elapsed time to n with Now, which
 * adds the Skip offset that SkipWords sets. The saidFirst set is shared across instances and
 * records beats already narrated.
 */
namespace CalneTo.Core.FirstRun;

using CalneTo.Core.Journey;
using static CalneTo.Core.FirstRun.BrainStage;

public sealed class BrainPlay
{
    /// <summary>
    /// Stage used in looks unless the shown frame is sparked, which switches to Starfire, the full flame.
    /// </summary>
    public const EmberStage Stage = EmberStage.Flicker;

    /// <summary>
    /// Words are indexed by the beat's numeric value, so the list must follow BrainBeat order. With
    /// narration, Toward walks from kipFrom to KipMid with At 170, and Aside walks back to KipX
    /// from wherever Toward has him when the last line ends, 110 ms later. Without narration but
    /// with a prior frame, Aside walks to KipX with At 0.
    /// </summary>
    private BrainPlay(BrainBeat beat, IReadOnlyList<BrainWords> words, BrainFrame? from, bool forward,
        bool sayFirst, SayPace pace, double start, ShownWords?
        leaving
            =
            null, double
        stageFrom
            =
            1, double
        kipFrom
            =
            BrainStage.KipX, double
        kipShown
            =
            1, EmberLook? kipLook = null)
    {
        Beat = beat;
        From = from;
        Forward = forward;
        SayFirst = sayFirst;
        var w = words[(int)beat];
        Times = new BrainSayTimes(beat, w.Intro, w.Heading, sayFirst, pace);
        Heading = new Said(w.Heading, Times.HeadAt);
        Telling = new Telling(Times.Said);
        Start = start;
        Leaving = leaving;
        StageFrom = stageFrom;
        KipFrom = kipFrom;
        KipShown = kipShown;
        KipLook = kipLook;
        if (sayFirst)
        {
            var arrive = new Walk(kipFrom, KipMid, 170, KipReach, WalkArc);
            Toward = arrive;
            Aside = new Walk(arrive.Place(Times.LastUntil), BrainStage.KipX, Times.LastUntil + CrouchMs, KipReach, WalkArc);
        }
        else if (from != null)
        {
            Aside = new Walk(kipFrom, BrainStage.KipX, 0, KipReach, WalkArc);
        }
    }

    public BrainBeat Beat
    {
        get;
    }

    public BrainFrame? From
    {
        get;
    }

    public bool Forward
    {
        get;
    }

    public bool SayFirst
    {
        get;
    }

    public BrainSayTimes Times
    {
        get;
    }

    public Said Heading
    {
        get;
    }

    public Telling Telling
    {
        get;
    }

    public double Start
    {
        get;
    }

    public double Skip
    {
        get;
        private set;
    }

    public ShownWords? Leaving
    {
        get;
    }

    public double StageFrom
    {
        get;
    }

    public double KipFrom
    {
        get;
    }

    public double KipShown
    {
        get;
    }

    public EmberLook? KipLook
    {
        get;
    }

    public Walk? Toward
    {
        get;
    }

    public Walk? Aside
    {
        get;
        private set;
    }

    /// <summary>
    /// Coming from another beat, its heading becomes the leaving words, playback starts from its
    /// settled frame, and narration happens only when moving forward. Otherwise, beat 0 narrates
    /// once unless pace is Glance, with the stage faded out and Kip hidden at KipMid. Every other
    /// case plays silently with no prior frame.
    /// </summary>
    public static BrainPlay First(BrainBeat beat, IReadOnlyList<BrainWords> words, ReadingPace reading,
        HashSet<BrainBeat> saidFirst, double start, BrainBeat? playFrom = null)
    {
        if (playFrom is { } p && p != beat)
        {
            var showing = new ShownWords([], 0,
                new Said(words[(int)p].Heading, 0), null);
            if ((int)p < (int)beat)
            {
                saidFirst.Add(beat);
            }

            // The literal 1s are full stage alpha and full visibility.
            return new BrainPlay(beat, words, BrainTimes.Settled(p), (int)p < (int)beat,
                (int)p < (int)beat, reading.Pace, start, showing, 1, BrainStage.KipX, 1);
        }

        if ((int)beat == 0 && !saidFirst.Contains(beat) && reading.Pace != SayPace.Glance)
        {
            saidFirst.Add(beat);
            return new BrainPlay(beat, words, BrainTimes.Settled(beat), true, true,
                reading.Pace, start, null, 0, KipMid, 0);
        }

        return new BrainPlay(beat, words, null, true, false, reading.Pace,
            start);
    }

    /// <summary>
    /// Passes the current on-screen state at now into the new instance: stage alpha becomes
    /// stageFrom, Kip's x becomes his walk start, and his look becomes the face shown before
    /// narration.
    /// </summary>
    public BrainPlay Next(BrainBeat beat, IReadOnlyList<BrainWords> words, double now,
        ref ReadingPace reading, HashSet<BrainBeat> saidFirst, double start)
    {
        var leaving = StageAlpha(now);
        // Moving forward out of a narrated beat while its stage alpha is still below 0.5 counts as
        // skimming on the shared reading pace.
        if ((int)beat > (int)Beat && SayFirst && leaving < 0.5)
        {
            reading.Skimmed();
        }

        var pace = reading.Pace;
        var forward = (int)beat > (int)Beat;
        // Only forward moves narrate, each beat only once, and never at Glance pace.
        var sayFirst = forward && !saidFirst.Contains(beat) && pace != SayPace.Glance;
        if (sayFirst)
        {
            saidFirst.Add(beat);
        }

        var shownFrame = ShownFrame(now);
        // A stage that is still partly visible hands over the shown frame unchanged; a fully faded
        // one hands over this beat's settled frame combined with the shown frame through
        // WithEmber.
        return new BrainPlay(beat, words,
            leaving > 0 ? shownFrame : BrainTimes.Settled(Beat).WithEmber(shownFrame), forward, sayFirst,
            pace, start, Shown(now), leaving, KipX(now), KipIn(now), Look(now));
    }

    /// <summary>
    /// Works only while narration is still running. Kip walks from his current x to KipX, arriving
    /// at StageIn, and Skip is set so that Now(elapsed) lands on StageIn; for example, elapsed 900
    /// with StageIn 2400 gives Skip 1500.
    /// </summary>
    public bool SkipWords(double elapsed, ref ReadingPace reading)
    {
        var now = elapsed + Skip;
        if (!SayFirst || now >= Times.StageIn)
        {
            return false;
        }

        Aside = new Walk(KipX(now), BrainStage.KipX, Times.StageIn, KipReach, WalkArc);
        Skip = Times.StageIn - elapsed;
        reading.Hurried();
        return true;
    }

    public double Now(double elapsed) => elapsed + Skip;

    /// <summary>
    /// Narrated beats hold the scene clock at 0 until Change.
    /// </summary>
    public double Scene(double n) => SayFirst ? Times.Scene(n) : n;

    public BrainFrame Frame(double n) => BrainTimes.Frame(Beat, SayFirst ? From?.EmberAtRest() : From,
        Forward, Scene(n));

    /// <summary>
    /// Before Change in a narrated beat, the previous frame's lean, step and glow fade out over the
    /// first 400 ms. Slump fades the same way, or over the 400 ms after RelightAt when that exists,
    /// and Sparked holds until RelightAt (or 400 ms).
    /// </summary>
    public BrainFrame ShownFrame(double n)
    {
        var showing = Frame(n);
        if (!SayFirst || n >= Times.Change || From is not { } was)
        {
            return showing;
        }

        var left = 1 - Curve.InOut[Time.Span(n, 0, 400)];
        var swapped = RelightAt ?? 0;
        var mix = showing;
        mix.Lean = was.Lean * left;
        mix.Step = was.Step * left;
        mix.Glow = was.Glow * left;
        mix.Slump = was.Slump * (RelightAt == null ? left : 1 - Curve.InOut[Time.Span(n, swapped, swapped + 400)]);
        mix.Sparked = was.Sparked && n < (RelightAt ?? 400);
        return mix;
    }

    /// <summary>
    /// Set only for a narrated Healing beat that follows a sparked frame; its value is when the
    /// first line appears.
    /// </summary>
    private double? RelightAt => Beat == BrainBeat.Healing && SayFirst && From is { Sparked: true }
        && Times.Said.Count > 0
            ? Times.Said[0].At
            : null;

    /// <summary>
    /// Without a prior frame the stage is always opaque. While lines play, the stage fades out from
    /// StageFrom. Afterwards Healthy eases in over 200 ms from StageIn, other narrated beats follow
    /// StageRise, and silent beats blend from StageFrom toward 1 by SayTimes.Leave(n − 100).
    /// </summary>
    public double StageAlpha(double n)
    {
        if (From == null)
        {
            return 1;
        }

        if (SayFirst && n < Times.StageIn)
        {
            return StageFrom * (1 - SayTimes.Leave(n));
        }

        if (SayFirst && Beat == BrainBeat.Healthy)
        {
            return Curve.Out[Time.Span(n, Times.StageIn, Times.StageIn + 200)];
        }

        return SayFirst ? Times.StageRise(n) : StageFrom + (1 - StageFrom) * SayTimes.Leave(n - 100);
    }

    /// <summary>
    /// Healthy pops in from x −46 and scale 0.9 over 560 ms; other narrated beats slide from x 14
    /// and scale 0.96 as StageRise goes from 0 to 1.
    /// </summary>
    public (double X, double Scale) StageShift(double n)
    {
        if (!SayFirst || n < Times.StageIn)
        {
            return (0, 1);
        }

        if (Beat == BrainBeat.Healthy)
        {
            var e = Curve.Pop[Time.Span(n, Times.StageIn, Times.StageIn + 560)];
            return (-46 * (1 - e), 0.9 + 0.1 * e);
        }

        var r = Times.StageRise(n);
        return (SayTimes.StageRise * (1 - r), SayTimes.StageFrom + 0.04 * r);
    }

    /// <summary>
    /// Before Aside's At, Kip follows Toward, or waits at Aside's start when there is no Toward.
    /// </summary>
    public double KipX(double n) => Aside == null ? BrainStage.KipX
        : n < Aside.At
            ? Toward?.Place(n) ?? Aside.From
            : Aside.Place(n);

    public double KipWidth(double n) => BrainStage.KipWidth(KipX(n));

    public double KipLift(double n)
    {
        var at = Aside == null || n < Aside.At ? Toward : Aside;
        return (at?.Lift(n) ?? 0) + (SayFirst ? Telling.Lift(n) : 0);
    }

    /// <summary>
    /// A partly hidden Kip fades in to full over 320 ms; for example, kipShown 0 reaches 1 at n =
    /// 320.
    /// </summary>
    public double KipIn(double n) => KipShown < 1 ? KipShown + (1 - KipShown) * Curve.Decel[Time.Span(n, 0, SayTimes.KipInMs)] : 1;

    /// <summary>
    /// During narration, checks run in time order: the handed-over look until the first line, the
    /// beat's tell face until Aside's At, then a pointing Watch face until KipReacts, and the
    /// frame's own look after that.
    /// </summary>
    public EmberLook Look(double n)
    {
        var f = ShownFrame(n);
        var stage = f.Sparked ? EmberStage.Starfire : Stage;
        var look = new EmberLook(f.Face, f.Gesture, stage, f.Done >= 0 ? 1 : 0);
        if (!SayFirst || Aside == null)
        {
            return look;
        }

        if (n < (Times.Said.Count > 0 ? Times.Said[0].At : 0))
        {
            return KipLook ?? look;
        }

        if (n < Aside.At)
        {
            return new EmberLook(BrainSayTimes.TellFace(Beat), EmberPose.Idle, stage);
        }

        if (n < Times.KipReacts)
        {
            return new EmberLook(EmberMood.Watch, EmberPose.Point, stage);
        }

        return look;
    }

    /// <summary>
    /// Runs on the scene clock from the frame's HopAt, where a negative value means no hop, and
    /// scales the keyed rise by HopHeight.
    /// </summary>
    public (double Rise, double SqueezeX, double SqueezeY) Hop(double n)
    {
        var f = Frame(n);
        var scene = Scene(n);
        if (f.HopAt < 0 || scene < f.HopAt)
        {
            return (0, 1, 1);
        }

        var (rise, squeezeX, squeezeY) = HopKeys.At(scene - f.HopAt);
        return (rise * f.HopHeight, squeezeX, squeezeY);
    }

    /// <summary>
    /// Layers effects onto one body: hop, crouch and landing around a walk's arrival, lean and
    /// step, shake, slump, bounce, glow and relight flare. The scales are multiplied, so the
    /// effects compound.
    /// </summary>
    public KipBody Body(double n)
    {
        var f = ShownFrame(n);
        KipBody k = new();
        var (hop, squeezeX, squeezeY) = Hop(n);
        k.Dy = hop;
        k.Sx = squeezeX;
        k.Sy = squeezeY;
        // Aside takes over CrouchMs before its At, so its crouch can play.
        Walk? at = Aside != null && n >= Aside.At - CrouchMs ? Aside : Toward;
        if (at != null && at.From != at.To)
        {
            var arrive = at.At;
            // Crouches for 110 ms before arrival, then over 480 ms settles and rebounds with a
            // tilt of up to 6 toward the walk direction, then adds a final 140 ms squash hump.
            if (n >= arrive - CrouchMs && n < arrive)
            {
                var q = Curve.Out[Time.Span(n, arrive - CrouchMs, arrive)];
                k.Sy *= 1 - 0.08 * q;
                k.Sx *= 1 + 0.05 * q;
            }
            else if (n >= arrive && n < arrive + Walk.StepMs)
            {
                var landing = Time.Hump(Time.Span(n, arrive, arrive + Walk.StepMs));
                var settle = 1 - Curve.Out[Time.Span(n, arrive, arrive + 120)];
                k.Sy *= 1 - 0.08 * settle + 0.05 * landing;
                k.Sx *= 1 + 0.05 * settle - 0.03 * landing;
                k.Turn += (at.To > at.From ? 6.0 : -6.0) * landing;
            }
            else if (n >= arrive + Walk.StepMs)
            {
                var rest = Time.Hump(Time.Span(n, arrive + Walk.StepMs,
                    arrive + Walk.StepMs + 140));
                k.Sy *= 1 - 0.07 * rest;
                k.Sx *= 1 + 0.05 * rest;
            }
        }

        k.Turn += f.Lean;
        k.Dx += f.Step;
        // Shake is held back until the brain has changed.
        if (!SayFirst || n >= Times.Change)
        {
            k.Dx += 0.7 * f.Shake;
            k.Turn += 0.3 * f.Shake;
        }

        k.Sy *= 1 - 0.06 * f.Slump;
        k.Sx *= 1 + 0.03 * f.Slump;
        k.Dy += 5 * f.Slump;
        k.Bob = 1 - 0.8 * f.Slump;
        k.Dy -= 5 * f.Bounce;
        k.Sy *= 1 + 0.04 * f.Bounce;
        k.Sx *= 1 - 0.02 * f.Bounce;
        k.Glow = f.Glow;
        var relight = RelightAt;
        if (relight != null)
        {
            var relitAt = relight.Value;
            k.Flare = Time.Hump(Time.Span(n, relitAt, relitAt + 260));
        }

        return k;
    }

    public double? HeadTime(double n) => From is { } && Forward ? n : null;

    /// <summary>
    /// Going backward, the heading fades through SayTimes.Leave starting 200 ms late.
    /// </summary>
    public double HeadAlpha(double n) => From == null || Forward ? 1 : SayTimes.Leave(n - 200);

    public double LeaveAlpha(double n) => 1 - SayTimes.Leave(n);

    public ShownWords Shown(double n) => new(Times.Said, n, Heading, HeadTime(n));

    /// <summary>
    /// Only forward moves from a prior beat report timed playback; all others report Done.
    /// </summary>
    public BeatPlayback Playback => From != null && Forward
        ? new BeatPlayback(Start, Times.End, Skip, false)
        : BeatPlayback.Done;
}
