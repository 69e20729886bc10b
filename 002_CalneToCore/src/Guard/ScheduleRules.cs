/*
 * Checks an app rule for the problems its page should report, without changing the rule. Problems
 * collects matches in a fixed order: the caller's never-rested flag first, then at most one
 * problem decided by the rule's kind. DayPiece is a half-open run of minutes whose Length and
 * Contains follow its From-inclusive, To-exclusive rule.
 */
using CalneTo.Core.Policy;

namespace CalneTo.Core.Guard;

/// <summary>
/// The checks of the App schedules mode's rules (spec §6.3.1).
/// </summary>
public static class ScheduleRules
{
    /// <summary>The limit's floor, cap and default, in minutes (spec §6.3.1).</summary>
    public const int MinLimit = 5, MaxLimit = 1439, DefaultLimit = 60;

    /// <summary>
    /// The app-page problems the rule invites — the status speaks each, never converting a value silently.
    /// <paramref name="neverRested"/> needs knowledge the rule does not carry, so the caller supplies it.
    /// </summary>
    public static IReadOnlyList<Problem> Problems(AppRule rule, bool neverRested = false)
    {
        ArgumentNullException.ThrowIfNull(rule);
        var found = new List<Problem>();
        if (neverRested) found.Add(Problem.NeverRested);
        switch (rule.Kind)
        {
            // A missing limit reads as 0 through GetValueOrDefault and is therefore reported. The
            // bounds are inclusive, so 5 and 1439 pass while 4 and 1440 fail.
            case RuleKind.Limit when rule.LimitMinutes.GetValueOrDefault() is < MinLimit or > MaxLimit:
                found.Add(Problem.LimitOutOfRange);
                break;
            case RuleKind.BlockedAt or RuleKind.AllowedAt:
                // An empty window list is reported instead of the full-day check. 1440 closed
                // minutes is the whole day, and a null ClosedMinutes never counts as full.
                if (rule.Windows.Count == 0) found.Add(Problem.NoWindows);
                else if (rule.ClosedMinutes?.Count == 1440) found.Add(Problem.SameAsAlways);
                break;
        }
        // Any other kind adds nothing, so the list may come back empty.
        return found;
    }

    /// <summary>The problems the rule can speak; the status names each, never converting a value silently.</summary>
    public enum Problem
    {
        /// <summary>A Block or Allow rule with no windows.</summary>
        NoWindows,

        /// <summary>A Limit outside <see cref="MinLimit"/>… <see cref="MaxLimit"/> — never clamped silently.</summary>
        LimitOutOfRange,

        /// <summary>Every minute of the day closed — the same outcome as Block always/Allow never.</summary>
        SameAsAlways,

        /// <summary>Block new apps on a launch that was never recorded.</summary>
        NeverRested
    }
}

/// <summary>
/// A half-open run of minutes within a day, from <see cref="From"/> up to but not including
/// <see cref="To"/> (spec §6.3.1).
/// </summary>
public readonly record struct DayPiece(int From, int To)
{
    /// <summary>Length in minutes.</summary>
    public int Length => To - From;

    /// <summary>True for a covered minute.</summary>
    public bool Contains(int minute) => minute >= From && minute < To;
}
