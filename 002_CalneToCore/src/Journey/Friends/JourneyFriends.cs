/*
 * Holds one server's weekly friends state and drives every change to it. RefreshAsync shows the
 * trail's cached reading once, then loops on Trail.ReadAsync, choosing a single motion with Plan
 * and asking for received sparks at most once a minute. SparkAsync, HideAsync and SetWalkingAsync
 * change State before awaiting the trail, then settle it by the server's answer or set it back.
 * Pages call MotionPlayed and SparksPlayed after showing what was handed over, and that progress
 * is saved through the trail. Every change to State, Planned or Incoming raises Changed, and
 * ConfigureAwait(true) resumes each await on the caller's context.
 */
using CalneTo.Core.Policy;

namespace CalneTo.Core.Journey.Friends;

/// <summary>
/// The weekly friends for one server: their trails, planned motions, and sparks to send and to play.
/// One loader for every page that shows them, so the roster is read once, not once per page.
/// It shows what the trail has cached, then the server's answer, and keeps what it has when there is none.
/// </summary>
public sealed class JourneyFriends
{
    /// <summary>
    /// The clock behind the spark time marked on a send, the one-minute gate on asking for sparks,
    /// and the seen marks saved after a motion plays.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// Ids whose spark request is awaiting the trail; added before the await and removed after it,
    /// so a second SparkAsync for the same id returns at its guard.
    /// </summary>
    private readonly HashSet<string> _sending = [];

    /// <summary>
    /// True while the refresh loop runs; a call arriving then only sets _again, so the running loop
    /// reads once more instead of a second loop starting.
    /// </summary>
    private bool _reading;
    private bool _again;
    /// <summary>
    /// Set on the first refresh, so the cached reading is applied only once.
    /// </summary>
    private bool _attached;
    // The day the last refresh asked for.
    private int _myDay;
    // When the server was last asked for sparks to play; at most one ask a minute.
    private DateTimeOffset _sparksAskedAt;

    /// <summary>Where this server's friends are read from.</summary>
    /// <summary>One server's friends, read through <paramref name="trail"/>; nothing is known until the first refresh.</summary>
    public JourneyFriends(FriendsTrail trail, Func<DateTimeOffset>? now = null)
    {
        Trail = trail;
        _now = now ?? (() => DateTimeOffset.UtcNow);
        State = FriendsState.Unknown;
    }

    public FriendsTrail Trail { get; }
    /// <summary>The table as last seen.</summary>
    public FriendsState State { get; private set; }

    /// <summary>The motion chosen over the weekly list; null once played.</summary>
    public PlannedMotion? Planned { get; private set; }

    /// <summary>Sparks received and not yet played.</summary>
    public IReadOnlyList<SparkGot> Incoming { get; private set; } = [];

    /// <summary>The ids a send has begun to.</summary>
    public IReadOnlySet<string> Sending => _sending;

    /// <summary>How the last adding ended, if any began.</summary>
    public SparkResult? LastSpark { get; private set; }

    /// <summary>The weekly list if the server answered, whatever the source.</summary>
    public FriendsRead? Read => State.Read;

    /// <summary>What a page redraws from.</summary>
    public event Action? Changed;

    /// <summary>What the trail has cached, then the answer; a call while reading asks for another read.</summary>
    public async Task RefreshAsync(int day)
    {
        // Stored before the busy check, so a call that only sets _again still makes the running
        // loop read the newest day.
        _myDay = day;
        // Once: the cached reading, but not over an answer that is already here.
        if (!_attached)
        {
            _attached = true;
            var cached = Trail.Cached();
            // The cached reading replaces State unless it is Unknown while State already holds
            // something known.
            if (cached.Kind != FriendsKind.Unknown || State.Kind == FriendsKind.Unknown)
            {
                State = cached;
                Changed?.Invoke();
            }
        }

        if (_reading)
        {
            _again = true;
            return;
        }

        _reading = true;
        try
        {
            do
            {
                _again = false;
                // A null answer means the server gave nothing, and State is kept as it is.
                var state = await Trail.ReadAsync(_myDay, false).ConfigureAwait(true);
                if (state is not null)
                {
                    State = state;
                    // Plan chooses only while Planned is null, so repeated answers keep the first
                    // choice.
                    Plan(state);
                }
                else if (State.Kind == FriendsKind.On && Planned is null)
                {
                    // No answer: plan from what is already held.
                    Plan(State);
                }

                // Raised on every pass, even when nothing changed, so pages always redraw after a
                // read.
                Changed?.Invoke();

                // Sparks have their own ask: at most once a minute, while none wait to be played.
                if (State.Kind == FriendsKind.On && Incoming.Count == 0 && _now() - _sparksAskedAt > TimeSpan.FromSeconds(60))
                {
                    _sparksAskedAt = _now();
                    var got = await Trail.SparksToPlayAsync().ConfigureAwait(true);
                    if (got.Count > 0)
                    {
                        // An empty answer leaves Incoming as it was.
                        Incoming = got;
                        Changed?.Invoke();
                    }
                }
            }
            while (_again);
        }
        finally
        {
            // Cleared in finally, so a throwing read does not leave every later call just setting
            // _again.
            _reading = false;
        }
    }

