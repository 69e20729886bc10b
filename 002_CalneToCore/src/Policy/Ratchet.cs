/*
 * Compares a current policy with a proposed one, field by field, and returns Accept, Wait or
 * Reject, each with the document to store. Evaluate first settles the uninstall lock through
 * LockAsked and LockChange. It then walks the list from Changes. Tightenings pass at once.
 * Loosenings pass only under an unlock or after a finished cooldown; otherwise they start or
 * continue a cooldown, or are refused while a lock holds. Each held or waiting field is put back
 * to its live value by Keep, so a Wait document never carries the loosening itself. Cooldowns live
 * in next.Locks.Cooldowns, keyed by PolicyField.Key, and carry over from one call to the next.
 */
namespace CalneTo.Core.Policy;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Tightening takes effect at once. Loosening waits behind a 72 hour cooldown,
/// measured with TrustedNow, unless an unlock covers it. While a lock holds, a
/// held change is refused until that lock ends.
/// </summary>
public static partial class Ratchet
{
    /// <summary>
    /// How long a loosening waits before it takes effect.
    /// </summary>
    public static readonly TimeSpan Cooldown = TimeSpan.FromHours(72);

    /// <summary>
    /// How long a finished wait still counts. Once it has sat more than this long
    /// past its end, a change back starts a fresh cooldown.
    /// </summary>
    public static readonly TimeSpan FinishedWaitLasts = TimeSpan.FromHours(24);

