/*
 * Reads and writes two policy pieces by hand: a daily window as an object of from and to minute
 * counts, and an unlock credential with its form, salt, digest, rounds, optional tag and creation
 * time. The window reader is strict and throws on a missing or non-integer end. The credential
 * reader falls back to defaults for any field of the wrong type and passes over unknown ones. Each
 * writer emits the property names its reader accepts.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalneTo.Core.Policy;

/// <summary>
/// The from/to shape.
/// </summary>
public sealed class DailyWindowJsonConverter : JsonConverter<DailyWindow>
{
    /// <summary>
    /// With HandleNull false, Read never sees a JSON null, because the serializer deals with it
    /// before calling here.
    /// </summary>
    public override bool HandleNull => false;

    public override DailyWindow Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.StartObject)
            throw new JsonException("A window is an object.");

        int? from = null, to = null;
        while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
        {
            var name = reader.GetString();
            reader.Read();
            switch (name)
            {
                case "from": from = ReadMinute(ref reader); break;
                case "to": to = ReadMinute(ref reader); break;
                // Skip steps over an unknown property's value whole, even an object or array,
                // leaving the reader on its last token.
                default: reader.Skip(); break;
            }
        }

        if (from == null || to == null)
            throw new JsonException("A window needs from and to.");
        // A repeated from or to simply overwrites the earlier one, and neither value is range
        // checked here.
        return new DailyWindow(from.Value, to.Value);
    }

    private static int ReadMinute(ref Utf8JsonReader reader)
    {
        if (reader.TokenType != JsonTokenType.Number || !reader.TryGetInt32(out var value))
            throw new JsonException("A window's end is a whole number of minutes.");
        return value;
    }

    public override void Write(Utf8JsonWriter writer, DailyWindow value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteNumber("from", value.From);
        writer.WriteNumber("to", value.To);
        writer.WriteEndObject();
    }
}

/// <summary>
/// madeAt is a millisecond count; one that will not read is dropped
/// rather than failing the whole file.
/// </summary>
public sealed class LockOpenerJsonConverter : JsonConverter<LockOpener>
{
    public override LockOpener? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.StartObject)
        {
            // Skipping consumes the whole value so the reader ends where the serializer expects,
            // and the caller gets null instead of a credential.
            reader.Skip();
            return null;
        }

        // Defaults used when a property is missing or has the wrong type: key form, empty salt and
        // digest, one round.
        OpenerForm form = OpenerForm.Key;
        var salt = "";
        var digest = "";
        var rounds = 1;
        string? tag = null;
        DateTimeOffset? madeAt = null;

        while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
        {
            var name = reader.GetString();
            reader.Read();
            switch (name)
            {
                case "form":
                    form = reader.TokenType == JsonTokenType.String
                        && reader.GetString() == "card" ? OpenerForm.Card : OpenerForm.Key;
                    break;
                case "salt":
                    salt = reader.TokenType == JsonTokenType.String ? reader.GetString() ?? "" : "";
                    break;
                case "digest":
                    digest = reader.TokenType == JsonTokenType.String ? reader.GetString() ?? "" : "";
                    break;
                case "rounds":
                    // A rounds value that is not a number or does not fit an Int32, such as 1.5,
                    // falls back to 1.
                    rounds = reader.TokenType == JsonTokenType.Number && reader.TryGetInt32(out var r)
                        ? r : 1;
                    break;
                case "tag":
                    tag = reader.TokenType == JsonTokenType.String ? reader.GetString() : null;
                    break;
                case "madeAt":
                    madeAt = null;
                    if (reader.TokenType == JsonTokenType.Number && reader.TryGetDouble(out _))
                    {
                        try { madeAt = new EpochMillisecondsJsonConverter().Read(ref reader, typeof(DateTimeOffset), options); }
                        catch (JsonException) { madeAt = null; }
                    }
                    break;
            }
            // Runs after every property: it does nothing on the string and number values read
            // above, but steps over an object or array value, or the value of any unlisted
            // property, whole.
            reader.Skip();
        }

        return new LockOpener(form, salt, digest, rounds, tag, madeAt);
    }

    public override void Write(Utf8JsonWriter writer, LockOpener value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteString("form", value.Form == OpenerForm.Card ? "card" : "key");
        writer.WriteString("salt", value.Salt);
        writer.WriteString("digest", value.Digest);
        writer.WriteNumber("rounds", value.Rounds);
        // Tag and madeAt are written only when set, so an absent one reads back as null.
        if (value.Tag != null)
            writer.WriteString("tag", value.Tag);
        if (value.MadeAt is { } made)
        {
            writer.WritePropertyName("madeAt");
            new EpochMillisecondsJsonConverter().Write(writer, made, options);
        }
        writer.WriteEndObject();
    }
}
