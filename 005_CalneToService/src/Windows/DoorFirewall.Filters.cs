/*
 * The filter half of DoorFirewall: AddBlocks shuts one browser program out of the network in both
 * connect layers, loopback aside, and AddPermit lets every program reach one address, weighted
 * above the blocks so a shut browser still reaches it.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Windows.Win32;
using CalneTo.Protection.Extension;

namespace CalneTo.Service.Windows;

internal sealed partial class DoorFirewall
{
    /// <summary>The block filters' weight; permits sit above it.</summary>
    private const byte BlockWeight = 8;

    /// <summary>A permit for one address, in the connect layer of its family.</summary>
    private static ulong AddPermit(SafeHandle engine, IPAddress address)
    {
        bool v6 = address.AddressFamily == AddressFamily.InterNetworkV6;
        unsafe
        {
            return WfpFilter.Add(engine, v6 ? PInvoke.FWPM_LAYER_ALE_AUTH_CONNECT_V6 : PInvoke.FWPM_LAYER_ALE_AUTH_CONNECT_V4,
                DoorPlan.SubLayer, null, "CalneTo door: reachable", permit: true, weight: BlockWeight + 4,
                persistent: false, network: address, prefix: v6 ? 128 : 32);
        }
    }

    /// <summary>The program's blocks, one per connect layer.</summary>
    private static unsafe List<ulong> AddBlocks(SafeHandle engine, string path)
    {
        Check(PInvoke.FwpmGetAppIdFromFileName0(path, out var appId), "find a browser");
        try
        {
            return
            [
                WfpFilter.Add(engine, PInvoke.FWPM_LAYER_ALE_AUTH_CONNECT_V4, DoorPlan.SubLayer, null, "CalneTo door: shut",
                    permit: false, weight: BlockWeight, persistent: false, appId: appId, loopback: false),
                WfpFilter.Add(engine, PInvoke.FWPM_LAYER_ALE_AUTH_CONNECT_V6, DoorPlan.SubLayer, null, "CalneTo door: shut",
                    permit: false, weight: BlockWeight, persistent: false, appId: appId, loopback: false),
            ];
        }
        finally
        {
            void* memory = appId;
            PInvoke.FwpmFreeMemory0(ref memory);
        }
    }
}
