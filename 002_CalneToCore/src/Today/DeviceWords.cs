/*
 * Turns a reset's device into a phrase that fits into a sentence, and its time into text when it
 * happened today. InSentence branches on StreakAcross.KindOf and takes browser names from
 * StreakAcross.BrowserOf. WhenText compares calendar days in one zone and formats with the
 * culture's short time pattern.
 */
namespace CalneTo.Core.Today;

using System.Globalization;
using CalneTo.Core.Languages;
using CalneTo.Core.Streak;

/// <summary>
/// The sentence about which device made a reset, read from <see cref="StreakAcross.KindOf"/> and
/// <see cref="StreakAcross.BrowserOf"/>.
/// </summary>
public static class DeviceWords
{
    /// <summary>
    /// What made the reset, as it stands in a sentence: <c>your Android phone</c>, <c>Firefox on Windows</c>,
    /// and <c>another device</c> where nothing is known.
    /// </summary>
    public static string InSentence(StreakAcross.Device? device)
    {
        // A null device gets the same wording as an unknown kind.
        if (device is null) return Lang.T("another device");

        switch (StreakAcross.KindOf(device))
        {
            case StreakAcross.Kind.Phone:
                // Platform decides when it is set, and Os is consulted only when Platform is null;
                // both comparisons ignore case. Any phone not found to be iOS is called an Android
                // phone, including one with neither field set.
                bool ios = (device.Platform?.ToLowerInvariant() == "ios") || (device.Platform is null && device.Os?.ToLowerInvariant() == "ios");

                return ios ? Lang.T("your other iPhone") : Lang.T("your Android phone");
            case StreakAcross.Kind.Browser:
                // The Os is added only when it is not blank, giving e.g. "Firefox on Windows";
                // otherwise the browser name stands alone.
                string browser = StreakAcross.BrowserOf(device);
                return string.IsNullOrWhiteSpace(device.Os) ? browser : Lang.F("{0} on {1}", browser, device.Os);
            case StreakAcross.Kind.Mac:
                return Lang.T("your Mac");
            case StreakAcross.Kind.Windows:
                return Lang.T("your Windows PC");
            default:
                return Lang.T("another device");
        }
    }

    /// <summary>
    /// The time the reset was made, in the given zone (the local one by default), but only when it was
    /// today; otherwise null.
    /// </summary>
    public static string? WhenText(long? atMs, DateTimeOffset now, TimeZoneInfo? zone = null, CultureInfo? culture = null)
    {
        // With no time known there is nothing to show.
        if (atMs is not { } ms) return null;

        TimeZoneInfo here = zone ?? TimeZoneInfo.Local;
        // The instant is moved into the zone before its date is taken, so "today" means the zone's
        // calendar day, not the UTC day.
        DateTimeOffset at = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(ms), here);
        // Example: a reset at 23:30 yesterday in the zone gives null even when it was only an hour
        // ago.
        if (at.Date != TimeZoneInfo.ConvertTime(now, here).Date) return null;

        CultureInfo c = culture ?? CultureInfo.CurrentCulture;
        return at.ToString(c.DateTimeFormat.ShortTimePattern, c);
    }
}
