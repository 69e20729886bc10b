/*
 * Describes what was found about a sleep request as sealed cases of one abstract record, so
 * callers can pattern-match over a fixed set. Only WaitStarted allows its time to be missing.
 */
using System;

namespace CalneTo.Core.SleepMode;

/// <summary>
/// What was found about a sleep request.
/// </summary>
public abstract record SleepNote
{
    /// <summary>A held sleep with the time it lasts until.</summary>
    public sealed record Held(DateTimeOffset Until) : SleepNote;

    /// <summary>A strict-mode sleep with the time it lasts until.</summary>
    public sealed record Strict(DateTimeOffset Until) : SleepNote;

    /// <summary>A wait that is already running, with the time it ends.</summary>
    public sealed record WaitRuns(DateTimeOffset Ends) : SleepNote;

    /// <summary>A wait that has just started, with the time it lasts until, if known.</summary>
    public sealed record WaitStarted(DateTimeOffset? Until) : SleepNote;

    /// <summary>
    /// Length is the only case that carries no time value.
    /// </summary>
    public sealed record Length() : SleepNote;
}
