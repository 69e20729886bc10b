/*
 * Compares each fetched ledger with a tracker of the days last seen, so the strip knows what to
 * animate. Plan reads that tracker and the current on-trail friends and returns a Motion of
 * slide-ins and hops. Next then builds the tracker that the following Plan must receive. Plan has
 * to run before Next on each refresh, since planning against the tracker Next just built for the
 * same ledger and day finds nothing to animate.
 */
namespace CalneTo.Core.Journey.Friends;

/// <summary>
/// A friend's move from one day to a later one.
/// </summary>
/// <param name="Id">The friend who moved.</param>
/// <param name="From">The day the friend was last known on.</param>
/// <param name="To">The day the friend is on now.</param>
public sealed record Hop(string Id, int From, int To)
{
  /// <summary>Whether the move goes forward into a different chapter.</summary>
  public bool Climbs => To >= 1 && To > From && (Chapters.Of(To) != Chapters.Of(From));
}

/// <summary>
/// One animation pass over a fetched ledger. It lists the friends who slide in and the moves to later days. The caller
/// times the run.
/// </summary>
/// <param name="Arrive">Friends the tracker did not know, and who now show.</param>
/// <param name="Hops">The moves to a later day than the one the tracker knew.</param>
/// <param name="MyStep">Whether your own day moved forward.</param>
/// <param name="WalkedOn">The number of moves when your own day moved forward, and zero otherwise.</param>
public sealed record Motion(
  IReadOnlyList<string> Arrive,
  IReadOnlyList<Hop> Hops,
  bool MyStep = false,
  int WalkedOn = 0)
{
  /// <summary>Nothing to animate: no new bodies, no moves, and no step of your own to light.</summary>
  public static readonly Motion None = new([], [], false, 0);

  /// <summary>Nothing to animate (<see cref="Motion.None"/>).</summary>
  public bool IsEmpty => Arrive.Count == 0 && Hops.Count == 0 && !MyStep;

  /// <summary>Whether a move of <paramref name="id"/> climbs into a different chapter.</summary>
  public bool ClimbsFor(string id) => Hops.Any(h => h.Id == id && h.Climbs);
}

/// <summary>
/// The planner. It works out what one fetched ledger adds up to over the last one, as a <see cref="Motion"/>, and the
/// tracker it leaves behind.
/// </summary>
public static class FriendsMotion
{
  /// <summary>The cap on slide-ins in one pass.</summary>
  public const int MaxArrivals = 12;

  /// <summary>
  /// The motion for one fetched ledger. Before the first arrival, up to <see cref="MaxArrivals"/> friends on the trail
  /// slide in. After that, a friend the tracker has not heard of slides in, within the same cap. A friend on a later day
  /// than the one the tracker knew gets a move from that day. A friend without a day is skipped. The step is lit when
  /// <paramref name="myDay"/> is ahead of the day the tracker knew.
  /// </summary>
  public static Motion Plan(FriendSeen seen, IReadOnlyList<TrailFriend> onTrail, int myDay)
  {
    if (!seen.Arrived)
    {
      // On the first pass there are no earlier days to compare against, so nobody hops and the
      // step stays dark. The first twelve friends in onTrail's order slide in.
      return new Motion([.. onTrail.Take(MaxArrivals).Select(f => f.Id)], [], false, 0);
    }

    var walk = new List<Hop>();
    var arrived = new List<string>();
    foreach (var f in onTrail)
    {
      // A friend without a day is neither an arrival nor a hop, even if the tracker has never seen
      // them.
      if (f.Day is not int d) continue;
      if (seen.Days.TryGetValue(f.Id, out var was))
      {
        // Only a forward move counts. If the tracker held day 4 and the friend is now on 9, the
        // hop runs from 4 to 9. The same or an earlier day adds nothing.
        if (d > was) walk.Add(new Hop(f.Id, was, d));
      }
      else arrived.Add(f.Id);
    }

    var hasMoved = seen.MyDay is int prev && myDay > prev;
    // Arrivals are capped at twelve, but hops are not. The step lights only when the tracker held
    // a day of yours and myDay is past it. If your day went from 5 to 6 while three friends moved,
    // WalkedOn is 3.
    return new Motion([.. arrived.Take(MaxArrivals)], walk, hasMoved, hasMoved ? walk.Count : 0);
  }

  /// <summary>
  /// The tracker after a pass. It records each friend's current day. A friend without a day keeps the day the tracker
  /// already held for them. The tracker is marked as arrived, with your day and the time of the pass.
  /// </summary>
  public static FriendSeen Next(FriendSeen seen, IEnumerable<TrailFriend> friends, int myDay, DateTimeOffset now)
  {
    // A fresh dictionary drops any friend missing from this ledger. A friend without a day keeps
    // the old day, so a later Plan measures their next move from it.
    var days = new Dictionary<string, int>();
    foreach (var f in friends)
    {
      if (f.Day is int d) days[f.Id] = d;
      else if (seen.Days.TryGetValue(f.Id, out var was)) days[f.Id] = was;
    }

    // Marking the tracker as arrived sends every later Plan down the comparison path instead of
    // the first-pass slide-in.
    return new FriendSeen(true, myDay, days, now);
  }
}
