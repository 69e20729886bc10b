/*
 * Builds the timeline of a growth reveal, with all times in ms from the reveal's start. Of lists
 * every stage passed between from and to and places a pop for each at the moment the day count
 * reaches that stage's first day. DayAt replays the same curve so the shown number and the pops
 * agree. The reveal queries PopsBy, StageAt and DayAt with its current time. GrowthMotion supplies
 * the start offset, the closing cheer, and the keyframed hop, pop and tremble for each moment.
 */
namespace CalneTo.Core.Journey;

/// <summary>One open log's whole rise in tool form. <c>From</c> and
/// <c>FromDay</c> are what was true when the log was opened; each stage-up
/// between there and <c>To</c> is turned into a pop, and the day count
/// travels continuously toward the target day while the pops land.</summary>
public sealed record ChapterGrowth(
    EmberStage From,
    int FromDay,
    EmberStage To,
    IReadOnlyList<ChapterGrowth.Pop> Pops,
    int CountFrom,
    int CountMs)
{
    /// <summary>Set when the log comes open, and replaced if the journey
    /// state changes again while the cover is already up.</summary>
    public static ChapterGrowth? Of(EmberStage from, int fromDay, EmberStage to, bool ahead)
    {
        // These are the stages strictly after from, up to and including to, in enum order. The
        // list is empty when to is not above from.
        var steps = Enum.GetValues<EmberStage>()
            .Where(s => s > from && s <= to).ToList();
        // When ahead, the count lasts 700 ms plus 300 per stage, capped at 2600: three stages give
        // 1600, and seven would give 2800, capped to 2600. Otherwise it is a fixed 650.
        var count = ahead ? Math.Min(2600, 700 + 300 * steps.Count) : 650;
        var toDay = EmberStages.FromDay(to);
        // Counts starting past Day 0 space their in-between days on a
        // logarithmic scale; from Day 0 they are evenly spaced.
        double F(int day) => Math.Clamp(
            toDay <= fromDay ? 1
            : fromDay >= 1 ? Math.Log(day / (double)fromDay) / Math.Log(toDay / (double)fromDay)
            : (day - fromDay) / (double)(toDay - fromDay), 0, 1);
        // Each pop lands at Start + count × F(stage day). For example, from Day 0 to Day 30 with
        // count 1000, a stage at Day 10 pops at 420 + 333 = 753.
        var pops = steps
            .Select(s => new Pop(
                s,
                EmberStages.FromDay(s),
                GrowthMotion.Start + (int)Math.Round(count * F(EmberStages.FromDay(s)), MidpointRounding.AwayFromZero)))
            .ToList();
        // CountFrom is Start and CountMs is count, so DayAt runs over exactly the window the pops
        // were placed in.
        return new ChapterGrowth(
            from,
            fromDay,
            to,
            pops,
            GrowthMotion.Start,
            count);
    }

    public int ToDay => EmberStages.FromDay(To);

    /// <summary>
    /// With no pops, the reveal ends after the cheer alone, at 1300 ms.
    /// </summary>
    public int EndMs =>
        (Pops.Count > 0 ? Pops[^1].At : 0) + GrowthMotion.Cheer;

    /// <summary>How many pops have happened by time <c>t</c>, so the reveal
    /// knows when to advance the meter and play that stage's line.</summary>
    public int PopsBy(int t) => Pops.Count(p => p.At <= t);

    /// <summary>The largest displayed stage at time <c>t</c> (<c>From</c>
    /// beforehand): what the body is drawn at and what it is named at.</summary>
    public EmberStage StageAt(int t) =>
        Pops.LastOrDefault(p => p.At <= t)?.Stage ?? From;

    /// <summary>The displayed day at time <c>t</c>: a log-spaced climb from
    /// <c>FromDay</c> to <c>ToDay</c> over the count (evenly spaced when
    /// starting from Day 0), held no lower than the last reached boundary and
    /// no higher than one short of the <em>next unpopped</em> boundary, so the
    /// number never runs ahead of a pop nor falls back.</summary>
    public int DayAt(int t)
    {
        // Before the count starts, or when there is no climb, the day shows FromDay and jumps to
        // ToDay only once EndMs is reached.
        if (t <= CountFrom || ToDay <= FromDay) return t >= EndMs ? ToDay : FromDay;
        var u = Math.Clamp((t - CountFrom) / (double)CountMs, 0, 1);
        // This is the inverse of F: the log curve FromDay × (ToDay/FromDay)^u, or a straight line
        // from Day 0.
        var value = FromDay >= 1
            ? FromDay * Math.Pow(ToDay / (double)FromDay, u)
            : FromDay + (ToDay - FromDay) * u;
        var lower = Pops.LastOrDefault(p => p.At <= t)?.Day ?? FromDay;
        var nextP = Pops.FirstOrDefault(p => p.At > t);
        var upper = nextP is not null ? nextP.Day - 1 : ToDay;
        // The 1e-6 term stops a value such as 9.9999999 flooring to 9. The result is then held
        // between the last reached boundary and one day short of the next pop. For example, if the
        // curve reads 12 but the Day 10 pop has not landed, 9 is shown.
        return Math.Min(Math.Max((int)Math.Floor(value + 1e-6), lower), Math.Max(lower, upper));
    }

    public sealed record Pop(EmberStage Stage, int Day, int At);
}

