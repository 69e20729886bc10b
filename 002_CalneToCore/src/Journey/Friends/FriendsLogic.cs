/*
 * Turns the raw friend list into everything the on-trail strip draws: a nearest-first strip capped
 * at 50, per-stone groups of at most three with an overflow count, edge entries for stones off
 * screen, the crew, the sheet's three-part order, and avatar initials and tints. Two comparisons
 * drive every list: Nearest measures distance from your day, and ByName is the shared tie-break;
 * both are applied through Sorted on a copy. ByStone takes OnTrail's result and Edges takes
 * ByStone's, so the strip is built in that order. The record helpers return a new sheet state with
 * one friend changed and leave the input as it was.
 */
using System.Globalization;

namespace CalneTo.Core.Journey.Friends;

/// <summary>
/// The pure logic of the strip of friends on this trail. It holds no UI and no transport. It covers the "nearest"
/// ordering, grouping friends by the stone they are on, the top three of a group, the edge "+N more" counts, the crew,
/// the sheet's order, the avatar initial and tint, and the spark gate.
/// </summary>
public static class FriendsLogic
{
  /// <summary>The most friends the strip shows.</summary>
  public const int OnTrailCap = 50;

  /// <summary>The most friends shown on one stone. Any others on that stone count as its overflow.</summary>
  public const int MaxOnStone = 3;

  /// <summary>The number of faces in the crew.</summary>
  public const int CrewFaces = 3;

  /// <summary>
  /// Orders friends by the distance between their day and <paramref name="myDay"/>, nearest first. A friend without a day
  /// comes last. <see cref="ByName"/> breaks ties.
  /// </summary>
  public static Comparison<TrailFriend> Nearest(int myDay) =>
    (a, b) =>
    {
      // The distance is an int widened to long, so long.MaxValue puts a friend without a day after
      // any real distance. With myDay 10, a friend on day 7 (distance 3) comes before one on day
      // 14 (distance 4). Two friends without a day tie here and fall to ByName.
      var byDistance = (a.Day is int dayA ? Math.Abs(dayA - myDay) : long.MaxValue).CompareTo(b.Day is int dayB ? Math.Abs(dayB - myDay) : long.MaxValue);
      return byDistance != 0 ? byDistance : ByName(a, b);
    };

  /// <summary>
  /// One name order, case-insensitive and ordinal, with the id as the tie-break. It is used by every list that is not
  /// ordered by distance.
  /// </summary>
  public static int ByName(TrailFriend a, TrailFriend b)
  {
    // Lower-casing both names first makes "Ann" and "ann" tie. The tie then falls to the ordinal
    // id compare, so friends with different ids always get a fixed order.
    var byName = string.CompareOrdinal(a.Name.ToLowerInvariant(), b.Name.ToLowerInvariant());
    return byName != 0 ? byName : string.CompareOrdinal(a.Id, b.Id);
  }

  /// <summary>A copy of <paramref name="friends"/>, ordered. <see cref="List{T}.Sort(Comparison{T})"/> is not stable, which is why nothing ties.</summary>
  private static List<TrailFriend> Sorted(IEnumerable<TrailFriend> friends, Comparison<TrailFriend> by)
  {
    // ToList copies the sequence so that the in-place Sort below never reorders the caller's
    // collection.
    var list = friends.ToList();
    list.Sort(by);
    return list;
  }

  /// <summary>
  /// The strip: friends who are neither away nor hidden, nearest first, up to <paramref name="cap"/>.
  /// </summary>
  public static IReadOnlyList<TrailFriend> OnTrail(IEnumerable<TrailFriend> friends, int myDay, int cap = OnTrailCap) =>
    [.. Sorted(friends.Where(f => !f.Away && !f.Hidden), Nearest(myDay)).Take(cap)];

  /// <summary>The stone a friend is drawn on. A day before the first stone goes to the first stone, and a day after the last stone goes to the last.</summary>
  public static int StoneOf(int day, int first, int last) =>
    Math.Min(Math.Max(day, first), Math.Max(first, last));

  /// <summary>
  /// The friends grouped by stone. A friend without a day counts as being on the first stone. A stone with nobody on it
  /// is absent. Each group is in name order, shows up to <see cref="MaxOnStone"/> friends and counts the rest.
  /// </summary>
  public static IReadOnlyDictionary<int, StoneFriends> ByStone(IEnumerable<TrailFriend> onTrail, int first, int last) =>
    onTrail
      .GroupBy(f => StoneOf(f.Day ?? first, first, last))
      .ToDictionary(
        g => g.Key,
        g =>
        {
          // The key comes from StoneOf, which clamps the day. With stones 1 to 30, day 0 goes to
          // stone 1 and day 45 to stone 30. If last is below first, every day lands on first.
          var ordered = Sorted(g, ByName);
          // A stone with five friends shows three and has an overflow of 2. Math.Max keeps the
          // overflow at 0 for groups of fewer than three.
          return new StoneFriends(g.Key, [.. ordered.Take(MaxOnStone)], Math.Max(ordered.Count - MaxOnStone, 0));
        });

