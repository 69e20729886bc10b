/*
 * Turns a profile response into typed records and keeps one person's screen state. LoadAsync
 * publishes a loading placeholder, then fetches the profile while the shared PeopleSocial status
 * refreshes if it is still unknown. Results go through Set, which drops anything from an older
 * generation, and end as ready, unavailable or gone facts. A relationship found in the profile is
 * also noted on the shared PeopleSocial, so Relation can prefer that shared copy later.
 * RetryRelationAsync fetches the relationship on its own, and ReportAsync sends a photo report
 * while the Reporting flag is raised; every change raises Changed.
 */
using CalneTo.Core.Community;
using CalneTo.Core.Kip;
using System.Text.Json.Nodes;

namespace CalneTo.Core.Community.People;

public sealed record PublicProfile(string UserId, string Name, string? ShownPhoto = null,
    string? CreatedAt = null, PublicStreaks? Streaks = null, PublicLook? Look = null,
    Relationship? Relationship = null)
{
    /// <summary>
    /// Needs a top-level object whose "data" member is an object; anything else yields null. A
    /// missing user_id or name becomes an empty string, while the other fields stay null when
    /// absent.
    /// </summary>
    public static PublicProfile? Read(JsonNode? json)
    {
        if (json is not JsonObject o || o["data"] is not JsonObject data)
        {
            return null;
        }
        return new PublicProfile(Wire.Str(data["user_id"]) ?? "", Wire.Str(data["name"]) ?? "",
            Wire.Str(data["shown_photo"]), Wire.Str(data["created_at"]),
            PublicStreaks.Read(data["streaks"]), PublicLook.Read(data["kip_look"]),
            CalneTo.Core.Community.People.Relationship.Read(data["relationship"]));
    }
}

public sealed record PublicStreaks(PublicStreakRow? Active, PublicStreakRow? Longest, int? Total)
{
    /// <summary>
    /// A streaks value that is missing or not an object gives null rather than an empty record.
    /// </summary>
    public static PublicStreaks? Read(JsonNode? n) => n is not JsonObject o ? null :
        new PublicStreaks(PublicStreakRow.Read(o["active_streak"]),
            PublicStreakRow.Read(o["longest_streak"]), Wire.Int(o["total_streaks"]));
}

// One person reader: Profile, button state and report availability
// come from ONE card, and a late answer must never overwrite the person the
// user has since opened — the same generation discipline the card itself
// uses, applied one level up.
public sealed class PersonStore(string userId, PeopleSocial social, Func<long>? nowMs = null)
{
    /// <summary>
    /// The clock defaults to the current UTC time in Unix milliseconds; passing nowMs fixes the
    /// time handed to PersonLogic.Person.
    /// </summary>
    private readonly Func<long> _now = nowMs ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    public string UserId { get; } = userId;
    public PeopleSocial Social { get; } = social;
    public PersonFacts? Facts { get; private set; }
    public bool Reporting { get; private set; }
    public event Action? Changed;

    /// <summary>
    /// Raised by each LoadAsync; only the call whose captured value still matches may publish
    /// facts.
    /// </summary>
    private int _generation;

    /// <summary>
    /// Needs facts for someone other than the viewer who is not gone, and Enabled exactly true, so
    /// an unknown null status counts as off; community team ids are always excluded.
    /// </summary>
    public bool Follows =>
        Facts is { IsYou: false, Gone: false } && Social.Enabled == true
            && CommunityTeam.Ids.Contains(Facts.Id) is false;

    /// <summary>
    /// Once the relation is Ready, a copy later noted on the shared PeopleSocial wins over the one
    /// captured at load time. Before facts exist the pair is Loading with no value.
    /// </summary>
    public (Known State, Relationship? R) Relation =>
        Facts is { } f
            ? f.RelationState == Known.Ready && Social.Relations.TryGetValue(f.Id, out var r)
                ? (Known.Ready, r)
                : (f.RelationState, f.Relation)
            : (Known.Loading, null);

