/*
 * Builds the kip requests for follow, follower and block relationships, reads their answers, and
 * keeps the client's view of those relationships. PeopleApi turns a change or a list query into a
 * KipRequest. PeopleSocial sends it through the KipTransport, writing the computed relationship
 * into its map before the request and restoring the earlier one when the answer is missing,
 * refused or throws. PeopleList pages one list through PeopleSocial, drops or patches rows before
 * PeopleSocial.ApplyAsync returns, and restores its own snapshot on refusal. A generation counter
 * lets only the latest load write, and each successful Followers load marks newer followers and
 * records the look through the supplied callbacks.
 */
using System.Text.Json.Nodes;
using CalneTo.Core.Kip;

namespace CalneTo.Core.Community.People;

/// <summary>One page of a relationship list: the people, the exact total when sent, and the
/// cursor for the next page.</summary>
public sealed record SocialPage(IReadOnlyList<SocialPerson> People, int? Total,
                                string? NextCursor = null)
{
    /// <summary>Reads a page, found under <c>data</c> when there and at the root otherwise,
    /// depending on whether the app or the kip did the decoding.</summary>
    public static SocialPage? Read(JsonNode? json)
    {
        // Uses the data object when the root has one and reads the root itself otherwise; an
        // answer that is not a JSON object gives null.
        var o = json is JsonObject root && root["data"] is JsonObject d ? d : json as JsonObject;
        // A missing or non-array people field gives an empty list, and an empty next_cursor counts
        // as no cursor, so a last page that sends "" ends paging.
        return o is null ? null : new(
            (o["people"] as JsonArray)?.OfType<JsonObject>().Select(SocialPerson.Read).ToList()
                ?? [],
            Wire.Int(o["total"]),
            Wire.Str(o["next_cursor"]) is { Length: > 0 } c ? c : null);
    }
}

/// <summary>Maps a non-2xx status and error code to its reason.</summary>
public static class SocialRefusals
{
    /// <summary>Full mapping of a non-2xx status and optional error code.</summary>
    public static SocialRefusal From(int status, string? code) => code switch
    {
        "account_required" => SocialRefusal.SignIn,
        "social_unavailable" => SocialRefusal.Unavailable,
        "not_followable" => SocialRefusal.NotFollowable,
        "not_blockable" => SocialRefusal.NotBlockable,
        "following_limit" => SocialRefusal.FollowingLimit,
        "user_not_found" => SocialRefusal.Gone,
        "rate_limit_exceeded" or "rate_limited" or "too_many" => SocialRefusal.TooMany,

        _ => status switch
        {
            401 or 403 => SocialRefusal.SignIn,
            429 => SocialRefusal.TooMany,
            503 => SocialRefusal.Unavailable,
            404 => SocialRefusal.Gone,
            _ => SocialRefusal.Failed
        }
    };
}

/// <summary>Applying a change to a known relationship.</summary>
public static class SocialChanges
{
    /// <summary>The relationship the change resolves to, computed from what you already know.</summary>
    public static Relationship Applied(this SocialChange change, Relationship r) => change switch
    {
        SocialChange.Follow => r.Followed,
        SocialChange.Unfollow => r.Unfollowed,
        SocialChange.RemoveFollower => r.Removed,
        SocialChange.Block => r.Blocked,
        _ => r.Unblocked
    };
}

/// <summary>The community team.</summary>
public static class CommunityTeam
{
    /// <summary>The account IDs of the team.</summary>
    public static readonly IReadOnlySet<string> Ids =
        new HashSet<string>
        {
            "90268fcd-ec46-41ec-8466-43536a25f105"
        };

}

/// <summary>The people commands.</summary>
public static class PeopleApi
{
    /// <summary>A user ID as one path segment, any noise stripped.</summary>
    public static string Segment(string userId)
    {
        // Keeps only ASCII letters, digits, '-' and '_', then the first 64 of those, and treats
        // null as empty, so slashes, dots and query characters cannot reach the path; for example
        // "ab/../cd?x" becomes "abcdx".
        var clean = new string((userId ?? "").Where(c =>
            char.IsAsciiLetterOrDigit(c) || c is '-' or '_').Take(64).ToArray());
        // An ID that strips to nothing still yields a non-empty segment, so the route keeps its
        // shape instead of becoming users//profile.
        return clean.Length == 0 ? "-" : clean;
    }

    /// <summary>Whether People is on here.</summary>
    public static KipRequest Status() => new("GET", "community/social");

    /// <summary>A person, by ID.</summary>
    public static KipRequest Profile(string id) => new("GET", $"users/{Segment(id)}/profile");

