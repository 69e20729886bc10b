/*
 * Converts policy documents, tokens, keys and time anchors to and from UTF-8 JSON through one
 * source-generated context, so every type is read and written with the same options. Encode and
 * Decode pass a value and its generated type info to JsonSerializer; Decode turns a JSON null into
 * a JsonException, and TryDecode turns any JsonException into false. Custom converters carry the
 * wire rules: dates as possibly fractional epoch milliseconds, a null switch as false, and rule
 * kinds, key holders and channel modes as words. Unknown words fall back to a fixed enum value
 * instead of failing the document.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace CalneTo.Core.Policy;

/// <summary>
/// How a policy crosses the wire — the device reads and writes the same document, whose keys are
/// the camelCase property names here.
/// </summary>
/// <remarks>
/// No reflection and no naming policy: every key is written out, so the interchange file is
/// exactly what <see cref="PolicyEncoder"/> would canonicalise next.
///
/// Dates travel as epoch <em>milliseconds</em>, because <see cref="Mac.MacSignature"/> signs
/// whatever bytes the policy contains — reformatting the dates on the way through would break
/// the signature over a policy that is otherwise intact.
/// <c>.NET</c> reads and still writes them as numbers.
/// </remarks>
[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    Converters = new[] { typeof(EpochMillisecondsJsonConverter), typeof(BoolOrNullJsonConverter) })]
[JsonSerializable(typeof(PolicyDocument))]
[JsonSerializable(typeof(Locks))]
[JsonSerializable(typeof(Sleep))]
[JsonSerializable(typeof(Cooldown))]
[JsonSerializable(typeof(DailyWindow))]
[JsonSerializable(typeof(MacKey))]
[JsonSerializable(typeof(LockCopy))]
[JsonSerializable(typeof(SignedUnlock))]
[JsonSerializable(typeof(TimeToken))]
[JsonSerializable(typeof(UnlockToken))]
[JsonSerializable(typeof(SpentUnlocks))]
[JsonSerializable(typeof(TimeAnchor))]
[JsonSerializable(typeof(TimeProblem))]
public sealed partial class PolicyJsonContext : JsonSerializerContext
{
}

/// <summary>Decodes and encodes policies, tokens, keys and anchors.</summary>
/// <remarks>
/// The JSON is decoded strictly: <c>JsonSerializer.Deserialize</c> throws on a value of the wrong
/// shape, on a missing required property, on invalid UTF-8 and on a nesting deeper than 64. Every
/// caller wants that made into a <c>false</c>, because the bytes it reads are someone else's bytes
/// — a token off the clipboard, a key fetched from a web host, an anchor far in the future.
/// </remarks>
public static class PolicyJson
{
    /// <summary>
    /// Serialises with the generated type info, so properties whose value is null are left out of
    /// the bytes under the context's WhenWritingNull option.
    /// </summary>
    public static byte[] Encode<T>(T value, JsonTypeInfo<T> type) =>
        JsonSerializer.SerializeToUtf8Bytes(value, type);

    public static byte[] Encode(PolicyDocument policy) => Encode(policy, PolicyJsonContext.Default.PolicyDocument);

    /// <summary>
    /// A top-level JSON null deserialises to null rather than throwing, so it is turned into a
    /// JsonException here; callers then handle one kind of failure.
    /// </summary>
    public static T Decode<T>(ReadOnlySpan<byte> json, JsonTypeInfo<T> type) =>
        JsonSerializer.Deserialize(json, type)
        ?? throw new JsonException($"null where a {typeof(T).Name} was expected");

    /// <summary>
    /// Same rule as the span overload, for JSON already held as a string.
    /// </summary>
    public static T Decode<T>(string json, JsonTypeInfo<T> type) =>
        JsonSerializer.Deserialize(json, type)
        ?? throw new JsonException($"null where a {typeof(T).Name} was expected");

    public static PolicyDocument Decode(ReadOnlySpan<byte> json) =>
        Decode(json, PolicyJsonContext.Default.PolicyDocument);

    /// <summary>
    /// <see langword="false"/> for anything that is not valid JSON of that shape. The exception is
    /// part of the deserialiser, not of the answer, so it is not in the signature.
    /// </summary>
    public static bool TryDecode<T>(
        ReadOnlySpan<byte> json, JsonTypeInfo<T> type,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out T? value)
    {
        try
        {
            value = JsonSerializer.Deserialize(json, type);
            // A document that is the literal null parses without an exception but still counts as
            // a failure, with value left null.
            return value is not null;
        }
        catch (JsonException)
        {
            // The out parameter must be assigned on every path; default is null for the reference
            // types decoded here.
            value = default;
            return false;
        }
    }
}

/// <summary>
/// A date as a number of epoch milliseconds — the wire's form of it.
/// </summary>
/// <remarks>
/// Fractional, because a whole number of milliseconds rounded to would move the date — and
/// <see cref="Mac.MacSignature"/> would then refuse to check the very policy it had just decoded.
/// A date that cannot be represented, either side of the year <c>0001</c> and <c>9999</c>, is
/// clamped to one of those.
/// </remarks>
public sealed class EpochMillisecondsJsonConverter : JsonConverter<DateTimeOffset>
{
    private const long MinMilliseconds = -62135596800000L; // 0001-01-01
    private const long MaxMilliseconds = +253402300799999L; // 9999-12-31

    /// <summary>
    /// <c>Date.distantPast</c>. <see cref="DateTimeOffset"/> cannot reach it
    /// (<see cref="DateTimeOffset.MinValue"/> is the year <c>1</c>), so it has to be given back as
    /// itself on the way out; on the way in the clamp would agree.
    /// </summary>
    internal const long SwiftDistantPastMilliseconds = -62135769600000L;

    public override DateTimeOffset Read(
        ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Only a JSON number is accepted, so a date written as a string is rejected rather than
        // parsed.
        if (reader.TokenType != JsonTokenType.Number || !reader.TryGetDouble(out var ms))
            throw new JsonException("A date is a number of epoch milliseconds.");

        // Inside the range, the number's text is read exactly, so a tick written out comes back.
        if (reader.TryGetDecimal(out var exact) && exact > MinMilliseconds && exact < MaxMilliseconds)
            return FromExactMilliseconds(exact);

        return FromMilliseconds(ms);
    }

    // A decimal holds the ticks exactly, so no split into whole and fraction is needed; inside the
    // range the sum stays within DateTimeOffset's ticks.
    private static DateTimeOffset FromExactMilliseconds(decimal ms) =>
        DateTimeOffset.UnixEpoch.AddTicks((long)decimal.Round(ms * TimeSpan.TicksPerMillisecond));

    public override void Write(
        Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options)
    {
        // Read clamps this distant-past number back to MinValue because it lies below
        // MinMilliseconds, so MinValue round-trips through the wire.
        if (value == DateTimeOffset.MinValue)
        {
            writer.WriteNumberValue(SwiftDistantPastMilliseconds);
            return;
        }

        // The split into whole milliseconds and a remainder is done in ticks — dividing a binary
        // double by 10 000 would leave an inexact remainder.
        var unix = (value - DateTimeOffset.UnixEpoch).Ticks;
        // DivRem truncates toward zero, so for a date before the epoch the remainder is negative:
        // for example, -15001 ticks gives -1 millisecond and a remainder of -5001 ticks.
        var milliseconds = Math.DivRem(unix, TimeSpan.TicksPerMillisecond, out var rest);
        if (rest == 0)
        {
            writer.WriteNumberValue(milliseconds);
            return;
        }

        // Moves a negative remainder into the range 0 to 9999 ticks. Continuing the example, -1
        // and -5001 become -2 and 4999, so the sum written below is -2 + 0.4999 = -1.5001, which
        // matches the tick count.
        if (rest < 0)
        {
            milliseconds--;
            rest += TimeSpan.TicksPerMillisecond;
        }

        // The whole part is added as a long and the sub-millisecond fraction as a decimal, so the
        // number written is exact and Read can take it apart again without a double's rounding.
        writer.WriteNumberValue(milliseconds + rest / (decimal)TimeSpan.TicksPerMillisecond);
    }

    // Ticks from the milliseconds the device wrote: whole milliseconds and the fraction rounded to
    // whole ticks, the rounding the signature is checked against.
    internal static DateTimeOffset FromMilliseconds(double ms)
    {
        if (!double.IsFinite(ms))
            throw new JsonException("A date is a finite number.");
        // At or beyond either bound, the date is returned as the end of the range without
        // computing ticks, so large magnitudes never reach the long conversion below.
        if (ms <= MinMilliseconds)
            return DateTimeOffset.MinValue;
        if (ms >= MaxMilliseconds)
            return DateTimeOffset.MaxValue;

        // Floor rather than truncation keeps the fraction between 0 and 1 for negative values too.
        // For -1.5001, the floor is -2, giving -20000 + round(0.4999 × 10000) = -15001 ticks, the
        // inverse of Write.
        var floor = Math.Floor(ms);
        var ticks = (long)floor * TimeSpan.TicksPerMillisecond
                  + (long)Math.Round((ms - floor) * TimeSpan.TicksPerMillisecond);

        // The clamp bounds the sum to DateTimeOffset's tick range, which its constructor requires,
        // and the offset is always zero, so every decoded date is UTC.
        return new DateTimeOffset(
            Math.Clamp(DateTimeOffset.UnixEpoch.UtcTicks + ticks,
                       DateTimeOffset.MinValue.UtcTicks, DateTimeOffset.MaxValue.UtcTicks),
            TimeSpan.Zero);
    }
}

/// <summary>
/// A switch read as <see langword="false"/> when the web keeps the key and sets it to
/// <c>null</c>.
/// </summary>
public sealed class BoolOrNullJsonConverter : JsonConverter<bool>
{
    /// <summary>
    /// Without this, the serializer rejects a JSON null for a non-nullable bool instead of handing
    /// it to Read.
    /// </summary>
    public override bool HandleNull => true;

    public override bool Read(
        ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.TokenType switch
        {
            JsonTokenType.True => true,
            JsonTokenType.False or JsonTokenType.Null => false,
            _ => throw new JsonException("A switch is true or false."),
        };

    /// <summary>
    /// Always writes true or false, so a switch that arrived as null goes back out as false.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, bool value, JsonSerializerOptions options) =>
        writer.WriteBooleanValue(value);
}

/// <summary>
/// A rule's <see cref="RuleKind"/> as the word the web writes — <c>"kind": "limit"</c>, not the
/// number a default enum serialisation would send.
/// </summary>
public sealed class RuleKindJsonConverter : JsonConverter<RuleKind>
{
    public override RuleKind Read(
        ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Unlike channel modes, a non-string kind such as a number or null fails the whole
        // document.
        if (reader.TokenType != JsonTokenType.String)
            throw new JsonException("A rule's kind is a word.");

        return reader.GetString() switch
        {
            "limit" => RuleKind.Limit,
            "allowedAt" => RuleKind.AllowedAt,
            "blockedAt" => RuleKind.BlockedAt,
            // A kind this code does not know reads as "always", so a rule written for a newer
            // version still loads.
            _ => RuleKind.Always,
        };
    }

    /// <summary>
    /// A value outside the three named kinds is written as "always", so a word read as Always
    /// because it was unknown is sent back as "always", not as the word that came in.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, RuleKind value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value switch
        {
            RuleKind.Limit => "limit",
            RuleKind.AllowedAt => "allowedAt",
            RuleKind.BlockedAt => "blockedAt",
            _ => "always",
        });
}

/// <summary>
/// <see cref="KeyHolder"/> as the word the web writes, rather than the number a default enum
/// serialisation would use. Anything other than <c>"ally"</c> reads as <c>Ember</c>, so a holder
/// this code has not seen yet moves neither party's key.
/// </summary>
public sealed class KeyHolderJsonConverter : JsonConverter<KeyHolder>
{
    public override KeyHolder Read(
        ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.String)
            throw new JsonException("A key's holder is a word.");

        // The comparison is exact and case-sensitive, so "Ally" or "ALLY" also reads as Ember.
        return reader.GetString() == "ally" ? KeyHolder.Ally : KeyHolder.Ember;
    }

    /// <summary>
    /// Every value other than Ally is written as "ember", matching the fallback in Read.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, KeyHolder value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value == KeyHolder.Ally ? "ally" : "ember");
}

/// <summary>
/// <see cref="ChannelMode"/> as the word the web writes.
/// </summary>
/// <remarks>
/// <em>Any</em> word this does not know reads as <see cref="ChannelMode.Off"/>, rather than one
/// unrecognised word dropping the whole policy. <c>null</c>, or any value that is not a word,
/// reads as <c>Off</c> too.
/// </remarks>
public sealed class ChannelModeJsonConverter : JsonConverter<ChannelMode>
{
    /// <summary>
    /// Lets a JSON null reach Read, where it falls into the non-string branch and yields Off.
    /// </summary>
    public override bool HandleNull => true;

    public override ChannelMode Read(
        ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.String)
        {
            // A converter must leave the reader on the last token of the value it consumed. Skip
            // moves past a whole object or array, which would otherwise leave the serializer
            // mid-value and fail the document.
            reader.Skip();
            return ChannelMode.Off;
        }

        // Matching is exact and case-sensitive: "Allow" reads as Off.
        return reader.GetString() switch
        {
            "allow" => ChannelMode.Allow,
            "block" => ChannelMode.Block,
            _ => ChannelMode.Off,
        };
    }

    /// <summary>
    /// Any value outside Allow and Block is written as "off", the same value Read gives for unknown
    /// input.
    /// </summary>
    public override void Write(
        Utf8JsonWriter writer, ChannelMode value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value switch
        {
            ChannelMode.Allow => "allow",
            ChannelMode.Block => "block",
            _ => "off",
        });
}
