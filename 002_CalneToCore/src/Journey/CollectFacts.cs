using System.Collections.Generic;
using CalneTo.Core.Kip;

namespace CalneTo.Core.Journey;

/// <summary>What one sheet says about the day's steps, the balance and the payouts.</summary>
public sealed record CollectFacts(
    bool Pledged,
    bool CheckedIn,
    bool Read,
    int? Balance,
    IReadOnlyList<KipState.Unseen>? Waiting = null)
{
    /// <summary>
    /// The sheet's payouts, empty when it carries none; the queue counts
    /// only those past its watermark.
    /// </summary>
    public IReadOnlyList<KipState.Unseen> Payouts => Waiting ?? [];
}