    public async Task LoadAsync()
    {
        var gen = ++_generation;
        var viewer = Social.Viewer;
        var isYou = viewer.Id == UserId;
        Set(gen, new PersonFacts(UserId, isYou, !viewer.Member, Known.Loading, null, Known.Loading, null, false));
        // The status refresh runs alongside the profile request and is awaited afterwards, so
        // Enabled is settled before signed is worked out.
        var status = Social.Enabled is null ? Social.RefreshStatusAsync() : Task.CompletedTask;
        PublicProfile? profile = null;
        var gone = false;
        try
        {
            var answer = await Social.Send(PeopleApi.Profile(UserId));
            if (answer is not null)
            {
                if (answer.Ok)
                {
                    profile = PublicProfile.Read(answer.Json);
                }
                else
                {
                    // Only a 404 marks the person gone. Other failures, a null answer and
                    // swallowed transport errors all leave profile null, which becomes
                    // Unavailable.
                    gone = answer.Status == 404;
                }
            }
        }
        catch (HttpRequestException)
        {
        }
        catch (TaskCanceledException)
        {
        }
        await status;
        // A newer LoadAsync has started, for example after the user opened another person, so this
        // answer is dropped before anything is written.
        if (gen != _generation)
        {
            return;
        }
        var now = _now();
        if (gone)
        {
            Set(gen, new PersonFacts(UserId, isYou, !viewer.Member, Known.Unavailable, null,
                Known.Unavailable, null, true));
            return;
        }
        // The relationship is shown only to a member viewing someone else with the feature
        // enabled; in every other case it is withheld and stays Unavailable.
        var signed = viewer.Member && !isYou && Social.Enabled == true;
        var seenState = profile?.Relationship;
        if (signed && seenState is not null)
        {
            Social.Note(UserId, seenState);
        }
        // A signed-out or unavailable decision stays unavailable, never
        // "absent" — absence is only a decision once `enabled` is true.
        Set(gen, new PersonFacts(UserId, isYou, !viewer.Member,
            profile is null ? Known.Unavailable : Known.Ready,
            profile is null ? null : PersonLogic.Person(profile, now),
            signed && seenState is not null ? Known.Ready : Known.Unavailable,
            signed ? seenState : null, false));
    }

    /// <summary>
    /// Does nothing before the first facts exist. Failures are swallowed and leave the current
    /// facts unchanged, and a success is also noted on the shared PeopleSocial.
    /// </summary>
    public async Task RetryRelationAsync()
    {
        if (Facts is not { } facts)
        {
            return;
        }
        try
        {
            var answer = await Social.Send(PeopleApi.Relationship(facts.Id));
            if (answer is { Ok: true } && PeopleApi.RelationshipOf(answer.Json) is { } r)
            {
                Social.Note(facts.Id, r);
                Facts = facts with { RelationState = Known.Ready, Relation = r };
                Changed?.Invoke();
            }
        }
        catch (HttpRequestException)
        {
        }
        catch (TaskCanceledException)
        {
        }
    }

    /// <summary>
    /// Reporting stays true for the whole request and Changed fires on both edges. The result is
    /// true only for an Ok answer; a null answer or a transport error gives false.
    /// </summary>
    public async Task<bool> ReportAsync(PhotoReportReason reason)
    {
        Reporting = true;
        Changed?.Invoke();
        bool ok;
        try
        {
            var answer = await Social.Send(PeopleApi.ReportPhoto(UserId, reason));
            ok = answer is { Ok: true };
        }
        catch (HttpRequestException)
        {
            ok = false;
        }
        catch (TaskCanceledException)
        {
            ok = false;
        }
        Reporting = false;
        Changed?.Invoke();
        return ok;
    }

    /// <summary>
    /// Every write is checked against the current generation and then merged with the previous
    /// facts by PersonLogic.Merge rather than replacing them outright.
    /// </summary>
    private void Set(int gen, PersonFacts next)
    {
        if (gen != _generation)
        {
            return;
        }
        Facts = PersonLogic.Merge(Facts, next);
        Changed?.Invoke();
    }
}
