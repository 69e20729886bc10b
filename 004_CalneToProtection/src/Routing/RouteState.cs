namespace CalneTo.Protection.Routing;

/// <summary>
/// Whether the product has the resolver, or has handed it back.
/// </summary>
public enum RouteState
{
    /// <summary>The resolver points at the product.</summary>
    Routed,

    /// <summary>The product has handed the resolver back.</summary>
    HandedBack,
}
