/*
 * The filter half of FirewallRules: AddFilter writes one plan rule as a persistent filter under
 * CalneTo's provider and sublayer, and EnumerateOurFilters lists the ids of CalneTo's filters in
 * both connect layers, optionally only those carrying one name, showing each name it finds to a
 * callback.
 */
using System.Runtime.InteropServices;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.NetworkManagement.WindowsFilteringPlatform;
using CalneTo.Protection.Firewall;

namespace CalneTo.Service.Windows;

internal static partial class FirewallRules
{
    /// <summary>One rule in one layer: its name, action, weight, and the service's app id when it is the service's own.</summary>
    private static unsafe void AddFilter(SafeHandle engine, Guid layer, FirewallRule rule, FWP_BYTE_BLOB* appId)
    {
        var provider = ProviderKey;
        WfpFilter.Add(engine, layer, SubLayerKey, &provider, "CalneTo: " + rule.Name, rule.Permit, rule.Weight,
            persistent: true, appId: rule.OwnService ? appId : null, firstPort: rule.FirstPort,
            lastPort: rule.LastPort, network: rule.Network?.ToIPAddress(), prefix: rule.Prefix,
            loopback: rule.Loopback ? true : null);
    }

    /// <summary>
    /// The ids of CalneTo's filters, those named <paramref name="name"/> when one is given; every
    /// name found is shown to <paramref name="seen"/>.
    /// </summary>
    private static unsafe List<ulong> EnumerateOurFilters(SafeHandle engine, string? name, Action<string>? seen)
    {
        var ids = new List<ulong>();
        var provider = ProviderKey;
        foreach (var layer in Layers)
        {
            var template = new FWPM_FILTER_ENUM_TEMPLATE0
            {
                providerKey = &provider,
                layerKey = layer,
                enumType = FWP_FILTER_ENUM_TYPE.FWP_FILTER_ENUM_OVERLAPPING,
                actionMask = 0xFFFFFFFF,
            };
            HANDLE handle;
            Check(PInvoke.FwpmFilterCreateEnumHandle0(engine, &template, &handle), "list its filters");
            try
            {
                while (true)
                {
                    FWPM_FILTER0** entries;
                    uint got;
                    Check(PInvoke.FwpmFilterEnum0(engine, handle, 256, &entries, &got), "list its filters");
                    try
                    {
                        for (uint i = 0; i < got; i++)
                        {
                            FWPM_FILTER0* filter = entries[i];
                            // Only filters under CalneTo's provider are ours, whatever the template gave.
                            if (filter->providerKey is null || *filter->providerKey != ProviderKey) continue;
                            string found = filter->displayData.name.ToString() ?? "";
                            seen?.Invoke(found);
                            if (name is null || found == name) ids.Add(filter->filterId);
                        }
                    }
                    finally
                    {
                        if (entries is not null)
                        {
                            void* memory = entries;
                            PInvoke.FwpmFreeMemory0(ref memory);
                        }
                    }
                    if (got < 256) break;
                }
            }
            finally
            {
                PInvoke.FwpmFilterDestroyEnumHandle0(engine, handle);
            }
        }
        return ids;
    }
}
