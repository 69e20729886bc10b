/*
 * Turns a ProtectInputs snapshot into ready-to-draw rows: Sections builds the four sections of the
 * page and AlwaysOn builds the two layer rows. Every mark helper first asks Unready, so when the
 * inputs are not Ready each row shows the same checking or not-connected mark, and only a Ready
 * snapshot reaches the policy and layer logic. The row text is worked out separately from the
 * mark, so a row can keep descriptive wording while its mark still says checking. Layer drives
 * both the layer rows' marks and LayerLine's wording, and Switch falls back to Layer for switches
 * that depend on a layer.
 */
using CalneTo.Core.Guard;
using CalneTo.Core.Languages;
using CalneTo.Core.Policy;
using CalneTo.Core.Setup;

namespace CalneTo.Core.Protect;

/// <summary>What the Protect page says, row by row, from the state it was opened
/// with — so the page can be drawn without a window.</summary>
public static class ProtectRows
{
    /// <summary>The rows that open a page of their own — a ›. A row missing from
    /// here shows the same line of text and nowhere to go.</summary>
    public static readonly IReadOnlySet<ProtectRowId> WithPages = new HashSet<ProtectRowId>
    {
        ProtectRowId.AdultBlocker, ProtectRowId.SafeSearch, ProtectRowId.EveryBrowser,
        ProtectRowId.UninstallLock, ProtectRowId.SleepMode, ProtectRowId.AppSchedules,
        ProtectRowId.Reels, ProtectRowId.Sites, ProtectRowId.BlockNewApps, ProtectRowId.PanicMode,
        ProtectRowId.NetworkLock, ProtectRowId.BackupGuard,
        ProtectRowId.OtherBrowsers, ProtectRowId.VpnApps,
    };

    /// <summary>The page, in the order it's drawn.</summary>
    public static IReadOnlyList<ProtectSection> Sections(
        ProtectInputs i, System.Globalization.CultureInfo? culture = null)
    {
        // The policy is only passed on when Reach is Ready or Unreachable. When the filter is
        // unreachable the marks still say not connected, but the lines can describe the last known
        // policy. While loading or unreadable, every line gets the null-policy wording.
        PolicyDocument? p = i.Reach is ProtectReach.Ready or ProtectReach.Unreachable
            ? i.Policy : null;
        // Free means the Warrior plan is off. It turns an off Warrior switch or an unset lock into
        // the Warrior mark.
        bool free = !i.Warrior;

        // The row order inside each section is the order they are drawn. The VpnApps row is spread
        // in as an empty array when VpnApps.Held is set, so the Workarounds section can have one
        // row or two.
        return
        [
            new(
                ProtectSectionId.Main, ProtectWords.MainProtection, false,
                [
                    Row(ProtectRowId.AdultBlocker, ProtectWords.AdultBlocker,
                        ProtectWords.AdultBlockerLine,
                        Switch(i, p?.Blocker.Adult, SetupLayer.Routing)),
                    Row(ProtectRowId.SafeSearch, ProtectWords.SafeSearch, SafeSearchLine(p),
                        Switch(i, p?.Blocker.SafeSearch, SetupLayer.Routing)),
                    Row(ProtectRowId.EveryBrowser, ProtectWords.EveryBrowser,
                        LayerLine(SetupLayer.Routing, i), Layer(i, SetupLayer.Routing)),
                ]),
            new(
                ProtectSectionId.Warrior, ProtectWords.WarriorProtection, true,
                [LockRow(i, p, free, culture),
                    Row(ProtectRowId.SleepMode, ProtectWords.SleepMode, SleepLine(p, culture),
                        WarriorSwitch(i, p?.Sleep.On, free))]),
            new(
                ProtectSectionId.More, ProtectWords.MoreBlocking, false,
                [
                    Row(ProtectRowId.AppSchedules, ScheduleWords.Title, ScheduleWords.RowLine,
                        AppsMark(i, p)),
                    Row(ProtectRowId.Reels, Reels.Title, Reels.RowLine(p), Reels.Mark(i)),
                    Row(ProtectRowId.Sites, ProtectWords.Sites, ProtectWords.SitesLine,
                        SitesMark(i, p)),
                    Row(ProtectRowId.BlockNewApps, ProtectWords.BlockNewApps,
                        ProtectWords.BlockNewAppsLine,
                        WarriorSwitch(i, p?.Workarounds.NewApps, free)),
                    Row(ProtectRowId.PanicMode, ProtectWords.PanicMode, ProtectWords.PanicModeLine,
                        RowMark.Value("")),
                ]),
            new(
                ProtectSectionId.Workarounds, ProtectWords.Workarounds, false,
                [Row(ProtectRowId.OtherBrowsers, OtherBrowsers.Title,
                        OtherBrowsers.RowLine(p),
                        Switch(i, p?.Workarounds.NewBrowsers)),
                    ..VpnApps.Held ? System.Array.Empty<ProtectRow>()
                        : [Row(ProtectRowId.VpnApps, VpnApps.Title, VpnApps.RowLine(p),
                            Switch(i, p?.Workarounds.VpnApps))],
                ]),
        ];
    }

