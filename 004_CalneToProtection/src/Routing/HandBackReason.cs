namespace CalneTo.Protection.Routing;

/// <summary>
/// Why the product has handed the resolver back to the system.
/// </summary>
public enum HandBackReason
{
    /// <summary>The product's own loopback transport is shut.</summary>
    LoopbackShut,

    /// <summary>The route could not be proven.</summary>
    RouteNotProven,
}
