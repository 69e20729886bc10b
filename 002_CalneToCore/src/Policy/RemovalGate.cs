/*
 * Turns a policy document, the install state and a clock reading into the single hold that blocks
 * removal. Read returns at the first hold it finds, so a later-ranked hold goes unreported while
 * an earlier one applies.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace CalneTo.Core.Policy;

/// <summary>
/// What currently holds off uninstall. The order is fixed: the uninstall
/// lock while its instant lies ahead, and, once it has passed, an
/// untrusted clock (CheckingTime); then a strict sleep period; then the
/// latest running cooldown, leaving out allow-list and known-app keys.
/// A missing policy with the service installed reads as Unreadable.
/// </summary>
public readonly record struct RemovalGate(
    RemovalGateKind Kind, DateTimeOffset? Until = null)
{
    public static RemovalGate Open { get; } = new(RemovalGateKind.Open);

    public static RemovalGate Read(
        PolicyDocument? policy, bool serviceInstalled, TrustedNow now)
    {
        if (policy is null)
            return serviceInstalled ? new(RemovalGateKind.Unreadable) : Open;
        if (policy.Locks.UninstallUntil is { } until)
        {
            // The test is strictly later, so a lock ending exactly at now.Date counts as passed.
            if (until > now.Date)
                return new(RemovalGateKind.LockedUntil, until);
            // CheckingTime can only arise here when a lock date exists; with no lock, an untrusted
            // clock blocks nothing at this step.
            if (!now.IsTrusted)
                return new(RemovalGateKind.CheckingTime);
        }
        if (policy.Sleep.HeldUntil(now) is { } slept)
            return new(RemovalGateKind.SleepStrictUntil, slept);
        // Example: with now at 11:00, cooldowns ending at 10:00 and 12:00 plus an allow: key
        // ending at 13:00 leave only 12:00, giving WaitsUntil 12:00.
        var waits = policy.Locks.Cooldowns
            .Where(pair => Removes(pair.Key))
            .Select(pair => pair.Value.EndsAt)
            .Where(end => end > now.Date)
            .ToList();
        return waits.Count > 0
            ? new(RemovalGateKind.WaitsUntil, waits.Max())
            : Open;
    }

    /// <summary>
    /// The prefix test is ordinal and case-sensitive, so a key such as Allow:x still counts as
    /// blocking.
    /// </summary>
    internal static bool Removes(string key) =>
        !key.StartsWith("allow:", StringComparison.Ordinal) &&
        !key.StartsWith("knownApp:", StringComparison.Ordinal);
}
