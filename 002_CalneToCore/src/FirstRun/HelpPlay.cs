/*
 * Builds and plays one beat of the guide. First opens a beat, Next hands over from the running
 * one, and each instance then answers time queries for the stage and for Kip. Every query takes a
 * logical time n from Now, so SkipWords can jump the clock to where the stage comes in by raising
 * Skip. In a say-first beat Kip travels from the previous frame into the speaking pose (ToTell)
 * and talks until Aside ends. He then settles into the beat's said frame (StepInto) while the
 * cards rise; other beats play straight from HelpTimes.Frame.
 */
using CalneTo.Core.Journey;

namespace CalneTo.Core.FirstRun;

/// <summary>One beat's settling back to the guide: which pose, and the timetable that stages its speech.</summary>
public sealed class HelpPlay
{
    /// <summary>Where Kip stands while he speaks, and how far he must travel for a full hop.</summary>
    public const double TellX = 180, TellY = 326, TellW = 180, TellReach = 126;

    private HelpPlay(
        HelpBeat beat,
        IReadOnlyList<HelpWords> words,
        HelpFrame? from,
        bool forward,
        bool sayFirst,
        SayPace pace,
        double start,
        ShownWords? leaving = null,
        double stageFrom = 1)
    {
        Beat = beat;
        From = from;
        Forward = forward;
        SayFirst = sayFirst;
        // words is indexed by the beat's enum value, so it needs an entry for every beat up to
        // this one.
        var said = words[(int)beat];
        Times = new HelpSayTimes(beat, said.Intro, said.Title, sayFirst, pace);
        Title = new Said(said.Title, Times.HeadAt, null);
        Telling = new Telling(Times.Said);
        Start = start;
        Leaving = leaving;
        StageFrom = stageFrom;
        // Aside is set only when a say-first beat has a previous frame to travel from: Kip's pose
        // when the telling ends at LastUntil, which he later steps out of.
        if (sayFirst && from is { } gone)
            Aside = (ToTell(gone, Times.LastUntil), Times.LastUntil);
    }

    public HelpBeat Beat { get; }

    public HelpFrame? From { get; }

    public bool Forward { get; }

    public bool SayFirst { get; }

    /// <summary>The whole timetable - the cards, where each word sits, and the words spoken over a standing stage.</summary>
    public HelpSayTimes Times { get; }

    /// <summary>The heading, said at its own time in the timetable.</summary>
    public Said Title { get; }

    public Telling Telling { get; }

    public double Start { get; }

    /// <summary>Accumulated skips: logical time is elapsed + Skip.</summary>
    public double Skip { get; private set; }

    /// <summary>The cards standing in the beat given up.</summary>
    public ShownWords? Leaving { get; }

    /// <summary>Where the shown cards start to leave: 1 by default, the previous stage's alpha when handed over.</summary>
    public double StageFrom { get; }

    /// <summary>Kip's pose at the end of the spoken part, and until when it is spoken.</summary>
    public (HelpFrame Kip, double Until)? Aside { get; private set; }

    /// <summary>An empty frame with Kip standing at the speaking pose, used when the welcome is said first.</summary>
    internal static HelpFrame Arrive
    {
        get
        {
            var frame = HelpTimes.Empty;
            frame.KipX = TellX;
            frame.KipY = TellY;
            frame.KipW = TellW;
            frame.Shadow = 1;
            frame.Face = TellFace(HelpBeat.Block);
            return frame;
        }
    }

    /// <summary>The face the pose speaks in: determined for the welcome, happy for the rest.</summary>
    public static EmberMood TellFace(HelpBeat beat) => beat == HelpBeat.Block ? EmberMood.Determined : EmberMood.Happy;

    /// <summary>
    /// Opens a beat at start. With playFrom naming another beat, it plays from that beat's settled
    /// frame; coming from an earlier beat it also says first and is recorded in saidFirst. The
    /// welcome (Block) says first only on its first opening at a pace other than Glance, arriving
    /// from Arrive with StageFrom 0. Later openings of the welcome play from the empty frame, and
    /// any other beat opened without playFrom has no previous frame.
    /// </summary>
    public static HelpPlay First(HelpBeat beat, IReadOnlyList<HelpWords> words, ReadingPace reading, HashSet<HelpBeat> saidFirst, double start, HelpBeat? playFrom = null)
    {
        if (playFrom is { } from && from != beat)
        {
            if (from < beat)
                saidFirst.Add(beat);
            return new HelpPlay(beat, words, HelpTimes.Settled(from), from < beat, from < beat, reading.Pace, start);
        }

        if (beat == HelpBeat.Block)
        {
            var first = !saidFirst.Contains(beat);
            saidFirst.Add(beat);
            return first && reading.Pace != SayPace.Glance
                ? new HelpPlay(beat, words, Arrive, true, true, reading.Pace, start, stageFrom: 0)
                : new HelpPlay(beat, words, HelpTimes.Empty, true, false, reading.Pace, start);
        }
        return new HelpPlay(beat, words, null, true, false, reading.Pace, start);
    }

