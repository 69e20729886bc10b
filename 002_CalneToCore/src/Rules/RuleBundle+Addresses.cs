/*
 * Looks up blocked networks and port ranges held as fixed 24-byte records in the BlockedAddresses
 * section. CheckAddresses runs while the bundle loads and rejects unreadable or out-of-order
 * records. That ordering lets BlockedAddress binary-search by key and then step back over one
 * network's records to find a port range. AddressRules lists every readable record that carries a
 * reason.
 */
using System.Buffers.Binary;
using System.Net.Sockets;

namespace CalneTo.Core.Rules;

public sealed partial class RuleBundle
{
    // MARK: blocked addresses

    public int AddressCount =>
        _ranges.TryGetValue(Section.BlockedAddresses, out var r) ? r.Count : 0;

    /// Blocked address reason for this address and port, or null when not blocked.
    public AddressReason? BlockedAddress(NetAddress address, int port)
    {
        if (!_ranges.TryGetValue(Section.BlockedAddresses, out var entry) || entry.Count == 0) return null;
        var key = StoredAddress.KeyFor(address);
        // Finds the last record whose key, compared on its first 17 bytes, is not greater than the
        // address's key. found stays -1 when every record is greater.
        int low = 0, high = entry.Count - 1, found = -1;
        while (low <= high)
        {
            int mid = (low + high) >>> 1;
            var stored = Stored(mid);
            if (stored is not { } value) return null;
            if (key.AsSpan().SequenceCompareTo(value.Key.AsSpan(0, 17)) < 0) high = mid - 1;
            else
            {
                found = mid;
                low = mid + 1;
            }
        }

        if (found < 0 || Stored(found) is not { } net || !net.Contains(address)) return null;
        if (port is < 0 or > 65_535) return null;

        // Records of one network sit next to each other, so walking back from found visits each of
        // its port ranges. The first range that covers the port and has a reason wins.
        for (int i = found; i >= 0; i--)
        {
            if (Stored(i) is not { } entry2 || !entry2.SameNetwork(net)) break;
            if (port >= entry2.FirstPort && port <= entry2.LastPort && entry2.Reason is { } reason) return reason;
        }

        return null;

        StoredAddress? Stored(int i) => StoredAddress.Read(_data.AsSpan(entry.Offset + i * EntrySize, EntrySize));
    }

    /// All stored blocked-address rules.
    public IEnumerable<AddressRule> AddressRules()
    {
        if (!_ranges.TryGetValue(Section.BlockedAddresses, out var entry)) yield break;
        for (int i = 0; i < entry.Count; i++)
        {
            if (StoredAddress.Read(_data.AsSpan(entry.Offset + i * EntrySize, EntrySize)) is not { } stored)
                continue;
            if (stored.Reason is not { } reason) continue;
            yield return new AddressRule(stored.First, stored.Prefix, stored.FirstPort, stored.LastPort, reason);
        }
    }

    /// Verify the address section on load and sort order is preserved.
    private static void CheckAddresses(byte[] data, (int Count, int Offset, int Length) entry)
    {
        // Each record is EntrySize bytes, so Length must be exactly Count times EntrySize.
        if (entry.Count * (long)EntrySize != entry.Length)
            throw new FormatException($"sectionOutOfBounds({(uint)Section.BlockedAddresses})");
        StoredAddress? previous = null;
        for (int i = 0; i < entry.Count; i++)
        {
            var stored = StoredAddress.Read(data.AsSpan(entry.Offset + i * EntrySize, EntrySize));
            if (stored is not { } value)
                throw new FormatException($"sectionOutOfBounds({(uint)Section.BlockedAddresses})");
            // Records of the same network may follow each other freely. A new network must have a
            // larger key and, within the same family, must start after the previous record's Last.
            if (previous is { } before && !before.SameNetwork(value))
            {
                var compare = before.Key.AsSpan().SequenceCompareTo(value.Key);
                bool family = before.Family == value.Family && before.Last >= value.First;
                if (compare >= 0 || family)
                    throw new FormatException($"unsorted({(uint)Section.BlockedAddresses})");
            }

            previous = value;
        }
    }
}