    /// <summary>How one relates to you.</summary>
    public static KipRequest Relationship(string id) => new("GET", $"users/{Segment(id)}/relationship");

    /// <summary>One relationship act.</summary>
    public static KipRequest Change(SocialChange change, string id) => change switch
    {
        SocialChange.Follow => new("POST", $"users/{Segment(id)}/follow"),
        SocialChange.Unfollow => new("DELETE", $"users/{Segment(id)}/follow"),
        SocialChange.RemoveFollower => new("DELETE", $"users/me/followers/{Segment(id)}"),
        SocialChange.Block => new("POST", $"users/{Segment(id)}/block"),

        _ => new("DELETE", $"users/{Segment(id)}/block")
    };

    /// <summary>A report against one photo.</summary>
    public static KipRequest ReportPhoto(string id, PhotoReportReason reason)
    {
        // The reason goes as its wire word in a JSON body, for example {"reason":"not_person"}.
        var body = new JsonObject { ["reason"] = reason.Wire() }.ToJsonString();

        return new KipRequest("POST", $"users/{Segment(id)}/photo/report", body);
    }

    /// <summary>One of your relationship lists, with search and a page cursor.</summary>
    public static KipRequest List(SocialList list, string? query = null, string? cursor = null,
                                  int limit = 50)
    {
        // limit is always sent, and query and cursor only when given; Followers with query "a b"
        // and no cursor becomes users/me/followers?limit=50&q=a%20b.
        var parts = new List<string> { $"limit={limit}" };

        // An empty query is left out, while an empty cursor is still sent, because only null is
        // skipped there.
        if (!string.IsNullOrEmpty(query))
            parts.Add("q=" + Uri.EscapeDataString(query));

        if (cursor is not null)
            parts.Add("cursor=" + Uri.EscapeDataString(cursor));

        // The list's enum name, lower-cased, is the path segment, so renaming a SocialList member
        // changes the route.
        return new KipRequest("GET",
            $"users/me/{list.ToString().ToLowerInvariant()}?{string.Join('&', parts)}");
    }

    /// <summary>The relationship the kip answered with.</summary>
    public static Relationship? RelationshipOf(JsonNode? json) =>
        global::CalneTo.Core.Community.People.Relationship.Read(
            json is JsonObject o && o["data"] is JsonObject d ? d["relationship"] : null);

    /// <summary>Whether the server saw the switch.</summary>
    public static bool Enabled(JsonNode? json) =>
        json is JsonObject o && Wire.Bool(o["enabled"]);
}

/// <summary>Why a photo is being reported.</summary>
public static class PhotoReportReasons
{
    /// <summary>The server's word.</summary>
    public static string Wire(this PhotoReportReason r) => r switch
    {
        PhotoReportReason.Sexual => "sexual",
        PhotoReportReason.NotPerson => "not_person",
        PhotoReportReason.Hateful => "hateful",

        _ => "other"
    };
}

/// <summary>The signed-in account as People sees it, to judge what counts as you.</summary>
public readonly record struct PeopleViewer(string Id, bool Member)
{
}

/// <summary>People itself, and the commands that change it optimistically: state first,
/// repair second. The only writer of the relationships, so two screens cannot drift apart,
/// and what the other one last knew is read before every command.</summary>
public sealed class PeopleSocial(KipTransport send, Func<PeopleViewer> viewer)
{
    /// <summary>How the kip is spoken to.</summary>
    public KipTransport Send { get; } = send;

    /// <summary>Who you are, read live.</summary>
    public PeopleViewer Viewer => viewer();

    /// <summary>null until the first answer, true when the server enabled People.</summary>
    public bool? Enabled { get; private set; }
    /// <summary>
    /// Keyed by the ID exactly as passed to Note and ApplyAsync, not by the sanitized path segment.
    /// </summary>
    private readonly Dictionary<string, Relationship> _relations = [];
    /// <summary>
    /// IDs with a change in flight; ApplyAsync turns down a second change for the same ID until the
    /// first has settled.
    /// </summary>
    private readonly HashSet<string> _busy = [];

    /// <summary>The relationship per person, used to apply a change optimistically.</summary>
    public IReadOnlyDictionary<string, Relationship> Relations => _relations;

    /// <summary>The people with a change still in the air.</summary>
    public IReadOnlySet<string> Busy => _busy;

    /// <summary>Anything at all changed.</summary>
    public event Action? Changed;