    /// <summary>
    /// Returns Reject when any field is refused, even if other fields could pass. Otherwise it
    /// bumps the version and returns Wait while any field still waits, or Accept when none does.
    /// The proposal's own Locks are never taken as they stand: next.Locks starts from the current
    /// locks, and only the lock steps below and the per-field loop change it.
    /// </summary>
    public static RatchetDecision Evaluate(
        PolicyDocument current, PolicyDocument proposed, TrustedNow now,
        string op, UnlockScopes? unlocks = null, bool lockUnknown = false)
    {
        unlocks ??= UnlockScopes.None;
        // Replaying an op that is already current returns an unchanged copy with no version bump,
        // so the same request applied twice acts only once.
        if (current.Op == op) return new RatchetDecision.Accept(current.Copy());

        var changes = Changes(current, proposed);
        // lockUnknown forces the locked path for the per-field rules. The holding value below
        // always asks LockHolds directly, so lock asks are judged on the lock's real state.
        bool isLocked = lockUnknown || LockHolds(current, now);
        var next = proposed.Copy();
        next.Locks = current.Locks.Copy();

        var waiting = new List<PolicyField>();
        var refused = new List<PolicyField>();
        // MinValue is the neutral start for Max. Neither date matters unless a field waits or is
        // refused.
        DateTimeOffset decidedAt = DateTimeOffset.MinValue;
        DateTimeOffset releasedAt = DateTimeOffset.MinValue;

        bool holding = LockHolds(current, now);
        Locks lockAsked = LockAsked(proposed.Locks, current.Locks, holding);
        // An uninstall lock whose end has passed under trusted time is cleared, with its start,
        // owner and opener, when no new lock is asked.
        if (current.Locks.UninstallUntil is { } existingLockEnd &&
            now.IsTrusted && existingLockEnd <= now.Date &&
            lockAsked.UninstallUntil is null)
        {
            next.Locks.UninstallUntil = null;
            next.Locks.UninstallStartedAt = null;
            next.Locks.Owner = null;
            next.Locks.Opener = null;
        }
        var lockChange = LockChange(current.Locks, lockAsked, now);
        // A later end, or a new lock where none held, is a tightening and applies at once. The
        // start keeps the first known value, and the owner stays while a lock holds. All carried
        // cooldowns are dropped, so any loosening in this change that still has to wait starts a
        // fresh cooldown.
        if (lockChange == Direction.Tighten)
        {
            next.Locks.UninstallUntil = lockAsked.UninstallUntil;
            next.Locks.UninstallStartedAt =
                current.Locks.UninstallStartedAt ?? lockAsked.UninstallStartedAt ?? now.Date;
            next.Locks.Owner = holding ? (current.Locks.Owner ?? lockAsked.Owner) : lockAsked.Owner;
            next.Locks.Opener = lockAsked.Opener;
            next.Locks.Cooldowns = new Dictionary<string, Cooldown>();
        }
        else if (lockChange == Direction.Loosen)
        {
            // Under an unlock, the earlier end or the removal applies at once. The opener is
            // dropped either way, and a full removal also clears the start and the owner.
            if (unlocks.Covers(PolicyField.UninstallLock))
            {
                next.Locks.UninstallUntil = lockAsked.UninstallUntil;
                next.Locks.Opener = null;
                if (lockAsked.UninstallUntil is null)
                {
                    next.Locks.UninstallStartedAt = null;
                    next.Locks.Owner = null;
                }
                next.Locks.Cooldowns = LockHold.WaitsAfterOpening(
                    next.Locks.Cooldowns, current);
            }
            else if (current.Locks.UninstallUntil is { } currentLockEnd)
            {
                // Without an unlock, an earlier end is refused until the
                // current lock ends.
                refused.Add(PolicyField.UninstallLock);
                // Example: a lock ending Friday that is asked to end Wednesday is rejected, with
                // Friday as the release date.
                decidedAt = Max(decidedAt, currentLockEnd);
                releasedAt = Max(releasedAt, currentLockEnd);
            }
        }

        // A running SOS cannot be shortened. If it ends later than the proposal's SOS, or the time
        // is untrusted, the current end is kept; a proposal with no SOS counts as MinValue.
        // Example: the current SOS runs until 18:00, now is a trusted 15:00 and the proposal says
        // 16:00, so next keeps 18:00.
        if (current.SosUntil is { } sos && (sos > now.Date || !now.IsTrusted) &&
            (proposed.SosUntil ?? DateTimeOffset.MinValue) < sos)
        {
            next.SosUntil = sos;
        }

        foreach (var (field, direction) in changes)
        {
            string key = field.Key;
            // A tightened field applies as proposed and cancels any wait under its key, so
            // loosening it later starts over.
            if (direction == Direction.Tighten)
            {
                next.Locks.Cooldowns.Remove(key);
                continue;
            }

            // An unlock covering the field lets it through at once; otherwise LockHold decides
            // from the lock state.
            var rule = unlocks.Covers(field)
                ? LockRule.Now
                : LockHold.Rule(field, isLocked, current, now);
            DateTimeOffset? heldUntil = LockHold.HeldUntil(field, isLocked, current, now);
            // Held with no date to wait for becomes an ordinary wait.
            if (rule == LockRule.Held && heldUntil is null) rule = LockRule.Wait;

            if (rule == LockRule.Now)
            {
                // The field is allowed now: the proposed value stays and any wait on it is
                // dropped.
                next.Locks.Cooldowns.Remove(key);
                continue;
            }

            if (rule == LockRule.Held && heldUntil is { } untilStart)
            {
                // A refused field is reverted, and the latest release date among all refused
                // fields is the one Reject reports.
                refused.Add(field);
                releasedAt = Max(releasedAt, untilStart);
                Keep(field, current, next);
                continue;
            }

            if (next.Locks.Cooldowns.TryGetValue(key, out var provisional) && provisional.Provisional && now.IsTrusted)
            {
                // A wait started without a trusted time restarts from the first
                // trusted one.
                DateTimeOffset headEnd = now.Date + Cooldown;
                // Example: a provisional wait set while the time was untrusted, seen at a trusted
                // Monday 10:00, becomes Monday 10:00 to Thursday 10:00 and is not treated as
                // finished.
                next.Locks.Cooldowns[key] = new Cooldown(now.Date, headEnd, provisional: false);
                decidedAt = Max(decidedAt, headEnd);
                waiting.Add(field);
                Keep(field, current, next);
                continue;
            }

            // A wait that ended more than FinishedWaitLasts ago is stale, and the
            // change starts a fresh cooldown.
            bool carriedIn = next.Locks.Cooldowns.TryGetValue(key, out var finishedWait);
            // Example: a wait that ended Monday 09:00 and is seen Tuesday 10:00 is 25 hours past
            // its end, beyond FinishedWaitLasts, so it is stale. Under untrusted time nothing is
            // stale.
            bool stale = carriedIn && now.IsTrusted
                && now.Date - finishedWait!.EndsAt > FinishedWaitLasts;

            // A wait that has ended lets the loosening through.
            if (carriedIn && now.IsTrusted && !stale && finishedWait!.EndsAt <= now.Date)
            {
                // The wait is used up: the proposed value stays and the entry is removed, so the
                // next loosening of this field waits again.
                next.Locks.Cooldowns.Remove(key);
                continue;
            }

            // A running wait carries on; otherwise a fresh cooldown starts,
            // provisional while the time is not trusted.
            if (carriedIn && !stale)
            {
                // Under untrusted time a carried wait always lands here, even one whose end has
                // passed, and its end is reported rather than restarted.
                decidedAt = Max(decidedAt, finishedWait!.EndsAt);
            }
            else
            {
                var end = now.Date + Cooldown;
                // Example: now Monday 10:00 gives an end of Thursday 10:00. Under untrusted time
                // the wait is marked provisional and restarts at the first trusted call.
                next.Locks.Cooldowns[key] = new Cooldown(now.Date, end, provisional: !now.IsTrusted);
                decidedAt = Max(decidedAt, end);
            }
            // The field waits with its current value kept in next, so only a later proposal, after
            // decidedAt, can apply the loosening.
            waiting.Add(field);
            Keep(field, current, next);
        }

        // Cooldowns the proposal dropped and nothing waits on any more are cleared.
        var live = waiting.Select(f => f.Key).ToHashSet(StringComparer.Ordinal);
        // A carried key stays when the proposal's own Locks still lists it or when a field waited
        // on it in this call; every other carried key is removed.
        foreach (var key in current.Locks.Cooldowns.Keys)
        {
            if (!proposed.Locks.Cooldowns.ContainsKey(key) && !live.Contains(key))
                next.Locks.Cooldowns.Remove(key);
        }

        // Refusal outranks waiting: nothing is stored, the version does not move, and the Reject
        // lists only the refused fields.
        if (refused.Count > 0)
            return new RatchetDecision.Reject(releasedAt, refused);

        // Version, op and time move only when the result is stored, whether it waits or is
        // accepted.
        next.Version = current.Version + 1;
        next.Op = op;
        next.UpdatedAt = now.Date;

        if (waiting.Count > 0)
            return new RatchetDecision.Wait(next, decidedAt, waiting);

        return new RatchetDecision.Accept(next);
    }