    /// <summary>The 2 protection layers that are always on: the network lock and
    /// the backup guard.</summary>
    public static IReadOnlyList<ProtectRow> AlwaysOn(ProtectInputs i) =>
    [
        Row(ProtectRowId.NetworkLock, ProtectWords.NetworkLock,
            LayerLine(SetupLayer.NetworkLock, i), Layer(i, SetupLayer.NetworkLock)),
        Row(ProtectRowId.BackupGuard, ProtectWords.BackupGuard,
            LayerLine(SetupLayer.Guard, i), Layer(i, SetupLayer.Guard)),
    ];

    /// <summary>One row, marked as opening a page where it has one.</summary>
    static ProtectRow Row(ProtectRowId id, string title, string line, RowMark mark) =>
        new(id, title, line, mark, WithPages.Contains(id));

    /// <summary>The mark every row shows while the rows can't be read yet:
    /// checking while loading or unreadable, not connected when the filter can't
    /// be reached, and null once ready, in which case the rows ask for the mark
    /// they want.</summary>
    static RowMark? Unready(ProtectInputs i) => i.Reach switch
    {
        ProtectReach.Unreachable => RowMark.NotConnected,
        ProtectReach.Loading or ProtectReach.CantRead => RowMark.Checking,
        _ => null,
    };

    /// <summary>One layer of protection's mark — on, setting up, broken, or
    /// checking. Setting up reads as broken only once the app finished its own
    /// work.</summary>
    public static RowMark Layer(ProtectInputs i, SetupLayer layer)
    {
        // When the inputs are not Ready, every layer shows the shared loading or not-connected
        // mark without asking WindowsSetup.
        if (Unready(i) is { } mark) return mark;

        // Starting reads as set up until OnGuardReached and as broken after that. Any status not
        // matched here reads as checking.
        return WindowsSetup.Status(layer, i.Status, i.Asked, i.Installed) switch
        {
            SetupStatus.On => RowMark.On,
            SetupStatus.Starting => i.OnGuardReached ? RowMark.Broken : RowMark.SetUp,
            SetupStatus.Off => RowMark.Broken,
            _ => RowMark.Checking,
        };
    }

    /// <summary>A switch's mark: off is off, and on is on — or, where the switch
    /// depends on a layer, that layer's mark.
    /// <para>An unset switch — null — reads as checking.</para></summary>
    public static RowMark Switch(ProtectInputs i, bool? on, SetupLayer? layer = null)
    {
        // Unready is checked before the null test, so an unset switch on an unreachable filter
        // shows not connected rather than checking.
        if (Unready(i) is { } mark) return mark;
        if (on is not { } isOn) return RowMark.Checking;
        if (!isOn) return RowMark.Off;
        // For example, Adult on with the Routing layer still Starting and OnGuardReached false
        // gives SetUp rather than On.
        return layer is { } l ? Layer(i, l) : RowMark.On;
    }

    /// <summary>A Warrior-only switch: on is on, and off reads as Warrior on the
    /// free plan.</summary>
    public static RowMark WarriorSwitch(ProtectInputs i, bool? on, bool free)
    {
        // No layer is passed, so an on Warrior switch always reads as plain On.
        RowMark w = Switch(i, on);
        // Only an Off mark is replaced. Checking and not-connected marks pass through even on the
        // free plan.
        return w is { Kind: MarkKind.Off } && free ? RowMark.Warrior : w;
    }

