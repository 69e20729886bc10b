/*
 * Turns the create-challenge form's raw state into what the screen shows and the request it sends,
 * with every instant in Unix milliseconds read in a given time zone. Model is the hub: it clamps
 * the length, resolves the start through StartOf, builds the seven-day strip and both end instants
 * with AddDays, and sets the send and stepper flags. Request only rereads Model, so the two always
 * agree. Fraction, StopFraction and NearestStop map a length to and from the slider track. The
 * pick and stepper methods return updated forms, picked days are kept at noon and read back as
 * midnight, and EndOf previews a running challenge's moved end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using CalneTo.Core.Languages;

namespace CalneTo.Core.Challenges;

/// <summary>
/// Where a running challenge's end would stand after a pick: the end shown,
/// its length in days, and whether it can move a day shorter or longer.
/// </summary>
public sealed record EndChange(
    long Shown, int Days, bool CanShorter, long Shorter, bool CanLonger, long Longer, bool Changed);

/// <summary>
/// The shared reading of the "Create a challenge" form: the start, the length,
/// the end, the name and the participant cap, and the request built from them.
/// </summary>
public static class ChallengeForms
{
    /// <summary>
    /// The name suggested while none is typed: "1 day clean" for 1,
    /// "2 days clean" and so on otherwise.
    /// </summary>
    public static string Suggest(int days) =>
        days == 1 ? Lang.T("1 day clean") : Lang.F("{0} days clean", ChallengeFormat.Number(days));

    /// <summary>The privacy line for a private challenge with its cap.</summary>
    public static string Who(int cap) =>
        cap == 1
            ? Lang.T("Private · up to 1 person")
            : Lang.F("Private · up to {0} people", ChallengeFormat.Number(cap));

    /// <summary>The longest name the form keeps, counted in code points.</summary>
    public const int NameMax = 40;

    /// <summary>The participant cap the form opens to, and its range.</summary>
    public const int DefaultCap = 20;
    public const int MinCap = 2;
    public const int MaxCap = 100;

    /// <summary>The 2..365 run the form's track spans.</summary>
    public const int MinDays = 2, MaxDays = 365;
    public const int DefaultDays = 30;

    public const int WeekDays = 7;

    /// <summary>
    /// The recognisable stops the track passes through — a week, a fortnight,
    /// a month, two months, three, half a year and a year.
    /// </summary>
    public static readonly IReadOnlyList<int> Stops = new[] { 7, 14, DefaultDays, 60, 90, 180, MaxDays };

    /// <summary>The track's points: the shortest run followed by the stops.</summary>
    private static readonly int[] Track = (new[] { MinDays }).Concat(Stops).ToArray();

    /// <summary>
    /// Recomputes the whole screen from the form on each call, with nothing cached, so any change
    /// to the form needs only another call. The length is clamped once, and the name, badge, flags
    /// and ends all use that clamped value, so a stored 400 reads as 365.
    /// </summary>
    public static CreateModel Model(
        CreateForm form, CreateFacts f, TimeZoneInfo zone, Func<int, string>? suggest = null)
    {
        suggest ??= Suggest;
        var today = ChallengeDays.Midnight(f.Now, zone);
        var offset = StartOf(form, f, zone);
        var days = Math.Clamp(form.Days, MinDays, MaxDays);
        // Seven midnights from today, each stepped by civil days so they stay on midnight across a
        // clock change; today and tomorrow come from the same calls StartOf makes, so the IndexOf
        // below finds them.
        var week = Enumerable.Range(0, WeekDays).Select(i => AddDays(today, i, zone)).ToList();
        var name = form.Typed ? form.Name : suggest(days);
        var start = offset == today ? StartWord.Today : offset == week[1] ? StartWord.Tomorrow : StartWord.Date;
        // A start past the strip, such as a date two weeks out picked in the field, gives -1 and
        // so no highlighted day.
        var sel = week.IndexOf(offset);
        // The two ends are the midnight opening the last day and the midnight after it: a 30-day
        // run starting 1 March has its last day on 30 March and closes at 31 March's midnight.
        // Sending needs a name that is non-blank once trimmed and at most 40 code points, while
        // the counter reports the typed name even while the suggestion shows. Public also needs
        // PublicAllowed, and the cap steppers test the unclamped cap.
        return new CreateModel(
            days,
            Fraction(days),
            Stops.Contains(days) ? days : null,
            offset,
            AddDays(offset, days - 1, zone),
            AddDays(offset, days, zone),
            start,
            week,
            sel < 0 ? null : sel,
            name,
            !form.Typed,
            NameLength(form.Name),
            name.Trim().Length > 0 && NameLength(name) <= NameMax,
            form.IsPublic && f.PublicAllowed,
            f.PublicAllowed,
            Math.Clamp(form.Cap, MinCap, MaxCap),
            days > MinDays,
            days < MaxDays,
            form.Cap > MinCap,
            form.Cap < MaxCap);
    }

    /// <summary>Where the chosen start sits — midnight of today, tomorrow, or the picked day, clamped so it never lands behind today.</summary>
    public static long StartOf(CreateForm form, CreateFacts f, TimeZoneInfo zone)
    {
        // A picked day is read back as its midnight, and any earlier date is pulled up to today; a
        // Picked choice with no date falls back to today as well.
        var today = ChallengeDays.Midnight(f.Now, zone);
        return form.Start switch
        {
            StartPick.Today => today,
            StartPick.Tomorrow => AddDays(today, 1, zone),
            _ => Math.Max(ChallengeDays.Midnight(form.Picked ?? today, zone), today),
        };
    }

    /// <summary>The body to send, or null when Create stays disabled.</summary>
    public static NewChallenge? Request(
        CreateForm form, CreateFacts f, TimeZoneInfo zone, Func<int, string>? suggest = null)
    {
        // A public challenge sends a null cap, and the name goes out trimmed.
        var m = Model(form, f, zone, suggest);
        return m.CanSend
            ? new NewChallenge(m.Name.Trim(), m.Start, m.End, m.IsPublic ? null : m.Cap, m.IsPublic)
            : null;
    }

    /// <summary>
    /// How far along the track <paramref name="days"/> sits, 0 at the shortest
    /// run and 1 at the longest; each gap between two track points takes an
    /// equal share, and a value inside a gap is placed linearly within it.
    /// </summary>
    public static double Fraction(int days)
    {
        // Example: 45 passes 7, 14 and 30 but not 60, so i ends at 3, and 45 sits halfway from 30
        // to 60, giving (3 + 0.5) / 7 = 0.5.
        var d = Math.Clamp(days, MinDays, MaxDays);
        var i = 0;
        while (i < Track.Length - 2 && d >= Track[i + 1]) i++;
        // The loop stops at the last gap, so 365 lands there with inGap 1 and returns exactly 1.
        var inGap = Math.Clamp((double)(d - Track[i]) / (Track[i + 1] - Track[i]), 0, 1);
        return ((i + inGap) / (Track.Length - 1));
    }

    /// <summary>Where the <paramref name="index"/>-th of <see cref="Stops"/> sits on the track.</summary>
    public static double StopFraction(int index) => (index + 1d) / (Track.Length - 1);

    /// <summary>The stop a dragged <paramref name="fraction"/> lands closest to, so a drag settles on a number its badge names.</summary>
    public static int NearestStop(double fraction)
    {
        // The search starts at the first stop, so the shortest run of 2 is never a landing place.
        // On a tie the earlier stop wins, because only a strictly closer one replaces it. A drag
        // at 0.3 is nearest 2/7 and returns 30.
        var nearest = 0;
        for (var i = 1; i < Stops.Count; i++)
            if (Math.Abs(StopFraction(i) - fraction) < Math.Abs(StopFraction(nearest) - fraction)) nearest = i;
        return Stops[nearest];
    }

    /// <summary>A one-day step, clamped to 2..365, so <c>-</c> on the shortest is disabled rather than a contradiction.</summary>
    public static int Step(int days, int by) => Math.Clamp(days + by, MinDays, MaxDays);

    /// <summary>
    /// The participants steppers, in their ranges and steps: above 20 a press
    /// is five, below it one.
    /// </summary>
    public static int Fewer(int n) => Math.Max(MinCap, n - (n > DefaultCap ? 5 : 1));
    /// <summary>
    /// At 20, More gives 25 while Fewer gives 19, and Fewer from 25 returns 20, so a step across
    /// the default can be undone; the bounds hold, as More(98) is 100 and Fewer(2) stays 2.
    /// </summary>
    public static int More(int n) => Math.Min(MaxCap, n + (n >= DefaultCap ? 5 : 1));

    /// <summary>
    /// One of the week's tappable days becomes the start: the first is today,
    /// the second tomorrow, and any other is held as a picked day.
    /// </summary>
    public static CreateForm PickWeek(CreateForm form, int index, IReadOnlyList<long> week, TimeZoneInfo zone) =>
        index switch
        {
            0 => form with { Start = StartPick.Today, Picked = null },
            1 => form with { Start = StartPick.Tomorrow, Picked = null },
            var i => form with { Start = StartPick.Picked, Picked = Noon(week[i], zone) },
        };

    /// <summary>Picking a date in the field makes it the start.</summary>
    public static CreateForm PickDate(CreateForm form, long date, TimeZoneInfo zone) =>
        form with { Start = StartPick.Picked, Picked = Noon(date, zone) };

    /// <summary>
    /// The name clamped for the title: control characters and line or
    /// paragraph separators become spaces, and the rest is cut to forty
    /// places counted in code points, never splitting a text element.
    /// </summary>
    public static string ClampName(string text)
    {
        // Each replaced rune becomes one space, so a CR LF pair turns into two spaces and the
        // code-point count is unchanged.
        var flat = new StringBuilder(text.Length);
        foreach (var r in text.EnumerateRunes())
            flat.Append(Rune.GetUnicodeCategory(r) == UnicodeCategory.Control || r.Value is 0x2028 or 0x2029 ? " " : r.ToString());
        var source = flat.ToString();
        if (NameLength(source) <= NameMax) return source;
        var kept = new StringBuilder();
        var count = 0;
        // Whole text elements are kept while the running code-point total fits: with 39 kept, a
        // two-code-point flag emoji would make 41, so it is dropped and the result is 39 long. The
        // loop ends at the first element that does not fit, so no later, shorter element is
        // appended.
        var e = StringInfo.GetTextElementEnumerator(source);
        while (e.MoveNext())
        {
            var el = e.GetTextElement();
            var n = NameLength(el);
            if (count + n > NameMax) break;
            count += n;
            kept.Append(el);
        }
        return kept.ToString();
    }

    /// <summary>How many places the form counts, each code point one no matter how many code units it takes.</summary>
    public static int NameLength(string text) => text.EnumerateRunes().Count();

    /// <summary>
    /// The instant <paramref name="n"/> civil days after <paramref name="at"/>,
    /// through an ordinary date rather than a count of 86,400,000 — a spring
    /// day carries 82,800,000 and an autumn one 90,000,000.
    /// </summary>
    public static long AddDays(long at, int n, TimeZoneInfo zone)
    {
        // The instant becomes the zone's wall clock and its calendar date is advanced, so the hour
        // of day is kept and Instant absorbs any clock change.
        var d = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(at), zone).DateTime.AddDays(n);
        return Instant(DateTime.SpecifyKind(d, DateTimeKind.Unspecified), zone);
    }

    /// <summary>Noon of the given date in the zone.</summary>
    public static long Noon(long at, TimeZoneInfo zone) => Instant(ChallengeDays.LocalDate(at, zone).AddHours(12), zone);

    /// <summary>A wall time as an instant: an invalid one moves on in half-hour steps until valid, and an ambiguous one takes the larger offset.</summary>
    private static long Instant(DateTime wall, TimeZoneInfo zone)
    {
        // A wall time inside a spring-forward gap moves on in half-hour steps, so 02:00 in a gap
        // from 02:00 to 03:00 tries 02:30 and settles at 03:00.
        var d = DateTime.SpecifyKind(wall, DateTimeKind.Unspecified);
        while (zone.IsInvalidTime(d)) d = d.AddMinutes(30);
        // The larger offset gives the earlier of the two instants, so a wall time repeated when
        // clocks go back means its first occurrence.
        var offset = zone.IsAmbiguousTime(d) ? zone.GetAmbiguousTimeOffsets(d).Max() : zone.GetUtcOffset(d);
        return new DateTimeOffset(d, offset).ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// Where a running challenge's end would stand after a pick: the picked
    /// end, or the current end when nothing is picked, read as days from the
    /// start. <c>Changed</c> is false while the shown end is the current one.
    /// </summary>
    public static EndChange EndOf(Challenge c, long now, long? picked, TimeZoneInfo zone)
    {
        var shown = picked ?? c.End;
        // An end is exclusive, so one millisecond before it falls on the last day, and adding one
        // counts that day itself.
        var days = ChallengeDays.Between(c.Start, shown - 1, zone) + 1;
        // The earliest end allowed is the midnight after today, or after the start day if the
        // challenge has not begun, so shortening always leaves that day inside the run.
        var floor = AddDays(ChallengeDays.Midnight(Math.Max(now, c.Start), zone), 1, zone);
        var shorter = AddDays(shown, -1, zone);
        // Longer is limited only by the 365-day length, while shorter also needs more than 2 days
        // to remain.
        return new EndChange(shown, days, shorter >= floor && days > MinDays, shorter, days < MaxDays, AddDays(shown, 1, zone), shown != c.End);
    }

    /// <summary>
    /// Whether a typed name would rename: not blank once trimmed and not the
    /// current name.
    /// </summary>
    public static bool CanRename(string typed, string current)
    {
        // Whitespace-only input never renames, and padding the current name with spaces is not a
        // change as long as the current name itself has none.
        var t = typed.Trim();
        return t is { Length: > 0 } && t != current;
    }
}