    internal enum Direction { Tighten, Loosen }

    /// <summary>
    /// Every rule-carrying field that differs, with which way it moved. Site
    /// rules, app rules and the blocked lists are tightened or loosened one rule
    /// at a time, so adding one site tightens and removing one loosens, and one
    /// rule never carries a neighbour with it.
    /// </summary>
    internal static List<(PolicyField, Direction)> Changes(PolicyDocument first, PolicyDocument second)
    {
        // Output order is fixed: blocker switches, lists, apps, workarounds, video, site rules,
        // browsers, sleep, morning, AI shield, known apps, then auto panic. Within lists and keyed
        // rules, items go in ordinal order.
        var output = new List<(PolicyField, Direction)>();

        // Each switch is true in its stricter state, so turning it on tightens.
        void Flag(PolicyField field, bool old, bool @new)
        {
            if (old != @new) output.Add((field, @new ? Direction.Tighten : Direction.Loosen));
        }

        // Entries are compared trimmed and lower-cased, so a change of case or spacing alone is no
        // change. On blocked lists adding an entry tightens; on allow-style lists adding one
        // loosens. Here removed holds the old set and added holds the new one.
        void ListChanges(IEnumerable<string> old, IEnumerable<string> @new, bool blocked,
                         Func<string, PolicyField> make)
        {
            var removed = old.Select(Normalised).ToHashSet(StringComparer.Ordinal);
            var added = @new.Select(Normalised).ToHashSet(StringComparer.Ordinal);
            foreach (var item in removed.Except(added).Order(StringComparer.Ordinal))
                output.Add((make(item), blocked ? Direction.Loosen : Direction.Tighten));
            foreach (var item in added.Except(removed).Order(StringComparer.Ordinal))
                output.Add((make(item), blocked ? Direction.Tighten : Direction.Loosen));
        }

        Flag(PolicyField.AdultBlocker, first.Blocker.Adult, second.Blocker.Adult);
        Flag(PolicyField.Strict, first.Blocker.Strict, second.Blocker.Strict);
        Flag(PolicyField.SafeDns, first.Blocker.SafeDns, second.Blocker.SafeDns);
        Flag(PolicyField.SafeSearch, first.Blocker.SafeSearch, second.Blocker.SafeSearch);
        Flag(PolicyField.YouTubeStrict, first.Blocker.YouTubeStrict, second.Blocker.YouTubeStrict);

        ListChanges(first.Lists.Sites, second.Lists.Sites, blocked: true, PolicyField.Site);
        ListChanges(first.Lists.Keywords, second.Lists.Keywords, blocked: true, PolicyField.Keyword);
        ListChanges(first.Lists.Allow, second.Lists.Allow, blocked: false, PolicyField.Allow);

        // Repeated keys keep their first rule. A new app rule tightens and a dropped one loosens.
        // A changed rule tightens only if the new rule covers the old.
        var firstApps = FirstByKey(first.Apps, r => r.BundleID);
        var secondApps = FirstByKey(second.Apps, r => r.BundleID);
        foreach (var id in firstApps.Keys.Union(secondApps.Keys).Order(StringComparer.Ordinal))
        {
            firstApps.TryGetValue(id, out var a);
            secondApps.TryGetValue(id, out var b);
            if (a is null && b is not null) output.Add((PolicyField.App(id), Direction.Tighten));
            else if (a is not null && b is null) output.Add((PolicyField.App(id), Direction.Loosen));
            else if (a is not null && b is not null && a != b)
                output.Add((PolicyField.App(id), Covers(b, a) ? Direction.Tighten : Direction.Loosen));
        }

        Flag(PolicyField.PrivateWindows, first.Workarounds.PrivateWindows, second.Workarounds.PrivateWindows);
        Flag(PolicyField.NewBrowsers, first.Workarounds.NewBrowsers, second.Workarounds.NewBrowsers);
        Flag(PolicyField.VpnApps, first.Workarounds.VpnApps, second.Workarounds.VpnApps);
        Flag(PolicyField.VirtualMachines, first.Workarounds.VirtualMachines, second.Workarounds.VirtualMachines);
        Flag(PolicyField.NewApps, first.Workarounds.NewApps, second.Workarounds.NewApps);
        Flag(PolicyField.Mirroring, first.Workarounds.Mirroring, second.Workarounds.Mirroring);
        // Each video switch is flagged by itself through PolicyField.Video.
        foreach (var video in VideoSwitches.All)
            Flag(PolicyField.Video(video), first.Video[video], second.Video[video]);

        var firstSites = FirstByKey(first.Sites, r => r.Host);
        var secondSites = FirstByKey(second.Sites, r => r.Host);
        foreach (var host in firstSites.Keys.Union(secondSites.Keys).Order(StringComparer.Ordinal))
        {
            firstSites.TryGetValue(host, out var a);
            secondSites.TryGetValue(host, out var b);
            if (a is null && b is not null) output.Add((PolicyField.SiteRule(host), Direction.Tighten));
            else if (a is not null && b is null) output.Add((PolicyField.SiteRule(host), Direction.Loosen));
            else if (a is not null && b is not null && a != b)
                output.Add((PolicyField.SiteRule(host), Covers(b, a) ? Direction.Tighten : Direction.Loosen));
        }

        Flag(PolicyField.LockIn, first.Browsers.LockIn, second.Browsers.LockIn);
        Flag(PolicyField.RequireCalneTo, first.Browsers.RequireCalneTo, second.Browsers.RequireCalneTo);

        // Sleep is compared as a whole. Switching it on tightens, switching it off loosens, and
        // any change while it stays off counts as tightening. While it stays on, the change
        // tightens only if the new window covers the old one, the allowed apps shrink or stay the
        // same, and the night lock still covers; if any one of these fails, it is a loosening.
        if (!first.Sleep.Equals(second.Sleep))
        {
            bool tightened =
                (first.Sleep.On, second.Sleep.On) switch
                {
                    (false, true) => true,
                    (true, false) => false,
                    (false, false) => true,
                    _ => second.Sleep.Window.Covers(first.Sleep.Window) &&
                         second.Sleep.AllowApps.ToHashSet().IsSubsetOf(first.Sleep.AllowApps) &&
                         SleepLockCovers(first.Sleep, second.Sleep),
                };
            output.Add((PolicyField.Sleep, tightened ? Direction.Tighten : Direction.Loosen));
        }
        Flag(PolicyField.Morning, first.Morning.On, second.Morning.On);
        Flag(PolicyField.AIShield, first.AIShield.On, second.AIShield.On);

        // Known apps only count while noticing new apps is on in both.
        if (first.Workarounds.NewApps && second.Workarounds.NewApps)
            ListChanges(first.KnownApps, second.KnownApps, blocked: false, PolicyField.KnownApp);

        if (first.AutoPanic != second.AutoPanic)
        {
            // Turning it off loosens, and so does a higher threshold or a
            // shorter window.
            var confidence = first.AutoPanic;
            var relief = second.AutoPanic;
            // Example: threshold 5 to 3 with the window going from 10 to 15 minutes tightens,
            // while threshold 5 to 7 loosens. Switching on from off tightens, and so does any
            // change while both are off.
            bool tighter = (!confidence.On || relief.On) &&
                           (!relief.On || !confidence.On
                            || (relief.Threshold <= confidence.Threshold &&
                                relief.WindowMinutes >= confidence.WindowMinutes));
            output.Add((PolicyField.AutoPanic, tighter ? Direction.Tighten : Direction.Loosen));
        }

        return output;
    }