    /// <summary>Asks the kip whether People is on. One request, kept to itself when it fails:
    /// the switch is the server's word, so a dead kip changes nothing.</summary>
    public async Task RefreshStatusAsync()
    {
        // Only network failure and cancellation are caught here; any other exception propagates
        // and skips the Changed event.
        try
        {
            var a = await Send(PeopleApi.Status());

            // A null answer returns at once, leaving Enabled as it was and raising no Changed.
            if (a is null) return;
            else if (a.Ok)
            {
                // Enabled ends up false unless the body is an object whose enabled field Wire.Bool
                // reads as true.
                Enabled = PeopleApi.Enabled(a.Json);
            }
            else if (a.Status == 404)
            {
                // A 404 is read as People being off; any other refusal, such as a 500, keeps the
                // last known value.
                Enabled = false;
            }
        }
        catch (HttpRequestException) { }
        catch (TaskCanceledException) { }

        // Raised after success, after a refusal and after a caught failure alike, so listeners
        // re-read Enabled even when it did not change.
        Changed?.Invoke();
    }

    /// <summary>Receives what the Profiles hub knew about someone, before any request comes back.</summary>
    public void Note(string id, Relationship r)
    {
        // Overwrites whatever was known, so it becomes the snapshot the next ApplyAsync restores
        // on failure; if a change for this ID is in flight, its completion overwrites this value
        // with its own result or snapshot.
        _relations[id] = r;

        Changed?.Invoke();
    }

    /// <summary>Applies a change, sends it, then takes the server's answer for the
    /// relationship when it returns one: follow or block are brand new to a view, and the
    /// caller list is paged, so nothing already in memory knows what they became. Everything
    /// else still resolves from the last known relationship.</summary>
    public async Task<SocialRefusal?> ApplyAsync(SocialChange change, string id)
    {
        // A change for someone already busy is dropped and returns null, the same value a success
        // returns.
        if (_busy.Contains(id)) return null;

        // Unknown people start from Relationship.None, and this snapshot is what a refused or
        // failed send restores.
        var before = _relations.GetValueOrDefault(id) ?? Relationship.None;
        _busy.Add(id);
        // The computed state is shown before the request goes out, and Changed fires with the ID
        // already in Busy.
        _relations[id] = change.Applied(before);
        Changed?.Invoke();

        Relationship? after = null;
        SocialRefusal? refused;

        try
        {
            var answer = await Send(PeopleApi.Change(change, id));

            if (answer is null)
            {
                // A null answer from the transport is counted as being offline.
                refused = SocialRefusal.Offline;
            }
            else if (!answer.Ok)
            {
                // The error code takes precedence over the status: 403 with following_limit gives
                // FollowingLimit, while 403 with no code gives SignIn.
                refused = SocialRefusals.From(answer.Status, Error(answer));
            }
            else
            {
                refused = null;
                // The server's relationship wins; an OK answer without data.relationship falls
                // back to the same state already shown.
                after = PeopleApi.RelationshipOf(answer.Json) ?? change.Applied(before);
            }
        }
        catch (HttpRequestException)
        {
            refused = SocialRefusal.Offline;
        }
        catch (TaskCanceledException)
        {
            refused = SocialRefusal.Offline;
        }

        // The ID leaves Busy before Changed fires, so listeners see it settled together with its
        // final relationship.
        _busy.Remove(id);
        // After a refusal or failure, after stays null and the pre-change snapshot returns,
        // undoing the state shown at the start.
        _relations[id] = after ?? before;
        Changed?.Invoke();

        return refused;
    }

    /// <summary>One page of a relationship list, searched when asked.</summary>
    public async Task<(SocialPage? Page, SocialRefusal? Refusal)> ListAsync(SocialList list,
                                                                           string? query, string? cursor)
    {
        try
        {
            var answer = await Send(PeopleApi.List(list, query, cursor));

            // Unlike ApplyAsync, a null answer here is reported as SignIn.
            if (answer is null) return (null, SocialRefusal.SignIn);

            if (!answer.Ok) return (null, SocialRefusals.From(answer.Status, Error(answer)));

            // An OK answer whose body is not a JSON object yields Failed rather than an empty
            // page.
            var page = SocialPage.Read(answer.Json);

            return page is null ? (null, SocialRefusal.Failed) : (page, null);
        }
        catch (HttpRequestException)
        {
            return (null, SocialRefusal.Offline);
        }
        catch (TaskCanceledException)
        {
            return (null, SocialRefusal.Offline);
        }
    }

    /// <summary>The error code of a non-2xx answer, if it carries one.</summary>
    internal static string? Error(KipAnswer answer) =>
        answer.Json is JsonObject o ? Wire.Str(o["error"]) : null;
}

