/*
 * Keeps an editable draft of one app's or site's daily rule and turns it into policy entries. The
 * constructor or ForSite seeds it from any existing rule. The form then changes the kind, the
 * limit and the windows through the stepper and window methods. Problems, Overlapping and
 * SameSchedule check the draft before a save. Applying writes it into a copy of the policy. The
 * window helpers treat a day as minutes 0 to 1440 and split a window that wraps past midnight into
 * pieces, so merging, gap finding and overlap checks all work on plain ranges.
 */
using ScheduleRules = CalneTo.Core.Guard.ScheduleRules;
using CalneTo.Core.Policy;
using CalneTo.Core.Protect;

namespace CalneTo.Core.Guard;

// A one-day "this is how it is today" schedule, built up as the parent taps it together.
// The day stretch here is half-open [From, To).
public sealed record ScheduleDraft
{
    /// <summary>
    /// The Windows setter and Copy both cut any longer list down to this many windows, silently.
    /// </summary>
    public const int MaxWindows = 3;

    /// <summary>
    /// Also the smallest limit the stepper allows. AddWindow aligns its fallback window to three of
    /// these (15 minutes).
    /// </summary>
    public const int Step = 5;

    // A site with limits set and nothing dialled yet defaults to this. 30 minutes is the old
    // fixed site allowance, so the keyword field's guidance and the product agree for anyone
    // who used it before the toggle existed.
    public const int SiteDefaultLimit = 30;

    public static readonly IReadOnlyList<int> QuickLimits = new[] { 15, 30, 60, 120, 180, 240, 300, 360 };

    /// <summary>
    /// Minutes since midnight, so this is 18:00-20:00; DefaultBlocked is 09:00-17:00.
    /// </summary>
    public static readonly DailyWindow DefaultAllowed = new(1080, 1200);

    public static readonly DailyWindow DefaultBlocked = new(540, 1020);

    public static readonly IReadOnlyList<RuleKind> AppKinds = new[] { RuleKind.Always, RuleKind.Limit, RuleKind.AllowedAt, RuleKind.BlockedAt };

    /// <summary>
    /// Sites leave out Limit unless the draft was opened with site limits; see Kinds.
    /// </summary>
    public static readonly IReadOnlyList<RuleKind> SiteKinds = new[] { RuleKind.Always, RuleKind.AllowedAt, RuleKind.BlockedAt };

    public string AppId { get; }

    public string? TeamId { get; }

    /// <summary>
    /// Only app drafts pass this to ScheduleRules.Problems; site drafts always pass false.
    /// </summary>
    public bool NeverRested { get; }

    public RuleKind Kind { get; set; }

    public int LimitMinutes { get; set; }

    /// <summary>
    /// Both lists are kept while the kind changes, so switching kinds back and forth doesn't lose
    /// either set of edits; Windows picks the one for the current kind.
    /// </summary>
    public List<DailyWindow> AllowedWindows { get; set; }

    public List<DailyWindow> BlockedWindows { get; set; }

    public bool IsSite { get; private init; }

    public bool SiteLimits { get; private init; }

    /// <summary>
    /// With no existing rule this starts as a 60-minute Limit with both default windows.
    /// </summary>
    public ScheduleDraft(string appId, AppRule? existing, bool neverRested = false)
    {
        AppId = appId;
        TeamId = existing?.TeamID;
        NeverRested = neverRested;
        Kind = existing?.Kind ?? RuleKind.Limit;
        LimitMinutes = existing?.LimitMinutes ?? ScheduleRules.DefaultLimit;
        // Existing windows are used only when the kind matches and the list isn't empty. For
        // example, an existing BlockedAt rule with two windows fills BlockedWindows and leaves
        // AllowedWindows at the default. ToList copies the list, so later edits don't touch the
        // existing rule's list.
        AllowedWindows = existing is { Kind: RuleKind.AllowedAt, Windows.Count: > 0 } ? existing.Windows.ToList() : [DefaultAllowed];
        BlockedWindows = existing is { Kind: RuleKind.BlockedAt, Windows.Count: > 0 } ? existing.Windows.ToList() : [DefaultBlocked];
    }

    // ---- The site form ----

