/*
 * Names the DNS class values the resolver writes into the records it makes itself.
 */
namespace CalneTo.Core.Dns;

/// <summary>DNS classes by name (RFC 1035 §3.2.4).</summary>
public static class DnsClass
{
    /// <summary>IN, the Internet class.</summary>
    public const ushort Internet = 1;
}
