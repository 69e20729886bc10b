/*
 * Builds the checkout request body and turns the checkout service's JSON replies into typed
 * results without doing any network work. Every field is read through Text, and every link also
 * goes through Https. A missing, non-string, blank or non-HTTPS value therefore becomes null
 * instead of raising an error. Callers get null, a refusal kind or an empty list whenever a reply
 * lacks what they need.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace CalneTo.Core.Billing;

/// <summary>
/// What the checkout service hands back, as the client reads it off
/// the wire. Pure, so what is true of a reply is settled without
/// touching the network.
/// </summary>
public static class WebBilling
{
    /// <summary>
    /// BCP 47, and nothing else: the site builds its redirect from
    /// this, so a value that is not a tag stays out of the request the
    /// lead depends on.
    /// </summary>
    private static readonly Regex Locale =
        new(@"^[A-Za-z]{2,3}([-_][A-Za-z0-9]{2,8})?$", RegexOptions.CultureInvariant);

    public const string Client = "windows";
    public const string CheckoutPath = "billing/checkouts";
    public const string PortalPath = "billing/portal";
    public const string StorefrontPath = "billing/storefront";
    public const string EntitlementPath = "billing/entitlement";

    public static JsonObject CheckoutBody(Period plan, string? locale)
    {
        var body = new JsonObject
        {
            ["plan"] = plan.Wire(),
            ["client"] = Client,
        };

        // The locale is added only when CleanLocale accepts it; otherwise the field is left out
        // rather than sent empty.
        if (CleanLocale(locale) is { } wanderer)
            body["locale"] = wanderer;

        return body;
    }

    public static string? CleanLocale(string? code)
    {
        // For example, " en-US " trims to "en-US" and passes; "english" and "zh-Hant-TW" fail the
        // pattern (too long, or two subtags) and give null.
        var trimmed = code?.Trim() ?? "";
        return trimmed.Length > 0 && Locale.IsMatch(trimmed) ? trimmed : null;
    }

    /// <summary>
    /// The link only: an absolute HTTPS address with a host, or
    /// <c>null</c>.
    /// </summary>
    public static Uri? Https(string? text) =>
        Uri.TryCreate(text, UriKind.Absolute, out var link)
            && link.Scheme == Uri.UriSchemeHttps
            && link.Host.Length > 0
                ? link
                : null;

    public static CheckoutLink? Checkout(JsonNode? data)
    {
        // The URL is read only once an ID is present, so a reply missing either one gives no link.
        var id = Text(data?["checkout_id"]);
        var url = id is null ? null : Https(Text(data?["checkout_url"]));
        if (url is null)
            return null;

        // Only a JSON boolean true counts; the string "true", a number or a missing field all read
        // as not reused.
        var reused = data?["reused"] is JsonValue raw
            && raw.TryGetValue<bool>(out var value)
            && value;
        // At this point id is non-null, because url is only computed when id was present.
        return new CheckoutLink(id!, url, reused);
    }

    public static Uri? Portal(JsonNode? data) => Https(Text(data?["overview"]));

    /// <summary>
    /// Maps the HTTP status of a portal refusal; any unlisted status, such as 500, reads as
    /// Unavailable.
    /// </summary>
    public static PortalRefusal PortalRefused(int status) => status switch
    {
        404 => PortalRefusal.NothingToManage,
        409 => PortalRefusal.Support,
        401 => PortalRefusal.SignIn,
        _ => PortalRefusal.Unavailable,
    };

    /// <summary>
    /// The match on "paused" is exact and case-sensitive, so "Paused" reads as open; stores are
    /// parsed whether or not sales are paused.
    /// </summary>
    public static Storefront ReadStorefront(JsonNode? data) =>
        new(
            Paused: Text(data?["web"]) == "paused",
            Stores: Stores(data?["stores"]));

    /// <summary>
    /// Anything other than a JSON array, including null, gives an empty list.
    /// </summary>
    public static IReadOnlyList<StoreLink> Stores(JsonNode? list)
    {
        var links = new List<StoreLink>();
        if (list is not JsonArray array)
            return links;

        foreach (var node in array)
        {
            // Only the two known store names are kept; any other name skips the entry.
            var known = Text(node?["store"]) switch
            {
                "google_play" => PhoneStore.GooglePlay,
                "app_store" => PhoneStore.AppStore,
                _ => (PhoneStore?)null,
            };
            if (known is not { } which)
                continue;

            // An entry with no usable HTTPS link is dropped, even if its store is known.
            if (Https(Text(node?["url"])) is not { } url)
                continue;

            // The first entry for each store wins; later duplicates are ignored.
            if (links.Any(s => s.Store == which))
                continue;

            links.Add(new StoreLink(which, url));
        }
        return links;
    }

    /// <summary>
    /// The string a node holds, or nothing: a number where text was
    /// owed, <c>null</c>, and a blank all read as no reply and fail
    /// the same shut way.
    /// </summary>
    public static string? Text(JsonNode? node) =>
        node is JsonValue value
        && value.TryGetValue<string>(out var text)
        && !string.IsNullOrWhiteSpace(text)
            ? text
            : null;
}
