/*
 * Holds the record of one daily tap waiting for the server, and parses the server's JSON reply to
 * it into a result and an optional reason.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using CalneTo.Core.Journey;

namespace CalneTo.Core.Kip;

/// <summary>
/// One queued daily tap.
/// </summary>
public sealed record KipDaily(
    string Owner,
    string Id,
    string Action,
    string? Slug,
    string Tz,
    int TzOffsetMin,
    long AtMs,
    string LocalDay,
    int Coins)
{
    public const int MaxQueued = 50;

    /// <summary>
    /// This is seven days in milliseconds: 7 × 24 × 3600 × 1000 = 604,800,000.
    /// </summary>
    public const long MaxAgeMs = 7L * 24 * 3600 * 1000;
}

/// <summary>
/// The server's answer to one daily tap.
/// </summary>
public sealed record KipDailyAnswer(string Result, string? Reason = null)
{
    public static KipDailyAnswer? Parse(JsonNode? json)
    {
        if (json is not JsonObject o)
        {
            // Anything but a JSON object yields null, which StaysCounted treats as keeping the
            // record.
            return null;
        }

        return new KipDailyAnswer(Wire.Str(o["result"]), Wire.Str(o["reason"]));
    }
}
