/*
 * Turns a streak day count into a celebration: Resolve picks the day's tier from a named signature
 * or from the day's arithmetic family, Available lists the look ids that family or the unlocked
 * starter deck offers, and SceneOf builds the scene for the chosen look. CatchUp reuses Resolve to
 * find the newest milestone skipped while the app was closed, and Week maps the streak onto the
 * current Monday-based week in the user's time zone. All state is static tables; nothing here
 * changes between calls.
 */
using CalneTo.Core.Journey;
using CalneTo.Core.Languages;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalneTo.Core.Moments;

/// <summary>
/// Milestone moments. This class owns the pure logic: tier resolution, the tricks
/// and looks a day offers, catch-up for app-closed days and the week from Monday,
/// so each platform app ships only its assets and renderer. <see cref="Deck"/> is
/// the starting kit of tricks.
/// </summary>
public static class EmberDays
{
    /// <summary>The ceremony tiers a day can resolve to.</summary>
    public enum Tier { Everyday, Early, Big, Hundred, Chapter, Year, Legendary }

    /// <summary>The celebration family of a look — the win context that routes a
    /// look to the library it belongs in.</summary>
    public enum Family { Deck, Bigday, Hundreds, Year, Thousands }

    /// <summary>The tier's lowercase name.</summary>
    public static string Name(this Tier t) => t.ToString().ToLowerInvariant();

    /// <summary>The family's lowercase gallery name.</summary>
    public static string Name(this Family f) => f.ToString().ToLowerInvariant();

    /// <summary>The ceremony tier a family sits at — what the scene frames the
    /// look with when no signature names the day.</summary>
    public static Tier TierOf(Family f) => f switch
    {
        Family.Deck => Tier.Everyday,
        Family.Bigday => Tier.Big,
        Family.Hundreds => Tier.Hundred,
        Family.Year => Tier.Year,
        _ => Tier.Legendary,
    };

    // Signatures, each at its tier.
    public static IReadOnlyDictionary<int, Signature> Signatures => new Dictionary<int, Signature>
    {
        [1] = new("firstlight", "First light", Tier.Chapter),
        [2] = new("flip", "The flip", Tier.Early),
        [3] = new("three", "Three tips", Tier.Early),
        [5] = new("five", "High five", Tier.Early),
        [7] = new("week", Lang.T("One week"), Tier.Chapter),
        [10] = new("ten", "Double digits", Tier.Early),
        [14] = new("twoweeks", "Two weeks", Tier.Chapter),
        [21] = new("steps", "Three steps", Tier.Early),
        [30] = new("flipbook", "The flipbook", Tier.Chapter),
        [50] = new("fifty", "Half century", Tier.Big),
        [60] = new("roar", "The roar", Tier.Chapter),
        [90] = new("beacon", Lang.T("Beacon"), Tier.Chapter),
        [100] = new("hundred", "Triple digits", Tier.Hundred),
        [180] = new("sunrise", "Sunrise", Tier.Chapter),
        [365] = new("oneyear", "One year", Tier.Chapter),
        [500] = new("golden", "Golden", Tier.Big),
        [1000] = new("thousand", "Thousand", Tier.Legendary),
        [5000] = new("supernova", "Supernova", Tier.Legendary),
        [10000] = new("tenthousand", "Ten thousand days", Tier.Legendary),
    };

    /// <summary>Resolves a day to its tier: an explicit signature wins, then whole
    /// years from the second on, then multiples of 1000, 100 and 50; else an
    /// everyday day.</summary>
    public static Resolved Resolve(int day)
    {
        // The stage is worked out for every day, whatever its tier, so even an everyday day
        // carries its stage into the result.
        var stage = EmberStages.ForDay(day);
        // A signature day returns with Family null, and any other day returns with Signature null,
        // so a caller reads exactly one of the two; a caller of SceneOf must supply the family
        // itself for signature days.
        if (Signatures.TryGetValue(day, out var sig))
            return new Resolved(day, stage, sig.Tier, sig, null);
        // The order sets which family wins when several tests hold: 36500 is both 100 × 365 and a
        // multiple of 100, and it resolves to Year, not Hundreds. Year starts at 730 because 365
        // is a signature day. Examples: 1095 is Year, 2000 is Thousands, 200 is Hundreds, 150 is
        // Bigday, and 151 is Deck.
        var family = day >= 730 && day % 365 == 0 ? Family.Year
            : day % 1000 == 0 ? Family.Thousands
            : day % 100 == 0 ? Family.Hundreds
            : day % 50 == 0 ? Family.Bigday
            : Family.Deck;
        // The tier follows from the family through TierOf, so 2000 becomes Legendary and 150
        // becomes Big.
        return new Resolved(day, stage, TierOf(family), null, family);
    }

    // Family looks, per celebration library.
    public static readonly IReadOnlyDictionary<Family, Look[]> Looks = new Dictionary<Family, Look[]>
    {
        [Family.Bigday] = new[] { new Look("rocket", "Rocket"), new Look("spin", "Spin burst"), new Look("fountain", "Fountain") },
        [Family.Hundreds] = new[] { new Look("dive", "Dive"), new Look("loop", "Barrel roll"), new Look("springboard", "Springboard") },
        [Family.Year] = new[] { new Look("orbit", "Year N") },
        [Family.Thousands] = new[] { new Look("sparkler", "Sparkler"), new Look("hoops", "Hoops") },
    };

