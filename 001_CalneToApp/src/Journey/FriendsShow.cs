/*
 * Replays on the journey screen's friends stage what a sync brought: friends moving along the
 * trail, sparks received, and a spark sent. Each public method takes data the core has already
 * planned and drives FriendsStage animations. It reads positions from TrailView while playing and
 * speaks lines built by FriendsWords. All methods share the constructor's friends snapshot, your
 * day, the still flag and one cancellation token. Motion plays its parts in a fixed order: your
 * step, then the walks, then the spoken lines with climbs, then the arrivals settling.
 */
using CalneTo.Core.Journey;
using CalneTo.Core.Journey.Friends;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CalneTo.App.Journey;

/// <summary>
/// The returning-from-the-future pictures: the post travel screen's friends stage
/// after a real sync has filled it in.
/// <para>
/// This holds what changed while you were away, so it owns no fetching, no layout
/// and no room text: the trail view already holds the room the stage opens on, and
/// the words are the core's <see cref="FriendsWords"/> called here.  What it owns is
/// the ORDER the pictures come in.
/// </para>
/// <para>
/// Nothing here waits for the picture to FINISH except where the next one genuinely
/// needs it.
/// </para>
/// </summary>
internal sealed class FriendsShow
{
    private readonly TrailView trail;
    private readonly TrailFriendsNow now;
    private readonly int myDay;
    /// <summary>
    /// When true, flights, steps and glows are skipped; drops, landings and climbs still run and
    /// get the flag to decide their own motion.
    /// </summary>
    private readonly bool still;
    /// <summary>
    /// Cancelling this makes the pending Task.Delay calls throw, which faults the Together that
    /// holds them.
    /// </summary>
    private readonly CancellationToken cancel;

    public FriendsShow(TrailView trail, TrailFriendsNow now, int myDay, bool still,
        CancellationToken cancel)
    {
        this.trail = trail;
        this.now = now;
        this.myDay = myDay;
        this.still = still;
        this.cancel = cancel;
    }

    private FriendsStage Stage => trail.Stage;

    /// <summary>Run pictures side by side and wait for all of them.</summary>
    private static async Task Together(IEnumerable<Func<Task>> blocks)
    {
        // Every block is started before anything is awaited, so they all run at once; WhenAll
        // faults if any block fails.
        await Task.WhenAll(blocks.Select(b => b()));
    }

    /// <summary>
    /// Replay one friend's movement since the last time we were here.  The motion has
    /// already been planned in the core; this owns no place on the trail and knows no
    /// room's layout - it is handed the seen positions and plays them.
    /// </summary>
    public async Task Motion(PlannedMotion planned)
    {
        var motion = planned.Motion;
        if (motion.IsEmpty) return;

        // ToDictionary throws if OnTrail holds the same Id twice. This map serves both the walks
        // and the climbs.
        var byId = now.OnTrail.ToDictionary(f => f.Id);

        // The first visit after they arrived: they drop in, the beat is said, and
        // nothing else plays.
        if (!planned.Seen.Arrived)
        {
            // The drops are staggered: the first starts at 160 ms and each next one 130 ms later,
            // so the third starts at 420 ms.
            await Together(motion.Arrive.Select((id, i) => new Func<Task>(()
                => Stage.DropIn(id, 160 + i * 130, still, cancel))));

            // Counts friends in Read who are not away, or the number of arrival ids when Read is
            // null; a count of zero says nothing.
            var arrivers = now.Read?.Friends.Count(f => !f.Away) ?? motion.Arrive.Count;
            if (arrivers > 0)
                Stage.Say(FriendsWords.Arrived(arrivers));
            return;
        }

        // Your own step between fires is played first.
        if (motion.MyStep && !still
            && trail.EmberPoint(myDay - 1) is { } fromFire
            && trail.EmberPoint(myDay) is { } toFire)
            await Stage.Step(fromFire.Item1 - toFire.Item1, fromFire.Item2 - toFire.Item2, cancel);

        // The walks themselves, a beat apart.
        if (motion.Hops.Count > 0)
            await Together(motion.Hops.Select((hop, i) => new Func<Task>(async ()
                =>
            {
                // Each walk waits i × 140 ms before it starts, so the fourth one begins at 420 ms.
                await Task.Delay(i * 140, cancel);

                // friend stays null when the hop's id is not on the trail now, which leads to the
                // plain Place fallback.
                byId.TryGetValue(hop.Id, out var friend);
                if (friend is not null && !still
                    && trail.FriendPoint(hop.From, hop.Id) is not null
                    && trail.FriendPoint(hop.To, hop.Id) is not null)
                {
                    // The endpoints are lambdas, so points are looked up while the 560 ms walk
                    // plays. Land waits until the flight is done.
                    await Stage.Fly(new FriendsStage.Flight(
                        FriendsStage.FlightKind.Hop, Stage.Now, 560,
                        () => trail.FriendPoint(hop.From, hop.Id),
                        () => trail.FriendPoint(hop.To, hop.Id),
                        friend), hop.Id, cancel);
                    await Stage.Land(hop.Id, still, cancel);
                }
                else if (friend is not null && !still
                    && trail.FriendPoint(hop.To, hop.Id) is not null)
                {
                    // No place to walk from - drop in where they are now.
                    await Stage.DropIn(hop.Id, 0, still, cancel);
                }
                else
                {
                    // Reached in still mode, for an unknown friend, or when there is no target
                    // point; the friend is set in place with no motion.
                    Stage.Place(hop.Id);
                }
            })));

        // Then the words for your walk and each friend's climb, one after another.
        if (motion.MyStep && motion.WalkedOn > 0)
            Stage.Say(FriendsWords.WalkedOn(myDay, motion.WalkedOn));
        // Climbs are said and played one at a time, each awaited before the next line. A climber
        // missing from OnTrail gets no line and no climb.
        foreach (var hop in motion.Hops.Where(h => h.Climbs))
        {
            if (!byId.TryGetValue(hop.Id, out var climber))
                continue;
            // The title comes from the ember stage for the day they climbed to.
            Stage.Say(FriendsWords.Climbed(climber.First,
                EmberStages.Title(EmberStages.ForDay(hop.To))));
            if (trail.FriendPoint(hop.To, hop.Id) is not null)
                await Stage.Climb(hop.Id, still, cancel);
        }

        // And the arrivers settle last.
        if (motion.Arrive.Count > 0)
            await Together(motion.Arrive.Select((id, i) => new Func<Task>(()
                => Stage.DropIn(id, i * 130, still, cancel))));
    }

