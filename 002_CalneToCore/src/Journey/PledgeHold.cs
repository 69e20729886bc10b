/*
 * Tracks the pledge button's fill level as the UI reports presses, releases and elapsed time.
 * Press and Release only flip Holding; Tick is the only place Progress moves and Done is set. Once
 * Done, Press and Tick refuse everything until Reset.
 */
namespace CalneTo.Core.Journey;

/// <summary>
/// The hold the pledge is made with, as a small state machine the UI ticks from a timer.
///
/// It climbs while the button is held and unwinds once it is not: <c>seconds</c> to fill, <c>drain</c>
/// seconds to empty again. Every press and release is the UI telling it so; nothing here
/// keeps time on its own, which is what makes it testable. <see cref="Reset"/> empties it again, as it
/// does at each midnight.</summary>
public sealed class PledgeHold
{
    /// <summary>
    /// These are the seconds for a full fill and a full drain. Each tick adds or removes elapsed
    /// divided by the matching one. With the defaults 3 and 0.3, a 0.5 s tick while holding adds
    /// about 0.167. After release, the same tick removes 1.67, clamped to 0.
    /// </summary>
    private readonly double _fill, _drain;

    public PledgeHold(double seconds = PledgeWords.HoldSeconds, double drain = 0.3)
    {
        _fill = seconds; _drain = drain;
    }

    /// <summary>How full the hold is, from 0 to 1.</summary>
    public double Progress { get; private set; }

    /// <summary>Whether the button is being held right now.</summary>
    public bool Holding { get; private set; }

    /// <summary>Whether the hold has filled and the pledge has been made.</summary>
    public bool Done { get; private set; }

    /// <summary>Whether the ring is anywhere between empty and made; what the caption follows.</summary>
    public bool Moving => !Done && (Holding || Progress > 0);

    /// <summary>The button went down. <c>false</c> once the pledge is made.</summary>
    public bool Press()
    {
        if (Done) return false;
        Holding = true;
        return true;
    }

    /// <summary>Let go before it is full and the ring unwinds back to nothing.</summary>
    public void Release() { Holding = false; }

    /// <summary>One tick. Returns <c>true</c> on the tick the pledge is made; not again.</summary>
    public bool Tick(double elapsed)
    {
        // Zero or negative elapsed changes nothing, so a tick reporting no time cannot move the
        // ring.
        if (Done || elapsed <= 0) return false;
        Progress = Holding ? Math.Min(1, Progress + elapsed / _fill) : Math.Max(0, Progress - elapsed / _drain);
        // Min caps the value at exactly 1, so full is caught by this comparison. Done then blocks
        // every later tick, which is why true comes back once.
        if (Progress < 1) return false;
        // Clearing Holding turns Moving false, and Done makes any later Press return false.
        Holding = false; Done = true;
        return true;
    }

    /// <summary>Empty and open again, at each midnight.</summary>
    public void Reset() { Done = false; Holding = false; Progress = 0; }
}