    /// <summary>
    /// Whether a night's new lock holds at least as long as the old one. A lock
    /// with no end date outlasts any dated one.
    /// </summary>
    internal static bool SleepLockCovers(Sleep old, Sleep @new)
    {
        // An unlocked night locks on nothing, so choosing to lock it can never
        // be a loosening.
        if (!old.Locked) return true;
        // Unlocking a locked night is a loosening.
        if (!@new.Locked) return false;
        // Example: an old lock until 06:00 is covered by a new one until 07:00, but not by one
        // until 05:00. Two no-date locks count as equal.
        return (old.LockedUntil, @new.LockedUntil) switch
        {
            ({ } was, { } chosen) => chosen >= was,
            (null, null) => true,
            _ => false,
        };
    }

    /// <summary>
    /// The uninstall lock a change asks for. A no-date lock is taken as asked only
    /// when nothing holds and its opener can be checked; otherwise the current
    /// lock and opener stay. Any other ask drops its opener.
    /// </summary>
    internal static Locks LockAsked(Locks proposed, Locks current, bool holding)
    {
        var committed = proposed.Copy();
        // Any ask other than a no-date one, including asking for no lock, is taken as proposed,
        // with its opener removed.
        if (committed.UninstallUntil is not { } asked || !Locks.IsNoDate(asked))
        {
            committed.Opener = null;
            return committed;
        }

        // A null opener fails the CanCheck test, so a no-date ask needs a checkable opener and no
        // lock holding.
        if (!holding && committed.Opener?.CanCheck == true)
            return committed;

        // Otherwise the ask carries the current end and opener in place of its own.
        committed.UninstallUntil = current.UninstallUntil;
        committed.Opener = current.Opener;
        return committed;
    }

