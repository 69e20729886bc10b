/*
 * Parses the server's threads configuration JSON into immutable records that drive client
 * validation and posting gates. ThreadsConfig.Read hands its "limits" object to ThreadLimits.Read,
 * which succeeds only when every numeric bound is present, while the enabled flag and consent
 * version are still read. Topics are parsed one object at a time from a "topics" node, and the
 * public-profile record defaults any absent field to zero or false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using CalneTo.Core.Kip;

namespace CalneTo.Core.Community.Threads;

/// <summary>
/// Server-provided limits and shared vocabularies. Client constants are caps,
/// never authority: the server's values always win.
/// </summary>
public sealed record ThreadLimits(
    int TitleMin, int TitleMax, int BodyMax, int ReplyMax, int MaxDepth,
    IReadOnlyList<ThreadReportReason> ReportReasons,
    int ThreadsPerDay, int ThreadEverySeconds, int RepliesPerHour, int ReplyEverySeconds,
    int HelpfulPerHour, int ReportsPerHour, int JoinsPerHour)
{
    /// <summary>Null when any required bound is absent or malformed — never a
    /// half-parsed limit set that would drive client validation out of spec.</summary>
    public static ThreadLimits? Read(JsonNode? json)
    {
        if (json is not JsonObject o) return null;

        // Each bound is looked up by its wire key on the same object, and the chain below stops at
        // the first key that yields null.
        int? I(string key) => Wire.Int(o[key]);

        if (I("title_min") is not { } tMin
            || I("title_max") is not { } tMax
            || I("body_max") is not { } bodyMax
            || I("reply_max") is not { } replyMax
            || I("max_depth") is not { } depth
            || I("threads_per_day") is not { } perDay
            || I("thread_every_seconds") is not { } everySeconds
            || I("replies_per_hour") is not { } repliesHour
            || I("reply_every_seconds") is not { } replyEvery
            || I("helpful_per_hour") is not { } helpfulHour
            || I("reports_per_hour") is not { } reportsHour
            || I("joins_per_hour") is not { } joinsHour)
            return null;

        // The reason list is optional: a missing or non-array value gives an empty list instead of
        // rejecting the limits, and OfType drops entries that ThreadsKeys.Reason does not turn
        // into a ThreadReportReason.
        var reasons = o["report_reasons"] is JsonArray arr
            ? arr.Select(n => ThreadsKeys.Reason(Wire.Str(n))).OfType<ThreadReportReason>().ToList()
            : [];

        return new ThreadLimits(tMin, tMax, bodyMax, replyMax, depth, reasons,
            perDay, everySeconds, repliesHour, replyEvery, helpfulHour, reportsHour, joinsHour);
    }

    /// <summary>Compares the reason vocabulary by content, not by list identity.</summary>
    public bool Equals(ThreadLimits? other)
        => other is not null
            && TitleMin == other.TitleMin
            && TitleMax == other.TitleMax
            && BodyMax == other.BodyMax
            && ReplyMax == other.ReplyMax
            && MaxDepth == other.MaxDepth
            && ReportReasons.SequenceEqual(other.ReportReasons)
            && ThreadsPerDay == other.ThreadsPerDay
            && ThreadEverySeconds == other.ThreadEverySeconds
            && RepliesPerHour == other.RepliesPerHour
            && ReplyEverySeconds == other.ReplyEverySeconds
            && HelpfulPerHour == other.HelpfulPerHour
            && ReportsPerHour == other.ReportsPerHour
            && JoinsPerHour == other.JoinsPerHour;

    /// <summary>
    /// Only four bounds feed the hash, but any two limits that Equals accepts share those four
    /// values, so equal records still hash alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(TitleMin, TitleMax, BodyMax, ReplyMax);
}

/// <summary>The shared threads configuration document.</summary>
public sealed record ThreadsConfig(bool Enabled, int? ConsentVersion = null, ThreadLimits? Limits = null)
{
    /// <summary>
    /// The flag falls back to false when absent, and rejected limits leave Limits null without
    /// turning the feature off.
    /// </summary>
    public static ThreadsConfig Read(JsonNode? json) => new(
        Enabled: Wire.Bool(json?["enabled"], false),
        ConsentVersion: Wire.Int(json?["consent_version"]),
        Limits: ThreadLimits.Read(json?["limits"]));
}

/// <summary>A moderated topic on the shared read model. Membership flags ride
/// along and are meaningful only for an authenticated caller.</summary>
public sealed record ThreadTopic(
    string Slug,
    string Name,
    string Intro = "",
    int? MemberCount = null,
    bool? Joined = null,
    bool? Notify = null)
{
    public static ThreadTopic? Read(JsonObject o)
    {
        // A topic without a slug is skipped by returning null, while the name falls back to the
        // slug and the intro to an empty string.
        if (Wire.Str(o["slug"]) is not { } slug) return null;
        return new ThreadTopic(
            slug,
            Wire.Str(o["name"]) ?? slug,
            Wire.Str(o["intro"]) ?? "",
            Wire.Int(o["member_count"]),
            BoolOrNull(o["joined"]),
            BoolOrNull(o["notify"]));
    }

    /// <summary>
    /// Anything that is not a JSON value readable as a bool gives null, which keeps "not reported"
    /// distinct from false.
    /// </summary>
    internal static bool? BoolOrNull(JsonNode? n)
        => n is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null;

    public static IReadOnlyList<ThreadTopic> List(JsonNode? json)
        => ThreadsKeys.List(json?["topics"], Read);
}

/// <summary>The caller's public-profile consent and adult-confirmation state —
/// what any public write must be true of.</summary>
public sealed record ThreadPublicProfile(
    int ConsentVersion,
    int CurrentVersion,
    bool Consented,
    bool Adult,
    string? ConsentAt = null,
    string? AdultConfirmedAt = null)
{
    /// <summary>
    /// Missing fields read as version 0 and false, so an absent or empty profile leaves
    /// MayPostPublic false.
    /// </summary>
    public static ThreadPublicProfile Read(JsonNode? o) => new(
        Wire.Int(o?["consent_version"]) ?? 0,
        Wire.Int(o?["current_version"]) ?? 0,
        Wire.Bool(o?["consented"], false),
        Wire.Bool(o?["adult"], false),
        Wire.Str(o?["consent_at"]),
        Wire.Str(o?["adult_confirmed_at"]));

    /// <summary>Whether the caller may write publicly — consent and the
    /// stronger adult confirmation are both required.</summary>
    public bool MayPostPublic => Consented && Adult;
}
