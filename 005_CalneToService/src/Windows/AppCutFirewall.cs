/*
 * Keeps a set of programs cut off from the network as filters in a dynamic Windows Filtering
 * Platform session, where closing the session drops every filter it added. Set deletes the filters
 * of programs no longer wanted and adds filters for new ones, all in one transaction. Engine opens
 * the session and its sublayer when first needed. Any failure closes the session and empties the
 * filter map, just as Dispose does, so the next Set rebuilds everything from nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using CalneTo.Protection.Browsers;
using Windows.Win32;
using Windows.Win32.NetworkManagement.WindowsFilteringPlatform;
using Windows.Win32.System.Rpc;

namespace CalneTo.Service.Windows;

/// <summary>
/// Keeps a <see cref="AppCutSet"/> as Windows Filtering Platform filters. One instance lives across calls so
/// a call to change nothing changes nothing, and so the service's own cuts can be removed without touching
/// anyone else's. One program outgoing and incoming over both internet protocols is four filters under one
/// weight.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
internal partial class AppCutFirewall : IAppCut, IDisposable
{
    private readonly AppCutSet _set;
    private global::Windows.Win32.FwpmEngineClose0SafeHandle? _engine;

    /// <summary>The filters each program has, so a program that goes can have its own removed.</summary>
    private readonly Dictionary<string, List<ulong>> _filters = new(StringComparer.OrdinalIgnoreCase);

    public AppCutFirewall(AppCutSet set) => _set = set;

    public void Set(IReadOnlyList<string> programs)
    {
        var wanted = new HashSet<string>(programs, StringComparer.OrdinalIgnoreCase);
        // A wanted path whose file was missing never gets a key, so a later call with the same
        // list skips this return and tries that path again.
        if (wanted.SetEquals(_filters.Keys))
        {
            return;
        }
        // Closing the dynamic session removes every filter at once, so no transaction is needed.
        if (wanted.Count == 0)
        {
            Dispose();
            return;
        }

        var engine = Engine();
        Check(PInvoke.FwpmTransactionBegin0(engine, 0), "begin");
        try
        {
            foreach (var path in _filters.Keys.Where(p => !wanted.Contains(p)).ToList())
            {
                foreach (var id in _filters[path])
                {
                    _ = PInvoke.FwpmFilterDeleteById0(engine, id);
                }
                _ = _filters.Remove(path);
            }
            // Only paths not yet filtered become filters, grouped per program ignoring case so
            // each program's filter ids sit under one key.
            foreach (var group in _set.Filters(wanted.Where(p => !_filters.ContainsKey(p))).GroupBy(f => f.Path, StringComparer.OrdinalIgnoreCase))
            {
                if (File.Exists(group.Key))
                {
                    _filters[group.Key] = Add(engine, group.Key, [.. group]);
                }
            }
            Check(PInvoke.FwpmTransactionCommit0(engine), "commit");
        }
        catch
        {
            // Aborting alone would leave _filters out of step with the engine; closing the session
            // discards every filter, so both start again from empty.
            _ = PInvoke.FwpmTransactionAbort0(engine);
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Any layer other than the first three maps to incoming over IPv6.
    /// </summary>
    private static Guid LayerKey(AppCutLayer layer) => layer switch
    {
        AppCutLayer.ConnectV4 => PInvoke.FWPM_LAYER_ALE_AUTH_CONNECT_V4,
        AppCutLayer.ConnectV6 => PInvoke.FWPM_LAYER_ALE_AUTH_CONNECT_V6,
        AppCutLayer.AcceptV4 => PInvoke.FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V4,
        _ => PInvoke.FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V6
    };

    private unsafe SafeHandle Engine()
    {
        if (_engine is { IsInvalid: false, IsClosed: false })
        {
            return _engine;
        }
        // A transaction in this session waits up to 10000 ms, that is 10 seconds, for the engine's
        // lock before failing.
        var session = new FWPM_SESSION0 { txnWaitTimeoutInMSec = 10000, flags = PInvoke.FWPM_SESSION_FLAG_DYNAMIC };
        Check(PInvoke.FwpmEngineOpen0(PInvoke.RPC_C_AUTHN_WINNT, null, session, out var engine), "open");
        // The strings stay pinned while the sublayer is added, since the struct holds raw pointers
        // to them.
        fixed (char* name = _set.SubLayerName, description = _set.SubLayerDescription)
        {
            var subLayer = new FWPM_SUBLAYER0
            {
                subLayerKey = _set.SubLayer,
                displayData = new FWPM_DISPLAY_DATA0 { name = name, description = description },
                weight = _set.SubLayerWeight
            };
            var added = PInvoke.FwpmSubLayerAdd0(engine, subLayer, default);
            // Success and one other status are accepted; any other status closes the new handle
            // before throwing, so the session is not left open.
            if (added is not 0 and not 0x80320009)
            {
                engine.Dispose();
                Check(added, "add a cut's sublayer");
            }
        }
        _engine = engine;
        // A newly opened session holds none of a closed session's filters, so the map starts
        // empty.
        _filters.Clear();
        return engine;
    }

    private static void Check(uint status, string what)
    {
        if (status != 0)
        {
            throw new FirewallException($"The firewall refused to {what} (0x{status:X8}).", status);
        }
    }

    public void Dispose()
    {
        _engine?.Dispose();
        _engine = null;
        _filters.Clear();
        GC.SuppressFinalize(this);
    }
}

/// <summary>The browsers' filters, as <see cref="BrowserCutPlan.Set"/> describes them.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
internal sealed class BrowserFirewall : AppCutFirewall
{
    public BrowserFirewall() : base(BrowserCutPlan.Set) { }
}

/// <summary>The filters for a VPN's program, as <c>VpnCutPlan</c> describes them.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
internal sealed class VpnFirewall : AppCutFirewall
{
    public VpnFirewall() : base(CalneTo.Protection.Vpn.VpnCutPlan.Set) { }
}
