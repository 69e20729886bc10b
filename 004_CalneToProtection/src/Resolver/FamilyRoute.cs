/*
 * Describes one family-safe upstream: its id, the literal addresses it is reached at, its DNS over
 * HTTPS endpoint, and the addresses it answers a name it blocks with.
 */
namespace CalneTo.Protection.Resolver;

/// <summary>One family-safe resolver the family line can ask.</summary>
/// <param name="Id">The route's name in timings and logs.</param>
/// <param name="Addresses">Its literal addresses, so asking it needs no name resolution.</param>
/// <param name="Endpoint">Its DNS over HTTPS address.</param>
/// <param name="BlockAddresses">What it answers a blocked name with.</param>
public sealed record FamilyRoute(string Id, IReadOnlyList<string> Addresses, Uri Endpoint, IReadOnlyList<string> BlockAddresses);
