using CalneTo.Protection.Browsers;

namespace CalneTo.Protection.Vpn;

/// <summary>The one sub-layer the VPN pass owns -- what consumer VPN apps get, at 65532.</summary>
public static class VpnCutPlan
{
    /// <summary>
    /// The sub-layer's GUID.
    /// </summary>
    /// <remarks>
    /// Fixed rather than minted at install, so a later pass still finds what an earlier one left behind.
    /// </remarks>
    public static readonly Guid SubLayer =
        Guid.Parse("5c0e7d92-3b41-4f8a-9d26-e1a84b7f0c53");

    /// <summary>The set this pass uses every time, at 65532.</summary>
    public static AppCutSet Set { get; } = new(
        SubLayer:            SubLayer,
        SubLayerWeight:      65532,
        SubLayerName:        "CalneTo VPN apps",
        SubLayerDescription: "VPN apps: consumer VPN apps get no network. Work VPNs keep working.",
        FilterName:          "CalneTo: VPN app",
        Weight:              15,
        MostPrograms:        256);
}
