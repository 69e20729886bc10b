/*
 * Lists the gate's possible decisions as sealed cases of one abstract record for pattern matching.
 * Only Waiting and Refused carry a time, and that time may be null.
 */
using System;

namespace CalneTo.Core.SleepMode;

/// <summary>
/// What the gate did about the call it heard.
/// </summary>
public abstract record SleepOutcome
{
    public sealed record Accepted() : SleepOutcome;

    /// <summary>The wait is still running.</summary>
    public sealed record Waiting(DateTimeOffset? Until) : SleepOutcome;

    /// <summary>The request was refused.</summary>
    public sealed record Refused(DateTimeOffset? Until) : SleepOutcome;

    public sealed record Unreachable() : SleepOutcome;
}
