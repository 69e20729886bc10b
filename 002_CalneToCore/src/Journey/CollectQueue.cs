/*
 * Keeps claims whose coins are in the true balance but not yet shown landing, so the jar trails
 * the balance. See turns each sheet into claims. A newly finished step with a balance rise becomes
 * a daily claim, and payouts past a watermark become one waiting claim. Shown and Range subtract
 * everything still owed. The owner animates Head over Range and then passes it to Done, which
 * removes it only from the front.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalneTo.Core.Kip;

namespace CalneTo.Core.Journey;

/// <summary>
/// The jar's coins-in-flight accounting.  Coins that have reached the true
/// balance but not yet been shown landing are owed, and the jar is held
/// below the balance by that much.  A claim is removed only once it is done;
/// the owner animates the catch in between.
/// </summary>
public sealed class CollectQueue
{
    public Collect? Head => _items.Count > 0 ? _items[0] : null;

    /// <summary>
    /// Ids only grow, so Done can match a claim by Id even after the queue has changed.
    /// </summary>
    long _nextId = 1;
    readonly List<Collect> _items = [];
    (bool Pledged, bool CheckedIn, bool Read, int Balance)? _seen;

    // The newest payout already handed up as a claim.
    long _handedUpTo;

    /// <summary>
    /// Payouts counted as owed before See hands them up, so the shown balance never jumps ahead of
    /// them. Zero-coin payouts never become claims.
    /// </summary>
    List<KipState.Unseen> Unhanded(CollectFacts f)
    {
        return f.Payouts.Where(u => u.Id > _handedUpTo && u.Coins > 0).ToList();
    }

    int Owed(CollectFacts f)
    {
        return _items.Sum(c => c.Coins) + Unhanded(f).Sum(u => u.Coins);
    }

    /// <summary>The balance less everything still owed, never below zero; null without a balance.</summary>
    public int? Shown(CollectFacts f)
    {
        if (f.Balance is not { } balance)
        {
            return null;
        }
        // Balance 100 with 20 owed shows 80.
        return Math.Max(balance - Owed(f), 0);
    }

    /// <summary>
    /// The front claim's count-up: from the shown balance to that plus its
    /// coins, capped at the true balance; null with no claim or no balance.
    /// </summary>
    public (int From, int To)? Range(CollectFacts f)
    {
        if (Head is not { } h || f.Balance is not { } balance)
        {
            return null;
        }
        var from = Math.Max(balance - Owed(f), 0);
        // From 80, a head of 12 coins and a balance of 100 give (80, 92). A balance at or below
        // from gives an empty range.
        var to = Math.Min(Math.Max(from + h.Coins, from), Math.Max(from, balance));
        return (from, to);
    }

    /// <summary>
    /// Fold in a new sheet: a day's step that raised the balance becomes a
    /// daily claim, and new payouts become a waiting claim.
    /// </summary>
    public void See(CollectFacts f)
    {
        if (f.Balance is not { } balance || Unhanded(f) is not { } waiting)
        {
            // No balance: nothing is owed.
            _items.Clear();
            // With no baseline, the next sheet with a balance only records itself and adds no
            // daily claim. The payout watermark is kept.
            _seen = null;
            return;
        }

        var previous = _seen;
        _seen = (f.Pledged, f.CheckedIn, f.Read, balance);

        if (previous is { } p)
        {
            // A balance lower than the last one seen: the daily claims no
            // longer hold, payouts stay.
            if (balance < p.Balance)
            {
                _items.RemoveAll(c => !c.IsWaiting);
            }
            // Only the rise not covered by new payouts is credited to a step: from 40 to 65 with
            // 10 in payouts gives 15.
            var added = balance - p.Balance - waiting.Sum(u => u.Coins);
            // One slot per sheet, with reading over check-in over pledging. Steps finished
            // together share a single claim.
            int? stamp = f.Read && !p.Read ? 2 : f.CheckedIn && !p.CheckedIn ? 1 : f.Pledged && !p.Pledged ? 0 : null;
            if (stamp is { } slot && added > 0)
            {
                _items.Add(new Collect.Daily(_nextId++, slot, added));
            }
        }

        if (waiting.Count > 0)
        {
            _items.Add(new Collect.Waiting(_nextId++, waiting));
            // Moving the watermark keeps these payouts from being counted or handed up twice.
            _handedUpTo = waiting.Max(u => u.Id);
        }
    }

    /// <summary>Drop the daily claims; waiting ones stay.</summary>
    public void Leave()
    {
        _items.RemoveAll(c => !c.IsWaiting);
    }

    /// <summary>
    /// Remove the claim if it is the front one; returns whether it was.
    /// </summary>
    public bool Done(Collect c)
    {
        // A claim that is not at the front, or is already gone, leaves the queue unchanged.
        if (Head is not { } h || h.Id != c.Id)
        {
            return false;
        }
        _items.RemoveAt(0);
        return true;
    }
}