/// <summary>Which followers arrived since the viewer last looked at the list.</summary>
public static class FollowersSeen
{
    /// <summary>A follower is new when they followed after the last look, and only when
    /// someone has looked at all: the first look catches up quietly rather than marking every
    /// bond to this day new.</summary>
    public static bool IsNew(SocialPerson person, long seenMs) =>
        seenMs > 0 && person.SinceMs is { } since && since > seenMs;

}

/// <summary>One relationship list: paging, search, and removals that fix the view before the
/// server answers and repair it when it refuses.</summary>
public sealed class PeopleList(SocialList kind, PeopleSocial social,
                              Func<long>? readSeen = null,
                              Action<long>? writeSeen = null,
                              Func<long>? nowMs = null)
{
    /// <summary>What the view is doing about its list.</summary>
    public enum Phase
    {
        /// <summary>Nothing has been asked yet.</summary>
        Loading,
        /// <summary>Showing its rows.</summary>
        Ready,
        /// <summary>The last ask failed and nothing is on screen.</summary>
        Failed
    }

    /// <summary>Whose list this is.</summary>
    public SocialList Kind { get; } = kind;

    /// <summary>How the view is doing.</summary>
    public Phase State { get; private set; } = Phase.Loading;

    /// <summary>The rows now loaded.</summary>
    public IReadOnlyList<SocialPerson> People { get; private set; } = [];

    /// <summary>The server's exact total, when it sent one.</summary>
    public int? Total { get; private set; }

    /// <summary>Whether a further page is being fetched.</summary>
    public bool LoadingMore { get; private set; }

    /// <summary>The search now asked, empty for no search.</summary>
    public string Query { get; private set; } = "";

    /// <summary>The followers who arrived since the viewer last looked, for "New" badges.</summary>
    public IReadOnlySet<string> NewIds { get; private set; } = new HashSet<string>();
    /// <summary>
    /// Incremented by each LoadAsync; a load or MoreAsync that finds it changed after its await
    /// discards its page.
    /// </summary>
    private int _generation;

    /// <summary>
    /// Cursor for the next page, null before any page arrives and after the last page.
    /// </summary>
    private string? _next;

    /// <summary>Whether there is a further page to ask for.</summary>
    public bool HasMore => _next is not null;

    /// <summary>A phase, a page, or a mark changed.</summary>
    public event Action? Changed;

    /// <summary>A fresh query replaces a slow one: only the latest asker may write, so a page
    /// of results for "a" can never land after the search for "alice".</summary>
    public async Task LoadAsync(string query = "")
    {
        // Claims the new generation before awaiting, so any LoadAsync or MoreAsync still in the
        // air becomes stale.
        var gen = ++_generation;
        Query = query;

        // Rows already shown stay up while a new query loads, so the list does not blank between
        // searches.
        if (People.Count == 0) State = Phase.Loading;

        Changed?.Invoke();

        // The refusal is thrown away; the view only tells a page from no page.
        var (page, _) = await social
            .ListAsync(Kind, query.Length == 0 ? null : query, null);

        if (gen != _generation) return;

        if (page is not null)
        {
            // A fresh load replaces the rows rather than appending, and paging restarts from this
            // page's cursor.
            People = page.People;

            // Only an unsearched load updates Total, and a page without a total keeps the previous
            // one, so a search's match count never shows as the list's total.
            if (query.Length == 0) Total = page.Total ?? Total;

            _next = page.NextCursor;
            State = Phase.Ready;

            MarkNew();
        }
        else if (People.Count == 0 || query.Length > 0)
        {
            // A failed unsearched refresh keeps the old rows in Ready; a failed search always
            // shows Failed, since the rows on screen answer a different query.
            State = Phase.Failed;
        }

        Changed?.Invoke();
    }

    /// <summary>Marks the followers who arrived since the last look, then records this look.</summary>
    private void MarkNew()
    {
        // Only the Followers list tracks new arrivals, and only when a reader of the last look was
        // supplied.
        if (Kind != SocialList.Followers || readSeen is null) return;

        var seen = readSeen();

        // Compares against the previous look before it is overwritten: with seen 1000, a follower
        // whose SinceMs is 1500 is marked and one at 900 is not, and seen 0 marks nobody.
        NewIds = People.Where(p => FollowersSeen.IsNew(p, seen))
                       .Select(p => p.UserId)
                       .ToHashSet();

        // Records the look on every successful load, searches included, using the system clock
        // when no nowMs was given; rows added later by MoreAsync are never marked.
        writeSeen?.Invoke(nowMs?.Invoke() ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    /// <summary>Loads the next page, joined to what is already shown. A search
    /// answers the same cursor contract: the server sends one only while more matches exist.</summary>
    public async Task MoreAsync()
    {
        // Does nothing without a cursor, while another page is loading, or before the first page
        // has come in, including after Failed.
        if (_next is not { } cursor || LoadingMore || State != Phase.Ready) return;

        LoadingMore = true;
        
        Changed?.Invoke();

        // Remembers the generation, so a LoadAsync started during the fetch makes this page stale.
        var gen = _generation;

        var (page, _) = await social
            .ListAsync(Kind, Query.Length == 0 ? null : Query, cursor);

        // Cleared whether or not the page is kept, so a stale or failed fetch does not block the
        // next call.
        LoadingMore = false;

        // A failed fetch keeps the old cursor, so calling again asks for the same page; Total is
        // never touched by paging.
        if (gen == _generation && page is not null)
        {
            // People already shown are skipped, so a row that shifted across a page boundary is
            // not listed twice.
            var have = People.Select(p => p.UserId).ToHashSet();

            People = [.. People, .. page.People.Where(p => !have.Contains(p.UserId))];

            _next = page.NextCursor;
            
        }

        Changed?.Invoke();
    }

    /// <summary>Applies a removal to the visible list and the exact total locally, then
    /// repairs the view when the server refuses.</summary>
    public async Task<SocialRefusal?> ApplyAsync(SocialChange change, SocialPerson person)
    {
        // Snapshots rows and total together; Edit assigns new lists instead of changing the old
        // one, so this tuple still holds the earlier rows.
        var before = (People, Total);

        Edit(change, person);

        Changed?.Invoke();

        // PeopleSocial restores its own relationship map on refusal, and this list restores only
        // its rows; when the ID is already busy the call returns null and the local edit stays.
        var refusal = await social.ApplyAsync(change, person.UserId);

        // A refusal restores the snapshot whole, so a page that LoadAsync or MoreAsync stored
        // during the await is replaced by the earlier rows too.
        if (refusal is { } gone)
        {
            (People, Total) = before;

            Changed?.Invoke();
        }

        return refusal;
    }

    /// <summary>For each of your lists, removing someone means the edge is gone — for
    /// Blocked, unblocking means the same thing, and blocking drops them from Followers and
    /// Following. The search stays applied; the exact total drops with it.</summary>
    private void Edit(SocialChange change, SocialPerson person)
    {
        // Cases are tried in order, so a removal that applies to this list wins over the row
        // patches below; Unfollow on Following drops the row, while Unfollow on Followers reaches
        // the Unfollow patch. Block on Blocked and Unblock elsewhere change nothing.
        switch (change)
        {
            case SocialChange.Unfollow when Kind == SocialList.Following:
                People = [.. People.Where(p => p.UserId != person.UserId)];
                // The total counts down but never below zero, and an unknown total stays unknown:
                // 1 becomes 0 and 0 stays 0.
                Total = Total is { } following ? Math.Max(following - 1, 0) : null;
                break;

            case SocialChange.RemoveFollower when Kind == SocialList.Followers:
                People = [.. People.Where(p => p.UserId != person.UserId)];
                Total = Total is { } followers ? Math.Max(followers - 1, 0) : null;
                break;

            // Unblock on Blocked and Block on Followers or Following share one removal, since in
            // each case the person leaves this list.
            case SocialChange.Unblock when Kind == SocialList.Blocked:
            case SocialChange.Block when Kind is SocialList.Followers or SocialList.Following:
                People = [.. People.Where(p => p.UserId != person.UserId)];
                Total = Total is { } blocked ? Math.Max(blocked - 1, 0) : null;
                break;

            // Following someone makes you friends only when they already follow you.
            case SocialChange.Follow:
                Patch(person, p => p with { YouFollow = true, Friends = p.FollowsYou });

                break;
            case SocialChange.Unfollow:
                Patch(person, p => p with { YouFollow = false, Friends = false });

                break;
            // Reached only when RemoveFollower is applied outside the Followers list, where the
            // row stays but loses its follower and friend marks.
            case SocialChange.RemoveFollower:
                Patch(person, p => p with { FollowsYou = false, Friends = false });

                break;
        }
    }

    /// <summary>Edits one row in place for the lists where it stays, so the change shows.</summary>
    private void Patch(SocialPerson person, Func<SocialPerson, SocialPerson> edit) =>
        People = [.. People.Select(p => p.UserId == person.UserId ? edit(p) : p)];
}
