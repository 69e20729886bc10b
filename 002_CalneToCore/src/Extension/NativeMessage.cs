/*
 * Builds each outgoing message to the extension as a UTF-8 JSON object, and judges from the last
 * report whether the extension has gone silent. Every builder passes a lambda to Write, which
 * opens the root object, runs the lambda and closes it, so the lambdas write only members. Each
 * message carries a "type" word and the protocol number "v". In every object, keys are written in
 * ordinal alphabetical order, and new fields should keep that order.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using CalneTo.Core.Policy;

namespace CalneTo.Core.Extension;

public static class NativeMessage
{
    public const int Version = 1;
    public static readonly TimeSpan Grace = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Membership uses the ordinal comparer, so the match is case-sensitive: "Adult_URL" is not in
    /// the set.
    /// </summary>
    public static IReadOnlySet<string> AdultKinds { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "adult_search", "adult_url", "page_text", "adult_site", "image_search",
        "reddit_adult_community", "social_post",
    };

    /// <summary>
    /// Greets a newly connected extension. The group and the policy version are each sent only
    /// when they are present.
    /// </summary>
    public static byte[] Welcome(string? group, long? policyVersion) => Write(w =>
    {
        if (group is not null)
        {
            w.WriteString("group", group);
        }
        if (policyVersion is { } v)
        {
            w.WriteNumber("policyVersion", v);
        }
        w.WriteString("type", "welcome");
        w.WriteNumber("v", Version);
    });

    public static byte[] Adopted() => Write(w =>
    {
        w.WriteString("type", "adopted");
        w.WriteNumber("v", Version);
    });

    /// <summary>
    /// The "until" key is left out when no time is given.
    /// </summary>
    public static byte[] Lock(long? until) => Write(w =>
    {
        w.WriteString("type", "lock");
        if (until is { } t)
        {
            w.WriteNumber("until", t);
        }
        w.WriteNumber("v", Version);
    });

    public static byte[] Door(bool open) => Write(w =>
    {
        w.WriteBoolean("open", open);
        w.WriteString("type", "door");
        w.WriteNumber("v", Version);
    });

    /// <summary>Restrictions only. Protection is not in this message.</summary>
    public static byte[] Today(SitesToday today)
    {
        ArgumentNullException.ThrowIfNull(today);
        return Write(w =>
        {
            // A site with no RestsUntil has no "restsUntil" key. With an empty Sites list the
            // message still carries an empty "sites" array.
            w.WriteString("day", today.Day);
            w.WriteStartArray("sites");
            foreach (var site in today.Sites)
            {
                w.WriteStartObject();
                w.WriteString("host", site.Host);
                w.WriteNumber("limitSeconds", site.LimitSeconds);
                if (site.RestsUntil is { } rest)
                {
                    w.WriteNumber("restsUntil", rest);
                }
                w.WriteNumber("usedSeconds", site.UsedSeconds);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteString("type", "today");
            w.WriteNumber("v", Version);
        });
    }

    public static byte[] Policy(PolicyDocument policy)
    {
        ArgumentNullException.ThrowIfNull(policy);
        return Write(w =>
        {
            // Follow is always true, whatever the policy holds.
            w.WriteBoolean("follow", true);
            w.WriteStartObject("lists");
            Strings(w, "allow", policy.Lists.Allow);
            Strings(w, "keywords", policy.Lists.Keywords);
            Strings(w, "sites", policy.Lists.Sites);
            w.WriteEndObject();
            w.WriteNumber("policyVersion", policy.Version);
            w.WriteStartArray("sites");
            foreach (var site in policy.Sites)
            {
                w.WriteStartObject();
                w.WriteString("host", site.Host);
                w.WriteString("kind", KindWord(site.Kind));
                // A limit is written only for Limit rules that have a value. A Limit rule with a
                // null LimitMinutes goes out with no "limitMinutes" key.
                if (site.Kind == RuleKind.Limit && site.LimitMinutes is { } limit)
                {
                    w.WriteNumber("limitMinutes", limit);
                }
                w.WriteStartArray("windows");
                foreach (var window in site.Windows)
                {
                    w.WriteStartObject();
                    w.WriteNumber("from", window.From);
                    w.WriteNumber("to", window.To);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteStartObject("toggles");
            w.WriteBoolean("adult", policy.Blocker.Adult);
            // Private windows are always sent as true. Unlike the other toggles, this one is not
            // read from the policy.
            w.WriteBoolean("privateWindows", true);
            w.WriteBoolean("safeSearch", policy.Blocker.SafeSearch);
            w.WriteEndObject();
            w.WriteString("type", "policy");
            w.WriteNumber("v", Version);
            w.WriteStartObject("video");
            w.WriteBoolean("instagramReels", policy.Video.InstagramReels);
            w.WriteBoolean("tiktok", policy.Video.Tiktok);
            w.WriteBoolean("youtubeShorts", policy.Video.YoutubeShorts);
            w.WriteEndObject();
            w.WriteStartObject("youtube");
            // Any ChannelMode value other than Allow or Block is sent as "off".
            w.WriteString("channelMode", policy.YouTube.ChannelMode switch
            {
                ChannelMode.Allow => "allow",
                ChannelMode.Block => "block",
                _ => "off",
            });
            Strings(w, "channels", policy.YouTube.Channels);
            w.WriteBoolean("strict", policy.Blocker.YouTubeStrict);
            w.WriteEndObject();
        });
    }

    /// <summary>
    /// Any kind other than the three named ones, including undefined enum values, becomes "always".
    /// </summary>
    public static string KindWord(RuleKind kind) => kind switch
    {
        RuleKind.Limit => "limit",
        RuleKind.AllowedAt => "allowedAt",
        RuleKind.BlockedAt => "blockedAt",
        _ => "always",
    };

    /// <summary>
    /// Quiet is not safe. An extension that has said nothing for longer than the grace period
    /// counts as silent.
    /// </summary>
    public static bool IsSilent(Beat? beat, DateTimeOffset now) =>
        beat is null || now - beat.At > Grace;

    /// <summary>
    /// Writes a named array of strings. An empty sequence gives [].
    /// </summary>
    private static void Strings(Utf8JsonWriter w, string name, IEnumerable<string> values)
    {
        w.WriteStartArray(name);
        foreach (var value in values)
        {
            w.WriteStringValue(value);
        }
        w.WriteEndArray();
    }

    /// <summary>
    /// Relaxed escaping leaves non-ASCII and HTML-sensitive characters as they are, so hosts,
    /// keywords and channel names are sent unescaped.
    /// </summary>
    private static readonly JsonWriterOptions Options = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private static byte[] Write(Action<Utf8JsonWriter> body)
    {
        var buffer = new ArrayBufferWriter<byte>(256);
        // The writer is disposed before WrittenSpan is read. Disposing flushes its pending bytes
        // into the buffer, and reading earlier could return a truncated message. The 256-byte
        // start capacity grows as needed.
        using (var w = new Utf8JsonWriter(buffer, Options))
        {
            w.WriteStartObject();
            body(w);
            w.WriteEndObject();
        }
        return buffer.WrittenSpan.ToArray();
    }

    /// <summary>
    /// Decodes a built message back into text, assuming the UTF-8 that Write produces.
    /// </summary>
    public static string Text(byte[] message) => Encoding.UTF8.GetString(message);
}