    /// <summary>
    /// Which way the uninstall lock moved. A lock that has ended counts as none;
    /// a later end tightens, an earlier one or none at all loosens.
    /// </summary>
    internal static Direction? LockChange(Locks current, Locks proposed, TrustedNow now)
    {
        // Example: a lock ending Friday asked to end Saturday tightens, asked to end Thursday or
        // to end with no lock loosens, and asked to end Friday is no change. With no lock, or one
        // that ended under trusted time, any asked end tightens and none is no change. Under
        // untrusted time a past end is still compared as live.
        var currentEnd = current.UninstallUntil;
        if (currentEnd is null) return proposed.UninstallUntil is null ? null : Direction.Tighten;
        if (now.IsTrusted && currentEnd <= now.Date)
            return proposed.UninstallUntil is null ? null : Direction.Tighten;
        if (proposed.UninstallUntil is not { } asked) return Direction.Loosen;
        if (asked == currentEnd) return null;
        return asked > currentEnd ? Direction.Tighten : Direction.Loosen;
    }

    // MARK: Value

    /// <summary>
    /// Whether app rule <paramref name="n"/> is at least as strict as
    /// <paramref name="o"/>.
    /// </summary>
    internal static bool Covers(AppRule n, AppRule o)
    {
        // A team ID on the new rule must match the old rule's. After that, a block-all rule covers
        // anything.
        if (n.TeamID is { } t && t != o.TeamID) return false;
        if (n.Kind == RuleKind.Always) return true;

        bool nClose = n.Kind is RuleKind.BlockedAt or RuleKind.AllowedAt;
        bool oClose = o.Kind is RuleKind.BlockedAt or RuleKind.AllowedAt;

        if (n.Kind == RuleKind.Limit && o.Kind == RuleKind.Limit)
            return (n.LimitMinutes ?? 0) <= (o.LimitMinutes ?? 0);
        if (nClose && oClose)
            return BlockedMinutes(o).IsSubsetOf(BlockedMinutes(n));
        if (nClose && o.Kind == RuleKind.Limit)
            return (24 * 60 - BlockedMinutes(n).Count) <= (o.LimitMinutes ?? 0);
        return false;
    }

