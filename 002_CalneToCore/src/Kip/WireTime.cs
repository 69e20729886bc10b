/*
 * Turns a timestamp string from the server into a UTC instant, and treats anything it cannot read
 * as absent.
 */
using System.Globalization;
using JetBrains.Annotations;

namespace CalneTo.Core.Kip;

/// <summary>
/// Dates on the wire, for callers that keep their own.
/// </summary>
[PublicAPI]
public static class WireTime
{
    /// An instant as the server wrote it, in UTC, or null when there is
    /// nothing there to read — an absent key, an explicit null, or a value
    /// DateTimeOffset will not take.
    public static DateTimeOffset? Parse(string? text)
    {
        // A string with no offset is taken as UTC rather than as device-local time, and one with
        // an offset is shifted to UTC, so the result depends on neither the device's zone nor its
        // culture.
        return string.IsNullOrEmpty(text)
               || !DateTimeOffset.TryParse(
                   text,
                   CultureInfo.InvariantCulture,
                   DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                   out var value)
            ? null
            : value;
    }
}
