/*
 * Drives sending around a ledger. Take hands out each pending kind that is neither in flight nor
 * waiting, and marks it in flight. Answered clears that mark, sets or clears a retry wait, and
 * passes the answer to the ledger. The in-flight marks and the waits live only in memory, so a
 * restart sends owed notes at once. Every kind Take returned needs an Answered call; otherwise it
 * is never offered again.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalneTo.Core.Updates;

/// <summary>
/// The side effects around the ledger: what to send now, what a sent
/// answer changes — and the short, never-persisted waits after the
/// answers that mean “again later”. Everything here is synchronous and
/// clock-parameterised, so it is testable.
/// </summary>
public sealed class InstallCountPlan
{
    /// <summary>Wait before asking again after an offline try: short,
    /// because a fresh connection is the thing that changes.</summary>
    public static readonly TimeSpan OfflineWait = TimeSpan.FromSeconds(30);

    /// <summary>Wait after the service answered “not now”.</summary>
    public static readonly TimeSpan ServerWait = TimeSpan.FromHours(1);

    private readonly HashSet<InstallCountKind> _sending = [];
    private readonly Dictionary<InstallCountKind, DateTimeOffset> _notBefore = [];

    /// <param name="ledger">What was written down; <c>null</c> — first
    /// launch, or nothing readable — owes just the startup note.</param>
    public InstallCountPlan(InstallCountLedger? ledger) => Ledger = ledger ?? new InstallCountLedger();

    /// <summary>The plan’s share of what’s written down; it changes only
    /// through answers and the protection milestone below.</summary>
    public InstallCountLedger Ledger { get; }

    /// <summary>Nothing is owed any more.</summary>
    public bool Finished => Ledger.Finished;

    /// <summary>The protection milestone, when it just became pending.</summary>
    public bool ProtectionOn() => Ledger.ProtectionOn();

    /// <summary>What is due for sending now; each reported once until
    /// answered, so a request still in flight isn’t sent again.</summary>
    public IReadOnlyList<InstallCountKind> Take(DateTimeOffset now)
    {
        var due = Ledger.Pending.Where(k =>
            !_sending.Contains(k) && (!_notBefore.TryGetValue(k, out var wait) || now >= wait)).ToList();
        foreach (var kind in due)
            _sending.Add(kind);
        return due;
    }

    /// <summary>Applies one try’s outcome: clears the in-flight mark; a
    /// terminal answer clears any wait, Offline and Later set one.</summary>
    /// <returns>Whether the ledger changed and must be saved.</returns>
    public bool Answered(InstallCountKind kind, InstallCountAnswer answer, DateTimeOffset now)
    {
        // Cleared first so the kind can be taken again after its wait, whatever the answer was.
        _sending.Remove(kind);
        switch (answer)
        {
            case InstallCountAnswer.Accepted:
            case InstallCountAnswer.Refused:
                _notBefore.Remove(kind);
                break;
            case InstallCountAnswer.Offline:
                _notBefore[kind] = now + OfflineWait;
                break;
            // Only Later reaches this branch, and it holds the kind for ServerWait, one hour.
            default: // Later
                _notBefore[kind] = now + ServerWait;
                break;
        }
        return Ledger.Record(kind, answer);
    }
}
