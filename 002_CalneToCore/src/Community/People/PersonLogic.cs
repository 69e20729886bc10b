/*
 * Converts a fetched public profile into a displayable Person: active and longest quit days come
 * from its streak rows, a single accessory number from its look, and a photo only when the address
 * is usable. Merge folds a newer fetch for the same id into an older one, so ready data is not
 * lost to a later incomplete fetch. The remaining helpers turn a Relationship into a follow-button
 * state and menu rows, and build share and joined-since text.
 */
using CalneTo.Core.Languages;
using CalneTo.Core.Streak;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Nodes;

namespace CalneTo.Core.Community.People;

public static class PersonLogic
{
    public static Person Person(PublicProfile p, long nowMs)
    {
        PersonStreak? quit = null;
        if (p.Streaks is { } s)
        {
            // Active days count only while the streak is judged running at nowMs. Otherwise the
            // person shows no active run.
            int? active = s.Active is { } a && Running(a, nowMs) ? Days(a, nowMs) : null;
            int longest = s.Longest is { } l ? Days(l, nowMs) ?? 0 : 0;
            // Longest is raised to at least the active count, so a running streak that has passed
            // the stored longest still reads as the best. A missing longest row counts as 0.
            quit = new(active, Math.Max(longest, active ?? 0));
        }
        return new(
            Name: p.Name,
            SinceMs: WireTime.Ms(p.CreatedAt),
            Streak: quit,
            Wear: Wear(p.Look),
            Photo: Photo(p.ShownPhoto));
    }

    static bool Running(PublicStreakRow row, long now) =>
        StreakMath.OthersRunning(row.IsActive, row.EndMs, row.UpdatedMs, row.IsRunning, now);

    static int? Days(PublicStreakRow row, long now)
    {
        if (StreakMath.OthersSpan(row.StartMs, row.UpdatedMs, row.EndMs, row.IsActive, row.IsRunning, now)
            is not { } span) return null;
        return StreakMath.Days(span.Stop - span.Start);
    }

    public static string? Photo(string? text)
    {
        string trimmed = text?.Trim() ?? "";
        // Null or blank input becomes an empty string, which fails the absolute-URI check and
        // returns null. Only http, https and data schemes pass, compared without case.
        return Uri.TryCreate(trimmed, UriKind.Absolute, out Uri? address)
            && address.Scheme.ToLowerInvariant() is "https" or "http" or "data"
            ? trimmed
            : null;
    }

    public static int Wear(PublicLook? look)
    {
        if (look == null) return 0;
        (string, int)[] slots = [("partyhat", 3), ("shades", 1), ("bowtie", 2), ("scarf", 4)];
        // The first slot in this order that appears in the worn list wins, so a look with both
        // shades and a bowtie yields 1. No match gives 0.
        foreach ((string, int) slot in slots)
            if (look.Wear.Contains(slot.Item1)) return slot.Item2;
        return 0;
    }

    public static PersonFacts Merge(PersonFacts? old, PersonFacts next)
    {
        if (old == null || old.Id != next.Id) return next;
        PersonFacts merged = next;
        // A gone person clears any person data, even when an older ready copy exists.
        if (next.Gone) return merged with { PersonState = Known.Unavailable, Person = null };
        // A ready person is kept over a newer one that is not ready. The relation is kept only
        // when the new one is Unavailable, so any other relation state still replaces it.
        if (next.PersonState != Known.Ready && old.PersonState == Known.Ready)
            merged = merged with { PersonState = Known.Ready, Person = old.Person };
        if (next.RelationState == Known.Unavailable && old.RelationState == Known.Ready)
            merged = merged with { RelationState = Known.Ready, Relation = old.Relation };
        return merged;
    }

    public static string Link(string id) => $"https://quitapp.example/profile/{PeopleApi.Segment(id)}";

    public static string ShareText(string name, string id) =>
        name.Trim() is { Length: > 0 } shown
            ? Lang.F("Check out {0}’s profile on CalneTo!\n{1}", shown, Link(id))
            : Lang.F("Check out my profile on CalneTo!\n{0}", Link(id));

    public static string Since(long ms, TimeZoneInfo zone) =>
        Lang.F("On CalneTo since {0}",
            TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(ms), zone)
                .ToString("MMM yyyy", Lang.Current == "en"
                    ? System.Globalization.CultureInfo.InvariantCulture
                    : System.Globalization.CultureInfo.CurrentCulture));

    public static FollowState State(Relationship r) =>
        r.Friends ? FollowState.Friends
            : r.YouFollow ? FollowState.Following
            : r.FollowsYou ? FollowState.FollowBack
            : FollowState.Follow;

    public static IReadOnlyList<PersonAsk> MenuRows(bool follows, bool guest, Relationship? r)
    {
        if (!follows || guest || r == null) return [];
        if (r.YouBlocked) return [PersonAsk.Unblock];
        List<PersonAsk> rows = [];
        // Blocked people return before this step. Block is always added last, so a friend who also
        // follows you gives UnfollowFriends, Remove, Block.
        if (r.YouFollow) rows.Add(r.Friends ? PersonAsk.UnfollowFriends : PersonAsk.Unfollow);
        if (r.FollowsYou) rows.Add(PersonAsk.Remove);
        rows.Add(PersonAsk.Block);
        return rows;
    }
}
