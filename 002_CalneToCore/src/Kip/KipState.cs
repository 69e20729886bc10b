/*
 * Turns the kip JSON snapshot into an immutable KipState. Parse reads each block on its own, and a
 * block that is missing, not an object, or lacks its key field becomes null rather than a
 * half-filled part. Lists drop entries of the wrong type instead of failing. The same rules object
 * is read twice: into KipRules by KipRules.Parse, and into CoinRules by RulesOf, where each
 * missing key takes its V1 value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using CalneTo.Core.Journey;

namespace CalneTo.Core.Kip;

/// <summary>
/// Kip mirror state decoded from GET /v1/kip.
/// Holds balance, today/week/unseen payout rows, and the server Rules.
/// </summary>
public sealed record KipState(
    bool Enrolled,
    bool EarnEnabled = true, bool ShopEnabled = true,
    KipRules? Rules = null,
    KipState.WalletPart? Wallet = null,
    KipState.TodayPart? Today = null,
    KipState.WeekPart? Week = null,
    IReadOnlyList<KipState.Unseen>? Payouts = null,
    KipState.ClosetPart? Closet = null,
    KipState.GoalPart? Goal = null,
    bool Warrior = false,
    string? CatalogueVersion = null)
{
    /// <summary>
    /// Gives callers an empty list when Payouts is null, so they can iterate without a null check.
    /// </summary>
    public IReadOnlyList<Unseen> Unshown => Payouts ?? [];

    /// <summary>
    /// Holds only the string entries of golden_days, and is empty when the array is absent.
    /// </summary>
    public IReadOnlyList<string> GoldenDays { get; init; } = [];

    /// <summary>
    /// Built by TrailOf. Missing numbers become 0 and missing paid lists become empty sets, so the
    /// value is null only when the trail block itself is absent.
    /// </summary>
    public TrailPay? Trail { get; init; }
    /// <summary>
    /// Built by RulesOf. LateMin is raised to at least CheckInOpensMin: late_min 30 with
    /// checkin_opens_min 60 gives 60. A chest band missing from or coins reads that field as 0.
    /// </summary>
    public CoinRules? CoinRules { get; init; }

    public static KipState Parse(JsonNode? json)
    {
        // Every lookup goes through ?. so a null root leaves each block null instead of throwing.
        var w = json?["wallet"];
        var t = json?["today"];
        var wk = json?["week"];
        var cl = json?["closet"];

        // Parse always passes these flags explicitly, so the record defaults of true for
        // EarnEnabled and ShopEnabled never apply to parsed state.
        bool enrolled = Wire.Bool(json?["enrolled"]);
        bool earnEnabled = Wire.Bool(json?["earn_enabled"]);
        bool shopEnabled = Wire.Bool(json?["shop_enabled"]);
        KipRules? rules = json?["rules"] is JsonObject ? KipRules.Parse(json["rules"]) : null;

        // Balance decides the whole wallet. If balance is not an int the wallet is null even when
        // the other fields are present. LifetimeEarned falls back to 0, while PacePerWeek stays
        // null.
        var wallet = w is JsonObject ?
            Wire.Int(w["balance"]) is int b ?
                new WalletPart(b, Wire.Int(w["pace_per_week"]), Wire.Int(w["lifetime_earned"]) ?? 0) : null : null;

        // Today exists only when local_day is a string. The three timestamps are kept as raw
        // strings, unparsed.
        var today = t is JsonObject && Wire.Str(t["local_day"]) is { } td
            ? new TodayPart(td, Wire.Str(t["pledged_at"]), Wire.Str(t["checked_in_at"]), Wire.Str(t["read_at"]))
            : null;

        // Week needs a start string. Non-string pledged entries are dropped, and start_dow falls
        // back to 2, the same as the record default.
        var week = wk is JsonObject && Wire.Str(wk["start"]) is { } ws
            ? new WeekPart(ws,
                [.. ((wk["pledged"] as JsonArray) ?? []).Select(Wire.Str).OfType<string>()],
                Wire.Bool(wk["bonus_paid"]),
                Wire.Int(wk["start_dow"]) ?? 2)
            : null;

        // Rows without a numeric id are dropped. For example, {"id":7} becomes Unseen(7, "", 0,
        // null), while {"kind":"x"} is skipped.
        IReadOnlyList<Unseen> unseen =
                [.. ((json?["unseen"] as JsonArray) ?? []).Select(u
                    => u is JsonObject o && Wire.Long(o["id"]) is { } id
                        ? new Unseen(id, Wire.Str(o["kind"]) ?? "", Wire.Int(o["coins"])
                            ?? 0, Wire.Int(o["day"]))
                        : null)
                    .OfType<Unseen>()];

        // When the look cannot be parsed, it falls back to a grape KipLook, so an existing closet
        // always has a look.
        var closet = cl is JsonObject ? new ClosetPart(
                [.. ((cl["owned"] as JsonArray) ?? []).Select(Wire.Str).OfType<string>()],
                KipLook.Parse(cl["look"]) ?? new KipLook("grape")) : null;

        // GoldenDays, Trail and CoinRules are not constructor parameters, so they are set through
        // init after construction.
        var st = new KipState(
            Enrolled: enrolled,
            EarnEnabled: earnEnabled,
            ShopEnabled: shopEnabled,
            Rules: rules,
            Wallet: wallet,
            Today: today,
            Week: week,
            Payouts: unseen,
            Closet: closet,
            Goal: GoalPart.Parse(json?["goal"]),
            Warrior: Wire.Bool(json?["warrior"]),
            CatalogueVersion: Wire.Str(json?["catalogue_version"]))
        {
            GoldenDays = [.. ((json?["golden_days"] as JsonArray) ?? []).Select(Wire.Str).OfType<string>()],
            Trail = TrailOf(json?["trail"]),
            CoinRules = RulesOf(json?["rules"]),
        };
        return st;
    }

    /// <summary>The <c>trail</c> block, or null when absent.</summary>
    public static TrailPay? TrailOf(JsonNode? t) => t is not JsonObject ? null : new TrailPay(
        Wire.Int(t["streak_floor"]) ?? 0,
        Wire.Int(t["pay_once_above"]) ?? 0,
        SetOf(t["paid"]?["chests"]), SetOf(t["paid"]?["gates"]), SetOf(t["paid"]?["badges"]),
        SetOf(t["paid_ever"]?["gates"]), SetOf(t["paid_ever"]?["badges"]));

    /// <summary>CalneTo.Core.Journey economics off the wire, missing rules falling back to v1.</summary>
    public static CoinRules? RulesOf(JsonNode? r) => r is not JsonObject ? null : new CoinRules(
        Pledge: Wire.Int(r["pledge"]) ?? CoinRules.V1.Pledge,
        CheckIn: Wire.Int(r["checkin"]) ?? CoinRules.V1.CheckIn,
        Read: Wire.Int(r["read"]) ?? CoinRules.V1.Read,
        Golden: Wire.Int(r["golden"]) ?? CoinRules.V1.Golden,
        CheckInOpensMin: Wire.Int(r["checkin_opens_min"]) ?? CoinRules.V1.CheckInOpensMin,
        LateMin: Math.Max(Wire.Int(r["late_min"]) ?? CoinRules.V1.LateMin,
            Wire.Int(r["checkin_opens_min"]) ?? CoinRules.V1.CheckInOpensMin),
        ChestEvery: Wire.Int(r["chest_every"]) ?? CoinRules.V1.ChestEvery,
        ChestBands: (r["chest_bands"] as JsonArray)?.Select(b => (Wire.Int(b?["from"]) ?? 0, Wire.Int(b?["coins"]) ?? 0)).ToList() ?? CoinRules.V1.ChestBands,
        Gates: Days(r["gates"]) ?? CoinRules.V1.Gates,
        Badges: Days(r["badges"]) ?? CoinRules.V1.Badges,
        GatesRepeat: Wire.Bool(r["gates_repeat"], CoinRules.V1.GatesRepeat),
        BadgesRepeat: Wire.Bool(r["badges_repeat"], CoinRules.V1.BadgesRepeat));

    /// <summary>A <c>{"70":15}</c>object, every key and value an int or the row skipped.</summary>
    private static IReadOnlyDictionary<int, int>? Days(JsonNode? o)
        => o is not JsonObject ob ? null
            : ob.Where(p => int.TryParse(p.Key, System.Globalization.CultureInfo.InvariantCulture, out _)
                            && Wire.Int(p.Value) is not null)
                .ToDictionary(p => int.Parse(p.Key, System.Globalization.CultureInfo.InvariantCulture),
                              p => Wire.Int(p.Value)!.Value);

    /// <summary>
    /// Drops non-int entries and collapses duplicates. A non-array gives an empty set, never null,
    /// so membership tests need no guard.
    /// </summary>
    internal static IReadOnlySet<int> SetOf(JsonNode? a)
        => a is JsonArray arr ? arr.Select(x => Wire.Int(x)).OfType<int>().ToHashSet() : new HashSet<int>();

    /// <summary>Mirror payout row shown once by celebrate_unseen.</summary>
    public sealed record Unseen(long Id, string Kind, int Coins, int? Day = null);

    public sealed record WalletPart(int Balance, int? PacePerWeek = null, int LifetimeEarned = 0);

    public sealed record TodayPart(string LocalDay,
        string? PledgedAt = null, string? CheckedInAt = null, string? ReadAt = null);

    /// <summary>
    /// Pledged holds only the string days the parser kept from the pledged array.
    /// </summary>
    public sealed record WeekPart(string Start,
        IReadOnlyList<string> Pledged, bool BonusPaid = false, int StartDow = 2);

    /// <summary>Owned item ids and the active look colour.</summary>
    public sealed record ClosetPart(IReadOnlyList<string> Owned, KipLook Look);

    /// <summary>The chosen goal item and its snapshotted price.</summary>
    public sealed record GoalPart(string Item, int Price)
    {
        /// <summary>
        /// A goal needs an item string. A missing or non-int price becomes 0.
        /// </summary>
        public static GoalPart? Parse(JsonNode? json) => json is JsonObject o && Wire.Str(o["item"]) is { } item
            ? new(item, Wire.Int(o["price"]) ?? 0)
            : null;
    }
}
