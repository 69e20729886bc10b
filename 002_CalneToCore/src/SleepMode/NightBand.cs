/*
 * Maps clock minutes onto a horizontal bar that starts and ends at noon, turns pointer positions
 * into the part of the sleep window they touch, and nudges a window by a number of minutes.
 * SleepDialGrip is created when a drag begins, takes each pointer minute through Move, keeps a
 * short timed history of what it showed, and Landing reads that history back when the pointer
 * lifts. SleepDraft holds the edited window and allowed-app list as an immutable record and writes
 * them into a PolicyDocument. All three use Span and Wrap, so a length is always measured forward
 * from From to To around a 1440-minute day.
 */
using CalneTo.Core.Policy;

namespace CalneTo.Core.SleepMode;

/// Geometry of the ladder bar — where each minute stands on the track.
/// The day turns at noon: 12:00 sits on the left, the span between the two
/// marks runs clockwise to the right, across 24:00. So one span stays one
/// piece of track with no crease at midnight (the old clock drew two arcs
/// for a night across midnight — and the middle of one of them, the very
/// part of the crossing, went mute). Plain ratio of width:minutes, so the
/// mapping can never disagree with the XAML.
public static class NightBandMath
{
    public const double Height = 212;
    /// Which day an hour belongs to — 12:00 sits on the left edge, so
    /// breakfast is never yesterday's dinner.
    public static int AfterNoon(int minute) => ((minute - 720) % 1440 + 1440) % 1440;

    public const double Inset = 40;
    /// Mid-height. Top margin: the sleeper on the nightstand reaches above it.
    /// The track used to sit at the very bottom of the 80 px frame, starving
    /// the clock face ten notches of air.
    public const double TrackY = 136, Track = 20, Knob = 44, MarksY = 188;
    public const double SleeperWidth = 140, SleeperHeight = 112;
    public const double Reach = 26;
    /// Off the endpoint onto the bar itself. Decided by the part, so whatever
    /// the bar passes over — wake and dinner reception alike — never takes the
    /// touch.
    public const double BarReach = 14;

    /// <summary>
    /// Width minus 80 is the track between the two insets; with width 1520 the track is 1440 px, so
    /// X(720) is 40 + 720 = 760.
    /// </summary>
    public static double X(int minutesAfterNoon, double width) =>
        Inset + Math.Max(width - 80, 0) * minutesAfterNoon / 1440d;
    /// <summary>
    /// Returns a clock minute, not minutes after noon; x is clamped to the track, so both the left
    /// and the right edge give 720, and a width of 80 or less uses a span of 1 to avoid dividing by
    /// zero.
    /// </summary>
    public static double MinuteAtX(double x, double width)
    {
        double span = Math.Max(width - 80, 1);
        double after = Math.Min(Math.Max((x - Inset) / span, 0), 1) * 1440;
        return (720 + after) % 1440;
    }

    /// One colored span of the ladder, in minutes after noon (0..1440). A span
    /// across noon is two pieces; any other is one.
    public static IReadOnlyList<(int Start, int End)> Pieces(int from, int to)
    {
        // Example: 22:00 (1320) to 7:00 (420) starts at 600 with span 540, so one piece (600,
        // 1140); 10:00 to 14:00 starts at 1320 with span 240 and splits into (1320, 1440) and (0,
        // 120). Equal ends give no piece.
        int start = AfterNoon(from);
        int span = SleepDialGrip.Span(from, to);
        if (span <= 0) return [];
        if (start + span <= 1440) return [(start, start + span)];
        return [(start, 1440), (0, start + span - 1440)];
    }

    /// The two endpoints' minutes after noon — from afternoon cross to morning —
    /// over one walk along the bar, so a night is read from a single track.
    public static (int From, int To) Ends(int from, int to)
    {
        int start = AfterNoon(from), end = start + SleepDialGrip.Span(from, to);
        // An end landing exactly on 1440 stays 1440, the right edge; only values past it wrap to
        // the left.
        return (start, end > 1440 ? end - 1440 : end);
    }

    /// The night's middle in minutes after noon, wrapped.
    public static int Middle(int from, int to) =>
        (AfterNoon(from) + SleepDialGrip.Span(from, to) / 2) % 1440;

