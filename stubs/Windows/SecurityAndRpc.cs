/*
 * Stands in for the two CsWin32 types the service's firewall classes pass without filling in: the
 * security descriptor the WFP add functions take (always default here) and the RPC identity
 * FwpmEngineOpen0 takes (always null). Declared by hand since CsWin32 is not served off Windows.
 */
namespace Windows.Win32.Security
{
    /// <summary>A pointer to a security descriptor; the service passes none.</summary>
    internal readonly unsafe struct PSECURITY_DESCRIPTOR
    {
        internal readonly void* Value;

        internal PSECURITY_DESCRIPTOR(void* value) => Value = value;
    }
}

namespace Windows.Win32.System.Rpc
{
    /// <summary>Explicit credentials for an RPC connection; the service passes none.</summary>
    internal struct SEC_WINNT_AUTH_IDENTITY_W
    {
    }
}