    /// <summary>
    /// A rule with no closed minutes closes none.
    /// </summary>
    internal static HashSet<int> BlockedMinutes(AppRule rule) => rule.ClosedMinutes ?? new HashSet<int>();

    /// <summary>Site rules get the same derivation by adapting to <see cref="AppRule"/>.</summary>
    internal static bool Covers(SiteRule n, SiteRule o) =>
        Covers(
            new AppRule(n.Host, n.Kind, n.LimitMinutes, n.Windows, null),
            new AppRule(o.Host, o.Kind, o.LimitMinutes, o.Windows, null));

    /// <summary>
    /// Puts one constrained field's live value back into <paramref name="next"/>,
    /// whatever the rest of this loosening moved.
    /// </summary>
    internal static void Keep(PolicyField field, PolicyDocument current, PolicyDocument next)
    {
        string item = field.Item ?? "";
        // Scalar fields copy the current value. List entries are restored or removed by their
        // normalised item. Keyed rules swap the next rule for the current one.
        switch (field.Kind)
        {
            case PolicyFieldKind.AdultBlocker: next.Blocker.Adult = current.Blocker.Adult; break;
            case PolicyFieldKind.Strict: next.Blocker.Strict = current.Blocker.Strict; break;
            case PolicyFieldKind.SafeDns: next.Blocker.SafeDns = current.Blocker.SafeDns; break;
            case PolicyFieldKind.SafeSearch: next.Blocker.SafeSearch = current.Blocker.SafeSearch; break;
            case PolicyFieldKind.YouTubeStrict: next.Blocker.YouTubeStrict = current.Blocker.YouTubeStrict; break;
            case PolicyFieldKind.Site: next.Lists.Sites = Restored(item, current.Lists.Sites, next.Lists.Sites); break;
            case PolicyFieldKind.Keyword: next.Lists.Keywords = Restored(item, current.Lists.Keywords, next.Lists.Keywords); break;
            // A loosening on the allow list is an added host, so keeping the live state removes
            // it.
            case PolicyFieldKind.Allow: next.Lists.Allow.RemoveAll(host => Normalised(host) == item); break;
            case PolicyFieldKind.App:
                // Every next rule with this ID is removed, then the current rule, if there is one,
                // is appended.
                next.Apps.RemoveAll(rule => rule.BundleID == item);
                var appRule = current.Apps.FirstOrDefault(rule => rule.BundleID == item);
                if (appRule is not null) next.Apps.Add(appRule);
                break;
            case PolicyFieldKind.PrivateWindows: next.Workarounds.PrivateWindows = current.Workarounds.PrivateWindows; break;
            case PolicyFieldKind.NewBrowsers: next.Workarounds.NewBrowsers = current.Workarounds.NewBrowsers; break;
            case PolicyFieldKind.VpnApps: next.Workarounds.VpnApps = current.Workarounds.VpnApps; break;
            case PolicyFieldKind.VirtualMachines: next.Workarounds.VirtualMachines = current.Workarounds.VirtualMachines; break;
            case PolicyFieldKind.NewApps: next.Workarounds.NewApps = current.Workarounds.NewApps; break;
            case PolicyFieldKind.Mirroring: next.Workarounds.Mirroring = current.Workarounds.Mirroring; break;
            case PolicyFieldKind.Sleep: next.Sleep = current.Sleep.Copy(); break;
            case PolicyFieldKind.Morning: next.Morning = current.Morning.Copy(); break;
            case PolicyFieldKind.AutoPanic: next.AutoPanic = current.AutoPanic.Copy(); break;
            case PolicyFieldKind.AIShield: next.AIShield = current.AIShield.Copy(); break;
            case PolicyFieldKind.UninstallLock:
                // A loosening not granted keeps the current lock and its opener.
                next.Locks.UninstallUntil = current.Locks.UninstallUntil;
                next.Locks.Opener = current.Locks.Opener;
                break;
            case PolicyFieldKind.LockIn: next.Browsers.LockIn = current.Browsers.LockIn; break;
            case PolicyFieldKind.RequireCalneTo: next.Browsers.RequireCalneTo = current.Browsers.RequireCalneTo; break;
            case PolicyFieldKind.KnownApp: next.KnownApps.RemoveAll(id => Normalised(id) == item); break;
            case PolicyFieldKind.Video:
                // The item is matched back to its switch by wire name; First throws if no switch
                // matches.
                var switchName = VideoSwitches.All.First(s => VideoSwitches.WireName(s) == item);
                next.Video[switchName] = current.Video[switchName];
                break;
            case PolicyFieldKind.SiteRule:
                next.Sites.RemoveAll(rule => rule.Host == item);
                var siteRule = current.Sites.FirstOrDefault(rule => rule.Host == item);
                if (siteRule is not null) next.Sites.Add(siteRule);
                break;
        }
    }