    /// <summary>The tricks, with the stage each one unlocks at.</summary>
    public static readonly Trick[] Deck =
    {
        new("stretch", "Stretch", EmberStage.Flicker),
        new("hiccup", "Hiccup", EmberStage.Flicker),
        new("juggle", "Juggle", EmberStage.Flicker),
        new("peekaboo", "Peekaboo", EmberStage.Flicker),
        new("marshmallow", "Marshmallow", EmberStage.Glow),
        new("heartpuff", "Heart puff", EmberStage.Glow),
        new("twirl", "Twirl", EmberStage.Flame),
        new("bounce", "Bounce", EmberStage.Flame),
        new("drumroll", "Drum roll", EmberStage.Blaze),
        new("hairdo", "Hairdo", EmberStage.Blaze),
        new("cocoa", "Cocoa", EmberStage.Bonfire),
        new("sneeze", "Sneeze", EmberStage.Bonfire),
        new("lighthouse", "Lighthouse", EmberStage.Beacon),
        new("shades", "Shades", EmberStage.Sun),
        new("wish", "Wish", EmberStage.Starfire),
    };

    /// <summary>The look ids a day's win offers: the unlocked starter deck on an
    /// everyday win, the day's family library on a milestone.</summary>
    public static IReadOnlyList<string> Available(Family family, EmberStage stage) =>
        family == Family.Deck
            ? Deck.Where(t => t.Unlock <= stage).Select(t => t.Id).ToArray()
            : Looks.GetValueOrDefault(family)?.Select(l => l.Id).ToArray() ?? Array.Empty<string>();

    /// <summary>The scene for a resolved day and look: starter-deck looks keep their
    /// id, family looks are prefixed with the family name.</summary>
    internal static EmberScene SceneOf(Resolved resolved, Family family, string look)
    {
        // The Year theme counts whole years, so day 1095 gives "Year 3". A look id found in
        // neither table falls back to the id itself as its display name.
        string theme = family switch {
            Family.Year => Lang.F("Year {0}", resolved.Day / 365),
            Family.Deck => Deck.FirstOrDefault(t => t.Id == look)?.Name ?? look,
            _ => Looks.GetValueOrDefault(family)?.FirstOrDefault(l => l.Id == look)?.Name ?? look,
        };
        // A family look's id is qualified by the family's lowercase name, such as "bigday.rocket",
        // so it stays distinct from a starter-deck id such as "stretch".
        return new(resolved.Day, family == Family.Deck ? look : Name(family) + "." + look,
            theme, resolved.Tier, resolved.Stage);
    }

    /// <summary>The newest missed day (app closed) after <paramref name="since"/>, the
    /// last shown day, whose tier is neither everyday nor chapter; falls back to
    /// <paramref name="day"/>, also when <paramref name="since"/> is null or no day
    /// was missed.</summary>
    public static int CatchUp(int? since, int day)
    {
        // When there is no last shown day, or it is yesterday or later, no day was missed and
        // today is returned unchanged.
        if (since is not { } s || s >= day - 1) return day;
        // The scan runs from today down to the day just after the last shown one, newest first,
        // and never goes below day 1. Example: since 95 and day 103 check 103 down to 96; 103
        // through 101 are everyday, and 100 resolves to Hundred, so 100 is returned. Early-tier
        // signature days such as 2 or 5 also count as missed big days.
        for (int d = day; d > Math.Max(s, 0); d--)
            if (Resolve(d).Tier is not (Tier.Everyday or Tier.Chapter)) return d;
        // Every day in the gap was everyday or chapter, so there is nothing to replay.
        return day;
    }

    /// <summary>Today's weekday (Monday = 0) and the weekday the streak began this
    /// week, 0 when it began in an earlier week.</summary>
    public static (int Today, int Earned) Week(DateTimeOffset streakStart, DateTimeOffset now, TimeZoneInfo zone)
    {
        // Both instants are converted to the same zone before taking .DateTime, so the weekday and
        // the calendar-date gap follow the user's local midnight, not UTC.
        var t = TimeZoneInfo.ConvertTime(now, zone).DateTime;
        var s = TimeZoneInfo.ConvertTime(streakStart, zone).DateTime;
        // DayOfWeek counts Sunday as 0, and shifting by 6 mod 7 makes Monday 0 and Sunday 6.
        int today = ((int)t.DayOfWeek + 6) % 7;
        // This counts whole calendar days between the dates, ignoring the time of day, so starting
        // late yesterday still gives 1.
        int apart = (int)(t.Date - s.Date).TotalDays;
        // Example: today is Thursday (3) and the streak began Tuesday, so apart is 2 and Earned is
        // 1. A start ten days ago goes negative and clamps to 0. A start in the future is treated
        // as today, so Earned equals today.
        return (today, Math.Max(0, today - Math.Max(apart, 0)));
    }

    /// <param name="Unlock">The stage from which the trick is earned.</param>
    public sealed record Trick(string Id, string Name, EmberStage Unlock);

    /// <summary>One look within a family library.</summary>
    public sealed record Look(string Id, string Name);

    /// <summary>A named signature day at its tier.</summary>
    public sealed record Signature(string Id, string Name, Tier Tier);

    /// <summary>The resolved payload for a day.</summary>
    public sealed record Resolved(int Day, EmberStage Stage, Tier Tier, Signature? Signature, Family? Family);
}
