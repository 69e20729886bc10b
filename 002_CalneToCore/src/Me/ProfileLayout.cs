/*
 * Shapes the profile screen: the people counts it shows and the cards it lays out. ProfilePeople
 * turns the two fetched social pages into Known counts plus a count of new followers.
 * ProfileLayout picks which cards appear, sizes the calendar cells to the available width and
 * breaks the cards into rows on narrow pages.
 */
using CalneTo.Core.Community.People;

namespace CalneTo.Core.Me;

/// <summary>
/// The profile's people block as the page asked and got back. Unavailable is not
/// zero: a follows page that never loaded must read as unknown, not as "no
/// followers".
/// </summary>
public sealed record ProfilePeople(Known<int> Followers, Known<int> Following, int New)
{
    /// <summary>
    /// The placeholder before either page has answered, with no new followers counted.
    /// </summary>
    public static ProfilePeople Loading { get; } = new(new Known<int>.Loading(), new Known<int>.Loading(), 0);

    /// <summary>
    /// A page that is missing or has no total becomes Unavailable, never zero; only a present total
    /// becomes Ready.
    /// </summary>
    internal static Known<int> Known(SocialPage? page) =>
        page?.Total is { } total ? new Known<int>.Ready(total) : new Known<int>.Unavailable();

    /// <summary>
    /// New counts the people on the followers page that FollowersSeen.IsNew marks against seenMs,
    /// and is zero without that page.
    /// </summary>
    public static ProfilePeople From(SocialPage? followers, SocialPage? following, long seenMs) =>
        new(Known(followers), Known(following),
            followers?.People.Count(p => FollowersSeen.IsNew(p, seenMs)) ?? 0);
}

/// <summary>
/// What the profile screen arranges and how.
/// </summary>
public static class ProfileLayout
{
    public const double CompactBelow = 700;
    public const double CalendarGutter = 22; // chrome beside the weekday column and inside both ends

    public static bool Compact(double pageWidth) => pageWidth < CompactBelow;

    /// <summary>
    /// The cells in order: the day or the journey, then best, badges and people
    /// where each has something to show.
    /// </summary>
    public static IReadOnlyList<ProfileCell> Cells(int? day, Known<int> best, bool badges, bool people)
    {
        // Only a day of exactly 0 shows NewSpark; null or any other value shows Day.
        var cells = new List<ProfileCell>
        {
            day == 0 ? ProfileCell.NewSpark : ProfileCell.Day,
        };
        // Best shows unless it is Unavailable, so a count still loading keeps its place.
        if (best is not Known<int>.Unavailable) cells.Add(ProfileCell.Best);
        if (badges) cells.Add(ProfileCell.Badges);
        if (people) cells.Add(ProfileCell.People);
        return cells;
    }

    /// <summary>
    /// The calendar cell scales to the width over the columns, no smaller than 13
    /// and no larger than 17.
    /// </summary>
    public static double CalendarCell(double width, int columns)
    {
        // With nothing to divide, the smallest cell size is used.
        if (columns <= 0 || width <= 0) return 13;
        // With 53 columns, width 1000 gives floor(978 / 53) - 3 = 15; width 900 falls to the floor
        // of 13 and width 1200 caps at 17.
        return Math.Min(Math.Max(Math.Floor((width - CalendarGutter) / columns) - 3, 13), 17);
    }

    /// <summary>
    /// Full width, one row of all cells. Compact width, two cells a row, an odd last
    /// cell alone in its row. The rows are materialised rather than lazy.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<T>> Rows<T>(IReadOnlyList<T> cells, bool compact) =>
        !compact || cells.Count <= 2
            ? new[] { cells }
            : Enumerable.Range(0, (cells.Count + 1) / 2)
                .Select(r => (IReadOnlyList<T>)cells.Skip(r * 2).Take(2).ToArray()).ToArray();
}
