// CalneTo — the setup page, on Windows.
//
// Protection that isn't on yields a good-looking partial wall (PROTECTION.md,
// first principle), and a wall you can't see is worse than none: it keeps
// the streak's last number while answering the phone undefended. So the page
// shows exactly what is on and what isn't, each line spoken as well as seen.

using CalneTo.Core.Ipc;
using CalneTo.Core.Languages;

namespace CalneTo.Core.Setup;

/// <summary>
/// <see cref="SetupLayer"/> for Windows, and reading a
/// <see cref="ProtectionStatus"/> into one state a page can show.
/// </summary>
/// <remarks>
/// Protection that isn't on yields a good-looking partial wall, and a wall
/// you can't see is worse than none. So the page shows exactly what is on
/// and what isn't, each line spoken as well as seen (PROTECTION.md, first
/// principle).
/// </remarks>
public static class WindowsSetup
{
    /// <summary>The routing word once the network has been handed back: nothing goes through the resolver.</summary>
    public const string HandedBack = "HandedBack";

    /// <summary>Every layer, in the order it's read and checked.</summary>
    public static readonly IReadOnlyList<SetupLayer> Layers =
        [SetupLayer.Service, SetupLayer.Routing, SetupLayer.NetworkLock, SetupLayer.Guard];

    /// <summary>
    /// Read a status record into one state per layer.
    /// </summary>
    /// <param name="status">
    /// The daemon's record, or null when it didn't answer.
    /// </param>
    /// <param name="asked">
    /// False until one read has come back for this page: the whole thing says
    /// so rather than showing four lines of misses.
    /// </param>
    /// <param name="installed">
    /// True once this copy of CalneTo has switched its service up before. Only
    /// then is silence from the pipe a miss rather than "this didn't touch me".
    /// </param>
    public static IReadOnlyDictionary<SetupLayer, SetupStatus> Read(
        ProtectionStatus? status, bool asked, bool installed)
    {
        // One entry is written per layer, so the map always holds exactly the four keys of Layers,
        // and AllOn and SetupWords.Items find every layer in it.
        Dictionary<SetupLayer, SetupStatus> states = [];

        foreach (SetupLayer layer in Layers)
        {
            // Every layer is read from the same three arguments, and here no layer's state depends
            // on another's.
            states[layer] = Status(layer, status, asked, installed);
        }

        return states;
    }

    /// <summary>
    /// One layer's state.
    /// </summary>
    public static SetupStatus Status(
        SetupLayer layer, ProtectionStatus? s, bool asked, bool installed)
    {
        if (!asked)
        {
            // Before the first read comes back, every layer is Checking, even if a record was
            // passed in.
            return SetupStatus.Checking;
        }

        // No daemon. Silence only means the service is down once this copy of
        // CalneTo is the one that installed it: then nothing else can have put
        // it there.
        if (s is null)
        {
            // With no record the answer is the same for all four layers: Off on an installed copy,
            // CantRead otherwise. SetupWords.Page turns CantRead into the page that sends the user
            // to the installed CalneTo.
            return installed ? SetupStatus.Off : SetupStatus.CantRead;
        }

        // A record came back, so the service itself is on.
        if (layer == SetupLayer.Service)
        {
            // Only Service is settled just by the record being there; the other layers are read
            // from its fields below.
            return SetupStatus.On;
        }

        // With a record, Routing and NetworkLock never read Off: a layer that doesn't hold yet is
        // Starting. Only Guard goes to Off, straight from WatchRunning. A layer value outside the
        // four falls to Checking.
        return layer switch
        {
            SetupLayer.Routing => Routed(s) ? SetupStatus.On : SetupStatus.Starting,
            SetupLayer.NetworkLock => LockHolds(s) ? SetupStatus.On : SetupStatus.Starting,
            SetupLayer.Guard => s.WatchRunning ? SetupStatus.On : SetupStatus.Off,
            _ => SetupStatus.Checking,
        };
    }

    /// <summary>
    /// True when the resolver listens and the routing is neither off nor
    /// handed back.
    /// </summary>
    public static bool Routed(ProtectionStatus s) =>
        s.ResolverListening &&
        !string.Equals(s.Routing, "None", StringComparison.OrdinalIgnoreCase) &&
        !string.Equals(s.Routing, HandedBack, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Is the last layer there: no way past it that isn't through it.
    /// </summary>
    /// <remarks>
    /// <c>LockFilters</c> counts the lock's own filters. A record from a
    /// daemon that doesn't send it is read the old way: the filters are there
    /// while nothing has said to stand down.
    /// </remarks>
    public static bool LockHolds(ProtectionStatus s)
    {
        if (s.LockFilters is { } filters)
        {
            // When the count is sent, it alone decides: 3 filters is true even with Routing
            // HandedBack, and 0 is false even if FirewallFilters is 12.
            return filters > 0;
        }

        // Without the count, any firewall filter counts as the lock unless routing is HandedBack.
        // Unlike Routed, a Routing of None does not stop it holding here.
        return s.FirewallFilters > 0 &&
            !string.Equals(s.Routing, HandedBack, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True once every layer is on.
    /// </summary>
    public static bool AllOn(IReadOnlyDictionary<SetupLayer, SetupStatus> states) =>
        Layers.All(l => states.TryGetValue(l, out SetupStatus s) && s == SetupStatus.On);
}
