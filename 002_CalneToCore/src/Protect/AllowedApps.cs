/*
 * Keeps a short log of allowed programs as AllowedApp records. Noted puts a new entry in front,
 * drops older entries with the same id and caps the log at Keep. Recent filters that log for
 * display, checking each entry against the policy list through NewApps.IsKnown. An entry whose
 * program is no longer listed is hidden, not removed.
 */
using CalneTo.Core.Languages;
using CalneTo.Core.Policy;
using CalneTo.Core.SleepMode;

namespace CalneTo.Core.Protect;

/// <summary>A program the switch noted, and when: one row of the manager's<br/>
/// "recently allowed" place. This is a record of what happened and nothing<br/>
/// more. The policy list is still what allows a program.</summary>
public sealed record AllowedApp(string Id, string Name, DateTimeOffset At);

/// <summary>The "Recently allowed" card on the manager page: the last few<br/>
/// allowed programs, newest first, each with when it was allowed.<br/>
/// Specification: Protect — New apps.md.
/// </summary>
public static class AllowedApps
{
    /// <summary>How long a note keeps its row.</summary>
    public static readonly TimeSpan For = TimeSpan.FromDays (30);

    /// <summary>How many notes the file keeps, and how many are shown.<br/>
    /// Repeated notes for one program keep a single place.</summary>
    public const int Keep = 20;
    /// <summary>
    /// Recent applies this cap after its filters, so fewer rows appear when notes are old or no
    /// longer listed.
    /// </summary>
    public const int Shown = 5;

    /// <summary>The file once a program has been noted: that program first, and the<br/>
    /// rest behind it. Each program keeps one place, and the list is trimmed to Keep.</summary>
    public static IReadOnlyList<AllowedApp> Noted(IEnumerable<AllowedApp> log, string id, string name,
        DateTimeOffset at)
    {
        // The new note always goes first whatever its timestamp, so the log is in insertion order,
        // not ordered by At.
        var kept = new List<AllowedApp> { new (id, name, at) };
        // Older notes for the same id go (case-insensitive), then at most Keep - 1 = 19 others
        // stay, so the result never exceeds 20.
        kept.AddRange (log.Where (a => !string.Equals (a.Id, id, StringComparison.OrdinalIgnoreCase))
            .Take (Keep - 1));
        // A new array is returned; the log passed in is left as it was.
        return [.. kept];
    }

    /// <summary>What the manager shows: the newest Shown notes for programs still<br/>
    /// allowed and within For. Notes dated more than five minutes ahead of now<br/>
    /// are left out. Empty while the switch is off.</summary>
    public static IReadOnlyList<AllowedApp> Recent(IEnumerable<AllowedApp> log, PolicyDocument policy,
        DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull (policy);
        // When the switch is off the log is kept but nothing is shown.
        if (!policy.Workarounds.NewApps) return [];
        var notes = new List<AllowedApp>();
        // A note shows only if its program is still listed, it is at most 30 days old (exactly 30
        // still counts), and it is no more than five minutes ahead. With now at 12:00, a note
        // stamped 12:04 shows and one stamped 12:06 does not. Sorting by At is needed because
        // Noted keeps insertion order.
        notes.AddRange (log.Where (a => NewApps.IsKnown (policy, a.Id) && now - a.At <= For && a.At <= now.AddMinutes (5))
            .OrderByDescending (a => a.At).Take (Shown));
        return [.. notes];
    }
}