    /// <summary>Moves on to another beat from wherever the current one stands; leaving an unfinished intro forward marks the reader as skimming.</summary>
    public HelpPlay Next(
        HelpBeat beat,
        IReadOnlyList<HelpWords> words,
        double now,
        ref ReadingPace reading,
        HashSet<HelpBeat> saidFirst,
        double start)
    {
        // The current stage alpha at now decides three things. A forward move out of a say-first
        // beat that is under half risen counts as skimming. The new beat starts from the live
        // frame once anything shows, else from this beat's settled frame. The alpha also becomes
        // the handed-over cards' StageFrom.
        var risen = StageAlpha(now);
        if (beat > Beat && SayFirst && risen < 0.5)
            reading.Skimmed();
        var pace = reading.Pace;
        // Only a forward move to a beat not yet in saidFirst says first, and never at Glance pace;
        // moving back never does.
        var first = beat > Beat && !saidFirst.Contains(beat);
        if (first)
            saidFirst.Add(beat);
        var from = risen > 0 ? Frame(now) : HelpTimes.Settled(Beat);
        from.WithKip(Kip(now));
        return new HelpPlay(beat, words, from, beat > Beat, first && pace != SayPace.Glance, pace, start, Shown(now), risen);
    }

    public bool SkipWords(double elapsed, ref ReadingPace reading)
    {
        // Skipping acts only during the spoken part of a say-first beat. Aside is rebuilt from
        // Kip's pose at the current logical time before Skip changes, so he steps on from where he
        // stands. Skip then makes elapsed + Skip equal StageIn: elapsed 900 with StageIn 2400
        // gives Skip 1500.
        var live = elapsed + Skip;
        if (!SayFirst || live >= Times.StageIn)
            return false;
        Aside = (Kip(live), Times.StageIn);
        Skip = Times.StageIn - elapsed;
        reading.Hurried();
        return true;
    }

    public double Now(double elapsed) => elapsed + Skip;

    public HelpFrame Frame(double n)
    {
        // Without a spoken part the beat's own motion plays, 1.3 times as fast when stepping
        // forward from a previous frame: n 100 samples it at 130.
        if (!SayFirst)
            return HelpTimes.Frame(Beat, From, Forward, Forward && From is not null ? n * HelpTimes.Tempo : n);
        // During the speech the stage holds the previous frame, or this beat's settled frame if
        // there is none.
        if (n < Times.StageIn)
            return From ?? HelpTimes.Settled(Beat);
        return HelpTimes.SaidFrame(Beat, Times.Scene(n));
    }

    public HelpFrame Kip(double n)
    {
        // Kip follows the stage frame except in a say-first beat with a previous frame, the only
        // case in which Aside exists.
        if (From is not { } from)
            return Frame(n);
        if (!SayFirst || Aside is not { } aside)
            return Frame(n);

        var face = TellFace(Beat);
        // Until Aside ends Kip travels into the speaking pose with Telling's lift added. From the
        // first spoken word's time (0 when there are no words) he wears the beat's face and stands
        // idle.
        if (n < aside.Until)
        {
            var talked = ToTell(from, n);
            talked.Hop += Telling.Lift(n);
            if (n >= (Times.Said.Count > 0 ? Times.Said[0].At : 0))
            {
                talked.Face = face;
                talked.Gesture = EmberPose.Idle;
            }

            return talked;
        }

        // Afterwards he steps from the Aside pose into the said frame over 480 ms, keeping the
        // speaking face until the stage comes in.
        var frame = StepInto(aside.Kip, HelpTimes.SaidFrame(Beat, Times.Scene(n)), n, aside.Until);
        if (n < Times.StageIn)
        {
            frame.Face = face;
            frame.Gesture = EmberPose.Idle;
        }

        return frame;
    }

    /// <summary>What of the shown cards still stands: from wherever they stood, easing off - then the new stage's rise.</summary>
    public double StageAlpha(double n)
    {
        // With StageFrom 1 this stays 1 whatever Leave returns; a lower StageFrom moves toward 1
        // by the fraction Leave gives for n - 100.
        if (!SayFirst)
            return StageFrom + (1 - StageFrom) * SayTimes.Leave(n - 100);
        // In a say-first beat the handed-over cards fade from StageFrom during the speech, then
        // the new stage rises by the timetable.
        if (n < Times.StageIn)
            return StageFrom * (1 - SayTimes.Leave(n));
        return Times.StageRise(n);
    }

