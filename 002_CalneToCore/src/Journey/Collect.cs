using System.Collections.Generic;
using System.Linq;
using CalneTo.Core.Kip;

namespace CalneTo.Core.Journey;

/// <summary>
/// One claim on the jar, as the queue keeps it: its coins count as owed
/// until the claim is done.
/// </summary>
public abstract record Collect(long Id)
{
    /// <summary>This claim's coins — what its jar count goes up by.</summary>
    public int Coins => this switch
    {
        Daily d => d.Amount,
        Waiting w => w.Credits.Sum(c => c.Coins),
        _ => 0,
    };

    /// <summary>
    /// The newest credit a waiting claim covers; null for daily claims and
    /// for a waiting claim without credits.
    /// </summary>
    public long? UpTo => this is Waiting w && w.Credits.Count > 0 ? w.Credits.Max(c => c.Id) : null;

    /// <summary>Whether this claim carries payouts.</summary>
    public bool IsWaiting => this is Waiting;

    /// <summary>
    /// Coins earned by one of the day's steps: slot 0 for pledging, 1 for
    /// checking in, 2 for reading.
    /// </summary>
    public sealed record Daily(long Id, int Slot, int Amount) : Collect(Id);

    /// <summary>Payout credits handed up from the sheet.</summary>
    public sealed record Waiting(long Id, IReadOnlyList<KipState.Unseen> Credits) : Collect(Id);
}
