/*
 * Derives every timing and per-frame value of the collect animation from four inputs: the
 * collection's kind, the start and end amounts, and the reduced-motion flag. Launch, Length and
 * LandsAt are computed on each read, and Balance, Bump, Plus and Card are pure functions of a time
 * t in milliseconds, so a renderer can sample any t in any order. Normal motion hands the coin
 * timing to CoinToss with Count and Launch, while reduced motion replaces it with a 200 ms linear
 * count.
 */
namespace CalneTo.Core.Journey;

/// <summary>The motion and the numbers of one collection: the run, one whole
/// and none of the time.</summary>
/// <remarks>
/// <para>
/// <b>A pure description.</b> Which <see cref="Collect"/>, from what to what. The
/// <em>time</em>, the <em>launch</em>, the <em>landings</em> – these are derived, never
/// stored. One collection, one place where span, launch and length live.
/// </para>
/// </remarks>
/// <param name="Collect">Which collection: <see cref="Collect.IsWaiting"/> has speed.</param>
/// <param name="From">What it was.</param>
/// <param name="To">What it becomes.</param>
/// <param name="Reduced">Reduced motion: no toss, no card – the amount counts up, once.</param>
public sealed record CollectRun(Collect Collect, int From, int To, bool Reduced)
{
    /// <summary>The still moment, and again when the panel opens, before any number moves
    /// (the card's <c>collectWaitLaunch</c>).</summary>
    public const long WaitLaunch = 700;
    /// <summary>The pause after the swing, and again before the card comes back down (the
    /// card's <c>collectWaitHold</c>).</summary>
    public const long WaitHold = 1200;
    /// <summary>The card's fade (the card's <c>collectCardMove</c>).</summary>
    public const long CardMove = 300;
    /// <summary>Reduced motion: no pendulum, the number counts straight for a while, then a pause
    /// to read.</summary>
    public const long WaitReduced = 2600;
    /// <summary>How long the "+N" lives beside the amount, once a toss has landed
    /// (the card's <c>pendulumPlusMs</c>).</summary>
    public const long PlusMs = 600;

    /// <summary>
    /// Every timing branch forks on this flag: waiting runs get the 700 ms lead, the card and the
    /// long pause, and the others get the 300 ms lead and no card.
    /// </summary>
    private bool IsWaiting => Collect.IsWaiting;

    /// <summary>What is taken is shown, what arrives is counted (<see cref="Amount"/>).</summary>
    public int Amount => To - From;

    /// <summary>How many coins for this amount (<see cref="CoinToss.Count"/>).</summary>
    public int Count => CoinToss.Count(To - From);

    /// <summary>How long the still shell leads in before anything moves:
    /// the card's own ease-out (<see cref="WaitLaunch"/>) for a collection with speed, and – for
    /// one without – the card's own fade (<see cref="CardMove"/>).</summary>
    public long Launch => IsWaiting ? WaitLaunch : CardMove;

    /// <summary>Under reduced motion nothing tosses; and a collection to nothing has no toss to make.</summary>
    public bool Tosses => !Reduced && To > From;

    /// <summary>How long the sequence runs. Reduced: the count, plus – when it is
    /// a collection with speed – a pause to read. Normal: for a waiting
    /// collection, the whole pendulum (<see cref="CoinToss.Landed"/> + hold + fade), or the
    /// pause alone when nothing is collected; for the owner's one a fixed span, and none
    /// when nothing is collected.</summary>
    public long Length => Reduced
        ? (IsWaiting ? WaitReduced : 200)
        : (!IsWaiting
            ? (To <= From ? 0 : 1800)
            : (To <= From ? WaitReduced : CoinToss.Landed(Count, Launch) + WaitHold + CardMove));

    /// <summary>The number on the card's own balance, at time <paramref name="t"/> — a pure
    /// function: a scrub moves back and forth over <paramref name="t"/>, and the same time
    /// edge. Normal motion uses the toss’s own rising balance (<see cref="CoinToss.Balance"/>).
    /// Under reduced motion the balance counts up over 200 ms – after the card’s fade when
    /// the collection has speed – and reaches <see cref="To"/> there, before the pause, never after it.</summary>
    public int Balance(long t)
    {
        if (Reduced)
        {
            // A waiting run's count starts only after the card has faded in, so the number does
            // not move on a half-visible card.
            long lead = IsWaiting ? CardMove : 0;
            // Linear progress is clamped to 0..1 and rounded half away from zero. For example,
            // with From 10, To 30 and a waiting run, t = 400 gives p = (400 − 300) / 200 = 0.5 and
            // a balance of 20; any t up to 300 shows 10, and any t from 500 on shows 30.
            double p = Math.Clamp((t - lead) / 200.0, 0, 1);
            return From + (int)Math.Round((To - From) * p, MidpointRounding.AwayFromZero);
        }

        // Normal motion passes the same Count and Launch that Length and LandsAt use, so the
        // balance and the landing times share one source.
        return CoinToss.Balance(t, From, To, Count, Launch);
    }

/// <summary>How much bigger the card's balance is at time <paramref name="t"/> than at
/// rest – 1 at rest, larger while the coins roll in (the
/// renderer scales the pair by it, under the swing). Exactly 1 when nothing tosses: no
/// roll, no swell. A pure function of the time edge.</summary>
public double Bump(long t) => Tosses ? CoinToss.Bump(t, Count, Launch) : 1;

    /// <summary>The progress, from 0 to 1, of the "+N" beside the amount at time
    /// <paramref name="t"/>, over the <see cref="PlusMs"/> after the last coin lands.
    /// Absent: nothing lands (reduced motion, a collection to nothing) or that time
    /// has not come or has passed – use the total, it's in the number.</summary>
    public double? Plus(long t)
    {
        if (!Tosses)
            return null;
        // This is the time since the last coin landed, and the window is inclusive at both ends.
        // For example, with a landing at 1500, t = 1800 gives 0.5, while t = 1499 or 2101 gives
        // null.
        double a = t - CoinToss.Landed(Count, Launch);
        return a >= 0 && a <= PlusMs ? a / PlusMs : null;
    }

    /// <summary>The fade of the card's weight at time <paramref name="t"/>: opacity 0→1 over the
    /// <see cref="CardMove"/>, held at 1, and 1→0 over the same time away from <see cref="Length"/>'s
    /// end. It exists only for a collection with speed; the owner's one
    /// exists without a card, Reduced motion or not.</summary>
    public double Card(long t)
    {
        // Non-waiting runs show no card, reduced or not, so the opacity stays 0 for every t.
        if (!IsWaiting)
            return 0;
        double inn = Math.Clamp(t / (double)CardMove, 0, 1);
        // The card fades in over the first 300 ms and out over the last 300 ms before Length, and
        // Min keeps whichever ramp is lower. For example, with Length 2600 (reduced, waiting), t =
        // 150 and t = 2450 both give 0.5, and any t past Length gives 0.
        double outAt = Math.Clamp((Length - t) / (double)CardMove, 0, 1);
        return Math.Min(inn, outAt);
    }

    /// <summary>The time the last coin lands (<see cref="CoinToss.Landed"/>). Absent
    /// only when nothing lands – <see cref="Tosses"/> is false under Reduced motion and
    /// for a collection to nothing: the count and a pause.</summary>
    public long? LandsAt => Tosses ? CoinToss.Landed(Count, Launch) : null;
}
