namespace CalneTo.Protection.Extension;

using CalneTo.Core.Extension;

/// <summary>
/// One look at the machine, as far as the Door cares: which browsers are running, for
/// how long, what they have shown themselves to be, and what the settings now demand.
/// </summary>
public sealed record DoorWorld(
    bool                                                            RequireCalneTo,
    bool                                                            AdultOn,
    DateTimeOffset                                                  Now,
    DateTimeOffset                                                  Since,
    IReadOnlyList<RunningBrowser>                                   Running,
    Func<uint, LockedBrowser, IReadOnlyList<Beat>>                  Beats,
    Func<uint, LockedBrowser, IReadOnlyList<CalneToCopy>>             Copies,
    Func<uint, LockedBrowser, bool>                                 Shadowed,
    Func<LockedBrowser, bool>                                       KeptOut,
    Func<uint, LockedBrowser, bool>?                                Passing = null);
