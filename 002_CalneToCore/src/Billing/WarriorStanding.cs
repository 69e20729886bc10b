/*
 * Turns one billing-state response into a standing. A body that is not a JSON object is
 * Unreadable, a body whose warrior flag is not true is Free, and anything else is a Warrior with
 * plan period, expiry, grace flag and management place.
 */
using System.Text.Json.Nodes;

namespace CalneTo.Core.Billing;

/// <summary>
/// Who the warden says the patient is, read off one call to
/// <c>GET /api/web-billing/state</c>.
///
/// <para><c>Held</c> exists only on <c>Warrior</c>. Where to manage it comes
/// from the <c>source</c> object when the body has one, and otherwise from the
/// provider the body names.</para>
/// </summary>
public sealed record WarriorStanding(
    StandingKind Kind,
    WarriorHeld? Held = null
)
{
    public static readonly WarriorStanding Checking = new(StandingKind.Checking);

    /// <summary>The state could not be read this time.</summary>
    public static readonly WarriorStanding Unreadable = new(StandingKind.Unreadable);

    public static readonly WarriorStanding Free = new(StandingKind.Free);

    public bool IsWarrior => Kind == StandingKind.Warrior;

    public static WarriorStanding Of(JsonNode? data)
    {
        if (data is not JsonObject o)
        {
            return Unreadable;
        }

        // A missing flag, a false value, or a value that is not a JSON boolean (such as the string
        // "true") all give Free, so only a real JSON true grants membership.
        if (o["warrior"] is not JsonValue w || !w.TryGetValue<bool>(out bool held) || !held)
        {
            return Free;
        }

        Period? period = Periods.FromWire(WebBilling.Text(o["plan"]));
        // An absent or unparsable date leaves until null rather than failing the whole read, and
        // RoundtripKind keeps the offset exactly as written.
        DateTimeOffset? until =
            WebBilling.Text(o["access_until"]) is { } raw
                && DateTimeOffset.TryParse(
                    raw,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind,
                    out DateTimeOffset parsed
                )
            ? parsed
            : null;

        string? provider = WebBilling.Text(o["source"]?["provider"]) ?? WebBilling.Text(o["provider"]);
        string? manage = WebBilling.Text(o["source"]?["manage"]) ?? ManagedPlace.FromProvider(provider);
        // A lifetime plan drops any expiry and gets ManagedAt.Nothing, even when the body sends a
        // date or a manage value.
        bool lifetime = period == Period.Lifetime;

        return new WarriorStanding(
            StandingKind.Warrior,
            new WarriorHeld(
                period,
                lifetime ? null : until,
                WebBilling.Text(o["state"]) == "grace",
                ManagedPlace.FromServer(manage, lifetime)
            )
        );
    }
}
