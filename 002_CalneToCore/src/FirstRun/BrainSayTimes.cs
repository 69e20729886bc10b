/*
 * Turns a beat's narration lines and heading into the millisecond marks the scene plays against:
 * when the lines end and the stage returns, when the brain changes, when the heading appears, when
 * the side character reacts, and when the beat ends. All marks are fixed in the constructor and
 * are zero-based from the start of the beat.
 */
namespace CalneTo.Core.FirstRun;

using CalneTo.Core.Journey;

public sealed class BrainSayTimes
{
    /// <summary>
    /// Without narration, StageIn and Change are 0. With narration, StageIn is the last line's end
    /// plus SayTimes.Exit, and Change comes 200 ms later except for Healthy. For example, take
    /// Flooded with no lines and a heading of 1000 ms. HeadAt is max(200, 0 + 2200 + 120 − 1000) =
    /// 1320, End is max(2820, 3100, 420) = 3100, and KipReacts is max(260, 250) = 260.
    /// </summary>
    public BrainSayTimes(BrainBeat beat, IReadOnlyList<string> intro, string heading, bool sayFirst, SayPace pace = SayPace.Read)
    {
        Said = sayFirst ? SayTimes.Sentences(intro, pace) : [];
        StageIn = Said.Count > 0 ? Said[^1].Until!.Value + SayTimes.Exit : 0;
        Change = Said.Count == 0 ? 0 : beat == BrainBeat.Healthy ? StageIn : StageIn + SayTimes.ChangeAfter;
        var headMs = SaidTiming.TextMs(heading, SaidPace.Brisk);
        var gap = beat switch
        {
            BrainBeat.Healthy => 0,
            BrainBeat.Flooded => 2200,
            BrainBeat.Dulled => 1500,
            _ => 3700,
        };
        // For non-Healthy beats, the heading is placed so it finishes about gap + 120 ms after
        // Change, but never earlier than 200 ms after StageIn.
        HeadAt = beat == BrainBeat.Healthy
            ? Change + SayTimes.HealthyHead
            : Math.Max(StageIn + SayTimes.HeadAfterIn, Change + gap + SayTimes.HeadSettle - headMs);
        var reaction = beat switch
        {
            BrainBeat.Healthy => 0,
            BrainBeat.Flooded => 2800,
            BrainBeat.Dulled => 1700,
            _ => 4220,
        };
        End = Math.Max(Math.Max(HeadAt + headMs + 500, Change + reaction + 300), StageIn + SayTimes.StageInMs);
        LastUntil = Said.Count > 0 ? Said[^1].Until!.Value : 0;
        // Healthy has no reaction offset, so it falls back to 0 and the StageIn + 260 floor wins.
        KipReacts = Math.Max(StageIn + SayTimes.LookMs, (beat switch { BrainBeat.Healthy => (double?)null, BrainBeat.Flooded => BrainTimes.FloodKip, BrainBeat.Dulled => BrainTimes.DimKip, _ => BrainTimes.HealKip }) is { } react ? Change + react : 0);
    }

    public IReadOnlyList<Said> Said
    {
        get;
    }

    public double StageIn
    {
        get;
    }

    public double Change
    {
        get;
    }

    public double HeadAt
    {
        get;
    }

    public double End
    {
        get;
    }

    public double LastUntil
    {
        get;
    }

    public double KipReacts
    {
        get;
    }

    /// <summary>
    /// The scene clock stays at 0 until Change and counts from there.
    /// </summary>
    public double Scene(double t)
        => Math.Max(t - Change, 0);

    /// <summary>
    /// Without narration the stage is treated as fully risen.
    /// </summary>
    public double StageRise(double t)
        => Said.Count == 0 ? 1 : SayTimes.StageIn(t, StageIn);

    public static EmberMood TellFace(BrainBeat beat) => beat switch
    {
        BrainBeat.Healthy => EmberMood.Happy,
        BrainBeat.Flooded => EmberMood.Worried,
        BrainBeat.Dulled => EmberMood.Sad,
        _ => EmberMood.Hopeful,
    };
}
