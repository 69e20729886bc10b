/*
 * Keeps a set of firewall filters in a dynamic session in step with the latest report of programs
 * to block and addresses to permit. Set compares the report with two dictionaries of filter ids,
 * then deletes and adds only the difference inside one transaction. Engine opens the session
 * lazily, adds the doors' sublayer and empties the dictionaries, because a new session holds no
 * filters. Any failure aborts the transaction, then Dispose closes the session, which takes every
 * door with it, so the next Set rebuilds the whole set.
 */
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.NetworkManagement.WindowsFilteringPlatform;
using Windows.Win32.Security;
using Windows.Win32.System.Rpc;
using CalneTo.Protection.Extension;

namespace CalneTo.Service.Windows;

/// <summary>
/// CalneTo's browser doors: block filters for each browser program and permit filters for each address
/// the browsers may still reach, in a sublayer of their own.
/// </summary>
/// <remarks>
/// The session is dynamic, so the filters live only as long as it does. Dispose closes the handle and
/// the doors go with it.
/// </remarks>
[SupportedOSPlatform("windows10.0.19041")]
internal sealed partial class DoorFirewall : IDisposable
{
    /// <summary>
    /// The dynamic session, opened on the first request that wants doors.
    /// </summary>
    private FwpmEngineClose0SafeHandle? _engine;

    /// <summary>
    /// The block filters of each browser program, by path.
    /// </summary>
    private readonly Dictionary<string, List<ulong>> _blocks = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The permit filters of each reachable address.
    /// </summary>
    private readonly Dictionary<IPAddress, List<ulong>> _permits = new();

    public DoorFirewall() { }

    /// <summary>
    /// Leaves exactly these doors standing, filters changed since the last call and no other. Given the
    /// same report twice over does nothing at all.
    /// </summary>
    public void Set(IReadOnlyList<string> programs, IReadOnlyList<IPAddress> reachable)
    {
        // Case-insensitive like _blocks, so paths that differ only in case count as one program.
        var wanted = new HashSet<string>(programs, StringComparer.OrdinalIgnoreCase);

        // No programs means no doors at all: closing the dynamic session removes every filter at
        // once, permits included.
        if (wanted.Count == 0)
        {
            Dispose();

            return;
        }

        var addresses = new HashSet<IPAddress>(reachable);

        // The early return needs both sets equal: a recorded "c:\a.exe" matches a wanted
        // "C:\A.exe", but one extra address is enough to go on.
        if (wanted.SetEquals(_blocks.Keys) && addresses.SetEquals(_permits.Keys))
            return;

        var engine = Engine();

        // All deletes and adds share one transaction, so the firewall never holds half of a
        // change.
        Check(PInvoke.FwpmTransactionBegin0(engine, 0), "begin");

        try
        {
            // ToList takes a snapshot of the keys, because the loop removes entries from _blocks.
            foreach (var gone in _blocks.Keys.Where(path => !wanted.Contains(path)).ToList())
            {
                foreach (var id in _blocks[gone])
                    PInvoke.FwpmFilterDeleteById0(engine, id);

                _blocks.Remove(gone);
            }

            foreach (var gone in _permits.Keys.Where(address => !addresses.Contains(address)).ToList())
            {
                foreach (var id in _permits[gone])
                    PInvoke.FwpmFilterDeleteById0(engine, id);

                _permits.Remove(gone);
            }

            foreach (var address in addresses.Where(address => !_permits.ContainsKey(address)))
                _permits[address] = [AddPermit(engine, address)];

            foreach (var path in wanted.Where(path => !_blocks.ContainsKey(path)))
            {
                // A path that is not on disk stays out of _blocks, so a later Set with the same
                // report fails the early-return check and tries that path again.
                if (File.Exists(path))
                    _blocks[path] = AddBlocks(engine, path);
            }

            Check(PInvoke.FwpmTransactionCommit0(engine), "commit");
        }
        catch
        {
            PInvoke.FwpmTransactionAbort0(engine);

            // What went on before the abort may have matched nothing, start from nothing, the whole set
            // lands on the next request.
            Dispose();

            throw;
        }
    }

    /// <summary>
    /// The session the doors ride in, dynamic so the doors never outlast it, with the doors' sublayer
    /// added to it. Opened again whenever the handle is gone.
    /// </summary>
    private unsafe SafeHandle Engine()
    {
        // The open session is reused, and so are the filter ids recorded against it.
        if (_engine is { IsInvalid: false, IsClosed: false })
            return _engine;

        // The timeout lets a transaction wait up to 10 seconds for another one holding the engine.
        var session = new FWPM_SESSION0
        {
            txnWaitTimeoutInMSec = 10000,
            flags = PInvoke.FWPM_SESSION_FLAG_DYNAMIC,
        };

        Check(PInvoke.FwpmEngineOpen0(PInvoke.RPC_C_AUTHN_WINNT, null, session, out var engine),
              "open");

        fixed (char* name = "CalneTo browser doors", description =
             "CalneTo in every browser: a browser without CalneTo reaches only CalneTo's page and its store.")
        {
            var oursSubLayer = new FWPM_SUBLAYER0
            {
                subLayerKey = DoorPlan.SubLayer,
                displayData = new FWPM_DISPLAY_DATA0 { name = name, description = description },
                weight = 0xFFFC,
            };

            var status = PInvoke.FwpmSubLayerAdd0(engine, in oursSubLayer, default);

            // An already-existing sublayer with this key is accepted as success.
            if (status != 0 && status != 0x80320009u) // FWP_E_ALREADY_EXISTS
            {
                // The handle is closed before Check throws, so a session without its sublayer is
                // never stored in _engine.
                engine.Dispose();

                Check(status, "add the doors' sublayer");
            }
        }

        _engine = engine;

        // The filters of an earlier session went with it. Forget the record so the next request puts
        // them back.
        _blocks.Clear();
        _permits.Clear();

        return engine;
    }

    /// <summary>
    /// A status of 0 passes. Any other status throws with eight hex digits, e.g. status 5 reads
    /// "(0x00000005)".
    /// </summary>
    private static void Check(uint status, string what)
    {
        if (status != 0)
            throw new FirewallException($"The firewall refused to {what} (0x{status:X8}).", status);
    }

    /// <summary>
    /// Closing the dynamic session removes every door. A second call finds a null handle and only
    /// clears the empty records.
    /// </summary>
    public void Dispose()
    {
        _engine?.Dispose();
        _engine = null;
        _blocks.Clear();
        _permits.Clear();
    }
}
