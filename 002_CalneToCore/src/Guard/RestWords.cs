/*
 * Turns a rest judgment into the localized strings of the blocking message. The title and holder
 * lines are chosen by kind, and the reason line includes a time when the judgment carries one. A
 * final line names what stays open. Every string goes through Lang.T or Lang.F, and the only
 * system read is the local time zone used by the default time formatter.
 */
using CalneTo.Core.Languages;
using CalneTo.Core.Policy;

namespace CalneTo.Core.Guard;

/// <summary>
/// Word production for the rest message (spec §19.6): the title, the holder line, and the body's
/// reason line, from the judgment's own kind and value — zero system reads.
/// </summary>
public static class RestWords
{
    /// <summary>The title words (spec §19.6).</summary>
    public static string Title(RestKind kind) => kind switch
    {
        RestKind.Sleep => Lang.T("Time to rest"),
        RestKind.Sos => Lang.T("You’re in Urge SOS"),
        RestKind.NewApp => Lang.T("This app waits to be allowed"), //spec §6.3.4/§18.2; fixed title (spec §19.6)
        _ => Lang.T("This app is resting"),
    };

    /// <summary>The holder line; null for SOS, which never targets an app (spec §19.6).</summary>
    public static string? Holder(RestKind kind) => kind switch
    {
        RestKind.Sos => null,
        RestKind.Sleep => Lang.T("Sleep mode"),
        RestKind.NewApp => Lang.T("Block new apps"),
        _ => Lang.T("App schedules"),
    };

    /// <summary>The body's reason line, rendered by the judgment's own kind. <paramref name="time"/> renders
    /// an absolute time; the default is the <c>h:mm tt</c> shape in local time.</summary>
    public static string Line(RestReason reason, Func<DateTimeOffset, string>? time = null)
    {
        ArgumentNullException.ThrowIfNull(reason);
        // Without a formatter, the reason's time goes through ShortTime in the local zone; 21:30
        // UTC shows as 9:30 PM when the local zone is UTC.
        time ??= at => ShortTime(at);
        // This stays null when the reason carries no time, and every timed kind then falls back to
        // its untimed sentence.
        string? until = reason.Until is { } u ? time(u) : null;
        // LimitReached, Always and NewApp never show a time, even when one is set. Unlisted kinds
        // get the generic sentence, the same words as the default title.
        return reason.Kind switch
        {
            RestKind.Sleep => until is not null ? Lang.F("Sleep mode keeps this app closed until {0}.", until)
                : Lang.T("Sleep mode keeps this app closed until morning."),
            RestKind.Sos => until is not null ? Lang.F("Everything rests until {0}. Breathe; Ember’s with you.", until)
                : Lang.T("Everything rests until the timer ends. Breathe; Ember’s with you."),
            RestKind.LimitReached => Lang.T("Today’s time for this app is used up. It opens again tomorrow."),
            RestKind.BlockedTime => until is not null ? Lang.F("It opens again at {0}.", until)
                : Lang.T("It opens again when its blocked time ends."),
            RestKind.OutsideAllowedTime => until is not null ? Lang.F("It opens at {0}.", until)
                : Lang.T("It isn’t open at this time."),
            RestKind.Always => Lang.T("You chose to keep this app closed."),
            RestKind.NewApp => Lang.T("Apps installed lately stay closed until you allow them in CalneTo."),
            _ => Lang.T("This app is resting"),
        };
    }

    /// <summary>The line naming what stays open — <c>null</c> when there are no names to speak.</summary>
    public static string? LetThrough(IReadOnlyList<string> names)
    {
        ArgumentNullException.ThrowIfNull(names);
        // An empty list gives no line at all rather than an empty sentence.
        if (names.Count == 0) return null;
        // Two names join with "and"; three or more use a serial comma, so A, B, C gives "A, B, and
        // C".
        string list = names.Count switch
        {
            1 => names[0],
            2 => Lang.F("{0} and {1}", names[0], names[1]),
            _ => Lang.F("{0}, and {1}", string.Join(", ", names.Take(names.Count - 1)), names[^1]),
        };
        // Only a single name takes the singular verb.
        return names.Count == 1 ? Lang.F("{0} stays open.", list) : Lang.F("{0} stay open.", list);
    }

    /// <summary>The short time (spec §9.3): <c>h:mm tt</c> in <paramref name="zone"/> (default local).</summary>
    public static string ShortTime(DateTimeOffset at, TimeZoneInfo? zone = null)
        => TimeZoneInfo.ConvertTime(at, zone ?? TimeZoneInfo.Local).ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture);
}
