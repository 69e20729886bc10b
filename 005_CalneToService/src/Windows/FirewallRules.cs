/*
 * Installs, replaces, counts and removes CalneTo's persistent firewall filters under its own
 * provider and sublayer. Each change runs in a fresh ordinary session and a single transaction
 * that is aborted on any failure. Apply wipes every filter of ours and rebuilds the plan, while
 * ReplaceNamed swaps only the filters carrying one rule's name. Both add each rule, with the
 * service's app id, to whichever of the IPv4 and IPv6 connect layers fit its address family. A
 * fingerprint of the applied plan is kept under HKLM so callers can tell whether it is already in
 * place, and Remove clears it along with the filters.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.NetworkManagement.WindowsFilteringPlatform;
using Windows.Win32.Security;
using Windows.Win32.System.Rpc;
using CalneTo.Protection.Firewall;

namespace CalneTo.Service.Windows;

[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
internal static partial class FirewallRules
{
    /// <summary>
    /// CalneTo's own provider key inside the firewall.
    /// </summary>
    public static readonly Guid ProviderKey = new("7c1b5f2e-4a8d-4f3b-9e61-5d2a8c0f3e11");

    public static readonly Guid SubLayerKey = new("7c1b5f2e-4a8d-4f3b-9e61-5d2a8c0f3e12");

    /// <summary>
    /// The two layers real connections pass through: IPv4 up front, IPv6 right after.
    /// </summary>
    private static readonly Guid[] Layers =
    [
        PInvoke.FWPM_LAYER_ALE_AUTH_CONNECT_V4,
        PInvoke.FWPM_LAYER_ALE_AUTH_CONNECT_V6,
    ];

    /// <returns>
    /// The number of filters there now
    /// </returns>
    public static unsafe int Apply(IReadOnlyList<FirewallRule> plan, string serviceExePath)
    {
        // Disposing the handle on return closes the session, but what it added stays, since the
        // session is not dynamic.
        using var engine = Open();

        Check(PInvoke.FwpmTransactionBegin0(engine, 0), "begin");

        try
        {
            // Filters go first: EnsureProviderAndSubLayer deletes and re-adds the sublayer, which
            // needs it empty.
            DeleteOurFilters(engine);
            EnsureProviderAndSubLayer(engine);

            // WFP allocates the app id blob, and the finally below frees it once every filter has
            // been added or one has failed.
            Check(PInvoke.FwpmGetAppIdFromFileName0(serviceExePath, out var appId), "app id");

            var appliedFilters = 0;

            try
            {
                foreach (var rule in plan)
                {
                    foreach (var layer in Layers)
                    {
                        var v6Layer = layer == PInvoke.FWPM_LAYER_ALE_AUTH_CONNECT_V6;

                        // the right family belongs in the right layer
                        // A rule with an IPv4 network is skipped in the V6 layer, an IPv6 one in
                        // the V4 layer, and a rule without a network goes into both. Rules with a
                        // v4 network, a v6 network and none give 1 + 1 + 2 = 4.
                        if (rule.Network is { } network && network.IsIPv4 == v6Layer)
                        {
                            continue;
                        }

                        AddFilter(engine, layer, rule, appId);

                        // Counts filters, not rules, so the return value can exceed plan.Count.
                        appliedFilters++;
                    }
                }
            }
            finally
            {
                // The blob pointer is copied into a local, because FwpmFreeMemory0 takes it by
                // reference.
                void* memory = appId;

                PInvoke.FwpmFreeMemory0(ref memory);
            }

            Check(PInvoke.FwpmTransactionCommit0(engine), "commit");

            // Returned only after the commit succeeds.
            return appliedFilters;
        }
        catch
        {
            PInvoke.FwpmTransactionAbort0(engine);
            throw;
        }
    }

    /// <summary>
    /// Swaps one named rule's filters for new ones under that name, in one transaction, leaving every
    /// other filter where it is.
    /// </summary>
    public static unsafe int ReplaceNamed(string name, IReadOnlyList<FirewallRule> rules,
                                          string serviceExePath)
    {
        using var engine = Open();

        Check(PInvoke.FwpmTransactionBegin0(engine, 0), "begin");

        try
        {
            // Only filters carrying this rule's name are deleted, and one expected status from a
            // delete is let through.
            foreach (var id in EnumerateOurFilters(engine, "CalneTo: " + name, null))
                Ignore(PInvoke.FwpmFilterDeleteById0(engine, id), 0x80320003u);

            Check(PInvoke.FwpmGetAppIdFromFileName0(serviceExePath, out var appId), "app id");

            var count = 0;

            try
            {
                foreach (var rule in rules)
                {
                    foreach (var layer in Layers)
                    {
                        var v6Layer = layer == PInvoke.FWPM_LAYER_ALE_AUTH_CONNECT_V6;

                        // The same family split as in Apply, so each rule yields one or two
                        // filters.
                        if (rule.Network is { } network && network.IsIPv4 == v6Layer)
                            continue;

                        AddFilter(engine, layer, rule, appId);

                        count++;
                    }
                }
            }
            finally
            {
                void* memory = appId;

                PInvoke.FwpmFreeMemory0(ref memory);
            }

            Check(PInvoke.FwpmTransactionCommit0(engine), "commit");

            // Returned only after the commit; a failure aborts and leaves the old filters
            // standing.
            return count;
        }
        catch
        {
            PInvoke.FwpmTransactionAbort0(engine);
            throw;
        }
    }

    public static int Count()
    {
        using var engine = Open();

        // Every filter of ours, whatever its name.
        return EnumerateOurFilters(engine, null, null).Count;
    }

    /// <summary>
    /// How many of CalneTo's filters are there, how many of those carry the rule <paramref name="name"/>,
    /// and how many are its lock rules.
    /// </summary>
    public static (int Filters, int Named, int Locks) Count(string name)
    {
        using var engine = Open();

        var named = 0;
        var locks = 0;
        var filters = EnumerateOurFilters(engine, null, found =>
        {
            // A name that is itself a lock rule's name counts as named, never as a lock, because
            // the first test wins.
            if (found == "CalneTo: " + name)
                named++;
            else if (found.StartsWith("CalneTo: ", StringComparison.Ordinal) &&
                     FirewallPlan.LockRuleNames.Contains(found["CalneTo: ".Length..]))
            {
                locks++;
            }
        });

        return (filters.Count, named, locks);
    }

    /// <summary>
    /// Null when the key or value is absent, so nothing recorded reads as nothing applied.
    /// </summary>
    public static string? AppliedFingerprint()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\CalneTo\State");

        return key?.GetValue("FirewallPlan") as string;
    }

    /// <summary>
    /// The value name defaults to the plan's fingerprint; passing "FirewallVpn" writes the value
    /// AppliedVpnFingerprint reads.
    /// </summary>
    public static void RecordFingerprint(string fingerprint, string value = "FirewallPlan")
    {
        // CreateSubKey opens the key writable and creates it when missing.
        using var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\CalneTo\State", true)!;

        key.SetValue(value, fingerprint, RegistryValueKind.String);
    }

    public static string? AppliedVpnFingerprint()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\CalneTo\State");

        return key?.GetValue("FirewallVpn") as string;
    }

    /// <summary>
    /// Removes every filter CalneTo installed, and the provider and the sublayer with nothing left in them.
    /// </summary>
    public static void Remove()
    {
        using var engine = Open();

        Check(PInvoke.FwpmTransactionBegin0(engine, 0), "begin");

        try
        {
            // Removal goes filters, then sublayer, then provider, each deletion tolerating one
            // expected status.
            DeleteOurFilters(engine);

            Ignore(PInvoke.FwpmSubLayerDeleteByKey0(engine, SubLayerKey), 0x80320007u);
            Ignore(PInvoke.FwpmProviderDeleteByKey0(engine, ProviderKey), 0x80320005u);

            // Fingerprints are cleared only after the commit, so a failed removal leaves them
            // recorded.
            Check(PInvoke.FwpmTransactionCommit0(engine), "commit");

            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\CalneTo\State", true);

            key?.DeleteValue("FirewallPlan", throwOnMissingValue: false);
            key?.DeleteValue("FirewallVpn", throwOnMissingValue: false);
        }
        catch
        {
            PInvoke.FwpmTransactionAbort0(engine);
            throw;
        }
    }

    // An ordinary session: what is added through it outlasts the handle.
    private static FwpmEngineClose0SafeHandle Open()
    {
        // The timeout gives up to 10 seconds to wait for a transaction held by another session.
        var session = new FWPM_SESSION0
        {
            txnWaitTimeoutInMSec = 10000,
        };

        Check(PInvoke.FwpmEngineOpen0(PInvoke.RPC_C_AUTHN_WINNT, null, session, out var engine), "open");

        return engine;
    }

    private static unsafe void EnsureProviderAndSubLayer(SafeHandle engine)
    {
        // The provider and the sublayer share this name and description.
        fixed (char* name = "CalneTo", description = "CalneTo keeps the PC's DNS on its own resolver.")
        {
            var provider = new FWPM_PROVIDER0
            {
                providerKey = ProviderKey,
                displayData = new FWPM_DISPLAY_DATA0 { name = name, description = description },
                flags = PInvoke.FWPM_PROVIDER_FLAG_PERSISTENT,
            };

            // An existing provider is accepted, so it is kept across runs.
            Ignore(PInvoke.FwpmProviderAdd0(engine, in provider, default), 0x80320009u);

            // Copied into a local so its address can be handed to the sublayer's providerKey.
            var providerKey = ProviderKey;

            // The sublayer is marked persistent, like the provider.
            var subLayer = new FWPM_SUBLAYER0
            {
                subLayerKey = SubLayerKey,
                displayData = new FWPM_DISPLAY_DATA0 { name = name, description = description },
                flags = PInvoke.FWPM_SUBLAYER_FLAG_PERSISTENT,
                providerKey = &providerKey,
                weight = 0xFFFF,
            };

            // Deleting before adding makes the sublayer always take these settings. This works
            // only because the caller has already emptied it of our filters.
            Ignore(PInvoke.FwpmSubLayerDeleteByKey0(engine, SubLayerKey), 0x80320007u);

            Check(PInvoke.FwpmSubLayerAdd0(engine, in subLayer, default), "add the sublayer");
        }
    }

    private static void DeleteOurFilters(SafeHandle engine)
    {
        foreach (var id in EnumerateOurFilters(engine, null, null))
            Ignore(PInvoke.FwpmFilterDeleteById0(engine, id), 0x80320003u);
    }

    private static void Check(uint status, string what)
    {
        if (status != 0)
            throw new FirewallException($"The firewall refused to {what} (0x{status:X8}).", status);
    }

    /// <summary>
    /// Tolerates a single expected status: Ignore(0, x) and Ignore(x, x) return, while any other
    /// non-zero status throws.
    /// </summary>
    private static void Ignore(uint status, uint expected)
    {
        if (status != 0 && status != expected)
            throw new FirewallException($"The firewall failed (0x{status:X8}).", status);
    }
}

/// <summary>
/// A firewall fault, carrying the WFP status the firewall returned.
/// </summary>
internal sealed class FirewallException(string message, uint status) : Exception(message)
{
    /// <summary>
    /// Keeps the WFP status passed in alongside the message.
    /// </summary>
    private readonly uint _status = status;
}
