/*
 * Classifies a refused checkout by its HTTP status and the body's error code. It adds the
 * management place for an existing membership or the fallback stores for paused sales.
 */
using System.Text.Json.Nodes;

namespace CalneTo.Core.Billing;

/// <summary>
/// Why the warden will not open a checkout, read off the status and error body
/// of a refused <c>POST /api/web-billing/checkout</c>.
/// </summary>
public sealed record CheckoutRefusal(
    CheckoutRefusalKind Kind,
    ManagedAt Managed = ManagedAt.Nothing,
    IReadOnlyList<StoreLink>? Stores = null
)
{
    /// <summary>
    /// Shared by a 401 and by a 403 whose error is sign_in_required.
    /// </summary>
    public static readonly CheckoutRefusal SignIn = new(CheckoutRefusalKind.SignIn);

    /// <summary>The warden says no for a reason that is not worth naming.</summary>
    public static readonly CheckoutRefusal Unavailable = new(CheckoutRefusalKind.Unavailable);

    /// <summary>The network was down; there was never a refusal to read.</summary>
    public static readonly CheckoutRefusal Offline = new(CheckoutRefusalKind.Offline);

    public static CheckoutRefusal Of(int status, JsonNode? body)
    {
        string? error = WebBilling.Text(body?["error"]);

        // Statuses 400 and 401 ignore the error code, while 403, 409 and 503 need their exact
        // code; any other pair, including a 403 with another code, becomes Unavailable. For
        // example, status 409 with error "already_warrior" and lifetime true yields Already
        // with ManagedAt.Nothing.
        return (status, error) switch
        {
            (400, _) => new CheckoutRefusal(CheckoutRefusalKind.BadPlan),
            (401, _) => SignIn,
            (403, "sign_in_required") => SignIn,
            (409, "already_warrior") => new CheckoutRefusal(
                CheckoutRefusalKind.Already,
                ManagedPlace.FromServer(
                    WebBilling.Text(body?["manage"]),
                    body?["lifetime"] is JsonValue v && v.TryGetValue<bool>(out bool l) && l
                )
            ),
            (503, "web_sales_paused") => new CheckoutRefusal(
                CheckoutRefusalKind.Paused,
                Stores: WebBilling.Stores(body?["stores"])
            ),
            _ => Unavailable,
        };
    }
}
