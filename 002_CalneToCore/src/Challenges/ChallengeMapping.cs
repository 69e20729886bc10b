/*
 * Turns the wire records into the values the challenge screens show, recomputing everything from
 * its inputs with no stored state. Challenge builds a card from either an overview entry or a
 * detail. Page starts from the detail form, patches in the overview's shared rank and faces, and
 * adds members from Member and tie facts from Tie. Lookup decides what a visitor following a
 * challenge link sees; it takes a ready PageFacts for the found case, so Page is built before it.
 */
using CalneTo.Core.Learn;
using CalneTo.Core.Streak;

namespace CalneTo.Core.Challenges;

/// <summary>
/// Wire types → domain, and derived page state — lookup, tie, member.
/// Everything here is a pure recompute.
/// </summary>
public static class ChallengeMapping
{
    /// <summary>The rows one leaderboard page shows.</summary>
    public const int LeaderboardRows = 50;

    /// <summary>Whole seconds, RFC 3339 UTC.</summary>
    public static string Rfc3339(long ms) =>
        DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime.ToString(
            "yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// What a visitor finds: already in, left before, ended (cancelled or past its end),
    /// full, or found.
    /// </summary>
    public static Lookup Lookup(ChallengeDetail d, PageFacts facts, long now)
    {
        // An unreadable end time becomes 0, which is never after now, so such a challenge reads as
        // ended unless the status check below returns first.
        var end = Millis(d.EndTime) ?? 0;
        var official = d.Official ?? false;
        // A missing official flag counts as community-made, so the creator's name is offered
        // whenever it is non-empty.
        var from = official ? null : Named(d.CreatorName);
        // Membership is checked first, so a creator, member or former member gets that answer even
        // when the challenge is cancelled, over or full.
        switch (d.UserStatus)
        {
            case "creator" or "active": return new Lookup.AlreadyIn(d.Id);
            case "left": return new Lookup.LeftBefore(from);
            default: break;
        }
        if (d.IsCancelled || end <= now) return new Lookup.Ended(d.Title, end);
        // Full needs both the cap and the count: with a max of 20 and 20 joined it is Full, and
        // with either one unknown the visitor reaches Found.
        if (d.MaxParticipants is { } max && d.ParticipantCount is { } count && count >= max)
            return new Lookup.Full(d.Title, max, from);
        return new Lookup.Found(facts);
    }

    /// <summary>A wire timestamp as epoch milliseconds.</summary>
    public static long? Millis(string? text) => WireTime.Ms(text);

    /// <summary>
    /// Any other status, including left or null, counts as outside.
    /// </summary>
    public static ChallengeRole Role(string? status) => status switch
    {
        "creator" => ChallengeRole.Creator,
        "active" => ChallengeRole.Member,
        _ => ChallengeRole.Outside,
    };

    /// <summary>An empty or whitespace face carries no image — null.</summary>
    private static Face FaceOf(string? photo)
    {
        // Trimming first makes a photo made only of spaces read as no image.
        var p = photo?.Trim();
        return new(p is { Length: > 0 } ? p : null, false);
    }

    private static string? Named(string? name) => name is { Length: > 0 } ? name : null;

    /// <summary>One overview card — null without an id, a title, or readable start
    /// and end times.</summary>
    public static Challenge? Challenge(PublicChallenge s)
    {
        // Cards with unreadable times are dropped instead of being placed at time 0, unlike the
        // detail form below.
        if (s.Id.Length == 0 || s.Title.Trim().Length == 0 || Millis(s.StartTime) is not { } start
            || Millis(s.EndTime) is not { } end) return null;
        // A cancelled card without a cancellation time uses its end time. Cards carry no creator
        // photo, so a named community creator gets Face.Nobody and official cards get none.
        return new(s.Id, s.Title, s.Official, Role(s.UserStatus), start, end,
            s.Official ? null : Named(s.CreatorName),
            Millis(s.CancelledAt) ?? (s.Cancelled ? end : null),
            s.Joined, null, s.Standing, s.YourRank, s.RankSharedWith,
            s.Faces.Select(FaceOf).ToValueList(), false,
            s.Official || s.CreatorName is null ? null : Face.Nobody);
    }

    /// <summary>
    /// Unreadable cards are left out, so the result can be shorter than the overview.
    /// </summary>
    public static IReadOnlyList<Challenge> Challenges(ChallengesOverview o) =>
        o.All().Select(Challenge).OfType<Challenge>().ToValueList();

    public static Challenge Challenge(ChallengeDetail d)
    {
        var official = d.Official ?? false;
        // The detail form never fails: missing times become 0.
        var end = Millis(d.EndTime) ?? 0;
        var (tie, held) = Tie(d);
        return new(d.Id, d.Title, official, Role(d.UserStatus),
            Millis(d.StartTime) ?? 0, end, official ? null : Named(d.CreatorName),
            Millis(d.CancelledAt) ?? (d.IsCancelled ? end : null),
            d.ParticipantCount, d.MaxParticipants, d.LiveStats?.Surviving, d.YourRank, tie, null, held,
            official || !d.HasCreator ? null : FaceOf(d.CreatorPhoto));
    }

    /// <summary>
    /// How many remaining members share your rank (null when none or unranked), and
    /// whether the first leaderboard page is full and ends on that rank.
    /// </summary>
    public static (int? Tie, bool Held) Tie(ChallengeDetail d)
    {
        if (d.YourRank is not { } rank) return (null, false);
        var alive = d.Participants.Where(p => p.LeftAt is null).ToList();
        // Only members still in are counted. For rank 3 with three remaining rows ranked 3, Tie is
        // 3. Held reads the first 50 remaining rows in wire order and is true when there are 50
        // and the 50th is ranked 3.
        var ties = alive.Count(p => p.Rank == rank);
        var shown = alive.Take(LeaderboardRows).ToList();
        return (ties > 0 ? ties : null,
            shown.Count >= LeaderboardRows && shown[^1].Rank == rank);
    }

    /// <summary>One wire row → a page member: their spans ordered by start, their
    /// latest update, and a face — hidden when the row has neither name nor photo.</summary>
    public static Member Member(ChallengeParticipant p, string? me)
    {
        // Spans with an unreadable start are dropped. An active span with no end stays open with a
        // null end, and a closed one ends at its end time or, failing that, its last update.
        var spans = p.Streaks?
            .Select(s => { if (Millis(s.StartTime) is not { } st) return null;
                return new Span(st, s.IsActive && s.EndTime is null
                    ? null : Millis(s.EndTime) ?? Millis(s.UpdatedTime)); })
            .OfType<Span>().OrderBy(s => s.Start).ToList();
        // Face.Hidden applies only when the name is empty and the photo null or empty. A missing
        // or unlisted game_status counts as Standing. The viewer matches only when me is non-null,
        // and the latest update is the largest readable updated time, null when there is none.
        return new(p.UserId, p.Name, p.Name.Length == 0 && string.IsNullOrEmpty(p.ShownPhoto)
                ? Face.Hidden : FaceOf(p.ShownPhoto), p.Rank, p.LongestDays ?? 0,
            p.GameStatus switch
            {
                "fallen" or "eliminated" => MemberStatus.Seed,
                "inactive" or "non_started" => MemberStatus.Quiet,
                _ => MemberStatus.Standing,
            },
            Millis(p.JoinedAt) ?? 0, me != null && p.UserId == me, p.IsCreator, spans,
            p.Streaks?.Select(s => Millis(s.UpdatedTime))
                .OfType<long>() is { } u && u.Any() ? u.Max() : null, p.LongestHours);
    }

    /// <summary>
    /// One precomputed page value. Members who left (a <c>left_at</c>, or the
    /// <c>"left"</c> status) are not listed.
    /// </summary>
    /// <param name="myStreaks">The caller's own streak spans.</param>
    /// <param name="overview">The public overview's entry for this challenge, when the
    /// list supplied one — the detail wire omits the shared-rank count and the faces.</param>
    /// <param name="fetchedAt">When the data was fetched — `now` when absent.</param>
    /// <param name="offline">Whether the page is shown from kept data after a failed refresh.</param>
    public static PageFacts Page(ChallengeDetail d, string? me, long now,
        IReadOnlyList<Span> myStreaks, bool protectionOn, bool offline = false,
        long? fetchedAt = null, NextUp? next = null, PublicChallenge? overview = null)
    {
        // Challenge(d) runs first so the overview patches below act on its values from Tie.
        // Missing live-stat counts become 0, and a description made only of whitespace becomes
        // null.
        var mapped = Challenge(d);
        // the overview's shared rank, taken only where its rank matches this one
        if (overview is { RankSharedWith: { } shared, YourRank: { } v } && v == mapped.Rank)
            mapped = mapped with { SharedWith = shared, SharedAtLeast = false };
        // the detail carries no faces; take the overview's
        if (mapped.FaceList.Count == 0 && overview?.Faces is { Count: > 0 })
            mapped = mapped with { Faces = overview.Faces.Select(FaceOf).ToValueList() };
        // a wrong-shape code must not read as shared
        return new(now, mapped, myStreaks, protectionOn, d.IsPublic,
            d.Description?.Trim() is { Length: > 0 } text ? text : null,
            Millis(d.CreatedAt), d.InviteCode != null
                    && ChallengeFormat.CleanCode(d.InviteCode) is { } clean && clean.Length == ChallengeCodes.Length
                ? clean : null,
            d.LiveStats is { } live ? new(live.Surviving ?? 0, live.Fallen ?? 0,
                live.Inactive ?? 0, live.Left ?? 0) : null,
            d.Participants.Where(p => p.LeftAt is null && p.GameStatus != "left").Select(p => Member(p, me)).ToValueList(),
            fetchedAt ?? now, offline, next);
    }
}