    /// <summary>Chooses the one motion to play from an answered list.</summary>
    private void Plan(FriendsState state)
    {
        // A list that is not On, or has no Read, drops any chosen motion.
        if (state.Kind != FriendsKind.On || state.Read is not { } read)
        {
            Planned = null;
            return;
        }

        if (Planned is not null)
        {
            // Chosen once: what a refresh brings back is the same again, and choosing anew
            // would replay what is meant to play once.
            return;
        }

        // The seen record is captured in the PlannedMotion, so MotionPlayed works out the next one
        // from what the plan was made against.
        var seen = Trail.Seen();
        var walking = FriendsLogic.OnTrail(read.Friends, _myDay);
        Planned = new PlannedMotion(FriendsMotion.Plan(seen, walking, _myDay), read, _myDay, seen);
    }

    /// <summary>Played on screen: no longer chosen, and what it showed saved as seen, whoever played it.</summary>
    public void MotionPlayed(PlannedMotion played)
    {
        // Only the current plan is cleared; an older plan that played still has its seen record
        // saved below.
        if (ReferenceEquals(Planned, played))
        {
            Planned = null;
        }

        // Built from the played motion's own list and day, not from the current State.
        Trail.SaveSeen(FriendsMotion.Next(played.Seen, played.Read.Friends, played.MyDay, _now()));
        Changed?.Invoke();
    }

    /// <summary>Played on screen: only up to what was handed over; a spark that came while it played keeps.</summary>
    public void SparksPlayed(long upTo)
    {
        // Example: Incoming ids 3, 5 and 8 with upTo 5 keeps only 8, a spark that arrived while
        // the others played.
        Incoming = Incoming.Where(s => s.Id > upTo).ToList();
        Trail.SparksPlayed(upTo);
        Changed?.Invoke();
    }

    /// <summary>
    /// Sends a spark to a trail shown here. Twice in flight changes nothing; an outcome that makes
    /// the sent record wrong — not a friend at all any more — asks for the list again.
    /// </summary>
    public async Task SparkAsync(string id)
    {
        var read = Read;
        var friend = read?.Friends.FirstOrDefault(f => f.Id == id);
        // Nothing happens with no list, an id not shown, a send already in flight, or when
        // FriendsLogic.MaySpark refuses.
        if (read is null || friend is null || _sending.Contains(id) || !FriendsLogic.MaySpark(friend, read.SparksLeft))
        {
            return;
        }

        _sending.Add(id);
        // Marked as sent before the await, so the page shows it at once.
        State = FriendsState.On(FriendsLogic.Sparked(read, id, _now(), null));
        Changed?.Invoke();

        var (result, left) = await Trail.SparkAsync(id).ConfigureAwait(true);
        _sending.Remove(id);

        // Read is taken again after the await, because a refresh may have replaced the list
        // meanwhile; with no list, State is left alone.
        if (Read is { } now)
        {
            // NoneLeft and the remaining outcomes pass the friend's SparkSentAt as read before the
            // send. Those remaining outcomes also restore the count held before the send.
            State = result switch
            {
                // The server's count when it gives one; otherwise what is held.
                SparkSent.Sent => FriendsState.On(now with { SparksLeft = left ?? now.SparksLeft }),
                // Already sent: the state stays as it is.
                SparkSent.Already => State,
                // None left today.
                SparkSent.NoneLeft => FriendsState.On(FriendsLogic.WithSpark(now, id, friend.SparkSentAt) with { SparksLeft = 0 }),
                _ => FriendsState.On(FriendsLogic.WithSpark(now, id, friend.SparkSentAt) with { SparksLeft = read.SparksLeft }),
            };
        }

        LastSpark = new SparkResult(id, result);
        Changed?.Invoke();
        // If a refresh is already running, this call only sets _again, and the running loop reads
        // again.
        if (result == SparkSent.NotFriend)
        {
            // Not a friend any more: the reading is replaced by what the server says now.
            await RefreshAsync(_myDay).ConfigureAwait(true);
        }
    }

    /// <summary>Hides (or shows again) a trail in what is drawn, pushed to the server; a refusal answers the change the other way.</summary>
    public async Task HideAsync(string id, bool hidden)
    {
        var read = Read;
        if (read is null)
        {
            return;
        }

        // Shown hidden or visible before the server answers.
        State = FriendsState.On(FriendsLogic.WithHidden(read, id, hidden));
        Changed?.Invoke();
        // A false answer applies the opposite to whatever list is held after the await.
        if (!await Trail.HideAsync(id, hidden).ConfigureAwait(true) &&
            Read is { } after)
        {
            State = FriendsState.On(FriendsLogic.WithHidden(after, id, !hidden));
            Changed?.Invoke();
        }
    }

    /// <summary>Turns walking the trail on or off, a refusal setting it back.</summary>
    public async Task SetWalkingAsync(bool on)
    {
        var read = Read;
        if (read is null)
        {
            return;
        }

        // Kept so a refusal can set the switch back.
        var before = read.Walking;
        State = FriendsState.On(read with { Walking = on });
        Changed?.Invoke();
        var after = await Trail.SetSettingsAsync(walking: on).ConfigureAwait(true);
        if (Read is { } now)
        {
            // A null answer restores the old value. Example: before false, on true, and the server
            // answers null, so Walking goes back to false.
            State = FriendsState.On(now with { Walking = after?.Walking ?? before });
            Changed?.Invoke();
        }
    }
}