    /// <summary>
    /// Puts the current entry matching <paramref name="item"/> back into
    /// <paramref name="next"/> unless it is already there.
    /// </summary>
    private static List<string> Restored(string item, List<string> current, List<string> next)
    {
        var replaced = current.FirstOrDefault(s => Normalised(s) == item);
        if (replaced is null || next.Any(s => Normalised(s) == item)) return next;
        // The current spelling is appended at the end of a new list, but only when next has no
        // entry with the same normalised value.
        return [.. next, replaced];
    }

    // MARK: Shared

    internal static string Normalised(string s) => s.Trim().ToLowerInvariant();

    private static Dictionary<string, T> FirstByKey<T>(IEnumerable<T> items, Func<T, string> key)
    {
        var dict = new Dictionary<string, T>(StringComparer.Ordinal);
        // TryAdd keeps the first item for a repeated key, and keys are compared exactly, unlike
        // list entries.
        foreach (var item in items) dict.TryAdd(key(item), item);
        return dict;
    }

    /// <summary>
    /// Ties return a, and callers use this to keep the latest date.
    /// </summary>
    private static DateTimeOffset Max(DateTimeOffset a, DateTimeOffset b) => a >= b ? a : b;

    /// <summary>
    /// Fields the proposed policy loosens against the current one, the uninstall
    /// lock included.
    /// </summary>
    public static IReadOnlyList<PolicyField> Loosenings(PolicyDocument current, PolicyDocument proposed, TrustedNow now)
    {
        // Unlike Evaluate, this compares the proposal's lock as it stands, without passing it
        // through LockAsked.
        var fields = Changes(current, proposed).Where(c => c.Item2 == Direction.Loosen).Select(c => c.Item1).ToList();
        if (LockChange(current.Locks, proposed.Locks, now) == Direction.Loosen)
            fields.Add(PolicyField.UninstallLock);
        return fields;
    }

    /// <summary>
    /// Whether the uninstall lock holds: it has an end, and that end is still ahead. Under a time
    /// that is not trusted the end is never taken as passed.
    /// </summary>
    public static bool LockHolds(PolicyDocument policy, TrustedNow now) =>
        policy.Locks.UninstallUntil is { } until && (until > now.Date || !now.IsTrusted);

    /// <summary>
    /// How a change to <paramref name="field"/> is handled right now under
    /// <paramref name="policy"/>.
    /// </summary>
    public static LockRule Rule(PolicyField field, PolicyDocument policy, TrustedNow now) =>
        LockHold.Rule(field, LockHolds(policy, now), policy, now);

    /// <inheritdoc cref="Rule(PolicyField, PolicyDocument, TrustedNow)" />
    public static DateTimeOffset? HeldUntil(PolicyField field, PolicyDocument policy, TrustedNow now) =>
        LockHold.HeldUntil(field, LockHolds(policy, now), policy, now);
}
