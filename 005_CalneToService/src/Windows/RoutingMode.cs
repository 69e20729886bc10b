/*
 * Names the ways DNS can be routed to the loopback resolver.
 */
namespace CalneTo.Service.Windows;

/// <summary>How the machine's names reach the resolver, as the last proof found it.</summary>
internal enum RoutingMode
{
    /// <summary>No proven route.</summary>
    None,

    /// <summary>The name-resolution policy rule.</summary>
    Policy,

    /// <summary>Each adapter's DNS server set to loopback.</summary>
    Adapters,
}
