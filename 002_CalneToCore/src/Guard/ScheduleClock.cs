/*
 * Picks the moment schedules are judged by: the received time when it is marked trusted, otherwise
 * the given wall clock.
 */
using System;
using CalneTo.Core.Policy;

namespace CalneTo.Core.Guard;

/// <summary>
/// The time every response is computed against: the trusted time when there is
/// one, the machine's own clock when there is not.
/// </summary>
public static class ScheduleClock
{
    public static DateTimeOffset Now(TrustedNow? trusted, DateTimeOffset wall) =>
        trusted is { IsTrusted: true } received ? received.Date : wall;
}