    // `limits` true opens the site on the limits kind, so the header and the copy speak the
    // right kind from the first paint. Otherwise a new site defaults to BlockedAt.
    public static ScheduleDraft ForSite(string host, SiteRule? existing, bool limits = false)
    {
        ArgumentNullException.ThrowIfNull(host);
        // Keyed by the host exactly as the policy keeps it, so a draft applies over the matching
        // entry rather than beside it.
        var key = existing?.Host ?? SiteRule.HostOf(host) ?? host.ToLowerInvariant();
        // AsRule passes no team, so a site draft's TeamId is always null.
        var draft = new ScheduleDraft(key, existing is null ? null : AsRule(existing))
        {
            IsSite = true,
            SiteLimits = limits,
        };
        if (limits)
        {
            // Carry existing limit windows too, but pick the limits kind - where the old
            // default set BlockedAt.
            if (existing is null)
            {
                draft.Kind = RuleKind.Limit;
            }
            // An existing rule with no limit stored falls back to 30 minutes here.
            draft.LimitMinutes = existing?.LimitMinutes ?? SiteDefaultLimit;
        }
        else if (existing is null || existing.Kind == RuleKind.Limit)
        {
            // This path has no kind control to switch back from a Limit rule, so it falls back
            // to the blocked-at default.
            draft.Kind = RuleKind.BlockedAt;
        }
        return draft;
    }

    // Derived per call, not stored on the model.
    public static IReadOnlyList<string> SiteUsageIds(string host) => ["site:" + host, .. BrowsingReach.Supported.Select(b => $"site:{host}|{b.wire}")];

    /// <summary>
    /// Keeps only keys with the "site:host|" prefix and a positive value, and strips the prefix to
    /// leave the browser part. Results sort by seconds, highest first, then by name. For example,
    /// {"site:a.com|x": 120, "site:a.com|y": 0, "site:a.com": 50} gives [(x, 120)]. The bare key
    /// has no "|" and the zero entry is dropped.
    /// </summary>
    public static IReadOnlyList<(string Browser, double Seconds)> SiteShares(string host, IReadOnlyDictionary<string, double>? usage)
    {
        if (usage is null)
        {
            return [];
        }
        var prefix = $"site:{host}|";
        List<(string, double)> shares = [];
        shares.AddRange(usage.Where(p => p.Key.StartsWith(prefix, StringComparison.Ordinal) && p.Value > 0).Select(p => (Browser: p.Key[prefix.Length..], p.Value)).OrderByDescending(p => p.Value).ThenBy(p => p.Browser, StringComparer.Ordinal));
        return shares;
    }

    public static AppRule AsRule(SiteRule site)
    {
        ArgumentNullException.ThrowIfNull(site);
        return new AppRule(site.Host, site.Kind, site.LimitMinutes, site.Windows, null);
    }

    public IReadOnlyList<RuleKind> Kinds => IsSite && !SiteLimits ? SiteKinds : AppKinds;

    public PolicyField Field => IsSite ? PolicyField.SiteRule(AppId) : PolicyField.App(AppId);

    /// <summary>
    /// The limit is written only for Limit rules, and the windows go through Joined, so overlapping
    /// windows are merged.
    /// </summary>
    public SiteRule SiteRule => new(AppId, Kind, Kind == RuleKind.Limit ? LimitMinutes : null, Joined(Windows));

    /// <summary>
    /// Apps cap at 1439 minutes, one short of a full day.
    /// </summary>
    public int MaxLimit => IsSite ? SiteRule.LimitRange.High : ScheduleRules.MaxLimit;

    // Treats any dotted text as a host even when https:// is missing, matching KeywordField.
    public static string? TypedSite(string text)
    {
        var trimmed = (text ?? "").Trim();
        return trimmed.Contains('.') ? SiteRule.HostOf(trimmed) : null;
    }

    public static bool OnBlockList(string host, PolicyDocument policy)
    {
        ArgumentNullException.ThrowIfNull(policy);
        // Matches a list entry either by its normalized host or by the raw text ignoring case.
        return policy.Lists.Sites.Any(s => SiteRule.HostOf(s) == host || string.Equals(s, host, StringComparison.OrdinalIgnoreCase));
    }

    // The edit screen reads its schedule through this and nothing else, so a Limit rule reads
    // back as-is.
    public static SiteRule? ExistingSite(PolicyDocument policy, string host)
        => policy?.SiteRuleFor(host);

    public static PolicyDocument RemovingSite(PolicyDocument policy, string host)
    {
        ArgumentNullException.ThrowIfNull(policy);
        // Same key derivation as ForSite without an existing rule, so removal hits the entry
        // Applying wrote.
        var key = SiteRule.HostOf(host) ?? host.ToLowerInvariant();
        var policyCopy = policy.Copy();
        policyCopy.Sites.RemoveAll(r => r.Host == key);
        return policyCopy;
    }

