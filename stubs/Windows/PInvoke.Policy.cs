/*
 * Stands in for CsWin32's RefreshPolicyEx (userenv.dll), declared by hand since CsWin32 is not
 * served off Windows. Here the policy the service writes lives in the in-memory registry
 * (Registry.cs), which every reader sees at once, so a refresh has nothing left to apply.
 */
using Windows.Win32.Foundation;

namespace Windows.Win32;

internal static partial class PInvoke
{
    /// <summary>Asks for the machine's policy to be applied again; already in force here.</summary>
    internal static BOOL RefreshPolicyEx(BOOL bMachine, uint dwOptions) => true;
}
