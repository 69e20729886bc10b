/*
 * Turns the two achievements responses into a badge roster and a short featured shelf.
 * ParseCatalogue and ParseMine read the JSON bodies, and ParseMine takes the parsed catalogue so
 * it keeps keys the catalogue names. Page merges the earned rows with the catalogue, letting the
 * catalogue's title, tier and days win, and splits streak cells from Challenge wins. Shelf picks
 * from that page, Caption words it, and Line and Progress give each cell its text and bar. Every
 * method is static and keeps no state; `day`, when given, is measured against each streak's
 * `Days`.
 */
namespace CalneTo.Core.Me;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

using CalneTo.Core.Languages;
using CalneTo.Core.Moments;

/// One catalogue entry — a badge CalneTo *could* hand out: a streak milestone (has `Days`) or
/// another keyed badge. Parsed off `GET /api/achievements/info`. Pure data.
public sealed record Achievement(string Key, string Title, string? Tier, int? Days, int SortOrder);

/// One badge *someone already holds* — parsed off `GET /api/achievements/user`. Pure data.
public sealed record EarnedBadge(
    string UserAchievementId, string Key, string Title, string? Tier, string? EarnedAt, string? ChallengeTitle);

/// ### Badges
/// The Badges roster — earned and yet-to-earn alike: the alert-streak ladder and the Challenge
/// wins. The catalogue (`GET /api/achievements/info` — every key, title, tier, criterion)
/// supplies what a badge *is*, `GET /api/achievements/user` what this member holds and when it
/// landed.
public static class BadgesLogic
{
    /// The Featured band shows this many at most.
    public const int ShelfSize = 5;

    /// Cells per row on both surfaces.
    public const int Across = 4;

    // ── the two reads, pure ─────────────────────────

    /// A key this build recognises: a Challenge trophy, a streak milestone (the catalogue's
    /// `criteria.days`), or whatever the key alone names.
    public static BadgeKind KindOf(string key, int? days) =>
        key == "challenge_winner" ? new BadgeKind.Win()
        : days is > 0 ? new BadgeKind.Streak(days.Value)
        : BadgeKind.Of(key);

    /// <summary>
    /// Lowercases with the invariant culture, so "RARE" maps to Rare; null or any unlisted word
    /// falls to Standard.
    /// </summary>
    public static BadgeTier TierOf(string? raw) => raw?.ToLowerInvariant() switch
    {
        "rare" => BadgeTier.Rare,
        "epic" => BadgeTier.Epic,
        "legendary" => BadgeTier.Legendary,
        _ => BadgeTier.Standard,
    };

