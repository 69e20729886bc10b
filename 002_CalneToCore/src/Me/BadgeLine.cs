/*
 * Closed set of badge status cases; each nested record carries only the data its case needs.
 */
using System;

namespace CalneTo.Core.Me;

public abstract record BadgeLine
{
    public sealed record Wins(int Count) : BadgeLine;
    public sealed record EarnedOn(DateTimeOffset? At) : BadgeLine;
    public sealed record ToGo(int Days) : BadgeLine;
    public sealed record OnWay : BadgeLine;
    public sealed record Locked : BadgeLine;
}
