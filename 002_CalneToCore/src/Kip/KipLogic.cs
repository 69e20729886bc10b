/*
 * Derives what the mascot screens show from the server's last KipState plus the local queue of
 * daily taps the server may not have counted. Balance adds the coins of each queued tap the server
 * lacks for its day. BonusesOwed then adds the golden-day and week-chain bonuses those taps would
 * complete, and Coins folds it all into one KipCoins with per-action done flags. ShouldQueue,
 * Done, CountsAsRefusal and StaysCounted govern a tap before and after the server answers. Drop
 * and Shelf turn catalogue items into what the shop lists at a given moment.
 */
using CalneTo.Core.Journey;

namespace CalneTo.Core.Kip;

/// <summary>
/// The coin and dress-up rules every screen shares, so a badge, a button and
/// a balance line can never disagree.
/// </summary>
public static class KipLogic
{
    /// <summary>
    /// The balance to show: the server's own, plus the queued taps it has not
    /// counted yet and the bonuses they owe, floored at 0.
    /// </summary>
    public static int Balance(KipState state, IReadOnlyList<KipDaily> queued, string today)
    {
        // With no wallet there is no server balance to start from, so queued taps and bonuses are
        // not shown either.
        if (state.Wallet is not { } wallet)
        {
            return 0;
        }

        // A queued tap the server already counts is already in the balance it
        // returned. Adding it again shows coins that never land.
        var waiting = queued.Where(q => !DoneOnServer(state, q.Action, q.LocalDay)).Sum(q => q.Coins);

        // Example: wallet 40 plus one queued pledge worth 10 that the server lacks, with no bonus
        // owed, gives 50; a negative sum shows as 0.
        return Math.Max(wallet.Balance + waiting + BonusesOwed(state, queued, today), 0);
    }

    /// <summary>
    /// Whether the server has [action] for [day] on the day it returned
    /// <paramref name="state"/>.
    /// </summary>
    public static bool DoneOnServer(KipState state, string action, string day)
    {
        // The server's flags describe only the day in state.Today, so a tap for any other day, or
        // a state with no Today, counts as not done.
        if (state.Today is not { } td || td.LocalDay != day)
        {
            return false;
        }

        return action switch
        {
            "pledge" => td.PledgedAt is not null,
            "checkin" => td.CheckedInAt is not null,
            "read" => td.ReadAt is not null,
            _ => false,
        };
    }

    /// <summary>
    /// The coins today's golden and the week's chain bonus will add once the
    /// queued taps for today are counted.
    /// </summary>
    /// <remarks>
    /// Nothing is owed while earning is off or while no tap for today is
    /// still waiting on the server.
    /// </remarks>
    public static int BonusesOwed(KipState state, IReadOnlyList<KipDaily> queued, string today)
    {
        if (!state.EarnEnabled)
        {
            return 0;
        }

        // Only today's taps that the server still lacks can trigger a bonus; taps for earlier days
        // add coins in Balance but never bonuses.
        var waiting = queued.Where(q => q.LocalDay == today && !DoneOnServer(state, q.Action, today)).ToList();
        if (waiting.Count == 0)
        {
            return 0;
        }

        // Missing rules fall back to the same fixed default set that Coins uses.
        var rules = state.Rules ?? new KipRules(10, 10, 5, 5, 5, 25, 1080);

        var owed = 0;

        // The golden day: all three actions done today, on the server or in
        // the queue, and not paid yet.
        if (new[] { "pledge", "checkin", "read" }.All(a =>
                DoneOnServer(state, a, today) || queued.Any(q => q.Action == a && q.LocalDay == today))
            && !state.GoldenDays.Contains(today))
        {
            // The three-action check counts any queued tap for today, not only waiting ones, and
            // GoldenDays keeps a day already paid from being owed twice.
            owed += rules.Golden;
        }

        // Only a waiting pledge can complete the week's chain.
        if (waiting.Any(q => q.Action == "pledge")
            && state.Week is { BonusPaid: false } week
            && rules.WeekNeeds > 0
            && JourneyLogic.DayNumber(week.Start) is { } start
            && JourneyLogic.DayNumber(today) is { } now
            && now >= start && now < start + 7
            && week.Pledged.Where(d => JourneyLogic.DayNumber(d) is { } n && n >= start && n < now).Distinct().Count() + 1
                >= rules.WeekNeeds)
        {
            // Today must fall within seven days of week.Start, and the distinct earlier pledged
            // days in that span plus this waiting pledge must reach WeekNeeds. Example: WeekNeeds
            // 5, pledges on days 1 to 4 and a pledge queued on day 5 give 4 + 1 = 5, so WeekBonus
            // is owed. A day that does not parse drops the bonus.
            owed += rules.WeekBonus;
        }

        return owed;
    }

