/*
 * Reads the garden summary JSON into an immutable record and returns null for any body whose
 * required parts are missing or mistyped, so the record is never partly filled. Parse first checks
 * the available flag, then the build time, the stages and the three required tallies, then the
 * optional odds, milestone and new-seed count, which default to empty or 0. SwitchedOff separately
 * recognises an explicit available false. Int is the number reader that every field goes through.
 */
using System.Text.Json;

using CalneTo.Core.Streak;

namespace CalneTo.Core.Garden;

/// <summary>
///  The garden's snapshot from GET /v1/garden: the stages a regular plant passes,
///  the live counts, the planting odds in effect, and the one boundary awaiting
///  its ceremony. Read-only: nothing of it is authored.
/// </summary>
public sealed record GardenSnapshot(
    long BuiltAtMs,
    IReadOnlyList<GardenSnapshot.Stage> Stages,
    long Growing,
    long GrownDays,
    long KeptPlants,
    long NewSeeds,
    IReadOnlyList<GardenSnapshot.Odds> OddsList,
    long MilestoneAt,
    long MilestonePrev)
{
    /// <summary>
    ///  One stage as printed: its key, the day it starts from, its length.
    /// </summary>
    public sealed record Stage(string Key, int From, long N);

    /// <summary>
    ///  One row of the odds display: the inclusive day range and its percent.
    /// </summary>
    public sealed record Odds(int From, int To, int Pct);

    /// <summary>
    ///  Snapshots compare their lists by content, not by reference.
    /// </summary>
    public bool Equals(GardenSnapshot? other) =>
        other is not null &&
        BuiltAtMs == other.BuiltAtMs &&
        Growing == other.Growing &&
        GrownDays == other.GrownDays &&
        KeptPlants == other.KeptPlants &&
        NewSeeds == other.NewSeeds &&
        MilestoneAt == other.MilestoneAt &&
        MilestonePrev == other.MilestonePrev &&
        Stages.SequenceEqual(other.Stages) &&
        OddsList.SequenceEqual(other.OddsList);

    /// <summary>
    /// The hash covers a subset of what Equals compares, including only the stage count, so equal
    /// snapshots always hash alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(BuiltAtMs, Growing, GrownDays, Stages.Count);

    /// <summary>
    ///  Parses the snapshot body, or null when its shape is off (caller: skip the read,
    ///  render nothing - the garden still renders). Missing odds or milestone read as
    ///  empty and 0.
    /// </summary>
    public static GardenSnapshot? Parse(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // Anything but a literal true, whether false, missing or a non-boolean, reads as no
            // snapshot.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("available", out var available) ||
                available.ValueKind != JsonValueKind.True)
            {
                return null;
            }
            // Every curated tally of the snapshot is both: present, and finite - an
            // absent key skips the refresh instead of printing its 0.
            if (!root.TryGetProperty("built_at", out var built) ||
                built.ValueKind != JsonValueKind.String ||
                WireTime.Ms(built.GetString()) is not { } builtAt ||
                !root.TryGetProperty("stages", out var stages) ||
                stages.ValueKind != JsonValueKind.Array ||
                Int(root, "growing") is not { } growing ||
                Int(root, "grown_days") is not { } grownDays ||
                Int(root, "kept_plants") is not { } keptPlants)
            {
                return null;
            }
            var list = new List<Stage>();
            foreach (var s in stages.EnumerateArray())
            {
                // A single malformed stage rejects the whole snapshot, not just that row.
                if (s.ValueKind != JsonValueKind.Object ||
                    !s.TryGetProperty("key", out var key) ||
                    key.ValueKind != JsonValueKind.String ||
                    Int(s, "from") is not { } from ||
                    Int(s, "n") is not { } n)
                {
                    return null;
                }
                // The unchecked cast to int truncates a from value outside the int range.
                list.Add(new Stage(key.GetString()!, (int)from, n));
            }
            var odds = new List<Odds>();
            // Missing odds, or odds that are not an array, give an empty list; a present array
            // with one bad row rejects everything.
            if (root.TryGetProperty("odds", out var odd) && odd.ValueKind == JsonValueKind.Array)
            {
                foreach (var o in odd.EnumerateArray())
                {
                    // Int returns null for a non-object row, so such an entry also rejects the
                    // snapshot.
                    if (Int(o, "from") is not { } from ||
                        Int(o, "to") is not { } to ||
                        Int(o, "pct") is not { } pct)
                    {
                        return null;
                    }
                    odds.Add(new Odds((int)from, (int)to, (int)pct));
                }
            }
            // The milestone is optional as a whole and field by field; any missing part reads as
            // 0.
            long at = 0, prev = 0;
            if (root.TryGetProperty("milestone", out var milestone) &&
                milestone.ValueKind == JsonValueKind.Object)
            {
                at = Int(milestone, "at") ?? 0;
                prev = Int(milestone, "prev") ?? 0;
            }
            // The new-seed count is optional and defaults to 0.
            return new GardenSnapshot(builtAt, list, growing, grownDays, keptPlants, Int(root, "new_seeds_24h") ?? 0, odds, at, prev);
        }
        catch (JsonException)
        {
            // Malformed JSON text is reported as null, the same as a wrong shape.
            return null;
        }
    }

    /// <summary>
    ///  Is this the "off" body - `available` explicitly false?
    /// </summary>
    public static bool SwitchedOff(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            // Only an object with available explicitly false counts; a missing flag or unparsable
            // text returns false.
            return doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty("available", out var av) &&
                av.ValueKind == JsonValueKind.False;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns null unless the element is an object holding the property as a JSON number.
    /// </summary>
    private static long? Int(JsonElement o, string name)
    {
        if (o.ValueKind != JsonValueKind.Object ||
            !o.TryGetProperty(name, out var v) ||
            v.ValueKind != JsonValueKind.Number)
        {
            return null;
        }
        // Integral values in the long range are read exactly.
        if (v.TryGetInt64(out var n))
        {
            return n;
        }
        // A fractional value is truncated toward zero, so 2.9 gives 2.
        return v.TryGetDouble(out var d) && double.IsFinite(d) ? (long)d : null;
    }
}
