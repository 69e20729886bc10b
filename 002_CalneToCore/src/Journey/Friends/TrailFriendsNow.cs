/*
 * Builds one snapshot of the trail for the shell from the feature state and the user's day: who is
 * on the trail, those friends grouped by stone between first and last, the crew, and the waiting
 * ids, plus whether the user walks alone.
 */
namespace CalneTo.Core.Journey.Friends;

/// The same rules as crew-strip.js — index.js carries them so the shell doesn't
/// throw a frame across to match.
public sealed record TrailFriendsNow(
    FriendsState State,
    IReadOnlyList<TrailFriend> OnTrail,
    IReadOnlyDictionary<int, StoneFriends> Stones,
    Crew? Crew,
    IReadOnlySet<string> Waiting)
{
    public FriendsRead? Read => State.Read;

    /// Everyone running ahead has finished for the day — the trail's
    /// "escort" poem.
    public bool Lonely => State.Kind == FriendsKind.Guest
        || Read is { } read && !read.Friends.Any(f => !f.Away);

    /// The trail as its shell sees it — one object, one bridge read where JS
    /// used to assemble five things across the same frame.
    public static TrailFriendsNow? Of(FriendsState state, int myDay, int first, int last, IReadOnlySet<string>? waiting = null)
    {
        if (state.Kind == FriendsKind.Guest) return new(state, [], new Dictionary<int, StoneFriends>(), null, new HashSet<string>());
        if (state.Kind != FriendsKind.On || state.Read is not { } read) return null;
        IReadOnlyList<TrailFriend> on = FriendsLogic.OnTrail(read.Friends, myDay, 50);
        // A missing waiting set becomes an empty one, so Waiting is never null on this path.
        return new(state, on, FriendsLogic.ByStone(on, first, last), FriendsLogic.CrewOf(read.Friends, myDay), waiting ?? new HashSet<string>());
    }
}
