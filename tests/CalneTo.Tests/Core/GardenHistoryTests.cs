/*
 * Tests the garden's facts in Core: the ember in the garden wears what Kip's look shows.
 */
using CalneTo.Core.Garden;
using CalneTo.Core.Journey;
using CalneTo.Core.Kip;

namespace CalneTo.Tests.Core;

/// <summary>GardenHistory's facts, through the call GardenStore makes.</summary>
public sealed class GardenHistoryTests
{
    /// <summary>Shades bought and worn in the shop show on the garden's ember.</summary>
    [Fact]
    public void Garden_ember_wears_what_Kip_wears()
    {
        var facts = GardenHistory.Facts(null, false, [], null, DateTimeOffset.UnixEpoch, 0, new KipLook(Eyes: "shades"), null);

        Assert.Equal(EmberWear.Shades, (EmberWear)facts!.EmberWear);
    }
}