    /// What the thumb is on: the end itself, or the night — so the desk knows
    /// what to pick up. The tap line rides the bar: the wake touch
    /// used to live only in the endpoint and died over dinner.
    public static SleepPart? PartAt(double x, double y, double width, int from, int to)
    {
        // Distances are measured from the middle of the track, y = 146.
        double line = TrackY + Track / 2;
        var (start, end) = Ends(from, to);
        double toStart = Math.Sqrt(Math.Pow(x - X(start, width), 2) + Math.Pow(y - line, 2));
        double toEnd = Math.Sqrt(Math.Pow(x - X(end, width), 2) + Math.Pow(y - line, 2));
        // Within 26 px of an endpoint that end wins, the nearer one taking it and a tie going to
        // Bedtime, before the bar itself is tested.
        if (Math.Min(toStart, toEnd) <= Reach)
            return toStart <= toEnd ? SleepPart.Bedtime : SleepPart.Wake;
        // Beyond 24 px above or below the track line nothing is hit, even if x lies over the span.
        if (Math.Abs(y - line) > Track / 2 + BarReach) return null;
        bool onBar = Pieces(from, to).Any(p => x >= X(p.Start, width) && x <= X(p.End, width));
        return onBar ? SleepPart.Night : null;
    }

    /// The window moved by `by` minutes on one end, or as a whole for the
    /// night. Positive is later, on either end. Null when the length would
    /// leave the shortest or longest allowed.
    public static (int From, int To)? Nudged(SleepPart end, int from, int to, int by)
    {
        // Example: 22:00 to 7:00 with Wake by 30 gives To 450 and span 570, inside 60..1380, so it
        // is returned; the night case keeps the length and only fails when that length was already
        // out of range.
        static int Wrap(int m) => (m % 1440 + 1440) % 1440;
        var grown = end switch
        {
            SleepPart.Bedtime => (From: Wrap(from + by), To: to),
            SleepPart.Wake => (From: from, To: Wrap(to + by)),
            _ => (From: Wrap(from + by), To: Wrap(to + by)),
        };
        int span = SleepDialGrip.Span(grown.From, grown.To);
        if (span < SleepDialGrip.Shortest || span > SleepDialGrip.Longest) return null;
        return grown;
    }
}

/// Where a hold on either end stands. The datum is what was showing when the
/// hold began; what hands back is the nearest whole five minutes to that
/// movement, never a span shorter than an hour or longer than 23 hours.
/// No clock of the surface's own: the caller says when it moved.
public sealed class SleepDialGrip
{
    public const int Step = 5;
    public const int Shortest = 60;
    public const int Longest = 1380;

    /// The current's points a window must fly past to ignore it.
    internal const double Stick = 1.5;
    /// How long the hand is read back: a blind spell never reads longer ago.
    internal const double Roll = 0.1;
    /// ...so a ride this long is still after a stop.
    internal const double Rest = 0.2;

    /// <summary>
    /// _touch is the last pointer minute seen and _moved the summed, wrap-corrected movement since
    /// the hold began; for an end grip _moved is rewritten at a limit.
    /// </summary>
    private double _touch;
    private double _moved;
    /// <summary>
    /// Timed history of distinct windows shown, seeded with the starting window at the start time;
    /// Move keeps at most 16 entries.
    /// </summary>
    private List<Shown> _shown;

    public SleepDialGrip(SleepPart part, int from, int to, double at, double time = 0)
    {
        Part = part;
        From = from;
        To = to;
        NowFrom = from;
        NowTo = to;
        _touch = at;
        _shown = [new Shown(time, from, to)];
    }

    public SleepPart Part { get; }
    public int From { get; }
    public int To { get; }
    public int NowFrom { get; private set; }
    public int NowTo { get; private set; }
    public bool Limited { get; private set; }

    /// What the dots land on: the end itself, or the night.
    public int Detent => Part == SleepPart.Wake ? NowTo : NowFrom;

