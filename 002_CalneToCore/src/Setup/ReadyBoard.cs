// CalneTo — the ready page's two check lines, read off the daemon's record.

using CalneTo.Core.Ipc;
using CalneTo.Core.Languages;

namespace CalneTo.Core.Setup;

/// <summary>
/// The ready page's two check lines, on what the daemon's record implies
/// about them.
/// </summary>
/// <remarks>
/// The chain's last step says the wall holds. These two are the first time the
/// page has something to say about what it means; they read the record's
/// switches (PROTECTION.md, first principle).
/// </remarks>
public static class ReadyBoard
{
    /// <summary>Every check the ready page has, top to bottom.</summary>
    public static IReadOnlyList<ReadyItem> Items() =>
        [ReadyItem.AdultSites, ReadyItem.PrivateWindows];

    /// <summary>
    /// One check's state.
    /// </summary>
    /// <param name="s">The daemon's record, or null when it didn't answer.</param>
    /// <param name="asked">False until one read has come back for this page.</param>
    /// <param name="installed">True once this copy of CalneTo has switched its service up before (<see cref="WindowsSetup.Status"/>).</param>
    /// <remarks>
    /// "On" needs the wall in front of the network (<see cref="WindowsSetup.Routed"/>)
    /// and adult blocking switched on, read off the record. Both checks read
    /// the same.
    /// </remarks>
    public static ReadyState State(ReadyItem item, ProtectionStatus? s, bool asked, bool installed) =>
        !asked
            ? ReadyState.Waiting
            : s is null
                ? installed ? ReadyState.Failed : ReadyState.Waiting
                : item switch
                {
                    // Nothing switches private windows on separately: they're
                    // covered once the record says adult sites are blocked.
                    ReadyItem.AdultSites or ReadyItem.PrivateWindows =>
                        WindowsSetup.Routed(s) && s.AdultBlocker == true
                            ? ReadyState.On : ReadyState.Waiting,

                    _ => ReadyState.Waiting,
                };

    /// <summary>
    /// Both checks' states at once.
    /// </summary>
    public static IReadOnlyDictionary<ReadyItem, ReadyState> States(
        ProtectionStatus? s, bool asked, bool installed) =>
            Items().ToDictionary(i => i, i => State(i, s, asked, installed));
}
