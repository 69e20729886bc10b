/*
 * The filter half of AppCutFirewall: Add writes one program's cut, a block filter per layer the
 * set names at the set's weight, matched by the program's app id, and returns their ids.
 */
using System.Runtime.InteropServices;
using CalneTo.Protection.Browsers;
using Windows.Win32;

namespace CalneTo.Service.Windows;

internal partial class AppCutFirewall
{
    /// <summary>The program's filters, all under one app id.</summary>
    private unsafe List<ulong> Add(SafeHandle engine, string path, AppCutFilter[] filters)
    {
        Check(PInvoke.FwpmGetAppIdFromFileName0(path, out var appId), "find a program to cut");
        try
        {
            var ids = new List<ulong>(filters.Length);
            foreach (var filter in filters)
                ids.Add(WfpFilter.Add(engine, LayerKey(filter.Layer), _set.SubLayer, null, _set.FilterName,
                    permit: false, weight: filter.Weight, persistent: false, appId: appId,
                    loopback: filter.ExceptLoopback ? false : null));
            return ids;
        }
        finally
        {
            void* memory = appId;
            PInvoke.FwpmFreeMemory0(ref memory);
        }
    }
}
