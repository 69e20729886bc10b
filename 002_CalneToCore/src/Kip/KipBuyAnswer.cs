/*
 * Parses a shop buy answer from its JSON data object and sorts it into success or refusal. Bought
 * and owned_already answers pass through. Other results map their reason to a refusal kind, and
 * bad statuses or unreadable bodies become rate-limited or generic refusals. Take then folds a
 * successful answer into the stored state: it keeps pace and lifetime earnings, and always takes
 * the goal from the answer, so an answer without one clears it. Wear and Goal read their own
 * answers and accept only a 2xx status with result "ok".
 */
using System.Text.Json.Nodes;

namespace CalneTo.Core.Kip;

/// <summary>A buy answer: the result and reason, and for bought/owned_already the price paid,
/// wallet balance, closet owned+look and goal.</summary>
public sealed record KipBuyAnswer(string Result, string? Reason = null, int? PricePaid = null, int? Price = null, int? Balance = null, KipLook? Look = null, IReadOnlyList<string>? Owned = null, KipState.GoalPart? Goal = null)
{
    /// <summary>From an answer's data object - for bought/owned_already carrying wallet-balance,
    /// closet owned+look and goal; for the refusals, the reason/price pair.</summary>
    public static KipBuyAnswer? Parse(JsonNode? json)
    {
        // A missing or non-string result makes the whole answer unreadable, and Buy turns that
        // into a refusal.
        if (json is not JsonObject data || Wire.Str(data["result"]) is not { } result) return null;
        // Every other field stays null when absent, and non-string entries in owned are dropped
        // rather than failing the list.
        return new KipBuyAnswer(result,
            Wire.Str(data["reason"]),
            Wire.Int(data["price_paid"]),
            Wire.Int(data["price"]),
            Wire.Int(data["balance"]),
            KipLook.Parse(data["look"]),
            data["owned"] is JsonArray owned ? [.. owned.Select(Wire.Str).OfType<string>()] : null,
            KipState.GoalPart.Parse(data["goal"]));
    }
}

/// <summary>Outcome mapping for the shop answers: the reason vocabulary to refusals (price_changed
/// carries the new price), applying a buy answer to the state, and the wear and goal answers.</summary>
public static class KipOutcomes
{
    /// <summary>From a buy answer's reason.</summary>
    public static Refusal RefusalOf(KipBuyAnswer answer) => answer.Reason switch
    {
        "price_changed" => new Refusal(RefusalKind.PriceChanged, answer.Price ?? 0),
        "not_enough" => new Refusal(RefusalKind.NotEnough),
        "shop_paused" => new Refusal(RefusalKind.Paused),
        "drop_ended" or "unknown_item" or "not_for_sale" or "drop_not_started" => new Refusal(RefusalKind.Gone),
        "locked" => new Refusal(RefusalKind.Locked),
        "owned" => new Refusal(RefusalKind.Owned),
        _ => new Refusal(RefusalKind.Failed),
    };

    /// <summary>From a buy answer: the parsed answer, plus the refusal mapped from it unless it was
    /// bought/owned_already; a non-2xx status or an unreadable body reads as rate-limited (429/5xx)
    /// or a generic refusal.</summary>
    public static (KipBuyAnswer? Answer, Refusal? Refusal) Buy(int status, JsonNode? json)
    {
        // The status is checked before the body, so a readable refusal on a non-2xx answer is
        // discarded; for example, 503 reads as Server and 404 as Failed.
        if (status < 200 || status >= 300 || KipBuyAnswer.Parse(json) is not { } answer)
            return (null, new Refusal(status == 429 || status >= 500 ? RefusalKind.Server : RefusalKind.Failed));
        // owned_already counts as success so its wallet and closet get applied; any other result
        // goes through RefusalOf, where an unknown or missing reason becomes Failed.
        return answer.Result is "bought" or "owned_already" ? (answer, null) : (answer, RefusalOf(answer));
    }

    /// <summary>Apply a buy answer on top of the state: the wallet balance from the answer when it
    /// carries one, the closet from its snapshot and look, the goal part the answer carries.</summary>
    public static KipState Take(KipState current, KipBuyAnswer answer) =>
        current with
        {
            Wallet = answer.Balance is { } balance
                ? new KipState.WalletPart(balance, current.Wallet?.PacePerWeek, current.Wallet?.LifetimeEarned ?? 0)
                : current.Wallet,
            Closet = new KipState.ClosetPart(answer.Owned ?? current.Closet?.Owned ?? [],
                answer.Look ?? current.Closet?.Look ?? new KipLook("grape")),
            Goal = answer.Goal,
        };

    /// <summary>From a wear-look answer; (look, kept) - the echoed look, else the sent look when
    /// accepted or the previous look when refused.</summary>
    public static (KipLook Look, bool Kept) Wear(int status, JsonNode? json, KipLook sent, KipLook before)
    {
        // A 200 whose result is anything but "ok" still counts as refused.
        var ok = status is >= 200 and < 300 && Wire.Str(json?["result"]) == "ok";
        // The echoed look is read even on refusal, so a server-reported look overrides the local
        // one either way.
        var echoed = KipLook.Parse(json?["look"]);
        // For example, a 500 with no body gives back the before look and false.
        return ok ? (echoed ?? sent, true) : (echoed ?? before, false);
    }

    /// <summary>From a set-goal answer; the goal part, or null when it was refused.</summary>
    public static (bool Ok, KipState.GoalPart? Goal) Goal(int status, JsonNode? json) =>
        status is >= 200 and < 300 && Wire.Str(json?["result"]) == "ok"
            ? (true, KipState.GoalPart.Parse(json?["goal"]))
            : (false, null);
}

/// <summary>An answer: the HTTP status and the already-JSON-parsed body.</summary>
public sealed record KipAnswer(int Status, JsonNode? Json)
{
    /// <summary>The answer's status is 2xx.</summary>
    public bool Ok => Status is >= 200 and < 300;
}
