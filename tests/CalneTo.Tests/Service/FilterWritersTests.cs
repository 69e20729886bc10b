/*
 * The service's filter writers against the stand-in engine: a program cut leaves its program's
 * four blocks, not loopback, in the set's sublayer and an empty cut takes them away; the doors
 * leave two blocks a program and a permit an address, and fewer doors replace them. The service
 * reads none of these filters back (its own enumeration lists only its provider's), so the test
 * lists them through the stand-in engine's own enumeration, the one FwpmFilterEnum0 wraps.
 */
using System.Net;
using System.Text;
using CalneTo.Protection.Browsers;
using CalneTo.Service.Windows;
using CalneTo.Stubs.WindowsHost;
using Windows.Win32;
using Windows.Win32.NetworkManagement.WindowsFilteringPlatform;
using Xunit;
using Door = CalneTo.Protection.Extension.DoorPlan;
using Kept = CalneTo.Stubs.WindowsHost.WfpFilter;

namespace CalneTo.Tests.Service;

// The writers are marked for Windows; here they run on the stand-in compiled into the service.
#pragma warning disable CA1416
public sealed class FilterWritersTests
{
    /// <summary>The filters in a sublayer, as the engine holds them now.</summary>
    private static List<Kept> Filters(Guid subLayer)
    {
        long session = WfpEngine.Open(false, 0);
        try
        {
            Assert.Equal(0u, WfpEngine.CreateEnum(session, f => f.SubLayer == subLayer, out long list));
            Assert.Equal(0u, WfpEngine.NextFromEnum(list, uint.MaxValue, out var filters));
            WfpEngine.DestroyEnum(list);
            return filters;
        }
        finally { WfpEngine.Close(session); }
    }

    /// <summary>The program a filter's app id names (the stand-in's app id is the path), or "" for none.</summary>
    private static string AppOf(Kept filter) => filter.Conditions
        .Where(c => c.Field == PInvoke.FWPM_CONDITION_ALE_APP_ID)
        .Select(c => Encoding.Unicode.GetString(c.Value.Bytes!).TrimEnd('\0')).SingleOrDefault() ?? "";

    [Fact]
    public void AProgramCutBlocksItsProgramEverywhereButLoopbackAndAnEmptyCutLiftsIt()
    {
        string program = Environment.ProcessPath!;
        using var cut = new BrowserFirewall();
        cut.Set([program]);
        var kept = Filters(BrowserCutPlan.SubLayer);
        Guid[] layers = [PInvoke.FWPM_LAYER_ALE_AUTH_CONNECT_V4, PInvoke.FWPM_LAYER_ALE_AUTH_CONNECT_V6,
            PInvoke.FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V4, PInvoke.FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V6];
        Assert.Equal(layers.Order(), kept.Select(f => f.Layer).Order());
        Assert.All(kept, f =>
        {
            Assert.Equal(FWP_ACTION_TYPE.FWP_ACTION_BLOCK, f.Action);
            Assert.Equal(program, AppOf(f));
            Assert.Contains(f.Conditions, c => c.Field == PInvoke.FWPM_CONDITION_FLAGS
                && c.Match == FWP_MATCH_TYPE.FWP_MATCH_FLAGS_NONE_SET && c.Value.Scalar == PInvoke.FWP_CONDITION_FLAG_IS_LOOPBACK);
        });

        cut.Set([]);
        Assert.Empty(Filters(BrowserCutPlan.SubLayer));
    }

    [Fact]
    public void DoorsBlockEachProgramTwiceAndPermitEachAddressAndFewerReplaceThem()
    {
        string[] programs = [Environment.ProcessPath!, typeof(DoorFirewall).Assembly.Location];
        Guid v4 = PInvoke.FWPM_LAYER_ALE_AUTH_CONNECT_V4, v6 = PInvoke.FWPM_LAYER_ALE_AUTH_CONNECT_V6;
        using var doors = new DoorFirewall();
        doors.Set(programs, [IPAddress.Loopback, IPAddress.IPv6Loopback]);
        Assert.Equal(programs.SelectMany(p => new[] { (p, v4), (p, v6) }).Order(), Blocks().Order());
        Assert.Equal(new[] { v4, v6 }.Order(), Permits().Order());

        doors.Set([programs[0]], [IPAddress.Loopback]);
        Assert.Equal(new[] { (programs[0], v4), (programs[0], v6) }.Order(), Blocks().Order());
        Assert.Equal([v4], Permits());

        IEnumerable<(string, Guid)> Blocks() => Filters(Door.SubLayer)
            .Where(f => f.Action == FWP_ACTION_TYPE.FWP_ACTION_BLOCK).Select(f => (AppOf(f), f.Layer));
        IEnumerable<Guid> Permits() => Filters(Door.SubLayer).Where(f => f.Action == FWP_ACTION_TYPE.FWP_ACTION_PERMIT
            && f.Conditions.Any(c => c.Field == PInvoke.FWPM_CONDITION_IP_REMOTE_ADDRESS)).Select(f => f.Layer);
    }
}
