/*
 * Keeps a catalogue of fixed sample journey states as immutable records, built once through a
 * defaulting factory and keyed by name. A caller looks a board up with Named and can then ask it
 * for a clock on a chosen date, the facts handed to the journey logic, or the compass coin read.
 * Facts and Coins both count a pledge from a watched address as a pledge, so the two reads agree.
 * The catalogue is static, so every caller gets the same shared instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalneTo.Core.Journey;

/// <summary>A board, named — the whole journey state in one record, with the catalogue
/// of named boards.</summary>
public sealed record JourneyBoard(
    string Name, int? Day, int Best, int Hour,
    bool Pledged, bool CheckedIn, bool Read, int? Balance, int? GoalPrice,
    IReadOnlySet<int> Golden, bool Dailies)
{
    /// <summary>The goal's name, shown beside its price.</summary>
    public const string GoalName = "Bow tie";

    /// <summary>
    /// Every argument left out takes the shared sample default: day 23, hour 9, best 46, balance
    /// 840, goal 2400, golden days 14, 15, 17, 18, 21 and 22, and dailies on. Each catalogue entry
    /// therefore states only where it differs. A null golden array falls back to that default set,
    /// while an empty array gives an empty set and so turns the golden days off.
    /// </summary>
    static JourneyBoard B(string name, int? day = 23, int hour = 9,
        bool pledged = false, bool checkedIn = false, bool read = false,
        int? balance = 840, int? goal = 2400, int best = 46,
        int[]? golden = null, bool dailies = true)
        => new(name, day, best, hour, pledged, checkedIn, read, balance, goal,
               (golden ?? new[] { 14, 15, 17, 18, 21, 22 }).ToHashSet(), dailies);

    public static readonly GardenGlance Garden = new(7, 46);

    /// <summary>
    /// ToDictionary throws on a repeated name, and here that failure would surface as a
    /// type-initialization error on first use of the class, so every name must be unique. Keys use
    /// the default ordinal comparer, so Named trims its input but does not fold case.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, JourneyBoard> All =
        new[]
        {
            B("journey"),
            B("journey-pledged", pledged: true, hour: 12),
            B("journey-evening", pledged: true, hour: 19),
            B("journey-golden", pledged: true, hour: 21, checkedIn: true, read: true, balance: 860),
            B("journey-late", pledged: true, hour: 23, read: true, balance: 845),
            B("journey-day0", day: 0, hour: 9, pledged: false, balance: 0, goal: null, best: 0,
              golden: Array.Empty<int>()),
            B("journey-reset", day: 2, hour: 12, pledged: true, balance: 1310, goal: null,
              best: 46, golden: Array.Empty<int>()),
            B("journey-year2", day: 405, hour: 21, pledged: true, checkedIn: true, read: true,
              balance: 2140, goal: 6000, golden: new[] { 403, 404 }),
            B("journey-nocoins", hour: 9, pledged: false, balance: null, goal: null),
            B("journey-back", day: 1, hour: 2, best: 30, dailies: false,
              balance: null, goal: null, golden: Array.Empty<int>()),
            B("journey-gate", day: 14, hour: 9, balance: 840, goal: 2400,
              golden: Array.Empty<int>()),                  // the 14-day gate, nothing earned
            B("journey-almost", pledged: true, hour: 21, checkedIn: true),  // one read off gold
        }.ToDictionary(b => b.Name);

    /// <summary>The board by name, or null.</summary>
    public static JourneyBoard? Named(string name)
        => name != null && All.TryGetValue(name.Trim(), out var b) ? b : null;

    /// <summary>The clock a board pins — its hour, or "HH:mm" — dated <paramref name="now"/>.</summary>
    public DateTimeOffset Clock(DateTimeOffset now, string? at = null)
    {
        // With no override the clock reads the board's own hour at minute zero.
        int hour = Hour, minute = 0;
        if (at != null)
        {
            // Each part is parsed and clamped on its own, and a part that fails to parse keeps its
            // default. "21:30" gives 21:30, "25" gives 23:00, "x:15" gives the board's hour at
            // minute 15, and anything after a second colon is ignored.
            var p = at.Split(':');
            if (p.Length > 0 && int.TryParse(p[0], out var h)) hour = Math.Clamp(h, 0, 23);
            if (p.Length > 1 && int.TryParse(p[1], out var m)) minute = Math.Clamp(m, 0, 59);
        }
        // The date and offset come from now unchanged and seconds are zeroed. The hour and minute
        // are read as wall-clock time in that offset, with no time-zone conversion.
        return new DateTimeOffset(now.Year, now.Month, now.Day, hour, minute, 0, now.Offset);
    }

    /// <summary>The journey facts this board pins — <see cref="CoinRules.V1"/> rates,
    /// no trail pay. A watched address (<paramref name="pledgedHere"/>) counts as pledged.</summary>
    public JourneyFacts Facts(DateTimeOffset now, bool pledgedHere = false)
        => new(now, Day, Best, Pledged || pledgedHere, CheckedIn, Read,
               Golden, Balance, Dailies, CoinRules.V1, null);

    /// <summary>The compass's coin read: balance, and the goal when the journey has one.
    /// A watched address adds the pledge while the board is unpledged — the same
    /// rule <see cref="Facts"/> applies.</summary>
    public CoinsGlance? Coins(bool pledgedHere = false)
        => Balance is not int b ? null
            : new CoinsGlance(b + (pledgedHere && !Pledged ? CoinRules.V1.Pledge : 0),
                              GoalPrice, GoalPrice is null ? null : GoalName);
}
