/*
 * Classifies achievement keys into badge kinds: an exact winner key, a "streak_N_days" pattern
 * parsed into its day count, four named milestone keys, or anything else. It also maps tier
 * strings onto rarity values, ignoring case.
 */
using CalneTo.Core.Journey;
using CalneTo.Core.Languages;

namespace CalneTo.Core.Moments;

/// <summary>
/// What a badge is, read off its achievement key.
/// </summary>
public abstract record BadgeKind
{
    /// <summary>"streak_N_days", or one of the four named milestones.</summary>
    public sealed record Streak(int Days) : BadgeKind;
    /// <summary>"challenge_winner"</summary>
    public sealed record Win : BadgeKind;
    /// <summary>Anything else.</summary>
    public sealed record Other : BadgeKind;

    public static BadgeKind Of(string key)
    {
        if (key == "challenge_winner") return new Win();

        var parts = key.Split('_');
        // NumberStyles.None accepts digits only, so "streak_21_days" gives Streak(21), while a
        // sign, spaces or an overflowing number makes TryParse fail and the key falls through to
        // the switch below.
        if (parts.Length == 3 && parts[0] == "streak" && parts[2] == "days"
            && int.TryParse(parts[1], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var d))
            return new Streak(d);

        // Named milestones become the same Streak values as their numeric keys, so both spellings
        // display alike.
        return key switch
        {
            "7_day_warrior" => new Streak(7),
            "14_day_guardian" => new Streak(14),
            "30_day_ironman" => new Streak(30),
            "90_day_mountain" => new Streak(90),
            _ => new Other(),
        };
    }

    /// <summary>Unknown or missing tiers read as "standard".</summary>
    public static BadgeRarity RarityOf(string? tier) => tier?.ToLowerInvariant() switch
    {
        "rare" => BadgeRarity.Rare,
        "epic" => BadgeRarity.Epic,
        "legendary" => BadgeRarity.Legendary,
        _ => BadgeRarity.Standard,
    };
}