    /// The roster: one streak cell per bar in the ladder's own order (by `Days`), the
    /// Challenge wins beside them, how many are earned and the next locked bar.
    public static BadgesPage Page(
        IReadOnlyList<Achievement> catalogue,
        IReadOnlyList<EarnedBadge> earned,
        int? day)
    {
        // Earned status is decided by key alone, with ordinal comparison, so it still holds for a
        // key that appears twice in the earned list.
        var earnedKeys = earned.Select(e => e.Key).ToHashSet(StringComparer.Ordinal);
        // Newest first, so `times[0]` is the latest date and `wins` is newest-first too.
        var times = new Dictionary<string, List<DateTimeOffset>>(StringComparer.Ordinal);
        var wins = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        // A row with no readable date sorts as 0, so undated rows come last; the descending sort
        // is stable, so tied rows keep their response order.
        foreach (var e in earned.OrderByDescending(e => Ms(e.EarnedAt) ?? 0))
        {
            // Undated rows add no time, so a cell's `Times` can be shorter than the number of rows
            // held for its key.
            if (Ms(e.EarnedAt) is { } ms) Add(times, e.Key, DateTimeOffset.FromUnixTimeMilliseconds(ms));
            // Each win row adds one entry, dated or not, and uses the badge title when the row has
            // no challenge title.
            if (e.Key == "challenge_winner") Add(wins, e.Key, e.ChallengeTitle ?? e.Title);
        }

        // The earned rows first, the catalogue after — and when both carry the key, the
        // catalogue's name and tier win.
        var keys = new HashSet<string>(StringComparer.Ordinal);
        var items = new List<(string Key, BadgeKind Kind, BadgeTier Tier, string Title)>();
        foreach (var e in earned)
        {
            // Repeated earned keys, such as several Challenge wins, collapse to one item, and the
            // shared set makes a catalogue row for a held key skip below.
            if (!keys.Add(e.Key)) continue;
            // Earned rows carry no days, so this kind comes from the key alone until a catalogue
            // row replaces it.
            items.Add((e.Key, KindOf(e.Key, null), TierOf(e.Tier), e.Title));
        }
        // A null catalogue is read as empty; the stable sort keeps rows with equal SortOrder in
        // catalogue order.
        var sorted = (catalogue ?? []).OrderBy(a => a.SortOrder).ToList();
        foreach (var a in sorted)
        {
            if (!keys.Add(a.Key)) continue;
            items.Add((a.Key, KindOf(a.Key, a.Days), TierOf(a.Tier), a.Title));
        }

        var byKey = new Dictionary<string, Achievement>(StringComparer.Ordinal);
        // TryAdd keeps the first row per key in SortOrder order, which is the one the cells read
        // from.
        foreach (var a in sorted) byKey.TryAdd(a.Key, a);
        // Cells whose kind comes out as Other are dropped after this projection, so only streak
        // and win cells reach the page.
        var cells = items.Select(e =>
        {
            // `criteria.days` is the bar even for a key earned before it existed in the
            // catalogue; the kind is the catalogue's to say.
            var cat = byKey.GetValueOrDefault(e.Key);
            var kind = cat is null ? e.Kind : KindOf(cat.Key, cat.Days);
            var isEarned = earnedKeys.Contains(e.Key);
            // Only a locked streak gets a count, and only when the day is known; it never goes
            // below zero. For example, Days 30 on day 12 gives 18, and on day 40 gives 0.
            var toGo = kind is BadgeKind.Streak s && !isEarned && day is { } d ? Math.Max(s.Days - d, 0) as int? : null;
            return new BadgeCell(
                e.Key, kind,
                cat is null ? e.Tier : TierOf(cat.Tier),
                cat?.Title ?? e.Title,
                isEarned,
                isEarned ? times.GetValueOrDefault(e.Key) ?? [] : [],
                toGo,
                wins.GetValueOrDefault(e.Key) ?? []);
        }).Where(c => c.Kind is not BadgeKind.Other).ToList();

        // One cell per bar, even if the catalogue ever lists a key in two rows.
        var uniq = cells
            .Where(c => c.Days is not null).GroupBy(c => c.Days!.Value)
            .Select(same => same.FirstOrDefault(c => c.Earned) ?? same.First())
            .OrderBy(c => c.Days).ToList();
        // Keys were deduped above, so this holds at most one cell for the Challenge-win key.
        var wins2 = cells.Where(c => c.Kind is BadgeKind.Win).ToList();
        // With no catalogue this is null, so Total is null and the earned count covers every
        // earned cell; otherwise Other keys are left out of both.
        var catalogueKeys = catalogue?.Where(a => KindOf(a.Key, a.Days) is not BadgeKind.Other)
            .Select(a => a.Key).ToHashSet(StringComparer.Ordinal);
        // How many catalogue badges the member has; without a catalogue, every badge held.
        var earnedCount = catalogueKeys is null ? cells.Count(c => c.Earned)
            : cells.Where(c => c.Earned).Select(c => c.Key).Count(catalogueKeys.Contains);
        // The lowest locked bar, whether or not the day has already passed it.
        var next = uniq.Where(c => !c.Earned).OrderBy(c => c.Days).FirstOrDefault();
        return new BadgesPage(earnedCount, catalogueKeys?.Count, uniq, wins2, next);
    }

    /// The screen-top picks: earned streaks, highest first, then earned Challenge wins. With
    /// nothing earned, the first locked streak, pale. Null when there is nothing to show.
    public static BadgeShelf? Shelf(BadgesPage page, int? day)
    {
        var today = day ?? 0;
        // The smallest locked bar above today, or null when none is left, since Min over nullable
        // ints returns null on an empty sequence. For example, on day 10 with locked bars 7, 14
        // and 30, this is 14.
        var nextStreak = page.Streaks.Where(c => !c.Earned && c.Days > today).Select(c => c.Days).Min();
        var shown = page.Streaks.Where(c => c.Earned).OrderByDescending(c => c.Days ?? 0)
            .Concat(page.Challenges.Where(c => c.Earned))
            .ToList();
        // Nothing earned: the shelf shows the lowest locked streak, unearned, with a count of 0;
        // with no streaks at all there is no shelf.
        if (shown.Count == 0)
        {
            var next = page.Streaks.Where(c => !c.Earned).OrderBy(c => c.Days).FirstOrDefault();
            return next is null ? null : new BadgeShelf([new ShelfBadge(next, false)], 0, page.Total, nextStreak);
        }
        var picks = shown.Take(ShelfSize).Select(c => new ShelfBadge(c, true)).ToList();
        // The count comes from the page, not from the picks, so it stays correct when more than
        // ShelfSize badges are held.
        return new BadgeShelf(picks, page.Earned, page.Total, nextStreak);
    }

    /// Says what the shelf stands at: `N of M earned` once the catalogue is in, else a plain
    /// count; then the day of the first badge, or the next one.
    public static string Caption(BadgeShelf s)
    {
        // With a known total this reads "3 of 12 earned"; without one it uses the singular or
        // plural plain count.
        var parts = new List<string>
        {
            s.Total is { } t ? Lang.F("{0} of {1} earned", s.Earned, t)
                : s.Earned == 1 ? Lang.T("1 badge earned")
                : Lang.F("{0} badges earned", s.Earned),
        };
        // `Next` holds a bar's `Days` value, not a number of days left, so Next 14 reads "14 days
        // is next".
        if (s.Earned == 0 && s.Picks.FirstOrDefault() is { Cell.Days: { } at })
            parts.Add(Lang.F("the first comes on Day {0}", at));
        else if (s.Next is { } next)
            parts.Add(next == 1 ? Lang.T("1 day is next") : Lang.F("{0} days is next", next));
        // With Total 12, Earned 3 and Next 14, the caption reads "3 of 12 earned · 14 days is
        // next".
        return string.Join(" · ", parts);
    }

