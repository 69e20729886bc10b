namespace CalneTo.Protection.Routing;

/// <summary>
/// What a route pass found out.
/// </summary>
public enum RouteEvent
{
    /// <summary>Nothing worth telling about.</summary>
    None,
    /// <summary>The route came back, and the resolver has been taken again.</summary>
    Retaken,
    /// <summary>The route is gone, and the resolver has been handed back.</summary>
    HandedBack,
    /// <summary>The route is still gone; the resolver was already handed back.</summary>
    StillHandedBack,
    /// <summary>The pass could not run because something was busy; the next one tries again.</summary>
    Busy,
}
