/*
 * Turns a ChallengesModel into what the challenge panes show. Sections builds titled row lists in
 * a fixed order, and Strip regroups the same cards into three columns. Both map each card through
 * Row, so every surface gets the same name, help line and lead. FirstPick and Reconcile choose
 * which challenge id stays open when a fresh board arrives. The longest, create and join rows are
 * shared static rows.
 */
using CalneTo.Core.Languages;

namespace CalneTo.Core.Challenges;

/// <summary>
/// What the boards show, as typed rows where a challenge is row context, so both desktop panes, the tile and
/// the phone read one model and one mapping instead of each dressing up a <see cref="ChallengeCard"/>.
/// </summary>
public static class ChallengesBoard
{
    public static IReadOnlyList<BoardSection> Sections(ChallengesModel m, TimeZoneInfo zone)
    {
        var list = new List<BoardSection>();

        // A first-time user sees only Next up, when it has cards, and the longest-streaks row;
        // every other section is skipped.
        if (m.FirstTime)
        {
            if (m.NextUp.Count > 0)
                list.Add(new("next", Lang.T("Next up"), Rows(m.NextUp, zone)));
            list.Add(new("longest", null, [LongestRow]));
            return list;
        }

        if (m.Result is { } result)
            list.Add(new("result", null, [new BoardRow(RowTarget.Show(result.Id),
                Title: Over(ChallengeFormat.Name(result.Challenge, zone)), Sub: Lang.T("See how you did"),
                Lead: RowLead.Of(result.Challenge))]));

        // Row returns null for a card kind it does not map, and then no This month section is
        // added.
        if (m.Month is { } month && Row(month, zone) is { } of)
            list.Add(new("month", Lang.T("This month"), [of]));

        if (m.Yours.Count > 0)
            list.Add(new("yours", Lang.T("Your challenges"), Rows(m.Yours, zone)));

        if (m.NextUp.Count > 0)
            list.Add(new("next", Lang.T("Next up"), Rows(m.NextUp, zone)));

        // The create and join offer appears only when this month's challenge is open and the user
        // has neither own challenges nor results.
        if (m.Month is ChallengeCard.Open && m.Yours.Count == 0 && m.Results == 0)
            list.Add(new("own", Lang.T("Your own challenge"), [CreateRow, JoinRow]));

        // The unseen result already has its own section, so Results appears only when there are
        // more than that one. For example, Results 1 with a Result set gives 1 > 1, which is
        // false, so no section is added.
        if (m.Results > (m.Result is null ? 0 : 1))
        {
            // With no recent cards, a single summary row stands in and leads to the full results
            // list.
            IReadOnlyList<BoardRow> rows = m.Recent.Count > 0
                ? Rows(m.Recent, zone)
                : [new BoardRow(RowTarget.Results, Lang.T("Your results"),
                    ChallengeFormat.Challenges(m.Results), new(LeadKind.Results))];
            list.Add(new("results", Lang.T("Results"), rows,
                Link: Lang.F("All {0}", ChallengeFormat.Number(m.Results)), LinkTarget: RowTarget.Results));
        }

        // Longest streaks ends the list on both paths.
        list.Add(new("longest", null, [LongestRow]));
        return list;
    }

    /// <summary>What the pane offers highlighted when nothing is open yet.</summary>
    public static string? FirstPick(ChallengesModel m) =>
        m.FirstTime ? null : m.Month?.Id ?? m.Yours.FirstOrDefault()?.Id ?? m.Result?.Id
        ?? m.NextUp.FirstOrDefault()?.Id ?? m.Recent.FirstOrDefault()?.Id;

    /// <summary>
    /// The id to keep open once a fresh board arrives: the user's own pick, else the recommendation; with no
    /// board the pick stays as it was.
    /// </summary>
    public static string? Reconcile(string? pick, bool chosen, ChallengesModel? m) =>
        m is null ? pick : (!chosen || pick is null) ? FirstPick(m) : pick;

