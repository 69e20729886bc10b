namespace CalneTo.Protection.Browsers;

/// <summary>
/// One of the filtering layers a per-application cut applies at.
/// </summary>
public enum AppCutLayer
{
    /// <summary>Outbound connections over IPv4.</summary>
    ConnectV4,

    /// <summary>Outbound connections over IPv6.</summary>
    ConnectV6,

    /// <summary>Accepted inbound connections over IPv4.</summary>
    AcceptV4,

    /// <summary>Accepted inbound connections over IPv6.</summary>
    AcceptV6,
}
