using CalneTo.Core.Guard;
using CalneTo.Protection.Browsers;

namespace CalneTo.Protection.Vpn;

/// <summary>
/// The keeper for VPN apps. Each program is judged by what its file is, and the cut set follows
/// the VPN cut plan: only a consumer VPN is cut, work VPNs never.
/// </summary>
public sealed class VpnKeeper : ProgramCutKeeper
{
    /// <summary>
    /// Creates the keeper. It is bound to the block filter, the program reader, and the install and
    /// Windows folders the judgement is made against.
    /// </summary>
    public VpnKeeper(IProgramReader reader, IAppCut cut, string installFolder, string windowsFolder)
        : base(reader, cut, VpnCutPlan.Set, (facts, _) => VpnIdentity.Judge(facts, installFolder, windowsFolder).Cut, installFolder, windowsFolder)
    {
    }
}
