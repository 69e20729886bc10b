namespace CalneTo.Protection.Extension;

/// <summary>
/// What asking for a pass came to: how it turned out, when it closes, and when one can be
/// asked for again.
/// </summary>
public sealed record PassResult(PassOutcome Outcome, System.TimeSpan? Closes, System.TimeSpan? Again)
{
    /// <summary>Whether the pass is open.</summary>
    public bool Open => Outcome is PassOutcome.Granted or PassOutcome.AlreadyOpen;
}