    /// Track positions, not clock numbers: a turn across midnight is the
    /// shortest step, and the night's own length never eats the movement.
    /// True the first time the movement presses against a limit — the window
    /// shortest/longest allows.
    /// `time` drives how long the hand is read back when the window lands.
    public bool Move(double minute, double time = 0)
    {
        // A jump across the day's seam counts as the short way: from 1430 to 10 the raw step -1420
        // becomes +20.
        double step = minute - _touch;
        if (step > 720) step -= 1440;
        else if (step < -720) step += 1440;
        _touch = minute;
        _moved += step;

        bool wasLimited = Limited;
        if (Part == SleepPart.Night)
        {
            // The night's length is untouchable; it moves as a whole.
            double raw = From + _moved;
            Limited = false;
            // A raw start within 4 minutes of the shown start leaves both ends as they are, so
            // small jitter does not flip the window between steps.
            if (!Sticks(raw, NowFrom))
            {
                NowFrom = Snap(raw);
                // To follows From by the same shift, so the length set at the start of the drag is
                // kept.
                NowTo = Wrap(To + NowFrom - From);
            }
        }
        else
        {
            bool awake = Part == SleepPart.Bedtime;
            double span = Span(From, To);
            // For Bedtime, moving later shortens the window, so movement is subtracted from the
            // span; for Wake it is added.
            double raw = awake ? span - _moved : span + _moved;
            double bounded = Math.Min(Math.Max(raw, Shortest), Longest);
            Limited = bounded != raw;
            // _moved is pulled back to the bounded value, so overshoot past a limit is not stored.
            // Example: span 540, Bedtime moved +500 gives raw 40, bounded 60, Limited, and _moved
            // becomes 480.
            _moved = awake ? span - bounded : bounded - span;

            // The end that holds still stays where it was — no rounding of its
            // own. While the window sits short or long of its limit, so does
            // the held end: the touch is free to come back the way it left,
            // not snap back to a step of its own.
            double end = awake ? To - bounded : From + bounded;
            // At a limit the Sticks test is skipped so the end always reaches the bound; otherwise
            // a stick returns before the history is touched.
            if (!Limited && Sticks(end, awake ? NowFrom : NowTo)) return false;

            if (awake)
            {
                NowFrom = Snap(end);
                // Snapping can cross a limit when the held end is not on a five-minute step: To
                // 423 gives end 363, snap 365, span 58, so From steps back to 360.
                if (Span(NowFrom, To) < Shortest) NowFrom = Wrap(NowFrom - Step);
                if (Span(NowFrom, To) > Longest) NowFrom = Wrap(NowFrom + Step);
            }
            else
            {
                NowTo = Snap(end);
                if (Span(From, NowTo) < Shortest) NowTo = Wrap(NowTo + Step);
                if (Span(From, NowTo) > Longest) NowTo = Wrap(NowTo - Step);
            }
        }

        Shown last = _shown[^1];
        if (last.From != NowFrom || last.To != NowTo)
        {
            // Only the last 15 entries are carried over before the new one is added.
            List<Shown> kept = _shown.Count > 15 ? _shown.GetRange(_shown.Count - 15, 15) : _shown;
            _shown = [.. kept, new Shown(time, NowFrom, NowTo)];
        }
        // True only on the move that first reaches a limit, not on later moves that stay there.
        return Limited && !wasLimited;
    }

    /// Where the window comes to rest: the last spot it showed for at least
    /// 0.2 s before this moment, reading back at most 0.1 s (arrival is
    /// treated as come-to-rest 0.1 s earlier, so a fast flick is not
    /// snapped back to where it started).
    public (int From, int To) Landing(double time)
    {
        // Example: entries at 1.0 and 1.45, Landing(1.5): before is 1.4, the entry at 1.0 is
        // found, is not the newest and had 0.4 s, so it is returned and the change at 1.45 is
        // dropped.
        double before = time - Roll;
        int index = _shown.FindLastIndex(s => s.At <= before);
        // No entry that early, the newest entry itself, or one held under 0.2 s before that moment
        // all keep the current window.
        if (index < 0 || index >= _shown.Count - 1 || before - _shown[index].At < Rest)
            return (NowFrom, NowTo);
        return (_shown[index].From, _shown[index].To);
    }

    /// Whether a raw position is close enough to one of the current's points
    /// to let them stand.
    internal static bool Sticks(double raw, int showing)
    {
        // Distance is taken around the day: raw 1438 against showing 0 gives min(1438, 2) = 2,
        // which sticks.
        double gap = Math.Abs(raw - showing) % 1440;
        return Math.Min(gap, 1440 - gap) < 4;
    }

    public static int Span(int from, int to) => Wrap(to - from);
    public static int Wrap(int minute) => (minute % 1440 + 1440) % 1440;
    /// <summary>
    /// Rounds to the nearest multiple of 5 with halves going away from zero, then wraps: 362.5
    /// gives 365 and -2.5 gives -5, stored as 1435.
    /// </summary>
    internal static int Snap(double minute) => Wrap((int)Math.Round(minute / Step, MidpointRounding.AwayFromZero) * Step);

    private readonly record struct Shown(double At, int From, int To);
}

