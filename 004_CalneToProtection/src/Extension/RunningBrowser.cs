namespace CalneTo.Protection.Extension;

using CalneTo.Core.Extension;

/// <summary>A browser process seen running: its session, kind, executable path and start time.</summary>
public sealed record RunningBrowser(
    uint           Session,
    LockedBrowser  Browser,
    string         Path,
    DateTimeOffset Started);
