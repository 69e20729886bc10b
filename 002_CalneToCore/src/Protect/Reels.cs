/*
 * Supplies the Reels section's words, switch models and waiting callouts for the short-video
 * switches, reading each switch's state from its own entry in the policy's Video map. SpecOf
 * builds one switch's model from its name, its policy field, its read, on and off actions, and the
 * confirmation shown before turning it off. RowLine and Waits walk VideoSwitches.All, so their
 * text follows the order of the rows. Each switch's callout comes from WaitPhase read against that
 * switch's own field. Mark only looks at the policy when the reach is Ready and
 * otherwise passes null.
 */
using CalneTo.Core.Languages;
using CalneTo.Core.Policy;
using CalneTo.Core.Setup;
using CalneTo.Core.SleepMode;

namespace CalneTo.Core.Protect;

public static class Reels
{
    public static string Title => BrowsingWords.Reels;

    /// <summary>Off the Reels&amp;TikTok row, once it is on; the row opens the switches.</summary>
    public static string BlockReelsMore => BrowsingWords.BlockReelsMore;

    /// <summary>The Reels section's one line.</summary>
    public static string Intro => BrowsingWords.ReelsLine;

    /// <summary>The lock's title and line, said as one.</summary>
    public static string LockLine => $"{BrowsingWords.LockTitle}. {BrowsingWords.LockLine}";

    /// <summary>Where the blocking works.</summary>
    public static string WhereItWorks => BrowsingWords.WhereItWorks;

    /// <summary>The Reels&amp;TikTok row once the switches are off.</summary>
    public static string RowOffLine => Lang.T("Instagram, YouTube and TikTok");

    /// <summary>The model read for TikTok's switch on its own.</summary>
    public static PowerSpec Spec { get; } = SpecOf(VideoSwitch.Tiktok);

    /// <summary>The protect-row field the video family is read against.</summary>
    public static PolicyField Field { get; } = PolicyField.Video(VideoSwitch.Tiktok);

    /// <summary>One video switch's model: reading, turning on and turning off its own entry.</summary>
    public static PowerSpec SpecOf(VideoSwitch which) => new(
        BrowsingWords.Name(which), PolicyField.Video(which),
        p => p.Video[which],
        p => p.Video[which] = true,
        p => p.Video[which] = false,
        new ConfirmOff(
            BrowsingWords.OffTitle(which), BrowsingWords.OffLine(which),
            BrowsingWords.KeepBlocking, BrowsingWords.TurnOff));

    /// <summary>
    /// Whether the switch can be turned on right now: only once blocking is carried, except TikTok's,
    /// which needs nothing more.
    /// </summary>
    public static bool CanTurnOn(VideoSwitch which, BrowsingReach reach) =>
        which == VideoSwitch.Tiktok || reach.Carried;

    /// <summary>Whether there is a policy while blocking is not yet carried.</summary>
    public static bool SaysNotCarried(BrowsingReach reach, PolicyDocument? policy) =>
        policy is not null && !reach.Carried;

    /// <summary>
    /// The Reels section's mark: whether any video switch is on, read off the policy only when the
    /// reach lets it be read.
    /// </summary>
    public static RowMark Mark(ProtectInputs i) =>
        ProtectRows.Switch(i, i.Reach is ProtectReach.Ready
            ? i.Policy?.Video.AnyOn : null, SetupLayer.Routing);

    /// <summary>The Reels&amp;TikTok row's line, naming which of the video switches are on.</summary>
    public static string RowLine(PolicyDocument? policy)
    {
        // Only entries equal to true are kept, in VideoSwitches.All order. A null policy makes
        // every comparison false, so no names are collected.
        var closed = VideoSwitches.All
            .Where(w => policy?.Video[w] == true)
            .Select(BrowsingWords.Name)
            .ToList();
        // With no switch on, or with no policy at all, the row falls back to the fixed
        // three-service line.
        if (closed.Count == 0) return RowOffLine;
        // A single name stands alone. With three names, such as A, B and C, the first two are
        // joined with commas into "A, B" and the last is added through the translated "{0} and
        // {1}", giving "A, B and C".
        var list = closed.Count == 1 ? closed[0] : Lang.F("{0} and {1}",
            string.Join(", ", closed.Take(closed.Count - 1)), closed[^1]);
        return Lang.F("{0} closed", list);
    }

    /// <summary>TikTok's own waiting callout.</summary>
    public static SleepCallout? Wait(PolicyDocument? policy, DateTimeOffset now, System.Globalization.CultureInfo? culture = null, TimeZoneInfo? zone = null) =>
        Wait(VideoSwitch.Tiktok, policy, now, culture, zone);

    /// <summary>One video switch's own delay, named by what the switch calls itself.</summary>
    public static SleepCallout? Wait(VideoSwitch which, PolicyDocument? policy, DateTimeOffset now, System.Globalization.CultureInfo? culture = null, TimeZoneInfo? zone = null)
    {
        // The phase is read from this switch's own policy field, so each video switch times its
        // delay independently of the others.
        var phase = WaitPhase.Of(PolicyField.Video(which), policy, now);
        var name = BrowsingWords.Name(which);
        // A running delay shows the time left until it ends, with an hourglass. A ready phase
        // shows the time it lapses, with a check. Any other phase, or a running or ready phase
        // whose time is missing, gives no callout.
        return phase.Kind switch
        {
            WaitPhaseKind.Running when phase.EndsAt is { } end => new SleepCallout(
                $"{name} · {SleepWords.TurningOffIn(SleepWords.Left(end - now))}", CalloutHue.Sun, SleepGlyph.Hourglass),
            WaitPhaseKind.Ready when phase.LapsesAt is { } until => new SleepCallout(
                $"{name} · {SleepWords.ReadyUntil(until, now, culture, zone)}", CalloutHue.Sun, SleepGlyph.Check),
            _ => null,
        };
    }

    /// <summary>
    /// Which of the video switches have a delay running - one line per switch, in the order the rows stand.
    /// </summary>
    public static IReadOnlyList<SleepCallout> Waits(PolicyDocument? policy, DateTimeOffset now, System.Globalization.CultureInfo? culture = null, TimeZoneInfo? zone = null)
    {
        var lines = new List<SleepCallout>();
        // OfType drops the nulls from switches that have no callout, so the list holds only
        // running or ready phases, still in row order. It is empty when the policy is null.
        lines.AddRange(VideoSwitches.All.Select(w => Wait(w, policy, now, culture, zone)).OfType<SleepCallout>());
        return lines.AsReadOnly();
    }

    /// <summary>What the Channels row reads: the YouTube line once there is a policy, else that it is checking.</summary>
    public static string ChannelsRowLine(PolicyDocument? policy) =>
        policy is null ? BrowsingWords.Checking : BrowsingWords.RowLine(policy.YouTube);
}
