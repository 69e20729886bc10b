using CalneTo.Core.Guard;

namespace CalneTo.Protection.Browsers;

/// <summary>The one catch-all sub-layer this pass owns -- what other browsers and Tor get, at 65533.</summary>
public static class BrowserCutPlan
{
    /// <summary>
    /// The catch-all's GUID.
    /// </summary>
    /// <remarks>
    /// Fixed rather than minted at install, so a later pass still finds what an earlier one left behind.
    /// </remarks>
    public static readonly Guid SubLayer =
        Guid.Parse("3f6e2b1a-8c4d-4e7f-a2b5-6d1c9e0f4a27");

    /// <summary>The set this pass uses every time, at 65533.</summary>
    public static AppCutSet Set { get; } = new(

        SubLayer:            SubLayer,
        SubLayerWeight:      65533,
        SubLayerName:        "CalneTo browsers",
        SubLayerDescription: "Other browsers and Tor: browsers CalneTo doesn't reach get no network.",
        FilterName:          "CalneTo: other browser",

        Weight:              15,
        MostPrograms:        256);
}
