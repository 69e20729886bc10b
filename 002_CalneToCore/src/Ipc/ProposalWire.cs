/*
 * Builds the JSON body of one policy command and reads the service's decision back. Encode writes
 * the policy as raw JSON, then the op word, then only the optional members that were given.
 * ReadDecision turns a reply into a ProposalDecision or null. ProposalDecision.Refusal maps a
 * refusedUnlock's first field to an UnlockRefusal through ProposalOutcome.RefusalOf.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CalneTo.Core.Policy;

namespace CalneTo.Core.Ipc;

/// <summary>
/// What a command and its decision are like on the pipe: one command, and one answer to it,
/// read as named typed members of a body, never more.
/// </summary>
public static class ProposalWire
{
    /// <summary>
    /// One command's body for the service: the proposed policy, the command's word, and what carries
    /// it — a base version, a signed unlock, a proof, the device, or a removal mark. Members not given are left out.
    /// </summary>
    /// <param name="policy">The proposed policy.</param>
    /// <param name="op">The command's word.</param>
    /// <param name="baseVersion">What the client last had, for one that writes.</param>
    /// <param name="unlock">A signed unlock to carry.</param>
    /// <param name="proof">A proof token to carry.</param>
    /// <param name="device">The device the command is from, if any.</param>
    /// <param name="removing">Marks the command as a removal.</param>
    /// <returns>The body as text.</returns>
    public static string Encode(PolicyDocument policy, string op,
        long? baseVersion = null, SignedUnlock? unlock = null, string? proof = null, string? device = null,
        bool removing = false)
    {
        using var stream = new MemoryStream();
        // The writer sits in its own using, so it is flushed and disposed before stream.ToArray
        // reads the bytes.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WritePropertyName("policy");
            // Passing true makes the writer validate the raw JSON and throw rather than write a
            // broken body.
            writer.WriteRawValue(PolicyJson.Encode(policy), true);
            writer.WriteString("op", op);
            if (baseVersion is { } v)
            {
                writer.WriteNumber("baseVersion", v);
            }

            if (unlock is { } u)
            {
                writer.WriteStartObject("unlock");
                writer.WriteString("payload", u.Payload);
                writer.WriteString("sig", u.Sig);
                // A null Kid leaves the member out of the unlock object.
                if (u.Kid is not null)
                {
                    writer.WriteString("kid", u.Kid);
                }

                writer.WriteEndObject();
            }

            // A proof is written whenever it is non-null, even empty, while a device below is
            // skipped when null or empty.
            if (proof is not null)
            {
                writer.WriteString("proof", proof);
            }

            if (!string.IsNullOrEmpty(device))
            {
                writer.WriteString("device", device);
            }

            if (removing)
            {
                // Written only when true; false leaves the member out.
                writer.WriteBoolean("removing", true);
            }

            writer.WriteEndObject();
        }

        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Reads the service's answer. An empty or unparsable body, or one without an outcome word,
    /// is nothing (the client writes it off as the service gone).
    /// </summary>
    /// <param name="body">The answer's body.</param>
    /// <returns>What was said, or null when there was nothing sensible.</returns>
    public static ProposalDecision? ReadDecision(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        JsonNode? root;
        try
        {
            // Malformed JSON throws JsonException, which is turned into null below.
            root = JsonNode.Parse(body);
        }
        catch (JsonException)
        {
            return null;
        }

        // The outcome must be a JSON string; a number, an object or a missing member all give
        // null.
        if (root is not JsonObject o ||
            o["outcome"] is not JsonValue { } outcome ||
            !outcome.TryGetValue<string>(out var said))
        {
            return null;
        }

        // Until is read as Unix milliseconds; a missing or non-integer value leaves it null.
        DateTimeOffset? until = o["until"] is JsonValue { } uv && uv.TryGetValue<long>(out var ms)
            ? DateTimeOffset.FromUnixTimeMilliseconds(ms)
            : null;
        var fields = new List<string>();
        if (o["fields"] is JsonArray { } carried)
        {
            foreach (var node in carried)
            {
                // Entries that are not strings are dropped, and the order of the rest is kept, so
                // Refusal reads the first string field.
                if (node is JsonValue { } w && w.TryGetValue<string>(out var name))
                {
                    fields.Add(name);
                }
            }
        }

        return new ProposalDecision(said, until, fields);
    }
}

/// <summary>A decision, as much as is safe to carry through the interface.</summary>
public sealed record ProposalDecision(string Outcome, DateTimeOffset? Until, IReadOnlyList<string> Fields)
{
    /// <summary>The service's own reason word for the refusal, when that is what was decided.</summary>
    public UnlockRefusal? Refusal =>
        Outcome == ProposalOutcome.RefusedUnlock
            ? ProposalOutcome.RefusalOf(Fields.FirstOrDefault())
            : null;
}
