/*
 * Keeps, on the machine, which install-count notes are still owed and which got a terminal answer,
 * and round-trips both to a small JSON record. A fresh ledger owes only the install note.
 * ProtectionOn adds the protected note once. Record moves a kind from pending to done on Accepted
 * or Refused. Write and Read persist both sets by their KindName words.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CalneTo.Core.Updates;

/// <summary>
/// Which moments are still owed, and which are already settled — kept on
/// the machine, because the notes carry nothing that identifies it (see
/// <see cref="InstallCountReport"/>).
/// </summary>
public sealed class InstallCountLedger
{
    /// <summary>
    /// Sorted sets keep each kind at most once and write them out in enum order.
    /// </summary>
    private readonly SortedSet<InstallCountKind> _pending, _done;

    /// <summary>What’s owed if nothing was written down: the one note
    /// that happens on first startup.</summary>
    public InstallCountLedger()
        : this([InstallCountKind.Install], []) { }

    private InstallCountLedger(IEnumerable<InstallCountKind> pending, IEnumerable<InstallCountKind> done)
    {
        _done = [.. done];
        // Built after _done so anything already settled is dropped from pending, even when a
        // record lists it in both.
        _pending = [.. pending.Where(k => !_done.Contains(k))];
    }

    public IReadOnlyCollection<InstallCountKind> Pending => _pending;
    public IReadOnlyCollection<InstallCountKind> Done => _done;

    /// <summary>Nothing is owed any more — a terminal answer for every one
    /// of the moments.</summary>
    public bool Finished => _done.Count == Enum.GetValues<InstallCountKind>().Length;

    /// <summary>Whether the protection milestone is already owed or
    /// done.</summary>
    public bool ProtectionSeen =>
        _pending.Contains(InstallCountKind.Protected) || _done.Contains(InstallCountKind.Protected);

    /// <summary>Marks the protection milestone owed, the first time only.</summary>
    /// <returns>Whether the milestone became pending just now.</returns>
    public bool ProtectionOn() => !ProtectionSeen && _pending.Add(InstallCountKind.Protected);

    /// <summary>Records an answer; Later and Offline leave the milestone
    /// pending.</summary>
    /// <returns>Whether something changed and the ledger must be saved.</returns>
    public bool Record(InstallCountKind kind, InstallCountAnswer answer)
    {
        // A kind that isn't pending, because it is already done or was never owed, changes
        // nothing, so a repeated answer asks for no save.
        if (answer is InstallCountAnswer.Later or InstallCountAnswer.Offline
            || !_pending.Remove(kind))
            return false;
        _done.Add(kind);
        return true;
    }

    /// <summary>What to write down.</summary>
    public string Write() => new JsonObject
    {
        ["pending"] = new JsonArray(_pending.Select(k => (JsonNode)InstallCountReport.KindName(k)).ToArray()),
        ["done"] = new JsonArray(_done.Select(k => (JsonNode)InstallCountReport.KindName(k)).ToArray())
    }.ToJsonString();

    /// <summary>Yesterday’s record, read back; <c>null</c> when there is
    /// none or it isn’t one.</summary>
    public static InstallCountLedger? Read(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        try
        {
            // Valid JSON that isn't an object, including the literal null, gives null just like
            // malformed text. Missing or non-array fields read as empty sets, so {} yields a
            // ledger that owes nothing.
            var doc = JsonNode.Parse(text) as JsonObject;
            return doc is null ? null : new InstallCountLedger(Kinds(doc["pending"]), Kinds(doc["done"]));
        }
        catch (JsonException) { return null; }
    }

    private static IEnumerable<InstallCountKind> Kinds(JsonNode? node)
    {
        if (node is not JsonArray array)
            yield break;
        // Unknown words and non-string items are skipped, and a repeated word collapses in the
        // set.
        foreach (var item in array)
            if (item is JsonValue v && v.GetValueKind() == JsonValueKind.String)
                switch (v.GetValue<string>())
                {
                    case "install": yield return InstallCountKind.Install; break;
                    case "protected": yield return InstallCountKind.Protected; break;
                }
    }
}