    /// <summary>
    /// Every tally shown on one day as one number-set, or null while she has
    /// not opted in or there is no wallet.
    /// </summary>
    /// <remarks>
    /// [goalName] is passed through by the caller; it is left null while there
    /// is no name.
    /// </remarks>
    public static KipCoins? Coins(KipState state, string today, string? goalName = null) =>
        Coins(state, [], today, goalName);

    /// <summary>
    /// What the tally should read with [queued] counted in.
    /// </summary>
    public static KipCoins? Coins(KipState state, IReadOnlyList<KipDaily> queued, string today, string? goalName = null)
    {
        if (state is null || !state.Enrolled || state.Wallet is not { } wallet)
        {
            return null;
        }

        // The server's day only counts when it is today.
        var t = state.Today?.LocalDay == today ? state.Today : null;
        // The first queued pledge for today supplies the pledge time when the server's today has
        // none.
        var tapped = queued.FirstOrDefault(q => q.LocalDay == today && q.Action == "pledge");
        var rules = state.Rules ?? new KipRules(10, 10, 5, 5, 5, 25, 1080);
        var goal = state.Goal;

        // Each done flag is true when the server's today has that timestamp or a tap for it is
        // queued. The pledge time prefers the server's parsed value and falls back to the queued
        // tap's AtMs.
        return new KipCoins(
            Balance(state, queued, today),
            rules,
            goal,
            goalName,
            wallet.PacePerWeek,
            t?.PledgedAt is not null || Held("pledge"),
            t?.CheckedInAt is not null || Held("checkin"),
            t?.ReadAt is not null || Held("read"),
            WireTime.Parse(t?.PledgedAt) ?? (tapped is null ? null : DateTimeOffset.FromUnixTimeMilliseconds(tapped.AtMs)),
            state.ShopEnabled,
            state.EarnEnabled,
            state.Trail);

        // Whether a tap of [a] is queued for today.
        bool Held(string a) =>
            queued.Any(q => q.LocalDay == today && q.Action == a);
    }

    /// <summary>Whether tapping [action] should be queued for the server.</summary>
    public static bool ShouldQueue(string action, KipState? state, IReadOnlyList<KipDaily> queued, string owner, string today)
    {
        // One tap per owner, action and day, so a second tap on the same day is not queued.
        if (queued.Any(q => q.Owner == owner && q.Action == action && q.LocalDay == today))
        {
            return false;
        }

        if (state is null)
        {
            // With no server state yet the tap is queued, because nothing shows it is already
            // done.
            return true;
        }

        if (!state.Enrolled)
        {
            return false;
        }

        // Actions the server already holds for today are not queued again.
        return !(DoneOnServer(state, action, today));
    }

    /// <summary>
    /// Whether [action] counts as done today, whether the server has it, it
    /// is queued, or it was tapped here and not refused.
    /// </summary>
    public static bool Done(
        string action,
        bool local,
        KipState? state,
        IReadOnlyList<KipDaily> queued,
        IReadOnlySet<string> refused,
        string today)
    {
        if (state is not null && DoneOnServer(state, action, today))
        {
            return true;
        }

        // Unlike ShouldQueue, this matches queued taps from any owner.
        if (queued.Any(q => q.Action == action && q.LocalDay == today))
        {
            return true;
        }

        // A local tap counts until that action appears in refused.
        return local && !refused.Contains(action);
    }

    /// <summary>Whether [answer] is the server refusing this tap for a reason other than enrollment or paused earning.</summary>
    public static bool CountsAsRefusal(KipDailyAnswer? answer)
    {
        // A null answer, or a refusal whose reason is not_enrolled or earn_paused, is not counted
        // as a refusal.
        return answer?.Result == "refused" && answer.Reason is not ("not_enrolled" or "earn_paused");
    }

