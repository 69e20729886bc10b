/*
 * The filter half of RestFirewall: Add blocks one program in the four connect and accept layers,
 * matched by its app id, and returns the new filters' ids.
 */
using System.Runtime.InteropServices;
using static global::Windows.Win32.PInvoke;

namespace CalneTo.Service.Windows;

internal sealed partial class RestFirewall
{
    /// <summary>Blocks the program's traffic in every layer; loopback traffic is left alone.</summary>
    private static unsafe List<ulong> Add(SafeHandle engine, string path)
    {
        Check(FwpmGetAppIdFromFileName0(path, out var appId), "find a resting app");
        try
        {
            var ids = new List<ulong>(Layers.Length);
            foreach (var layer in Layers)
                ids.Add(WfpFilter.Add(engine, layer, SubLayerKey, null, "CalneTo rests: " + Path.GetFileName(path),
                    permit: false, weight: 15, persistent: false, appId: appId, loopback: false));
            return ids;
        }
        finally
        {
            void* memory = appId;
            FwpmFreeMemory0(ref memory);
        }
    }
}