    /// <summary>Where the cards' words sit while they rise into place: a little below, a little small - settled then.</summary>
    public (double StageLift, double StageSize) StageShift(double n)
    {
        if (!SayFirst || n < Times.StageIn)
            return (0, 1);
        var risen = Times.StageRise(n);
        // Half risen, the words sit 7 lower at 0.98 size; fully risen, at 0 and 1.
        return (SayTimes.StageRise * (1 - risen), SayTimes.StageFrom + 0.04 * risen);
    }

    /// <summary>The heading's clock: running when stepping forward from another frame, none otherwise.</summary>
    public double? TitleTime(double n) => From is not null && Forward ? n : null;

    public ShownWords Shown(double n) => new(Times.Said, n, Title, TitleTime(n));

    /// <summary>
    /// Only a forward step from a previous frame reports playback, from Start to the timetable's
    /// end with the skips carried; other beats report Done.
    /// </summary>
    public BeatPlayback Playback =>
        From is not null && Forward
            ? new BeatPlayback(Start, Times.End, Skip)
            : BeatPlayback.Done;

    /// <summary>Kip from where he rests into the big stood pose, keeping clear of the shown cards as it crosses them.</summary>
    internal static HelpFrame ToTell(HelpFrame from, double t)
    {
        // Kip moves between 60 and 540 ms on a symmetric ease. The arc's height scales with the
        // distance to cover, reaching the full 16 at TellReach or more, so a short move barely
        // hops.
        var e = Time.Span(t, 60, 540);
        var lift = Curve.InOut[e];
        var clear = Math.Min(Math.Sqrt(Math.Pow(TellX - from.KipX, 2) + Math.Pow(TellY - from.KipY, 2)) / TellReach, 1);
        var unhang = Curve.Decel[Time.Span(t, 0, SayTimes.KipInMs)];
        var targetW = Time.Lerp(from.KipW, TellW, lift);
        // A Kip not fully visible starts offset by 1344 / width, about 7.5 at width 180, times his
        // transparency. The offset eases away over the first 320 ms as his alpha rises.
        var hang = 1344.0 / targetW * (1 - from.KipAlpha) * (1 - unhang);
        // Pop is held at 1, and Ring and Burst at -1, the value Time.Open gives outside its span.
        return @from with
        {
            KipX = Time.Lerp(from.KipX, TellX, lift),
            KipY = Time.Lerp(from.KipY, TellY, lift),
            KipW = targetW,
            KipAlpha = Time.Lerp(from.KipAlpha, 1, unhang),
            Hop = Time.Lerp(from.Hop, 0, lift) - 16 * clear * Math.Sin(Math.PI * e) + hang,
            SquashX = Time.Lerp(from.SquashX, 1, lift),
            SquashY = Time.Lerp(from.SquashY, 1, lift),
            Bob = Time.Lerp(from.Bob, 1, lift),
            Shadow = Time.Lerp(from.Shadow, 1, lift),
            Grow = from.Grow * (1 - SayTimes.Leave(t)),
            Pop = 1,
            Ring = -1,
            Burst = -1,
        };
    }

    /// <summary>Settle the standing pose into the said frame over 480 ms.</summary>
    internal static HelpFrame StepInto(HelpFrame a, HelpFrame b, double t, double at)
    {
        // Once 480 ms have passed since at, b is returned as it is, so every field ends exactly on
        // the said frame.
        var e = Time.Span(t, at, at + 480);
        if (e >= 1)
            return b;
        var eased = Curve.InOut[e];
        var clear = Math.Min(Math.Sqrt(Math.Pow(b.KipX - a.KipX, 2) + Math.Pow(b.KipY - a.KipY, 2)) / TellReach, 1);
        // Unlisted fields come from b; Stage stays a's until b has something growing.
        return b with
        {
            KipX = Time.Lerp(a.KipX, b.KipX, eased),
            KipY = Time.Lerp(a.KipY, b.KipY, eased),
            KipW = Time.Lerp(a.KipW, b.KipW, eased),
            KipAlpha = Time.Lerp(a.KipAlpha, b.KipAlpha, eased),
            Hop = Time.Lerp(a.Hop, b.Hop, eased) - 16 * clear * Math.Sin(Math.PI * e),
            SquashX = Time.Lerp(a.SquashX, b.SquashX, eased),
            SquashY = Time.Lerp(a.SquashY, b.SquashY, eased),
            Bob = Time.Lerp(a.Bob, b.Bob, eased),
            Shadow = Time.Lerp(a.Shadow, b.Shadow, eased),
            Stage = b.Grow > 0 ? b.Stage : a.Stage,
            Grow = Time.Lerp(a.Grow, b.Grow, eased),
        };
    }
}
