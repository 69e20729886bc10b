/*
 * Builds the localized strings for a stop card from a StopModel or StopCoins, using Lang.T for
 * fixed text and Lang.F for formatted text. It also maps a day count to a BadgeRarity, and every
 * member depends only on its argument.
 */
using System;
using CalneTo.Core.Languages;

namespace CalneTo.Core.Journey;

public static class StopWords
{
    public static string Eyebrow(StopModel m) => Lang.F("Chapter {0} · Day {1}", Chapters.Number(m.Chapter), m.Day);

    /// <summary>
    /// A badge names its day count, and any other kind reads as a chest.
    /// </summary>
    public static string Title(StopModel m) => m.Kind == StopKind.Badge
        ? (Lang.F("{0}-day badge", m.Day))
        : (Lang.T("A chest"));

    public static string Line(StopModel m) => m.Kind == StopKind.Badge
        ? (Lang.F("{0} clean days in a row. Yours to keep, whatever happens after.", m.Day))
        : (Lang.T("Every 5th clean day. It always shows what’s inside before you get there."));

    /// <summary>
    /// Reached takes precedence over the countdown, and a ToGo of exactly 1 gets its own singular
    /// phrase.
    /// </summary>
    public static string ToGo(StopModel m) => m.Reached
        ? (Lang.T("Reached"))
        : m.ToGo == 1 ? (Lang.T("1 day to go"))
        : (Lang.F("{0} days to go", m.ToGo));

    /// <summary>
    /// Math.Min caps the shown day, so Today 9 at a 7-day stop reads "Day 7 of 7".
    /// </summary>
    public static string Of(StopModel m) => Lang.F("Day {0} of {1}", Math.Min(m.Today, m.Day), m.Day);

    public static string Coins(int n) => Lang.F("+{0} coins", KipWords.Number(n));

    /// <summary>
    /// Earlier is checked before Collected, so a stop with both flags set shows the earlier-walk
    /// text.
    /// </summary>
    public static string CoinsLine(StopCoins c) => c.Earlier ? Lang.T("Collected on an earlier walk")
        : c.Collected ? Lang.T("Collected")
        : Lang.T("For Ember’s shop");

    // "DAYS" beside a badge's count
    public static string BadgeUnit(int days) => days == 1 ? (Lang.T("Day").ToUpperInvariant()) : (Lang.T("DAYS"));

    public static string KeepGoing => Lang.T("Keep going");

    // Rarities follow the long streaks, where there are too few of them to need any more steps
    public static BadgeRarity Rarity(int days) => days <= 7 ? BadgeRarity.Standard
        : days <= 30 ? BadgeRarity.Rare
        : days <= 90 ? BadgeRarity.Epic
        : BadgeRarity.Legendary;
}