    public ScheduleDraft Snapshot()
    {
        // `with` copies the record shallowly, so the lists are rebuilt here; otherwise the
        // snapshot and the live draft would share and edit the same windows.
        return this with
        {
            AllowedWindows = AllowedWindows.ToList(),
            BlockedWindows = BlockedWindows.ToList(),
        };
    }

    public IReadOnlyList<DailyWindow> Windows
    {
        // Always and Limit get a fresh empty list, and the setter ignores them, so window edits do
        // nothing under those kinds.
        get => Kind switch
        {
            RuleKind.AllowedAt => AllowedWindows,
            RuleKind.BlockedAt => BlockedWindows,
            _ => new List<DailyWindow>(),
        };
        set
        {
            var capped = value.Take(MaxWindows).ToList();
            if (Kind == RuleKind.AllowedAt)
            {
                AllowedWindows = capped;
            }
            else if (Kind == RuleKind.BlockedAt)
            {
                BlockedWindows = capped;
            }
        }
    }

    public void SetWindow(int index, DailyWindow window)
    {
        var windows = Windows.ToList();
        // An index out of range is ignored rather than thrown.
        if (index < 0 || index >= windows.Count)
        {
            return;
        }
        windows[index] = window;
        Windows = windows;
    }

    public AppRule Rule => new(AppId, Kind, Kind == RuleKind.Limit ? LimitMinutes : null, Joined(Windows), TeamId);

    public IReadOnlyList<ScheduleRules.Problem> Problems
    {
        get
        {
            if (!IsSite)
            {
                return ScheduleRules.Problems(Rule, NeverRested);
            }
            // A site's own range, with the same verdict text. A site rule carries no history,
            // so the never-rested verdict stays on app drafts.
            var problems = ScheduleRules.Problems(Rule, false).Where(p => p is not (ScheduleRules.Problem.LimitOutOfRange or ScheduleRules.Problem.NeverRested)).ToList();
            if (Kind == RuleKind.Limit)
            {
                var range = SiteRule.LimitRange;
                if (LimitMinutes < range.Low || LimitMinutes > range.High)
                {
                    problems.Add(ScheduleRules.Problem.LimitOutOfRange);
                }
            }
            return problems;
        }
    }

    /// <summary>
    /// Stepping down from 10 gives 5, which is allowed; from 5 it would give 0, so the button
    /// disables.
    /// </summary>
    public bool CanLess => LimitMinutes - Step >= Step;

    public bool CanMore => LimitMinutes + Step <= MaxLimit;

    public void StepLimit(int direction)
    {
        var next = LimitMinutes + (direction < 0 ? -Step : Step);
        // Clamped to [Step, MaxLimit]: 3 stepping down gives -2 and becomes 5, and an app at 1439
        // stepping up stays 1439.
        LimitMinutes = Math.Min(Math.Max(next, Step), MaxLimit);
    }

    public bool CanAddWindow => Kind is RuleKind.AllowedAt or RuleKind.BlockedAt && Windows.Count < MaxWindows;

    public void AddWindow(int? minute = null)
    {
        if (!CanAddWindow)
        {
            return;
        }
        var windows = Windows.ToList();
        var chart = Union(windows);

        // With a minute given, open an hour-long window around it, kept inside the day.
        if (minute is { } anchor)
        {
            // Starts 30 minutes before the minute and stays within [0, 1380], so the hour never
            // runs past 1440. For example, 600 gives 570-630, 1430 gives 1380-1440 and 10 gives
            // 0-60. This path doesn't check for overlap.
            var from = Math.Min(Math.Max(anchor - SiteDefaultLimit, 0), 1380);
            windows.Add(new DailyWindow(from, from + 60));
            Windows = windows;
            return;
        }

        if (windows.Count == 0)
        {
            windows.Add(Kind == RuleKind.AllowedAt ? DefaultAllowed : DefaultBlocked);
            Windows = windows;
            return;
        }
        var last = windows[^1];
        // A last window ending at 0 ends at midnight, so it counts as 1440. The new hour starts an
        // hour after the last window ends. For example, after 1080-1200 it tries 1260-1320.
        var start = (last.To == 0 ? 1440 : last.To) + 60;
        // The hour must fit before midnight and clear every merged stretch; touching an edge is
        // fine.
        if (start + 60 <= 1440 && chart.All(p => start + 60 <= p.From || start >= p.To))
        {
            windows.Add(new DailyWindow(start, start + 60));
            Windows = windows;
            return;
        }

        // Fit the longest free stretch, middle out.
        var outside = Outside(chart);
        if (outside.Count == 0)
        {
            return;
        }
        // On ties the earlier gap wins, since only a strictly longer one replaces it.
        var longest = outside.Aggregate((a, b) => b.Length > a.Length ? b : a);
        // A gap under 15 minutes is left empty rather than given a sliver.
        if (longest.Length < Step * 3)
        {
            return;
        }
        var length = Math.Min(60, longest.Length);
        // Centres the window, with the offset rounded down to a multiple of 15. A free 600-900
        // gives (300-60)/2=120, so 720-780; a free 600-640 gives 600-640.
        var mid = longest.From + (longest.Length - length) / 2 / (Step * 3) * (Step * 3);
        windows.Add(new DailyWindow(mid, mid + length));
        Windows = windows;
    }