    /// <summary>
    /// What people's fires sent while you were away: the last few sparks fly into
    /// your fire, and one summary line names who sent them.
    /// </summary>
    public async Task SparksIn(IReadOnlyList<SparkGot> sparks)
    {
        if (sparks.Count == 0) return;

        // A null Read gives an empty map, so every name falls back to FromName.
        var friends = (now.Read?.Friends
            ?? Array.Empty<TrailFriend>()).ToDictionary(f => f.Id);

        if (!still && trail.EmberMiddle(myDay) is { } to)
        {
            // Only the last three sparks fly, 280 ms apart. Each starts at the sender's point, or
            // at TopMiddle when the sender has no day or point.
            await Together(sparks.TakeLast(3).Select((s, i) => new Func<Task>(async () =>
            {
                await Task.Delay(i * 280, cancel);

                var day = friends.TryGetValue(s.FromId, out var friend) ? friend.Day : null;
                await Stage.Fly(new FriendsStage.Flight(
                    FriendsStage.FlightKind.SparkIn, Stage.Now, 760,
                    () => day is int d ? trail.FriendPoint(d, s.FromId)
                        ?? trail.TopMiddle() : trail.TopMiddle(),
                    () => trail.EmberMiddle(myDay),
                    friend), null, cancel);
            })));
            // Runs only after every spark has landed.
            trail.Heart(1400);
        }

        var named = new List<string>();
        // Collects distinct names in order of first appearance, so senders A, B, A give [A, B].
        foreach (var s in sparks)
        {
            var name = friends.TryGetValue(s.FromId, out var f)
                ? f.First : TrailFriend.FirstName(s.FromName);
            if (!named.Contains(name)) named.Add(name);
        }
        // The last name is spoken and the rest are counted: [A, B] gives SparksFrom(B, 1).
        if (named.Count > 0)
            Stage.Say(named.Count == 1
                ? FriendsWords.SparkFrom(named[^1])
                : FriendsWords.SparksFrom(named[^1], named.Count - 1));
    }

    /// <summary>
    /// One spark, flown: out of your fire and into the friend's place, which then
    /// glows.  Nothing flies when the friend has no place on the trail.
    /// </summary>
    public async Task SparkOut(TrailFriend friend)
    {
        // A friend with no day gets no flight and no glow.
        if (friend.Day is not { } day) return;

        if (!still && trail.EmberMiddle(myDay) is { } to
            && trail.FriendPoint(day, friend.Id) is not null)
            await Stage.Fly(new FriendsStage.Flight(
                FriendsStage.FlightKind.SparkOut, Stage.Now, 720,
                () => trail.EmberMiddle(myDay),
                () => trail.FriendPoint(day, friend.Id),
                friend), null, cancel);

        // The glow starts only after the 720 ms flight ends, and checks again that the friend
        // still has a point.
        if (!still && trail.FriendPoint(day, friend.Id) is not null)
            await Stage.GlowOn(friend.Id, cancel);
    }
}
