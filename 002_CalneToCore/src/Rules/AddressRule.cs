/*
 * One blocked network with a port range and the reason it is blocked, as a rules bundle carries it
 * in its BlockedAddresses section. RuleBundleWriter sorts and encodes these; RuleBundle reads them
 * back through StoredAddress and lists them for the firewall plan.
 */
using System.Net.Sockets;

namespace CalneTo.Core.Rules;

/// <summary>
/// A blocked network: its address and prefix length (0–32 for IPv4, 0–128 for IPv6), the remote
/// ports it covers and why it is blocked.
/// </summary>
public sealed record AddressRule(NetAddress Network, int Prefix, ushort FirstPort, ushort LastPort, AddressReason Reason)
{
    /// <summary>IPv4 or IPv6, read off the address's mapped form.</summary>
    public AddressFamily Family => Network.IsIPv4 ? AddressFamily.InterNetwork : AddressFamily.InterNetworkV6;

    /// <summary>The first address of the network.</summary>
    public NetAddress First => Network.FirstOfPrefix(StoredAddress.Bits(Family, Prefix));

    /// <summary>The last address of the network.</summary>
    public NetAddress Last => Network.LastOfPrefix(StoredAddress.Bits(Family, Prefix));

    /// <summary>The bytes the writer sorts by: the whole record, so the network key leads.</summary>
    public byte[] SortKey() => Encoded();

    /// <summary>The rule as one fixed-size record of the BlockedAddresses section.</summary>
    public byte[] Encoded() => StoredAddress.Write(Family, First, Prefix, FirstPort, LastPort, Reason);
}