    // ── one cell's one line ─────────────────────────

    /// Second line under a cell: the days to go or on the way for the next bar; an earned
    /// trophy dates itself or counts its wins; a locked trophy has nothing to count toward.
    public static BadgeLine Line(BadgeCell c, BadgeCell? next)
    {
        // The win count is the number of dated entries in `Times`, since undated win rows add no
        // time.
        if (c.Kind is BadgeKind.Win)
            return c.Earned ? new BadgeLine.Wins(c.Times.Count) : new BadgeLine.Locked();
        // `Times` is built newest first, so index 0 is the latest date; an earned cell with no
        // dates gets null.
        if (c.Earned) return new BadgeLine.EarnedOn(c.Times.Count > 0 ? c.Times[0] : null);
        // Only the page's next bar shows a count; any other locked streak, or one with no day
        // known, is Locked. A count of 0 means the bar is reached but not yet earned.
        if (c.Key == next?.Key && c.ToGo is { } left)
            return left > 0 ? new BadgeLine.ToGo(left) : new BadgeLine.OnWay();
        return new BadgeLine.Locked();
    }

    /// A locked streak point's progress bar — `null` where there is no bar (earned, a win,
    /// a keyed badge, no day).
    public static (int Day, int Goal, int ToGo)? Progress(BadgeCell c, int? day)
        => !c.Earned && c.Kind is BadgeKind.Streak s && day is { } d && s.Days > 0
            ? (Math.Min(d, s.Days), s.Days, Math.Max(s.Days - d, 0))
            : null;

    // ── the two bodies, parsed ──────────────────────

    /// `GET /api/achievements/info` → the catalogue, or null when the body isn't one.
    public static IReadOnlyList<Achievement>? ParseCatalogue(JsonNode? body)
    {
        // Null, not an empty list, when `data` is missing or not an array, so callers can tell a
        // bad body from an empty catalogue.
        if (body?["data"] is not JsonArray rows) return null;
        var items = new List<Achievement>();
        foreach (var r in rows)
        {
            // Rows that are not objects, or whose key is missing or not a string, are skipped.
            if (r is not JsonObject o || Str(o["key"]) is not { } key) continue;
            // `criteria.days`, when it is an integer, is the streak bar.
            var days = o["criteria"] is JsonObject crit && crit["days"] is JsonValue dv
                       && dv.TryGetValue<int>(out var di) ? di : (int?)null;
            // The title falls back to the key, and a missing or non-integer `sort_order` sorts as
            // 0, ahead of rows with positive orders.
            items.Add(new Achievement(
                key, Str(o["title"]) ?? key, Str(o["tier"]), days,
                o["sort_order"] is JsonValue sv && sv.TryGetValue<int>(out var si) ? si : 0));
        }
        return items;
    }

    /// `GET /api/achievements/user` → what the member holds, or null when the body isn't one.
    public static IReadOnlyList<EarnedBadge>? ParseMine(JsonNode? body, IReadOnlyList<Achievement>? catalogue)
    {
        // The list sits at `data.achievements`; any other shape gives null.
        if (body?["data"]?["achievements"] is not JsonArray rows) return null;
        // A null catalogue gives an empty set, so only keys BadgeKind.Of recognises and the
        // Challenge-win key pass the filter below.
        var known = (catalogue ?? []).Select(a => a.Key).ToHashSet(StringComparer.Ordinal);
        var items = new List<EarnedBadge>();
        foreach (var r in rows)
        {
            if (r is not JsonObject o || Str(o["achievement_key"]) is not { } key) continue;
            // Another client's key (a week race, …) has no square here.
            if (BadgeKind.Of(key) is BadgeKind.Other && key != "challenge_winner"
                && !known.Contains(key)) continue;
            items.Add(new EarnedBadge(
                Str(o["user_achievement_id"]) ?? "", key, Str(o["title"]) ?? key,
                Str(o["tier"]), Str(o["earned_at"]), Str(o["challenge_title"])));
        }
        return items;
    }

    /// <summary>
    /// Only JSON string values are read; numbers, booleans and objects give null, as does a missing
    /// node.
    /// </summary>
    private static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>
    /// Parsed with the invariant culture and RoundtripKind; null or unparseable text gives null, so
    /// that row adds no time.
    /// </summary>
    private static long? Ms(string? at) =>
        at is not null && DateTimeOffset.TryParse(at, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out var t)
            ? t.ToUnixTimeMilliseconds() : null;

    private static void Add<T>(Dictionary<string, List<T>> map, string key, T value)
    {
        // The list is created the first time a key is seen and then shared by later adds for that
        // key.
        if (!map.TryGetValue(key, out var list)) map[key] = list = [];
        list.Add(value);
    }
}
