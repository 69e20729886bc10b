/*
 * Describes each protocol call as a method, a path and an optional JSON body, and leaves the token
 * and the transport to the platform. The builders hold no state: each request comes only from its
 * arguments, and bodies are serialized from System.Text.Json nodes. Buying and the daily check-in
 * carry a client event id that the caller mints once and reuses, so a retried call repeats exactly
 * the same request.
 */
using System.Text.Json.Nodes;
using JetBrains.Annotations;

namespace CalneTo.Core.Kip;

/// One request of the mobile-app protocol.
/// <c>Path</c> is relative to the service root and may carry a query string; the
/// caller owns the token and the platform's transport.
[PublicAPI]
public sealed record KipRequest(string Method, string Path, string? Body = null);

/// Request builders for every call in the protocol. Equal inputs produce equal
/// requests, so a platform may retry any of them unchanged.
[PublicAPI]
public static class KipApi
{
    // -- requests ------------------------------------------------------------

    /// GET <c>kip/state</c>. <paramref name="tzOffsetMin" /> and <paramref name="weekStart" /> are
    /// what places "today" and the pace week.
    public static KipRequest State(int tzOffsetMin, int weekStart) =>
        new("GET", $"kip/state?tz_offset_min={tzOffsetMin}&week_start={weekStart}");

    /// GET <c>kip/catalogue</c> for that language.
    public static KipRequest Catalogue(string lang) =>
        new("GET", "kip/catalogue?lang=" + Uri.EscapeDataString(lang) + "&app_version=0");

    /// POST <c>kip/buy</c>. <paramref name="eventId" /> is minted fresh for this
    /// purchase and reused on every retry of it.
    public static KipRequest Buy(string item, int expectedPrice, string eventId) =>
        new(
            "POST",
            "kip/buy",
            new JsonObject
            {
                ["item"] = item,
                ["expected_price"] = expectedPrice,
                ["client_event_id"] = eventId,
            }.ToJsonString()
        );

    /// PUT <c>kip/look</c> with the whole look.
    public static KipRequest Look(KipLook look) => new("PUT", "kip/look", look.ToJson().ToJsonString());

    /// <summary>
    /// Only the item name is sent here; unlike a purchase, this body carries no expected price.
    /// </summary>
    public static KipRequest SetGoal(string item) =>
        new("PUT", "kip/goal", new JsonObject { ["item"] = item }.ToJsonString());

    /// <summary>
    /// Clearing the goal sends no body, so the method and path alone carry the call.
    /// </summary>
    public static KipRequest ClearGoal() => new("DELETE", "kip/goal");

    /// POST <c>kip/daily</c>. A negative <paramref name="ageMs" /> is sent as 0,
    /// and <paramref name="slug" /> only when there is one.
    public static KipRequest Daily(
        string action,
        string eventId,
        string tz,
        int tzOffsetMin,
        long ageMs,
        string ageSource,
        string? slug
    )
    {
        // Keys serialize in insertion order, so equal arguments give byte-equal bodies; an ageMs
        // of -500 goes out as 0.
        var body = new JsonObject
        {
            ["action"] = action,
            ["client_event_id"] = eventId,
            ["tz"] = tz,
            ["tz_offset_min"] = tzOffsetMin,
            ["age_ms"] = Math.Max(ageMs, 0),
            ["age_src"] = ageSource,
        };
        // A null slug leaves the key out entirely rather than sending a JSON null.
        if (slug != null)
        {
            body["slug"] = slug;
        }

        // The app source is fixed here rather than taken from the caller, and it is written after
        // the optional slug.
        body["app_source"] = "noporn";
        return new KipRequest("POST", "kip/daily", body.ToJsonString());
    }

    /// POST <c>kip/seen</c>, acknowledging the envelopes through <paramref name="upTo" />.
    public static KipRequest Seen(long upTo) =>
        new("POST", "kip/seen", new JsonObject { ["up_to"] = upTo }.ToJsonString());
}

/// Why a call failed.
public readonly record struct Refusal(RefusalKind Kind, int Price = 0);