    /// <summary>The Warrior lock row: locked without an end date, locked until a
    /// time, ended, or off.</summary>
    static ProtectRow LockRow(
        ProtectInputs i, PolicyDocument? p, bool free,
        System.Globalization.CultureInfo? culture)
    {
        // The plain lock line is kept for the unready, checking and off cases. Only the locked and
        // ended branches replace it.
        string line = ProtectWords.LockLine;
        RowMark mark;
        if (Unready(i) is { } unready)
        {
            mark = unready;
        }
        else if (p is null)
        {
            mark = RowMark.Checking;
        }
        else if (p.Locks.UninstallUntil is { } until && Locks.IsNoDate(until))
        {
            mark = RowMark.Locked;
            line = ProtectWords.LockProofLine;
        }
        else if (p.Locks.UninstallUntil is { } ends)
        {
            // The comparison is strict. With Now at 10:00, an end at 12:00 is Locked with the
            // until line, while an end at 10:00 or 09:00 is Ended.
            if (ends > i.Now)
            {
                mark = RowMark.Locked;
                line = ProtectWords.LockUntilLine(ends, culture);
            }
            else
            {
                mark = RowMark.Ended;
                line = ProtectWords.LockEndedLine;
            }
        }
        else
        {
            // An unset lock reads as Warrior on the free plan and as Off on the Warrior plan.
            mark = free ? RowMark.Warrior : RowMark.Off;
        }

        return Row(ProtectRowId.UninstallLock, ProtectWords.UninstallLock, line, mark);
    }

    /// <summary>Apps and websites together — one schedule's count, set across
    /// both.</summary>
    static RowMark AppsMark(ProtectInputs i, PolicyDocument? p)
    {
        if (Unready(i) is { } mark) return mark;
        // Both schedule counts go to ScheduleWords.RowMark together, which words them as one
        // value.
        return p is null
            ? RowMark.Checking
            : RowMark.Value(ScheduleWords.RowMark(p.Apps.Count, p.Sites.Count));
    }

    /// <summary>Websites and keywords together: the sites and what's typed to find
    /// them.</summary>
    static RowMark SitesMark(ProtectInputs i, PolicyDocument? p)
    {
        if (Unready(i) is { } mark) return mark;
        if (p is null) return RowMark.Checking;
        int sites = p.Lists.Sites.Count;
        int keywords = p.Lists.Keywords.Count;
        // Only an empty total gives the none-yet value. If one count is nonzero, both parts are
        // shown; for example, 3 sites and 0 keywords gives the site count, a dot, and the word
        // count for 0.
        if (sites + keywords == 0) return RowMark.Value(ProtectWords.NoneYet);
        return RowMark.Value(ProtectWords.SiteCount(sites) + " · " + SitesWords.WordCount(keywords));
    }

    /// <summary>What the SafeSearch row says: off, on, or on with YouTube's strict
    /// mode too.</summary>
    public static string SafeSearchLine(PolicyDocument? p)
    {
        // A missing policy reads the same as SafeSearch being off. YouTubeStrict is only read when
        // SafeSearch is on.
        if (p is null || !p.Blocker.SafeSearch) return ProtectWords.SafeSearchOffLine;
        return p.Blocker.YouTubeStrict ? ProtectWords.SafeSearchStrictLine : ProtectWords.SafeSearchOnLine;
    }

    /// <summary>What the sleep row says: the times it covers, and how many apps
    /// stay open in it.</summary>
    public static string SleepLine(PolicyDocument? p, System.Globalization.CultureInfo? culture = null)
    {
        if (p is null) return ProtectWords.SleepUnknownLine;
        // The sleep window's From and To minutes are each formatted with the given culture.
        string window = Lang.F("{0} to {1}",
            SleepMode.SleepWords.Minute(p.Sleep.Window.From, culture),
            SleepMode.SleepWords.Minute(p.Sleep.Window.To, culture));
        int allowed = p.Sleep.AllowApps.Count;
        if (allowed == 0) return window;
        // One allowed app uses the singular text and 3 uses the counted form. With 0 allowed apps,
        // only the window is returned.
        return window + " · " +
            (allowed == 1 ? Lang.T("1 app stays open") : Lang.F("{0} apps stay open", allowed));
    }

    /// <summary>The line under a layer's row: what it does while it's on or can't
    /// be read yet, and what's missing once it reads as not on.</summary>
    public static string LayerLine(SetupLayer layer, ProtectInputs i)
    {
        // Layer is worked out again here. Any reach other than Ready keeps the describing line, so
        // only a Ready layer whose mark is not On gets the off wording.
        bool onState = Layer(i, layer).Kind == MarkKind.On || i.Reach != ProtectReach.Ready;
        return layer switch
        {
            SetupLayer.Routing => onState ? ProtectWords.EveryBrowserLine : ProtectWords.EveryBrowserOffLine,
            SetupLayer.NetworkLock => onState ? ProtectWords.NetworkLockLine : ProtectWords.NetworkLockOffLine,
            SetupLayer.Guard => onState ? ProtectWords.BackupGuardLine : ProtectWords.BackupGuardOffLine,
            _ => ProtectWords.BackupGuardOffLine,
        };
    }
}