    public void RemoveWindow(int index)
    {
        var windows = Windows.ToList();
        // At least one window is always kept.
        if (index < 0 || index >= windows.Count || windows.Count <= 1)
        {
            return;
        }
        windows.RemoveAt(index);
        Windows = windows;
    }

    public static IReadOnlyList<DayPiece> Pieces(DailyWindow window)
    {
        // 00:00-00:00 is the whole day, never nothing. A stretch past midnight splits in two.
        if (window.From == window.To)
        {
            return [new(0, 1440)];
        }
        if (window.From < window.To)
        {
            return [new(window.From, window.To)];
        }
        // For example, 1320-120 gives [1320,1440) and [0,120). 1320-0 yields an empty [0,0) piece,
        // which is filtered out.
        return new[] { new DayPiece(window.From, 1440), new DayPiece(0, window.To) }.Where(p => p.Length > 0).ToList();
    }

    public static IReadOnlyList<DayPiece> Union(IEnumerable<DailyWindow> windows)
    {
        List<DayPiece> stretches = [];
        // Sorted by start, so each piece only has to be checked against the last merged stretch.
        // Touching pieces merge too: [0,60) and [60,120) become [0,120).
        foreach (var stretch in windows.SelectMany(Pieces).OrderBy(p => p.From))
        {
            if (stretches.Count > 0 && stretch.From <= stretches[^1].To)
            {
                var last = stretches[^1];
                last = last with { To = Math.Max(last.To, stretch.To) };
                stretches[^1] = last;
            }
            else
            {
                stretches.Add(stretch);
            }
        }
        return stretches;
    }

    /// <summary>
    /// Expects sorted, merged stretches such as Union returns. It returns the gaps in [0,1440)
    /// between and around them.
    /// </summary>
    public static IReadOnlyList<DayPiece> Outside(IReadOnlyList<DayPiece> stretches)
    {
        List<DayPiece> outside = [];
        var nextFrom = 0;
        foreach (var stretch in stretches)
        {
            if (stretch.From > nextFrom)
            {
                outside.Add(new DayPiece(nextFrom, stretch.From));
            }
            nextFrom = Math.Max(nextFrom, stretch.To);
        }
        if (nextFrom < 1440)
        {
            outside.Add(new DayPiece(nextFrom, 1440));
        }
        return outside;
    }

    public static int Length(DailyWindow window)
    {
        // A wrapping window still gets a positive length: 1320-120 gives ((-1200 % 1440) + 1440) %
        // 1440 = 240.
        return window.From == window.To ? 1440 : (((window.To - window.From) % 1440) + 1440) % 1440;
    }

    public static bool CrossesMidnight(DailyWindow window)
    {
        // An end of 0 means ending at midnight, not crossing it.
        return window.To != 0 && window.To < window.From;
    }

    // Checked before a save so Apply can refuse.
    public (int, int)? Overlapping => Overlap(Windows);

    public static (int First, int Second)? Overlap(IReadOnlyList<DailyWindow> windows)
    {
        for (var i = 0; i < windows.Count; i++)
        {
            for (var j = i + 1; j < windows.Count; j++)
            {
                foreach (var x in Pieces(windows[i]))
                {
                    foreach (var y in Pieces(windows[j]))
                    {
                        // Pieces overlap only if they share a minute; windows that merely touch
                        // don't count. The first clashing index pair found is returned.
                        if (Math.Max(x.From, y.From) < Math.Min(x.To, y.To))
                        {
                            return (i, j);
                        }
                    }
                }
            }
        }
        return null;
    }

