/*
 * Sorts a connection as no VPN, a work VPN or a consumer VPN; NotVpn is the zero default.
 */
namespace CalneTo.Core.Guard;

public enum VpnKind
{
    NotVpn,
    Work,
    Consumer,
}
