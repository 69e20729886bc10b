/*
 * Holds the user's three daily nudges, each as an on-flag and a minute past midnight, plus the
 * away-quiet flag. Each value is serialized under a fixed JSON name. Its first-run defaults come
 * from ReminderMoments. IsOn and At read the pair that matches a ReminderMoment, while With and
 * WithMinute return altered copies through the record's with expressions and leave the original
 * instance unchanged. Minutes are clamped both when written through WithMinute and when read
 * through At. That double guard covers values that arrive unclamped, whether from stored JSON or
 * from the public setters, which take any int. CountOn runs IsOn over ReminderMoments.All, so it
 * counts whichever moments that collection lists.
 */
using System.Text.Json.Serialization;

namespace CalneTo.Core.Reminders;

/// <summary>The user's reminder choices — which of the three nudges are on, and when.</summary>
/// <remarks>
/// The defaults below are just the <b>first-run</b> values: once the user saves their own choices, only those are used.
/// </remarks>
public sealed record ReminderSettings
{
    /// <summary>Good morning — a daily nudge to hold your limit, or pledge one if you haven't.</summary>
    [JsonPropertyName("morningOn")] public bool MorningOn { get; set; } = ReminderMoments.DefaultOn(ReminderMoment.Morning);
    /// <summary>Minutes past midnight for the morning reminder.</summary>
    [JsonPropertyName("morningAt")] public int  MorningAt { get; set; } = ReminderMoments.DefaultMinute(ReminderMoment.Morning);

    /// <summary>Daily reminder — if it's been hours since you checked in, say so.</summary>
    [JsonPropertyName("eveningOn")] public bool EveningOn { get; set; } = ReminderMoments.DefaultOn(ReminderMoment.Evening);
    /// <summary>Minutes past midnight for the daily reminder.</summary>
    [JsonPropertyName("eveningAt")] public int  EveningAt { get; set; } = ReminderMoments.DefaultMinute(ReminderMoment.Evening);

    /// <summary>Before you sleep — last chance to make tomorrow count.</summary>
    [JsonPropertyName("nightOn")] public bool NightOn { get; set; } = ReminderMoments.DefaultOn(ReminderMoment.Night);
    /// <summary>Minutes past midnight for the night reminder.</summary>
    [JsonPropertyName("nightAt")] public int  NightAt { get; set; } = ReminderMoments.DefaultMinute(ReminderMoment.Night);

    /// <summary>
    /// Quiet when you're away: once you've been away a while, we stop telling you to come back. Default is on.
    /// </summary>
    [JsonPropertyName("goQuietWhenAway")] public bool GoQuietWhenAway { get; set; } = true;

    /// <summary>Whether a moment's nudge is switched on.</summary>
    public bool IsOn(ReminderMoment m) => m switch
    {
        ReminderMoment.Morning => MorningOn,
        ReminderMoment.Evening => EveningOn,
        _                      => NightOn,
    };

    /// <summary>When a moment's nudge fires, in minutes past midnight (so an old phone's value is never out of range).</summary>
    public int At(ReminderMoment m) => ReminderMoments.Clamp(m, m switch
    {
        ReminderMoment.Morning => MorningAt,
        ReminderMoment.Evening => EveningAt,
        _                      => NightAt,
    });

    /// <summary>Switch a moment's nudge on or off.</summary>
    public ReminderSettings With(ReminderMoment m, bool on) => m switch
    {
        ReminderMoment.Morning => this with { MorningOn = on },
        ReminderMoment.Evening => this with { EveningOn = on },
        _                      => this with { NightOn = on },
    };

    /// <summary>Move a moment's nudge to another time of day.</summary>
    public ReminderSettings WithMinute(ReminderMoment m, int minute)
    {
        // The minute is clamped before it is stored, so a value set through this method is already
        // in range. At still clamps on read, because deserialization and the public setters bypass
        // this path.
        var clamped = ReminderMoments.Clamp(m, minute);
        // Any moment other than Morning or Evening falls to the Night branch, which matches IsOn,
        // At and With. All four mappings therefore agree on where an unexpected enum value lands.
        return m switch
        {
            ReminderMoment.Morning => this with { MorningAt = clamped },
            ReminderMoment.Evening => this with { EveningAt = clamped },
            _                      => this with { NightAt   = clamped },
        };
    }

    /// <summary>How many of the three are switched on.</summary>
    public int CountOn => ReminderMoments.All.Count(IsOn);
}