    public static IReadOnlyList<DailyWindow> Joined(IReadOnlyList<DailyWindow> windows)
    {
        // An overlapping draft rejoins canonically - the order windows were added in must not
        // decide which times an applied schedule covers.
        if (Overlap(windows) is null)
        {
            // Windows that don't overlap are returned as given, in their order.
            return [.. windows];
        }
        var stretches = Union(windows).ToList();
        if (stretches is [{ From: 0, To: 1440 }])
        {
            return [new DailyWindow(0, 0)];
        }
        // A stretch starting at 0 and one ending at 1440 are the two halves of one run across
        // midnight. They are rejoined as a single stretch, placed last, from the late start with
        // its end carried a full day on. For example, [0,120) and [1320,1440) become 1320-1560.
        if (stretches.Count > 1 && stretches[0].From == 0 && stretches[^1].To == 1440)
        {
            var lastStart = stretches[0];
            var firstWrap = stretches[^1];
            stretches.RemoveAt(stretches.Count - 1);
            stretches.RemoveAt(0);
            stretches.Add(new DayPiece(firstWrap.From, lastStart.To + 1440));
        }
        List<DailyWindow> joined = [];
        joined.AddRange(stretches.Select(s => new DailyWindow(s.From, s.To)));
        return joined;
    }

    // Only for the warning line on the form: allowed windows that together cover the whole day.
    public bool OpensAllDay
    {
        get => Kind == RuleKind.AllowedAt && Union(Windows) is [{ From: 0, To: 1440 }];
    }

    public void Copy(AppRule other)
    {
        ArgumentNullException.ThrowIfNull(other);
        Kind = other.Kind;
        switch (other.Kind)
        {
            case RuleKind.Limit:
                // A missing limit keeps the draft's own, and the result is clamped to [Step,
                // 1439].
                LimitMinutes = Math.Min(Math.Max(other.LimitMinutes ?? LimitMinutes, Step), ScheduleRules.MaxLimit);
                break;
            // An empty window list leaves the draft's existing windows as they are.
            case RuleKind.AllowedAt when other.Windows.Count > 0:
                AllowedWindows = other.Windows.Take(MaxWindows).ToList();
                break;
            case RuleKind.BlockedAt when other.Windows.Count > 0:
                BlockedWindows = other.Windows.Take(MaxWindows).ToList();
                break;
        }
    }

    public bool SameSchedule(AppRule other)
    {
        ArgumentNullException.ThrowIfNull(other);

        var rule = Rule;
        if (rule.Kind != other.Kind)
        {
            return false;
        }
        return other.Kind switch
        {
            RuleKind.Always => true,
            RuleKind.Limit => rule.LimitMinutes == other.LimitMinutes,
            _ => rule.Windows.SequenceEqual(Joined(other.Windows)),
        };
    }

    public PolicyDocument Applying(PolicyDocument policy)
    {
        ArgumentNullException.ThrowIfNull(policy);

        var policyCopy = policy.Copy();
        if (IsSite)
        {
            // Sites match the host exactly; apps below match the bundle id ignoring case. Either
            // way the old entry is dropped and the new one is appended at the end.
            policyCopy.Sites.RemoveAll(r => r.Host == AppId);
            policyCopy.Sites.Add(SiteRule);
        }
        else
        {
            policyCopy.Apps.RemoveAll(r => string.Equals(r.BundleID, AppId, StringComparison.OrdinalIgnoreCase));
            policyCopy.Apps.Add(Rule);
        }
        return policyCopy;
    }

    public static PolicyDocument Removing(PolicyDocument policy, string appId)
    {
        ArgumentNullException.ThrowIfNull(policy);

        var policyCopy = policy.Copy();
        policyCopy.Apps.RemoveAll(r => string.Equals(r.BundleID, appId, StringComparison.OrdinalIgnoreCase));
        return policyCopy;
    }

    public static AppRule? Existing(PolicyDocument policy, string appId)
    {
        // Returns the first entry whose bundle id matches, ignoring case, or null when the policy
        // is null.
        return policy is null ? null : policy.Apps.FirstOrDefault(r => string.Equals(r.BundleID, appId, StringComparison.OrdinalIgnoreCase));
    }
}
