/*
 * Supplies the pledge screen's texts through Lang, plus the hold length and how long the done
 * state lingers. Each text is a property, so every read asks Lang again and follows the current
 * language. HoldSeconds is PledgeHold's default fill time, while HoldFor spells the same three
 * seconds out in fixed text, so the two change together.
 */
using CalneTo.Core.Languages;

namespace CalneTo.Core.Journey;

/// <summary>
/// What the day's pledge says.
/// </summary>
public static class PledgeWords
{
    /// <summary>How long the button has to be held for the pledge to be made.</summary>
    public const double HoldSeconds = 3;

    /// <summary>How long the green stays once it is made before the screen lets go.</summary>
    public const double DoneFor = 1.6;

    /// <summary>
    /// With a day, Head is followed by " · " and Day(d): day 4 gives the head, the dot, then Day 4.
    /// Without a day, only the head shows.
    /// </summary>
    public static string Eyebrow(int? day) =>
        day is { } d ? $"{Head} · {Day(d)}" : Head;

    public static string Head => Lang.T("Today’s pledge");

    /// <remarks><b>Day n</b> is the day the streak is on, which is not the calendar date.</remarks>
    public static string Day(int d) => Lang.F("Day {0}", d);

    public static string Title => Lang.T("I’m choosing myself today.");
    public static string TitleDone => Lang.T("Pledged. See you tonight.");
    public static string Hold => Lang.T("Hold");
    public static string HoldFor => Lang.T("Hold for 3 seconds");

    /// <summary>What the button says while it is held.</summary>
    public static string KeepHolding => Lang.T("Keep holding…");

    public static string Made => Lang.T("Today’s pledge is made");
    public static string Failed => Lang.T("Couldn’t save it. Hold again.");
    public static string Close => Lang.T("Close");

    public static string HoldName => Lang.T("Hold to pledge");
    /// <summary>
    /// Both format the count through KipWords.Number and differ only in the wording of the pattern.
    /// </summary>
    public static string Coins(int n) => Lang.F("+{0} coins, today only", KipWords.Number(n));
    public static string CoinsDone(int n) => Lang.F("+{0} coins", KipWords.Number(n));
}
