/*
 * Blocks the network traffic of a chosen set of programs through the Windows Filtering Platform.
 * Set compares the wanted paths with the held ones, then deletes and adds filters inside one
 * engine transaction. Engine lazily opens a dynamic session, adds the private sublayer, and
 * empties the held-path map to match. Any failure aborts the transaction and disposes the engine,
 * so the map and the engine return to empty together.
 */
#nullable enable

using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using global::Windows.Win32;
using global::Windows.Win32.Foundation;
using global::Windows.Win32.NetworkManagement.WindowsFilteringPlatform;
using static global::Windows.Win32.PInvoke;

namespace CalneTo.Service.Windows;

/// <summary>
/// App traffic held down while the agent is resting — one set of filters per program, in a dynamic sublayer of our own.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
internal sealed partial class RestFirewall : IDisposable
{
    /// <summary>Our own sublayer, shared with nothing.</summary>
    public static readonly Guid SubLayerKey = new("7c1b5f2e-4a8d-4f3b-9e61-5d2a8c0f3e13");

    /// <summary>RPC_C_AUTHN_WINNT, the authentication the engine is opened with.</summary>
    private const uint RpcAuthnWinNt = 10;

    /// <summary>The v4 and v6 connect and receive-accept layers.</summary>
    private static readonly Guid[] Layers =
    [
        FWPM_LAYER_ALE_AUTH_CONNECT_V4,
        FWPM_LAYER_ALE_AUTH_CONNECT_V6,
        FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V4,
        FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V6,
    ];

    /// <summary>Every held path and its filter IDs, compared without case.</summary>
    private readonly Dictionary<string, List<ulong>> _filters = new(StringComparer.OrdinalIgnoreCase);

    private FwpmEngineClose0SafeHandle? _engine;

    /// <summary>The programs currently held.</summary>
    public IReadOnlyCollection<string> Paths => _filters.Keys;

    /// <summary>Blocks exactly these programs and removes the hold on every one not listed — the session's restricted apps are the whole set.</summary>
    /// <remarks>An equal set is a no-op, so the idle loop can call this every cycle without touching the engine.</remarks>
    public void Set(IReadOnlyCollection<string> paths)
    {
        // Paths are compared case-insensitively, so duplicates that differ only in case count as
        // one.
        var wanted = new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase);
        if (wanted.SetEquals(_filters.Keys)) return;

        var engine = Engine();
        Check(FwpmTransactionBegin0(engine, 0), "begin");
        try
        {
            // Held {a, b} and wanted {B, c}: this pass removes a, the next adds c, and b is left
            // alone. ToList copies the keys first because the loop removes entries from the same
            // dictionary.
            foreach (var path in _filters.Keys.Where(p => !wanted.Contains(p)).ToList())
            {
                foreach (var id in _filters[path]) FwpmFilterDeleteById0(engine, id);
                _filters.Remove(path);
            }

            foreach (var path in wanted.Where(p => !_filters.ContainsKey(p)).ToList())
            {
                // A program that is gone by now is skipped rather than failing the whole hold.
                if (File.Exists(path)) _filters[path] = Add(engine, path);
            }

            // Deletions and additions only take effect on commit, so no half-applied set is left
            // behind.
            Check(FwpmTransactionCommit0(engine), "commit");
        }
        catch
        {
            // Closing a dynamic session removes everything it added, so Dispose clearing the map
            // keeps it in step. The next Set then reopens the engine and rebuilds from nothing.
            FwpmTransactionAbort0(engine);
            Dispose();
            throw;
        }
    }

    /// <summary>Opens the engine as a dynamic session and adds our sublayer.</summary>
    private unsafe SafeHandle Engine()
    {
        // An open handle is reused, and the sublayer is added only when a new session opens.
        if (_engine is { IsInvalid: false, IsClosed: false }) return _engine;

        // A dynamic session's filters and sublayer disappear when its handle closes, including
        // when the service stops. The transaction wait is 10,000 ms.
        var session = new FWPM_SESSION0 { txnWaitTimeoutInMSec = 10000, flags = FWPM_SESSION_FLAG_DYNAMIC };
        Check(FwpmEngineOpen0(RpcAuthnWinNt, null, session, out var engine), "open");

        // fixed pins both strings while the sublayer struct holds raw pointers to them, and the
        // add call happens inside that block.
        fixed (char* name = "CalneTo rests", description = "Sleep mode: a resting app's connections, until morning.")
        {
            var sublayer = new FWPM_SUBLAYER0
            {
                subLayerKey = SubLayerKey,
                displayData = new FWPM_DISPLAY_DATA0 { name = new PWSTR(name), description = new PWSTR(description) },
                weight = 65534,
            };
            // FWP_E_ALREADY_EXISTS: the sublayer is there already, which is fine.
            var status = FwpmSubLayerAdd0(engine, in sublayer, default);
            if (status is not (0 or 0x80320009))
            {
                // The handle is closed before Check throws, so a failed open leaves _engine unset.
                engine.Dispose();
                Check(status, "add the rests' sublayer");
            }
        }

        _engine = engine;
        // A new session holds no filters, so any remembered IDs would belong to the closed one.
        _filters.Clear();
        return engine;
    }

    private static void Check(uint status, string what)
    {
        // Any nonzero status becomes a FirewallException carrying the code in eight hex digits.
        if (status != 0) throw new FirewallException($"The firewall refused to {what} (0x{status:X8}).", status);
    }

    public void Dispose()
    {
        _engine?.Dispose();
        _engine = null;
        _filters.Clear();
    }
}
