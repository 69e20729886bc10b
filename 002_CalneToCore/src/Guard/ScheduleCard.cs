/*
 * Builds the glance card for an app or site rule from the rule, the seconds used today and the
 * current minute of the day, and decides whether the near-limit warning is due. Of returns at once
 * for Always and Limit rules. For timed rules it takes the closed pieces from RestsOf and picks
 * the foot words from the piece that holds now, or from the next piece. OfSite turns the site rule
 * into an app rule, runs Of, then rewrites the foot, using OpensAt to walk the site's closed
 * minutes. LimitWarning.Due stands apart from the card and reads the policy and the usage ledger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalneTo.Core.Policy;

namespace CalneTo.Core.Guard;

/// <summary>
/// The schedule glance — what a rule means, as a spoken line and a clock shows it: the 24 h bar, and
/// the foot — how much of the budget the day took, or the hour a closed rule opens back up.
/// </summary>
public sealed record ScheduleCard(
    string Line,
    bool RestingNow,
    ScheduleCard.BarKind Bar,
    double Used,
    IReadOnlyList<DayPiece> Rests,
    int? NowMinute,
    string FootLeading,
    string FootTrailing)
{
    /// <summary>Derived from an app’s saved rule, the times as saved.</summary>
    public static ScheduleCard Of(AppRule rule, double? usedSeconds, int minute, bool neverRested = false,
        System.Globalization.CultureInfo? culture = null)
    {
        ArgumentNullException.ThrowIfNull(rule);
        var line = ScheduleWords.Line(rule, culture);
        switch (rule.Kind)
        {
            case RuleKind.Always:
                // One piece spans the whole day, 0 to 1440. neverRested only turns RestingNow off;
                // the bar still shows the day closed.
                return new ScheduleCard(line, !neverRested, BarKind.Rests, 0, [new DayPiece(0, 1440)],
                    minute, ScheduleWords.RestsAllDay, "");
            case RuleKind.Limit:
            {
                // A missing limit counts as a budget of 0, so the card reads as used up.
                var budget = rule.LimitMinutes ?? 0;
                // Unreadable use gives an Unknown bar with no pieces and no now marker.
                if (usedSeconds is not { } used)
                    return new ScheduleCard(line, false, BarKind.Unknown, 0, [], null, ScheduleWords.UseUnreadable, "");
                // Seconds are cut down to whole minutes, so 599 s counts as 9 minutes.
                var usedMinutes = (int)(used / 60);
                var left = budget - usedMinutes;
                // Example: budget 60 and 3900 s used give 65 minutes and left -5. The bar fill is
                // min(65/60, 1) = 1 and the foot reads UsedOf(60, 60) and UsedUpToday. A budget of
                // 0 fills the bar to 0 instead of dividing by zero.
                return new ScheduleCard(line, left <= 0 && !neverRested, BarKind.Used,
                    budget > 0 ? Math.Min(usedMinutes / (double)budget, 1) : 0, [], null,
                    ScheduleWords.UsedOf(Math.Min(usedMinutes, budget), budget),
                    left > 0 ? ScheduleWords.Left(left) : ScheduleWords.UsedUpToday);
            }
        }

        var rests = RestsOf(rule);
        var piece = rests.FirstOrDefault(p => p.Contains(minute));
        // Resting is true only when a piece of positive length contains the minute.
        var resting = piece.Length > 0;
        // When the closed chunk runs to midnight, the next day’s chunk from 00:00 is when it opens.
        var foot = "";
        var blocked = rule.Kind == RuleKind.BlockedAt;
        if (resting)
        {
            // Example: rests [0,420) and [1320,1440) at minute 1400 end at 1440, so the morning
            // piece gives 420 (07:00). With no piece starting at 00:00, end is 0.
            var end = piece.To != 1440
                ? piece.To
                : rests.FirstOrDefault(p => p.From == 0) is { Length: > 0 } morning ? morning.To : 0;
            // The % 1440 keeps 1440 from being shown as a time. Blocked rules say when the rest
            // ends; allowed rules say when use opens.
            foot = blocked ? ScheduleWords.RestsTill(end % 1440, culture) : ScheduleWords.OpensAt(end % 1440, culture);
        }
        else if (rests.Count > 0)
        {
            // The next chunk after now (wrapping to the first), for the foot's words.
            var next = rests.FirstOrDefault(p => p.From > minute);
            // Past the day's last piece, the first piece stands for tomorrow's. Example: rests
            // [540,600) at minute 700 give 540.
            next = next.Length > 0 ? next : rests[0];
            foot = blocked ? ScheduleWords.RestsAt(next.From % 1440, culture) : ScheduleWords.OpenTill(next.From % 1440, culture);
        }
        return new ScheduleCard(line, resting && !neverRested, BarKind.Rests, 0, rests, minute, foot, "");
    }

    /// <summary>Derived from a site’s saved rule. With a limit, the foot says how much of the allowance was
    /// used; when a timed rule rests now, it says the site is resting everywhere and when it opens again.</summary>
    public static ScheduleCard OfSite(SiteRule rule, int minute, System.Globalization.CultureInfo? culture = null,
        double? usedSeconds = null)
    {
        ArgumentNullException.ThrowIfNull(rule);
        // Sites always pass neverRested as false.
        var card = Of(ScheduleDraft.AsRule(rule), usedSeconds, minute, false, culture);
        if (rule.Kind == RuleKind.Limit && usedSeconds is { } used)
        {
            // Minutes are cut and capped at the limit, the same way Of does it.
            card = card with
            {
                FootLeading = CalneTo.Core.Protect.BrowsingWords.UsedAcross(
                    Math.Min((int)(used / 60), rule.LimitMinutes ?? 0),
                    rule.LimitMinutes ?? 0),
            };
        }
        if ((rule.Kind is RuleKind.BlockedAt or RuleKind.AllowedAt) && card.RestingNow)
            card = card with { FootLeading = ScheduleWords.RestingEverywhere, FootTrailing = OpensAt(rule, minute) is { } open ? ScheduleWords.OpensAt(open, culture) : card.FootTrailing };
        return card;
    }

    /// <summary>The first minute at or after <paramref name="minute"/> the site is available again —
    /// where a closed chunk runs through midnight and continues at 00:00. Null when the rule has no
    /// closed minutes or is closed all day.</summary>
    public static int? OpensAt(SiteRule rule, int minute)
    {
        ArgumentNullException.ThrowIfNull(rule);
        var closed = rule.ClosedMinutes;
        // With no closed minutes, or 1440 or more of them, no opening minute is given.
        if (closed == null || closed.Count >= 1440) return null;
        // Brings any int into 0..1439, so -1 becomes 1439.
        var at = ((minute % 1440) + 1440) % 1440;
        // Steps forward one minute at a time, wrapping at midnight, until it reaches an open
        // minute. i stops the walk after one day. Example: closed 1380–1439 and 0–419, starting at
        // 1400, gives 420.
        for (var i = 0; i < 1440 && closed.Contains(at); at = (at + 1) % 1440, i++) { }
        return at;
    }

    /// <summary>An app rule’s closed pieces of the day: all day, its blocked times' pieces in order, or
    /// what lies outside its allowed times; none for other kinds.</summary>
    public static IReadOnlyList<DayPiece> RestsOf(AppRule rule)
    {
        ArgumentNullException.ThrowIfNull(rule);
        return rule.Kind switch
        {
            RuleKind.Always => [new DayPiece(0, 1440)],
            RuleKind.BlockedAt => [.. rule.Windows.SelectMany(ScheduleDraft.Pieces).OrderBy(p => p.From)],
            RuleKind.AllowedAt => ScheduleDraft.Outside([.. rule.Windows.SelectMany(ScheduleDraft.Pieces).OrderBy(p => p.From)]),
            _ => [],
        };
    }

    /// <summary>What the bar under the line shows.</summary>
    public enum BarKind
    {
        /// <summary>The day’s bar (0:00–24:00) with the rule's closed pieces.</summary>
        Rests,
        /// <summary>A budget bar: the share of the day's budget used.</summary>
        Used,
        /// <summary>The use could not be read.</summary>
        Unknown,
    }
}

/// <summary>
/// The last-10-minutes warning's words for a limited app, and whether it is due.
/// </summary>
public static class LimitWarning
{
    /// <summary>Warn once the remaining day’s budget on a limit rule is at or under this.</summary>
    public const int MinutesBefore = 10;

    /// <summary>The toast title: “10 minutes left”.</summary>
    public static string Title => Languages.Lang.F("{0} minutes left", MinutesBefore);

    /// <summary>The toast body.</summary>
    public static string Body => Languages.Lang.T("An app you limited rests after that, until midnight.");

    /// <summary>Whether this app's warning is due now: a limit rule of more than 15 minutes, with more
    /// than zero and at most <see cref="MinutesBefore"/> minutes left today, and not already warned
    /// today <paramref name="warnedToday"/>.</summary>
    public static bool Due(string appId, PolicyDocument policy, UsageLedger usage,
        IReadOnlySet<string> warnedToday, DateTimeOffset now, TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(usage);
        ArgumentNullException.ThrowIfNull(warnedToday);
        if (warnedToday.Contains(appId)) return false;
        var rule = policy.Apps.FirstOrDefault(r => r.BundleID == appId && r.Kind == RuleKind.Limit);
        // A missing budget, or one of 15 minutes or less, never warns.
        if (rule?.LimitMinutes is not { } budget || budget <= 15) return false;
        var left = TimeSpan.FromMinutes(budget) - usage.Used(appId, now, zone);
        // Exactly 10 minutes left warns, but 0 left does not.
        return left > TimeSpan.Zero && left <= TimeSpan.FromMinutes(MinutesBefore);
    }
}
