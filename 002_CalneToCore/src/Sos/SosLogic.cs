/*
 * Pure functions that turn time in milliseconds into what a sit shows: where the 10-second breath
 * cycle is, which of four three-breath lines is on screen, the cue and clock digits, and the
 * ring's fill. Everything that needs the place in the cycle goes through FloorMod, which SosBreath
 * also uses, so the cue and the animation agree for any t, negative included. Once 1 ms to two
 * minutes remain, Line gives the hush line instead of the cycling one. The rest picks the start
 * length, the closing words and the picked reasons, returning new lists rather than changing the
 * given one.
 */
namespace CalneTo.Core.Sos;

/// <summary>
/// The whole mechanism as plain functions: the breath cycle, how long a sit
/// runs, and what a finished one earns. Everything takes time as a number so
/// it is testable and so two clocks (the date math kept for timing, the running
/// tick animating) can never disagree about where the cycle is.
/// </summary>
public static class SosLogic
{
    /// <summary>One breath cycle of ten seconds, the first four of them the in-breath.</summary>
    public const long BreathMs = 10_000;
    public const long InMs = 4_000;

    /// <summary>Three breaths a line, four lines until the hush.</summary>
    public const long BreathsPerLine = 3;
    public const int Lines = 4;
    /// <summary>
    /// Line yields 0 to 3 from the breath count, so 4 can never come out of the cycling arm. Line
    /// therefore returns it only in the hush, when 1 ms to two minutes remain. At zero remaining
    /// the cycling line comes back.
    /// </summary>
    public const int LastLine = 4;

    /// <summary>Less than two minutes left and the hush's own count speaks.</summary>
    public const long LastMs = 2 * 60_000;

    /// <summary>The two held beats and the thing changing into words.</summary>
    public const long HoldMs = 1_500;
    public const long DrainMs = 250;
    /// <summary>
    /// Both defaults are themselves entries in the option lists below.
    /// </summary>
    public const int DefaultStart = 15;
    public const int DefaultMore = 10;

    /// <summary>
    /// Two extensions counts as a long night. One more does not add still
    /// another kind.
    /// </summary>
    public const int LongNightExtensions = 2;
    public const int MaxReasons = 3;

    /// <summary>
    /// StartMinutes snaps to these. A stored 20 is 5 from 15 and 10 from 30, so it gives 15. An
    /// exact tie, such as 10, goes to the smaller option, 5.
    /// </summary>
    public static readonly IReadOnlyList<int> StartOptions = [5, 15, 30, 60, 120];
    public static readonly IReadOnlyList<int> MoreOptions = [5, 10, 15, 30, 60];

    /// <summary>
    /// The 10-second cycle has the in-breath first and the out-breath behind
    /// it, so "breathing in" is true for the first 4 s and false for the
    /// last 6 s.
    /// </summary>
    public static bool BreathingIn(long t) => FloorMod(t, BreathMs) < InMs;

    /// <summary>
    /// How many full breaths are behind a point in the sit; none before it starts.
    /// </summary>
    public static long Breaths(long t) => t <= 0 ? 0 : t / BreathMs;

    /// <summary>
    /// Four lines of three breaths (thirty seconds), which at the end becomes a
    /// hush that counts the last two minutes down.
    /// </summary>
    public static int Line(long breaths, long remainingMs) =>
        remainingMs is >= 1 and <= LastMs ? LastLine : (int)(breaths / BreathsPerLine % Lines);

    /// <summary>A line's marker has three filled places; the counting line has four.</summary>
    public static int Dot(int line) => Math.Min(line, LastLine - 1);

    /// <summary>
    /// The seconds left of the current half of the cycle, rounded up: the
    /// in-breath counts down to its end, the out-breath to the end of the cycle.
    /// </summary>
    public static int Cue(long t)
    {
        // FloorMod keeps phase in 0 to 9,999 even when t is negative.
        long phase = FloorMod(t, BreathMs);
        // The +999 rounds up. At t = 12,500 the phase is 2,500 and the cue is (1,500 + 999) / 1000
        // = 2. At phase 4,000 the cue is (6,000 + 999) / 1000 = 6. At phase 9,999 it is 1.
        return phase < InMs
            ? (int)((InMs - phase + 999) / 1000)
            : (int)((BreathMs - phase + 999) / 1000);
    }

    /// <summary>The countdown, never negative, rounded up so the last second reads as a second.</summary>
    public static string Clock(long remainingMs)
    {
        // A remaining time of 61,001 ms gives 62 s and so "01:02". Zero and negative times give
        // "00:00".
        long s = (Math.Max(remainingMs, 0) + 999) / 1000;
        // Minutes are not wrapped into hours, so 120 minutes prints as "120:00".
        return $"{s / 60:00}:{s % 60:00}";
    }

    /// <summary>What is left, as the ring's fill.</summary>
    public static double TimeLeft(long remainingMs, long totalMs) =>
        totalMs > 0 ? Math.Clamp((double)remainingMs / totalMs, 0, 1) : 0;

    /// <summary>The option nearest the length last used, or the default when there is none.</summary>
    public static int StartMinutes(int? stored)
    {
        // Null, zero and negative stored lengths all give the default of 15.
        if (stored is not { } m || m <= 0) return DefaultStart;
        // The nearest on offer, not IndexOf: a length the options do not
        // contain must not fall back to the fifteen.
        return StartOptions.OrderBy(o => Math.Abs(o - m)).ThenBy(o => o).First();
    }

    /// <summary>Minutes to the nearest whole one, never under one.</summary>
    public static int Minutes(long totalMs) => Math.Max((int)((totalMs + 30_000) / 60_000), 1);

    /// <summary>The words a finished sit closes with.</summary>
    public static SosDoneKind DoneKind(int extensions) =>
        extensions >= LongNightExtensions ? SosDoneKind.LongNight : SosDoneKind.Usual;

    /// <summary>How you are read about.</summary>
    public static SosDoneWords DoneWords(int? strength) => strength switch
    {
        null => SosDoneWords.Passed,
        0 or 1 => SosDoneWords.Gone,
        2 => SosDoneWords.Easing,
        _ => SosDoneWords.StillThere
    };

    /// <summary>
    /// The reasons picked: up to three of them, choosing one again takes it
    /// out. Returns null when a fourth is chosen, so the view keeps its tray.
    /// </summary>
    public static IReadOnlyList<SosReason>? Toggle(IReadOnlyList<SosReason> picked, SosReason r)
    {
        // Removing keeps the order of the others and returns a new list.
        if (picked.Contains(r)) return [.. picked.Where(p => p != r)];
        // Null means refused. An unchanged list is never returned for a refused fourth pick.
        if (picked.Count >= MaxReasons) return null;
        // A new pick goes at the end, so the list stays in picking order.
        return [.. picked, r];
    }

    /// <summary>
    /// C#'s % keeps the sign of a. Adding b and taking % again maps -2,500 mod 10,000 to 7,500, so
    /// a time before the start still lands inside the cycle. It needs b &gt; 0.
    /// </summary>
    internal static long FloorMod(long a, long b) => (a % b + b) % b;
}