  /// <summary>
  /// The trail edges. Each edge is the nearest non-empty stone below <paramref name="firstSeen"/> or above
  /// <paramref name="lastSeen"/>. Its first shown friend stands for it, and N in "+N more" counts everyone on the stones
  /// beyond that edge except that friend. An edge with nobody beyond it is absent.
  /// </summary>
  public static (EdgeFriend? Below, EdgeFriend? Above) Edges(IReadOnlyDictionary<int, StoneFriends> stones, int firstSeen, int lastSeen)
  {
    // Ordering below the window by descending day makes list[0] the stone nearest firstSeen. The
    // stones above are ordered ascending for the same reason.
    var below = stones.Values.Where(s => s.Day < firstSeen).OrderByDescending(s => s.Day).ToList();
    var above = stones.Values.Where(s => s.Day > lastSeen).OrderBy(s => s.Day).ToList();
    // N sums All over every stone beyond the edge and takes one away for the friend who stands for
    // it. With stones below holding 4 and 2, N is 5. An edge whose nearest stone shows nobody
    // yields null.
    EdgeFriend? Edge(List<StoneFriends> list) =>
      list.Count > 0 && list[0].Shown.Count > 0
        ? new EdgeFriend(list[0].Shown[0], list[0].Day, list.Sum(s => s.All) - 1)
        : null;
    // The two edges are worked out independently, so either one, both or neither may be null.
    return (Edge(below), Edge(above));
  }

  /// <summary>
  /// The crew. It holds up to <see cref="CrewFaces"/> faces of friends who are neither away nor hidden, nearest first. Its
  /// count covers every friend who is not away, hidden ones included.
  /// </summary>
  public static Crew CrewOf(IEnumerable<TrailFriend> friends, int myDay)
  {
    // The list is kept so that the faces and the count come from one pass. The count includes
    // hidden friends, and the faces leave them out.
    var all = friends.Where(f => !f.Away).ToList();
    return new Crew([.. Sorted(all.Where(f => !f.Hidden), Nearest(myDay)).Take(CrewFaces)], all.Count);
  }

  /// <summary>Everyone, in the sheet's order. Walking friends come first, nearest first. Hidden friends follow, nearest first. Away friends come last, in name order.</summary>
  public static IReadOnlyList<TrailFriend> List(IEnumerable<TrailFriend> friends, int myDay)
  {
    // Materialising once lets the three filters below read the same snapshot. The filters split
    // every friend into exactly one group: away, not away but hidden, or neither.
    var all = friends.ToList();
    var walking = Sorted(all.Where(f => !f.Away && !f.Hidden), Nearest(myDay));
    var lifted = Sorted(all.Where(f => !f.Away && f.Hidden), Nearest(myDay));
    var away = Sorted(all.Where(f => f.Away), ByName);
    return [.. walking, .. lifted, .. away];
  }

  /// <summary>
  /// The avatar initial: the first text element of the trimmed name, upper-cased in the current culture. A text element
  /// keeps a character made of more than one code unit whole. The initial is "?" when there is no name to read.
  /// </summary>
  public static string Initial(string name)
  {
    var s = name.Trim();
    // A name that is empty or all whitespace gives "?". Otherwise the whole first text element is
    // upper-cased, so "  émile" gives "É".
    return s.Length == 0 ? "?" : StringInfo.GetNextTextElement(s).ToUpper(CultureInfo.CurrentCulture);
  }

  /// <summary>
  /// The avatar tint, as an index from 0 to 5. It is a fixed hash of the id over its character codes. It does not use
  /// string.GetHashCode, which is randomized per run. The same person therefore gets the same tint in every run.
  /// </summary>
  public static int Hue(string id)
  {
    var h = 0;
    foreach (var c in id) h = h * 31 + c;
    // Because % keeps the sign of h, a negative h would give a remainder from -5 to -1. Adding 6
    // and taking % 6 again brings any h into 0..5: -7 gives -1, then 5, then 5. For the id "ab", h
    // is 97 * 31 + 98 = 3105, which gives tint 3.
    return ((h % 6) + 6) % 6;
  }

  /// <summary>
  /// Whether a spark button is on. The friend must not be away, must not have been sparked yet, and there must be sparks
  /// left.
  /// </summary>
  public static bool MaySpark(TrailFriend f, int sparksLeft) =>
    !f.Away && f.SparkSentAt == null && sparksLeft > 0;

  /// <summary>
  /// The sheet's state after a spark is accepted. The friend is marked sparked at <paramref name="at"/>. The counter takes
  /// <paramref name="left"/> when the response carried it, and otherwise drops by one but not below zero.
  /// </summary>
  public static FriendsRead Sparked(FriendsRead read, string id, DateTimeOffset at, int? left) => read with
  {
    Friends = [.. read.Friends.Select(f => f.Id == id ? f with { SparkSentAt = at } : f)],
    SparksLeft = left ?? Math.Max(read.SparksLeft - 1, 0),
  };

  /// <summary>
  /// The sheet's state after the hidden toggle is accepted. The friend's hidden flag is set to <paramref name="hidden"/>.
  /// </summary>
  public static FriendsRead WithHidden(FriendsRead read, string id, bool hidden) => read with
  {
    Friends = [.. read.Friends.Select(f => f.Id == id ? f with { Hidden = hidden } : f)],
  };

  /// <summary>
  /// The sheet's state with the friend's spark time set to <paramref name="at"/>. A null value clears the mark. The counter
  /// is left unchanged.
  /// </summary>
  public static FriendsRead WithSpark(FriendsRead read, string id, DateTimeOffset? at) => read with
  {
    Friends = [.. read.Friends.Select(f => f.Id == id ? f with { SparkSentAt = at } : f)],
  };

  /// <summary>
  /// The friends ahead of <paramref name="day"/> whose day has reached at least <paramref name="stage"/>. Friends who are
  /// away or hidden are left out. The rest are listed nearest first.
  /// </summary>
  public static IReadOnlyList<TrailFriend> Waving(IEnumerable<TrailFriend> friends, int day, EmberStage stage) =>
    Sorted(friends.Where(f => !f.Away && !f.Hidden && f.Day.GetValueOrDefault() > day && EmberStages.ForDay(f.Day.GetValueOrDefault()) >= stage), Nearest(day));
}