/// A change to the sleep window and its allowed apps, applied in full onto the
/// policy (`sleep` in the document). The dates and the timed unlock live in
/// their own editors, with their own gestures.
public sealed record SleepDraft(int From, int To, IReadOnlyList<string> AllowApps)
{
    public static readonly IReadOnlyList<string> Suggested =
        ["pkg:Microsoft.YourPhone_8wekyb3d8bbwe"];

    /// <summary>
    /// The spread builds a new list, so toggling the draft does not change the Sleep object's list.
    /// </summary>
    public static SleepDraft Of(Sleep sleep) =>
        new(sleep.Window.From, sleep.Window.To,
            [.. sleep.AllowApps]);

    /// The window's length — the bar refuses anything under an hour and
    /// anything over 23 hours, and so does the policy.
    public int Length => SleepDialGrip.Span(From, To);
    public bool LengthFits => Length is >= SleepDialGrip.Shortest and <= SleepDialGrip.Longest;

    /// A night's window, both ends as given.
    public SleepDraft WithNight(int from, int to) => this with { From = from, To = to };

    /// One app, in or out.
    public SleepDraft Toggle(string id)
    {
        // A new list is built on every toggle, so earlier drafts keep their own lists; only the
        // first match of id is removed.
        List<string> allow = [.. AllowApps];
        int at = allow.IndexOf(id);
        if (at >= 0) allow.RemoveAt(at);
        else allow.Add(id);
        return this with { AllowApps = allow };
    }

    /// Writes the window and the allowed apps into the policy.
    public void Apply(PolicyDocument policy)
    {
        // Apply changes the passed policy in place; Applied runs it on the result of policy.Copy()
        // instead.
        policy.Sleep.Window = new DailyWindow(From, To);
        policy.Sleep.AllowApps = [.. AllowApps];
    }

    /// What applying this draft would leave, as a whole new policy — the shape
    /// the footer needs before anything is saved, the same the other screens
    /// already work on.
    public PolicyDocument Applied(PolicyDocument policy)
    {
        PolicyDocument copy = policy.Copy();
        Apply(copy);
        return copy;
    }

    /// What a fresh pick adds to the list: one the app already holds keeps its
    /// spot — the picker offers the whole machine, so opening it again and
    /// saving must not shuffle what is there. The rest are new
    /// and in order: a run of digits counts as a number, so Opera 9 files
    /// before Opera 10.
    public static IReadOnlyList<string> Chosen(IReadOnlyList<string> current, IReadOnlySet<string> picked,
        Func<string, string> name)
    {
        // Example: current [b, a] and picked {a, c, d} gives [a], then c and d ordered by name; b
        // is dropped because it is no longer picked.
        List<string> added = [.. picked.Where(id => !current.Contains(id))];
        added.Sort((a, b) => NaturalCompare(name(a), name(b)));
        return [.. current.Where(picked.Contains), .. added];
    }

    public static int NaturalCompare(string a, string b)
    {
        static bool Digit(char c) => c is >= '0' and <= '9';

        int ai = 0, bi = 0;
        while (ai < a.Length && bi < b.Length)
        {
            if (Digit(a[ai]) && Digit(b[bi]))
            {
                int an = ai, bn = bi;
                while (ai < a.Length && Digit(a[ai])) ai++;
                while (bi < b.Length && Digit(b[bi])) bi++;

                // Digit runs are compared by value: leading zeros are stripped, a shorter run is
                // smaller (9 before 10), and equal-length runs compare ordinally; 007 and 7 tie
                // and scanning goes on.
                string left = a[an..ai].TrimStart('0'), right = b[bn..bi].TrimStart('0');
                if (left.Length != right.Length)
                    return left.Length.CompareTo(right.Length);
                if (string.CompareOrdinal(left, right) is var v && v != 0)
                    return v;
            }
            else
            {
                // Other characters compare one by one without regard to case.
                int c = char.ToUpperInvariant(a[ai]).CompareTo(char.ToUpperInvariant(b[bi]));
                if (c != 0) return c;
                ai++;
                bi++;
            }
        }

        // When one string runs out first, the one with less left sorts first; ab comes before abc.
        if (a.Length - ai is var r && r != b.Length - bi)
            return r.CompareTo(b.Length - bi);
        // Strings equal under these rules, such as A and a or 07 and 7, are ordered by ordinal
        // comparison of the whole strings.
        return string.CompareOrdinal(a, b);
    }
}