    /// <summary>
    /// The three-column board for the phone and the tile, in its fixed order: happening now, starting soon,
    /// then finished, with the count of all finished challenges.
    /// </summary>
    public static BoardStrip Strip(ChallengesModel m, TimeZoneInfo zone)
    {
        var today = new List<ChallengeCard>();
        if (m.Month is { } month) today.Add(month);

        var next = new List<ChallengeCard>();
        // Upcoming own challenges go to Next and unfinished ones to Today. Finished own challenges
        // are left out of the strip.
        foreach (var y in m.Yours)
        {
            if (y is ChallengeCard.Upcoming) next.Add(y); // upcoming challenges are Next up
            else if (!y.IsFinished) today.Add(y);
        }
        // NextUp cards whose id is already in next are skipped, so each challenge appears once.
        next.AddRange(m.NextUp.Where(up => next.All(n => n.Id != up.Id)));

        var past = new List<ChallengeCard>();
        if (m.Result is { } result) past.Add(result); // ended but not seen yet
        // Recent cards with the unseen result's id are skipped so the result is not listed twice.
        past.AddRange(m.Recent.Where(x => past.All(p => p.Id != x.Id)));

        return new(
            Now: Rows(today, zone),
            Next: Rows(next, zone),
            Past: Rows(past, zone),
            Results: Math.Max(m.Results, past.Count));
    }

    /// <summary>
    /// Cards that Row cannot map are dropped rather than kept as nulls.
    /// </summary>
    static List<BoardRow> Rows(IEnumerable<ChallengeCard> cards, TimeZoneInfo zone) =>
        cards.Select(c => Row(c, zone)).OfType<BoardRow>().ToList();

    public static BoardRow? Row(ChallengeCard card, TimeZoneInfo zone)
    {
        var c = card.Challenge;
        var name = ChallengeFormat.KeepTogether(c.Title);
        var target = RowTarget.Show(c.Id);
        var lead = RowLead.Of(c);
        // Any card kind not matched here yields null, which Rows and Sections drop. Only Open rows
        // pass the challenge id as the fifth argument.
        return card switch
        {
            ChallengeCard.Active a =>
                new(target, name, DayOf(a.Day, a.Days) + " · " + ChallengeFormat.You(a.You), lead),
            ChallengeCard.Upcoming =>
                new(target, name, Starts(c.Start, zone), lead),
            ChallengeCard.Open o =>
                new(target, name, o.Started ? DayOf(o.Day, o.Days) : Starts(c.Start, zone), lead, c.Id),
            ChallengeCard.Held h =>
                new(target, name, ChallengeFormat.HeldLine(c, h.Days), lead, null),
            ChallengeCard.Best b =>
                new(target, name, ChallengeFormat.BestLine(c, b.Days, b.BestRun), lead, null),
            ChallengeCard.Ended e =>
                new(target, name, ChallengeFormat.EndedLine(c, e.OnDay, e.RunDays), lead, null),
            _ => null,
        };
    }

    public static string Over(string name) => Lang.F("{0} is over", name);
    public static string DayOf(int day, int days) => Lang.F("Day {0} of {1}", day, days);
    public static string Starts(long at, TimeZoneInfo zone) =>
        Lang.F("Starts {0}", ChallengeFormat.WeekdayDate(at, zone));

    /// <summary>
    /// The text is formatted once, on first use of the class, and every board shares this same row.
    /// </summary>
    public static BoardRow LongestRow { get; } = new(
        Target: RowTarget.Longest,
        Title: Lang.F("Longest streaks on {0}", ChallengeFormat.Brand),
        Sub: Lang.T("Everyone’s current streak, the all-time board"),
        Lead: new(LeadKind.Longest));

    public static BoardRow CreateRow { get; } = new(
        Target: RowTarget.Create,
        Title: Lang.T("Create a challenge"),
        Sub: Lang.T("Set your own goal. Invite friends if you like."),
        Lead: new(LeadKind.Create));

    public static BoardRow JoinRow { get; } = new(
        Target: RowTarget.Join,
        Title: Lang.T("Join with a code"),
        Sub: Lang.T("A friend sent you one? Type it in."),
        Lead: new(LeadKind.Join));
}