    /// <summary>
    /// Whether a screen should keep a local record once it has seen [answer]:
    /// every answer but a recorded or refused tap, including no answer at all.
    /// </summary>
    public static bool StaysCounted(KipDailyAnswer? answer)
    {
        // Example: null, or any result other than those two, keeps the record, while "recorded"
        // and "refused" drop it.
        return answer?.Result is not ("refused" or "recorded");
    }

    /// <summary>What one settled tap of [action] is worth, 0 while earning is off.</summary>
    public static int Pays(string action, KipRules rules, bool earning)
    {
        return !earning ? 0 : action switch
        {
            "pledge" => rules.Pledge,
            "checkin" => rules.CheckIn,
            "read" => rules.Read,
            _ => 0,
        };
    }

    /// <summary>
    /// The earnings the card has not yet told her about, oldest row id first.
    /// </summary>
    /// <remarks>
    /// Only rows with coins, newer than [seenUpTo], and of a kind the card
    /// does not write itself.
    /// </remarks>
    public static IReadOnlyList<KipState.Unseen> Waiting(KipState? state, long seenUpTo)
    {
        // Rows of these kinds are always left out, and a null state or a null Unshown gives an
        // empty list.
        string[] own = ["pledge", "checkin", "read", "golden", "week"];
        return [..(state?.Unshown ?? [])
            .Where(u => u.Coins > 0 && u.Id > seenUpTo && !own.Contains(u.Kind))
            .OrderBy(u => u.Id)];
    }

    // ---------------------------------------------------------------- the dress-up

    /// <summary>
    /// Where the item's launch window stands at [now], or null when it is not
    /// a drop.
    /// </summary>
    /// <remarks>The window is half-open, [DropFrom, DropUntil), so right at
    /// DropUntil the drop is already over. A live drop counts its whole days
    /// left rounded up, never fewer than one; without an end it reads 0.</remarks>
    public static DropPhase? Drop(KipItem item, DateTimeOffset now)
    {
        if (item.Kind != "drop")
        {
            return null;
        }

        // Before DropFrom the item is Soon even if DropUntil has passed; a DropFrom that is
        // missing or does not parse skips this check.
        if (WireTime.Parse(item.DropFrom) is { } from && now < from)
        {
            return new DropPhase(DropPhaseKind.Soon);
        }

        if (WireTime.Parse(item.DropUntil) is { } due)
        {
            if (now >= due)
            {
                return new DropPhase(DropPhaseKind.Ended);
            }

            // Example: 36 hours left is 1.5 days, which rounds up to 2; 30 minutes left rounds up
            // to 1.
            return new DropPhase(DropPhaseKind.On, Math.Max(1, (int)Math.Ceiling((due - now).TotalSeconds / 86400d)));
        }

        // With no end that parses, the drop stays On with DaysLeft 0.
        return new DropPhase(DropPhaseKind.On);
    }

    /// <summary>The shop shelf in the catalogue's own order (every surface shares this sort, so it lives here once).</summary>
    /// <remarks>Sorted by (sort, price), so items sharing a sort number keep
    /// one order everywhere.</remarks>
    public static IReadOnlyList<KipItem> Shelf(KipCatalogue? catalogue, IReadOnlySet<string> owned, bool warrior, DateTimeOffset now)
    {
        // && binds tighter than ||, so an item is listed when it is scripted or is a drop that is
        // not over, and every other item is left off. Retired items stay only when owned, and a
        // null price sorts as 0.
        return [..(catalogue?.Items ?? [])
            .Where(i =>
                (!i.Retired || owned.Contains(i.Id)) &&
                (i.Scripted || i.Kind == "drop" && Drop(i, now) is not { Kind: DropPhaseKind.Ended }))
            .OrderBy(i => i.Sort)
            .ThenBy(i => i.Price ?? 0)];
    }
}

/// <summary>A limited-time item's phase, with the whole days it still has left once it is live.</summary>
public readonly record struct DropPhase(DropPhaseKind Kind, int DaysLeft = 0);