/// <summary>The little travel the child's body takes between rungs.</summary>
public static class GrowthMotion
{
    /// <summary>Milliseconds into the reveal at which the count begins.</summary>
    public const int Start = 420;

    /// <summary>How long one move takes, in ms.</summary>
    public const int One = 650;

    /// <summary>The cheer and the banner's breath that follow the last one.</summary>
    public const int Cheer = 1300;

    /// <summary>The hop a grown-up launches on and that a landing settles into, as
    /// scale and lift on the body's own centre—the eyes, the mouth and the
    /// blush go with it because they are drawn in the same local space, so the
    /// face never turns ahead of the tilt.</summary>
    public static (double S, double X, double Y) Hop(double age, bool last)
    {
        // The last hop is larger and runs 620 ms of age against 360. It dips Y to -22 against -8.
        if (last)
            // It crouches to spring, stretches off the floor, comes back down
            // soft and settles.
            return (
                StageUpMotion.Keys(age,
                    (0, 1.04), (186, 0.97), (384, 1.06), (508, 0.99), (620, 1)),
                StageUpMotion.Keys(age,
                    (0, 0.94), (186, 1.04), (384, 0.93), (508, 1.01), (620, 1)),
                StageUpMotion.Keys(age,
                    (0, 0), (186, -22), (384, 0), (620, 0)));
        // A smaller hop: a brief stretch and a slight lift.
        return (
            StageUpMotion.Keys(age, (0, 1), (126, 0.98), (252, 1.03), (360, 1)),
            StageUpMotion.Keys(age, (0, 1), (126, 1.03), (252, 0.97), (360, 1)),
            StageUpMotion.Keys(age, (0, 0), (126, -8), (252, 0), (360, 0)));
    }

    /// <summary>The pop that reveals the new stage: a little small,
    /// overshooting a touch, settling where it belongs.</summary>
    public static (double S, double Y) PopAt(double age, bool last)
    {
        if (last)
            // It crouches then shoots up, so the pop reads as a jump rather
            // than a fade.
            return (
                StageUpMotion.Keys(age,
                    (0, 0.84), (288, 1.12), (448, 0.97), (640, 1)),
                StageUpMotion.Keys(age,
                    (0, -5), (288, 3), (448, -1), (640, 0)));
        // A pop that is not the last has no vertical offset.
        return (
            StageUpMotion.Keys(age, (0, 0.9), (231, 1.07), (336, 0.98), (420, 1)),
            0);
    }

    /// <summary>The shake while the count runs up to the last pop, as a scale
    /// and a rocking angle for one body.</summary>
    public static (double Scale, double Angle) Tremble(
        double t, double lastPop, bool landing)
    {
        // No shake before the count starts, from the last pop onward, or while landing.
        if (t < GrowthMotion.Start || t >= lastPop || landing) return (1, 0);
        // One rock every 360 ms. Scale swings between 1 and 1.02 and the angle between -1.5 and
        // 1.5.
        var w = Math.Sin(2 * Math.PI * (t - GrowthMotion.Start) / 360.0);
        return (1 + 0.01 * (1 + w), 1.5 * w);
    }
}
