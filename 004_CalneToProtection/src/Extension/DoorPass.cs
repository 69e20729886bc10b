namespace CalneTo.Protection.Extension;

using CalneTo.Core.Extension;

/// <summary>
/// The outcome of working the Door: the state of each browser's Door, the programmes to
/// shut, the guard flag, and whether anything changed.
/// </summary>
public sealed record DoorPass(
    IReadOnlyDictionary<(uint Session, LockedBrowser Browser), DoorState> Doors,
    IReadOnlyList<string>                                               ShutPrograms,
    bool                                                                Guard,
    bool                                                                Changed);
