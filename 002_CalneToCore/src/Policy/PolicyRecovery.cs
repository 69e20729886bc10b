/*
 * Picks the policy to run with from three raw reads: the main policy, a last good copy, and a copy
 * holding only the version and locks. Load tries them in that order, puts newer copied locks onto
 * an older last good, and otherwise builds a default document around whatever locks it can
 * recover. Salvage pulls the locks out of a main file that will not decode as a whole.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalneTo.Core.Policy;

/// <summary>
/// A read that failed must land on the locked side; a temporary miss
/// must not strand the blocked with a stale passcode; an unreadable
/// file must not read as a reset.
/// </summary>
public sealed record LockCopy : IJsonOnDeserialized
{
    [JsonPropertyName("version")]
    public required long Version { get; init; }

    [JsonPropertyName("locks")]
    public required Locks Locks { get; init; }

    /// <summary>
    /// Parameterless, for the deserializer, which sets the required members through their init
    /// accessors.
    /// </summary>
    public LockCopy()
    {
    }

    [SetsRequiredMembers]
    public LockCopy(PolicyDocument policy)
    {
        Version = policy.Version;
        // Copied so that later edits to the policy's locks do not change this copy.
        Locks = policy.Locks.Copy();
    }

    /// <summary>
    /// A record's own copy constructor is what `with` calls; this one shares the original's Locks
    /// object instead of copying it.
    /// </summary>
    [SetsRequiredMembers]
    private LockCopy(LockCopy original)
    {
        Version = original.Version;
        Locks = original.Locks;
    }

    void IJsonOnDeserialized.OnDeserialized()
    {
        // required only demands that the property be present, so an explicit "locks": null would
        // get past it; throwing makes that a failed read.
        if (Locks == null)
            throw new JsonException("The lock's copy needs its locks.");
    }
}

public static class PolicyRecovery
{
    /// <summary>
    /// Where the answer came from. Unknown means the policy and the
    /// lock are both unreadable; the caller must not treat that as a
    /// first run.
    /// </summary>
    public enum Source { Policy, LastGood, Lock, Unknown, Fresh }

    /// <summary>
    /// Unreadable is true when a file existed and would not read. A
    /// caller that opens when this is false is choosing a reset.
    /// </summary>
    public sealed record Loaded(PolicyDocument Policy, Source Source, bool Unreadable)
    {
        public bool LockUnknown => Source == Source.Unknown;
    }

    /// <summary>
    /// byte[] is the whole-file read that returns null for a missing
    /// file, so each argument is null when there is nothing there.
    /// </summary>
    public static Loaded Load(byte[]? policy, byte[]? lastGood, byte[]? lockCopy)
    {
        // The lock's own copy can be newer than the last good; the
        // answer brought back must be the most recent policy on file.
        var copy = lockCopy != null
            && PolicyJson.TryDecode(lockCopy, PolicyJsonContext.Default.LockCopy, out var lockDoc)
            ? lockDoc
            : null;

        var policyDoc = Decode(policy);
        if (policyDoc != null)
            return new Loaded(policyDoc, Source.Policy, false);

        // The file existing and failing to produce a policy is the
        // distinction this method exists for.
        var unreadable = policy != null;

        var last = Decode(lastGood);
        if (last != null)
        {
            // Example: a last good at version 5 and a lock copy at version 7 give the last good
            // document with the copy's locks, while its version stays 5.
            if (copy != null && copy.Version > last.Version)
                last.Locks = copy.Locks.Copy();
            return new Loaded(last, Source.LastGood, unreadable);
        }

        var doc = new PolicyDocument();
        // The fallback starts with the adult blocker on, so a recovery that lost the main settings
        // leans toward blocking.
        doc.Blocker.Adult = true;

        if (copy != null)
        {
            doc.Version = copy.Version;
            doc.Locks = copy.Locks.Copy();
            // Unreadable is true here even when the main file was only absent, because the
            // settings come from the lock copy alone.
            return new Loaded(doc, Source.Lock, true);
        }

        // The lock's copy is inside the file that did not read.
        if (policy != null && Salvage(policy) is { } salvaged)
        {
            doc.Version = salvaged.Version;
            // Used without Copy because Salvage built this object fresh and nothing else holds it.
            doc.Locks = salvaged.Locks;
            return new Loaded(doc, Source.Lock, true);
        }

        // No policy, no last good, no copy. On a machine that had one
        // this is not a first run, just the record of what was locked,
        // and the caller must not open it without checking.
        if (unreadable || lastGood != null || lockCopy != null)
            return new Loaded(doc, Source.Unknown, true);

        // Reached only when none of the three files existed, and it skips the adult default.
        return new Loaded(new PolicyDocument(), Source.Fresh, false);
    }

    /// <summary>
    /// Element by element, since the file did not decode as one unit.
    /// Null when locks is missing; a temporary miss must not become
    /// an empty lock.
    /// </summary>
    internal static LockCopy? Salvage(byte[] data)
    {
        try
        {
            using var d = JsonDocument.Parse(data);
            var root = d.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("locks", out var locksEl))
                return null;

            var locks = JsonSerializer.Deserialize(locksEl, PolicyJsonContext.Default.Locks);
            if (locks == null)
                return null;

            // A saved document always has version. Default 0 would
            // lose to any last good, which is the safe bias.
            long version = root.TryGetProperty("version", out var v)
                && v.ValueKind == JsonValueKind.Number
                && v.TryGetInt64(out var n)
                ? n : 0;

            return new LockCopy { Version = version, Locks = locks };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    internal static PolicyDocument? Decode(byte[]? data)
    {
        return data != null
            && PolicyJson.TryDecode(data, PolicyJsonContext.Default.PolicyDocument, out var doc)
            ? doc
            : null;
    }
}
