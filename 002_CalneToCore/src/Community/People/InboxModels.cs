/*
 * Turns server notification JSON into inbox records and decides what each one shows and where a
 * tap goes. InboxPage.Read maps each row through InboxItem.Read and drops rows that yield null.
 * InboxItem derives the actor, title, body, glyph and accent from its metadata, and builds the tap
 * target from the route with a fallback to type and context. InboxApi builds the list, count,
 * mark-read and delete requests; its Contract parameter asks the server for the actor fields that
 * About reads.
 */
namespace CalneTo.Core.Community.People;

using System;
using System.Collections.Generic;
using System.Linq;
using CalneTo.Core.Languages;
using Json = System.Text.Json.Nodes;

/// <summary>
/// Title, Body, Type and CreatedAt are never null when built by Read, while the reference, route,
/// icon and accent fields stay null when the payload lacks them.
/// </summary>
public sealed record InboxItem(
    string Id,
    string Type,
    string Title,
    string Body,
    string CreatedAt,
    bool IsRead,
    string ReferenceType,
    string ReferenceId,
    string RouteScreen,
    IReadOnlyDictionary<string, string> RouteParams,
    string Icon,
    string Accent,
    IReadOnlyDictionary<string, string> Metadata)
{
    /// <summary>
    /// ReferenceType is always null here, and missing dictionaries become empty ones, so About and
    /// Landing can read them without null checks.
    /// </summary>
    public static InboxItem Make(string id, string type, string title, string body = "", string createdAt = "",
        bool isRead = false, string? referenceId = null, string? routeScreen = null,
        IReadOnlyDictionary<string, string>? routeParams = null, string? icon = null, string? accent = null,
        IReadOnlyDictionary<string, string>? metadata = null)
        => new(id, type, title, body, createdAt, isRead, null, referenceId, routeScreen,
            routeParams ?? new Dictionary<string, string>(), icon, accent,
            metadata ?? new Dictionary<string, string>());

    public static InboxItem? Read(Json.JsonNode n)
    {
        if (n is not Json.JsonObject o) return null;
        var id = Kip.Wire.Str(o["notification_id"]);
        // A row without a non-empty notification_id is rejected, because that id is what the
        // mark-read and delete requests address.
        if (id == null || id.Length == 0) return null;
        var route = o["route"] as Json.JsonObject;
        return new InboxItem(Id: id,
            Type: Kip.Wire.Str(o["notification_type"]) ?? "",
            Title: Kip.Wire.Str(o["title"]) ?? "",
            Body: Kip.Wire.Str(o["message"]) ?? "",
            CreatedAt: Kip.Wire.Str(o["created_at"]) ?? "",
            IsRead: Kip.Wire.Bool(o["is_read"]),
            ReferenceType: Kip.Wire.Str(o["reference_type"]),
            ReferenceId: Kip.Wire.Str(o["reference_id"]),
            RouteScreen: route == null ? null : Kip.Wire.Str(route["screen"]),
            RouteParams: Loose(route?["params"]),
            Icon: Kip.Wire.Str(o["icon"]),
            Accent: Kip.Wire.Str(o["accent"]),
            Metadata: Loose(o["metadata"]));
    }

    /// <summary>
    /// Flattens only the scalar members of an object into strings; nested objects, arrays and JSON
    /// nulls are skipped, and a non-object yields an empty map.
    /// </summary>
    static Dictionary<string, string> Loose(Json.JsonNode? n)
    {
        var d = new Dictionary<string, string>();
        if (n is not Json.JsonObject o) return d;
        foreach (var (k, v) in o)
        {
            if (v is not Json.JsonValue val) continue;
            // The order of these tests sets the text: {"n": 3, "ok": true, "r": 2.5} becomes "3",
            // "true" and "2.5", all in invariant culture. The lowercase "true" is what the
            // followed_back checks below compare against.
            if (val.TryGetValue<string>(out var s)) d[k] = s;
            else if (val.TryGetValue<bool>(out var b)) d[k] = b ? "true" : "false";
            else if (val.TryGetValue<long>(out var i))
                d[k] = i.ToString(System.Globalization.CultureInfo.InvariantCulture);
            else if (val.TryGetValue<double>(out var f)) d[k] = f.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        return d;
    }

    public long? CreatedMs => Streak.WireTime.Ms(CreatedAt);

    /// <summary>Who the notification is about, scanning the established roles
    /// in the order they outrank each other. Without a named identity it falls through to
    /// <see cref="Title"/>, which already reads as a sentence.</summary>
    public (string Id, string Name, string Photo)? About
    {
        get
        {
            // Fixed roles are tried first, so when metadata names both a sender and a follower,
            // the sender wins.
            foreach (var role in new[] { "sender", "follower", "replier", "reactor", "viewer", "partner", "user" })
                if (Actor(role) is { } a) return a;
            // Otherwise any other role the metadata names, in key order.
            foreach (var key in Metadata.Keys.Order(StringComparer.Ordinal))
                if (key.EndsWith("_name", StringComparison.Ordinal)
                    && Actor(key[..^"_name".Length]) is { } a)
                    return a;
            return null;
        }
    }

    (string Id, string Name, string Photo)? Actor(string role)
    {
        // A role counts only when both its name and its id are non-empty. The photo is optional
        // and becomes null when it is absent or empty.
        if (!Metadata.TryGetValue(role + "_name", out var name) || name.Length == 0)
            return null;
        if (!Metadata.TryGetValue(role + "_id", out var id) || id.Length == 0) return null;
        return (id, name, Metadata.TryGetValue(role + "_photo", out var p) && p.Length > 0 ? p : null);
    }

    /// <summary>Where tapping it takes. The server's own route is authoritative:
    /// it already knows a streak is ended rather than started, and names any ward it refers
    /// to. Only when there is no usable route do we recompose one from the notification's
    /// context, so an insight "see more" still opens the streak and a control notification
    /// whose references were never captured still names its ward.</summary>
    public InboxLanding Landing
    {
        get
        {
            if (RouteScreen is { } screen)
            {
                var direct = InboxLanding.FromScreen(screen, RouteParams, About?.Name);
                // A route that FromScreen cannot turn into a real destination is treated like no
                // route at all, so the type-based fallback still runs.
                if (direct is not null && direct.Kind != LandingKind.None) return direct;
            }

            // The metadata is copied so the added key never changes the record's own map. A
            // ReferenceId overrides any reference_id already in the metadata.
            var withContext = new Dictionary<string, string>(Metadata);
            if (ReferenceId is { } reference) withContext["reference_id"] = reference;
            return InboxLanding.FromType(Type, withContext);
        }
    }

    /// <summary>The exact title the inbox shows.</summary>
    ///
    /// <remarks>The people types compose their own sentence from the actor; the title is
    /// left as the server stored it whenever we have nothing better.</remarks>
    public string ShownTitle => About is not { Name: var name }
            ? Title
            : Type switch
            {
                "community_mention" => Lang.F("{0} mentioned you", name),
                "new_follower" => Metadata.GetValueOrDefault("followed_back") == "true"
                    ? Lang.F("{0} followed you back", name)
                    : Lang.F("{0} started following you", name),
                "message_reply" => Lang.F("{0} replied to your message", name),
                "challenge_join" => Lang.F("{0} joined your challenge", name),
                "profile_view" => Lang.F("{0} viewed your profile", name),
                _ => Title,
            };

    /// <summary>The body is the one people types already wrote, which used only to describe the
    /// kind ("Someone mentioned or followed you") and could never name them.</summary>
    ///
    /// <remarks>For a person it is replaced with what the notification is actually for.</remarks>
    public string? ShownBody => Type switch
    {
        "community_mention" when About is not null => Lang.T("Tap to see it in the community."),
        "new_follower" when About is not null => Metadata.GetValueOrDefault("followed_back") == "true"
            ? Lang.T("You’re friends now, so you can mention each other.")
            : Lang.T("Tap to see their profile."),
        _ => Body.Length == 0 ? null : Body,
    };

    /// <summary>The server names a kind of glyph rather than sending one, but none of those
    /// names is a thing phones draw, so the app keeps the mapping. An explicit
    /// <see cref="Icon"/> on the record still wins.</summary>
    public string? Glyph => Icon ?? Type switch
    {
        "community_mention" or "message_reply" => "reply",
        "new_follower" => "person_add",
        "reaction" => "heart",
        "profile_view" => "eye",
        "accountability_partner_added" => "handshake",
        "ward_streak_ended" or "ward_streak_started" => "flame",
        "emergency_unlock_issued" or "emergency_unlock_used" => "lock",
        "ward_kip_removed" => "shield",
        _ => null,
    };

    /// <summary>
    /// A server accent wins. Otherwise any type starting with "community", and also new_follower,
    /// falls into the community accent.
    /// </summary>
    public string? ShownAccent => Accent
        ?? (Type.StartsWith("community", StringComparison.Ordinal) || Type == "new_follower"
            ? "community" : null);
}

/// <summary>
/// Total and Unread are null when the server leaves them out, which is distinct from a count of
/// zero.
/// </summary>
public sealed record InboxPage(IReadOnlyList<InboxItem> Items, int? Total, bool HasMore, int? Unread)
{
    public static InboxPage? Read(Json.JsonNode json)
    {
        if (json is not Json.JsonObject o) return null;
        var rows = o["notifications"] as Json.JsonArray;
        var pg = o["pagination"] as Json.JsonObject;
        // A missing notifications array gives an empty page rather than a failure, and malformed
        // rows are filtered out one by one so the rest of the page still shows.
        return new InboxPage(rows == null ? [] : rows.Select(InboxItem.Read).OfType<InboxItem>().ToList(),
            Kip.Wire.Int(pg?["total"]), Kip.Wire.Bool(pg?["has_more"]), Kip.Wire.Int(o["unread_count"]));
    }
}

/// <summary>Requests for the notification inbox: a page of notifications, the unread count,
/// marking one or all as read, and deleting one.</summary>
public static class InboxApi
{
    /// <summary>
    /// Default number of rows per request. It is also the natural step for offset, so the second
    /// page is Page(25).
    /// </summary>
    public const int PageSize = 25;
    /// <summary>Asks for the named identity in each notification's payload. Left
    /// out, a server that has not deployed that yet answers exactly as it always did, so the
    /// app never has to care which side got there first.</summary>
    public const int Contract = 1;

    /// <summary>
    /// Offset counts rows, not pages. Page(50, 10) asks for rows 50 to 59, and the contract
    /// parameter is sent on every page request.
    /// </summary>
    public static Kip.KipRequest Page(int offset, int limit = PageSize)
        => new("GET", $"notifications?limit={limit}&offset={offset}&notif_contract={Contract}");

    public static Kip.KipRequest UnreadCount() => new("GET", "notifications/unread-count");

    /// <summary>
    /// The id goes through PeopleApi.Segment before it is placed in the path. The delete request
    /// below does the same.
    /// </summary>
    public static Kip.KipRequest Read(string id) => new("POST", "notifications/" + PeopleApi.Segment(id) + "/read");

    public static Kip.KipRequest ReadAll() => new("POST", "notifications/read-all");

    public static Kip.KipRequest Delete(string id) => new("DELETE", "notifications/" + PeopleApi.Segment(id));
}
