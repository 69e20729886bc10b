/*
 * Turns changes in a local streak into a queue of START, END and reset ops, and folds what the
 * server reports back into the local streak. Absorb compares each new local streak with Known
 * through Events and queues the differences. Next and HeldUntil pick the head op and respect its
 * cooldown in NotBefore, while Done, ResetTaken, Registered and AlreadyReset take the server's
 * replies. Reconcile runs only when nothing is queued and may adopt the server's streak, record
 * news or queue a START. The whole state round-trips through ToJson and FromJson.
 */
using System.Text.Json.Serialization;

namespace CalneTo.Core.Streak;

/// <summary>
/// One person's shared-streak dealings with a team.
///
/// What the user does, as far as the streak is concerned, is in LOCAL time:
/// set a start, set an end, undo one. Each of those is an <b>op</b>, and the
/// ledger holds the ones that haven't landed yet, in order. <b>What was last
/// absorbed</b> is Known, and the gap between the two is what there is to
/// send.
/// </summary>
public sealed class StreakLedger : IEquatable<StreakLedger> {
    /// <summary>The op kind "start the streak now".</summary>
    public const string Start = "start";

    /// <summary>How long a queued reset is held back before it may be
    /// sent.</summary>
    public const long HoldMs = 20_000;

    /// <summary>How long a local streak may go unheld by the farm before a
    /// START is queued for it.</summary>
    public const long InFlightMs = 120_000;

    /// <summary>
    /// Whose streak this is.
    /// </summary>
    public string? Owner { get; set; }

    /// <summary>
    /// The farm id of the streak we HOLD.
    /// </summary>
    public string? HeldId { get; set; }

    /// <summary>START/END and their fades, in order, not yet in the farm,
    /// oldest first.</summary>
    public List<StreakAcross.Op> Ops { get; set; } = [];

    /// <summary>Not before: each op's cooldown, by its op id.</summary>
    public Dictionary<string, long> NotBefore { get; set; } = [];

    /// <summary>
    /// The local streak as last absorbed: the baseline every op is a
    /// difference from.
    /// </summary>
    public LocalStreak? Known { get; set; }

    /// <summary>
    /// The last thing that happened to somebody's streak that they did not do
    /// themselves, waiting to be told.
    /// </summary>
    public StreakNews? News { get; set; }

    /// <summary>
    /// When someone's streak was last confirmed.
    /// </summary>
    public long? LastBeatMs { get; set; }

    /// <summary>
    /// Set when the owner switched, so the next reconcile tells nothing.
    /// </summary>
    public bool Quiet { get; set; }

    /// <summary>
    /// Not serialized, because it is derived entirely from Ops.
    /// </summary>
    [JsonIgnore]
    public bool Pending => Ops.Count > 0;

    // --- the observer, and the ghosts it makes ---------------------------

    /// <summary>What one local streak became: how many were in the past
    /// before, and how many now, and whether the in-progress one is gone and
    /// whether a new one began. Null means the change is not one this can
    /// account for.</summary>
    public static IReadOnlyList<LocalStreakEvent>? Events(LocalStreak? before, LocalStreak after) {
        // Without a baseline or with no change there is nothing to report, so an empty list is
        // returned rather than null.
        if (before is null || before == after) return Array.Empty<LocalStreakEvent>();
        // Example of an undo: before has Past [(1,5)] and StartMs 5, after has Past [] and StartMs
        // 1, so the result is Undone(5).
        int a = before.Past.Count, b = after.Past.Count;
        // One record pulled back, so the most recent of them is what begins again: an undo.
        if (b == a - 1
            && before.Past.Take(a - 1).SequenceEqual(after.Past)
            && after.StartMs == before.Past[a - 1].StartMs
            && before.StartMs == before.Past[a - 1].EndMs)
            return [LocalStreakEvent.Undone(before.Past[a - 1].EndMs)];
        // Any other shrink, or a change to a record that already existed, is unexplained, so null
        // is returned and no ops are made.
        if (b < a || !after.Past.Take(a).SequenceEqual(before.Past)) return null;
        var events = new List<LocalStreakEvent>();
        // Tracks whether a streak is open while each new past record is walked, oldest first.
        long? openedAt = before.StartMs;                 // the streak that is running as we begin
        for (int i = a; i < b; i++) {
            var p = after.Past[i];
            // A new record that follows a closed gap must have begun on its own, so a Started
            // event comes before its closing event.
            if (openedAt is null) events.Add(LocalStreakEvent.Started(p.StartMs));
            // A record whose ending is where the next streak begins is a reset.
            bool carried = (i + 1 < b ? after.Past[i + 1].StartMs : after.StartMs) == p.EndMs;
            events.Add(carried ? LocalStreakEvent.Reset(p.EndMs) : LocalStreakEvent.Ended(p.EndMs));
            openedAt = carried ? p.EndMs : null;
        }
        // Example: before is Past [] with StartMs 10, after is Past [(10,20)] with StartMs 20,
        // giving Reset(20), and openedAt 20 matches. If after.StartMs is null instead, the result
        // is Ended(20) and openedAt is null.
        if (openedAt != after.StartMs) {
            // An open run that does not match the current start cannot be explained, so null is
            // returned. Otherwise a streak began after the last record.
            if (openedAt is not null || after.StartMs is not long started) return null;
            events.Add(LocalStreakEvent.Started(started));
        }
        return events;
    }

    /// <summary>
    /// Watch the local view: if it changed, the changes become ops.
    /// </summary>
    public void Absorb(LocalStreak local, long nowMs, Func<string> opId) {
        try {
            // Known is replaced in the finally block even when this returns null or throws. An
            // unaccountable change therefore becomes the new baseline and produces no ops.
            var events = Events(Known, local);
            if (events is null) return;
            foreach (var e in events) switch (e.Kind) {

                case LocalStreakEventKind.Started:
                    Ops.Add(new StreakAcross.Op(Start, null, e.At, opId()));
                    break;

                case LocalStreakEventKind.Reset: {
                        var closer = opId();
                        Ops = StreakAcross.QueueReset(Ops, HeldId, e.At, closer);
                        // The cooldown runs from the later of the reset moment and now. A reset at
                        // 1000 seen at 900 may be sent at 21000.
                        NotBefore[closer] = Math.Max(e.At, nowMs) + HoldMs;
                        HeldId = null;
                        break;
                    }

                // A lone START still queued is simply dropped; otherwise the end is queued.
                case LocalStreakEventKind.Ended:
                    // This applies only when that START is the sole queued op. With more ops
                    // queued, QueueEnd receives the end instead.
                    if (Ops.Count == 1 && Ops[^1].Kind == Start) {
                        Ops.RemoveAt(Ops.Count - 1);
                    } else Ops = StreakAcross.QueueEnd(Ops, HeldId, e.At, opId());
                    HeldId = null;
                    break;

                // The person took back a reset: it is not sent to the farm.
                case LocalStreakEventKind.Undone: {
                        // Matches the last queued op of kind "reset" at the undone moment. When
                        // there is none, the undo changes nothing here.
                        int i = Ops.FindLastIndex(o => o.Kind == "reset" && o.At == e.At);
                        if (i >= 0) {
                            var op = Ops[i];
                            Ops.RemoveAt(i);
                            NotBefore.Remove(op.OpId);
                            // Held id is restored from the withdrawn reset only when nothing is
                            // held now.
                            HeldId ??= op.StreakId;
                        }
                        break;
                    }
            }
            // Cooldowns only for ops still queued.
            NotBefore = NotBefore
                .Where(p => Ops.Any(o => o.OpId == p.Key))
                .ToDictionary(p => p.Key, p => p.Value);
        } finally { Known = local;
            }
    }

    /// <summary>The next op to send, and null where there is nothing to send
    /// that isn't still cooling down.</summary>
    public StreakAcross.Op? Next(long nowMs) {
        // Only the head of the queue is ever offered, so later ops wait behind a cooling head.
        if (Ops.Count == 0) return null;
        StreakAcross.Op op = Ops[0];
        return NotBefore.TryGetValue(op.OpId, out long at) && at > nowMs ? null : op;
    }

    /// <summary>When the next op's cooldown ends, or null where there is
    /// nothing held.</summary>
    [JsonIgnore]
    public long? HeldUntil =>
        Ops.Count > 0 && NotBefore.TryGetValue(Ops[0].OpId, out long at) ? at : null;

    /// <summary>Back to trying, now, whatever is cooling down.</summary>
    public void Release() {
        // Clears every cooldown, so Next returns the head at once and HeldUntil becomes null.
        NotBefore = [];
    }

    /// <summary>The farm said yes to one of them: it's done.</summary>
    public void Done(StreakAcross.Op op) {
        // Matched by op id, so an op already gone is a no-op.
        Ops.RemoveAll(o => o.OpId == op.OpId);
        NotBefore.Remove(op.OpId);
    }

    /// <summary>A reset landed: hold the streak the farm now runs.</summary>
    public void ResetTaken(StreakAcross.Op op, ServerStreak? fresh) {
        Done(op);
        // A missing, dead or non-server streak leaves HeldId as it was.
        if (fresh is not null && fresh.Live && StreakAcross.IsServerId(fresh.Id))
            HeldId = fresh.Id;
    }

    /// <summary>Our start went through, and the farm said what the streak
    /// it holds IS.</summary>
    public LocalStreak? Registered(StreakAcross.Op op, ServerStreak? server, bool resumed, LocalStreak local, long nowMs) {
        Done(op);
        // Without a live server id nothing is held and the local streak stays as it is.
        if (server is null || !server.Live || !StreakAcross.IsServerId(server.Id)) return null;
        HeldId = server.Id;
        // Null unless the local run is still the one this START began, and the server's start
        // differs from it.
        if (local.StartMs is not long mine || mine != op.At || server.StartMs == mine) return null;
        // A resumed server streak replaces the local run, which closes into the past where it
        // began earlier.
        if (resumed) return Adopt(server, local, null, nowMs);
        // A fresh registration only moves the local start earlier, never later.
        return server.StartMs < mine ? local with { StartMs = server.StartMs } : null;
    }

    /// <summary>The farm said the streak an op was about is already reset.
    /// Whoever else changed it is told as news; with no running streak left a
    /// START for the local one is queued first, otherwise the running one is
    /// held and, where our own reset is the local start, adopted.</summary>
    public LocalStreak? AlreadyReset(StreakAcross.Op op, ServerStreak? running, StreakAcross.Previous? previous, string me, LocalStreak local, long nowMs) {
        Done(op);
        // News is recorded only when Already reports a change by someone else.
        StreakAcross.Change? change = StreakAcross.Already(op.StreakId, previous, me);
        if (change is not null) Tell(StreakNews.From(change, nowMs));
        if (running is null || !running.Live || !StreakAcross.IsServerId(running.Id)) {
            // Inserted at the front so the START is sent before anything else queued, using the
            // local start.
            if (local.StartMs is long s) Ops.Insert(0, new(Start, null, s, NewId()));
            return null;
        }
        HeldId = running.Id;
        // Local is rewritten only when its current run began at this op's moment, meaning our own
        // reset.
        if (local.StartMs != op.At) return null;
        // The past streak our reset closed ends where the farm ended it, within its own span.
        var past = local.Past.ToList();
        int i = past.FindLastIndex(p => p.EndMs == op.At);
        if (i >= 0) {
            var p = past[i];
            // Example: for a past record (100,500) with op.At 500, an EndedAt of 300 keeps 300, 50
            // keeps 100 and 900 keeps 500.
            long kept = Math.Min(Math.Max(previous?.EndedAt ?? running.StartMs, p.StartMs), op.At);
            past[i] = new(p.StartMs, kept);
        }
        // The new start is capped at now, so a server start ahead of the local clock never lands
        // in the future.
        return new(Math.Min(running.StartMs, nowMs), past);
    }

    // --- adopting the farm's clock, and reconciling against it -------------

    /// <summary>
    /// Reconcile once against the farm: whatever it said about the current streak.
    /// </summary>
    public LocalStreak? Reconcile(ActiveStreak active, LocalStreak local, string me, long nowMs) {
        if (Ops.Count > 0) return null;             // something is queued by the user, so nothing is checked here
        // Quiet is cleared on every path inside this try, but the queued-ops return above leaves
        // it set until a later call gets here.
        try {
            if (local.StartMs is not long mine) { HeldId = null; return null; }

            var previous = active.Origin?.Previous?.ToAcross();
            // A snapshot is taken before HeldId is overwritten, so ChangeOf can compare the old
            // held id with the new one.
            var heldId = HeldId;

            if (active.Running is ServerStreak running && running.Live && StreakAcross.IsServerId(running.Id)) {
                // This holds for a server streak not held here, not started by me, and not Alive
                // by its beat or, lacking one, its start.
                if (running.Id != heldId && active.Origin?.StartedBy?.Id != me
                    && !StreakMath.Alive(running.BeatMs ?? running.StartMs, nowMs)) {
                    // Queues our own START at the local start and leaves HeldId unchanged.
                    Ops.Add(new StreakAcross.Op(Start, null, mine, NewId())); return null;
                }

                HeldId = running.Id;
                // Returns only after HeldId is written, so a held streak that has not changed
                // costs nothing.
                if (running.Id == heldId) return null; // nothing has changed

                var detected = StreakAcross.ChangeOf(heldId, running.Id, previous, me);
                if (!Quiet && detected is not null) Tell(StreakNews.From(detected, nowMs));
                // A detected change's time is where the local run is closed by Adopt.
                return Adopt(running, local, detected?.At, nowMs);
            }

            // No live server streak exists, so nothing is held any longer. The earlier id survives
            // in heldId.
            HeldId = null;
            LocalStreak? landed = null;
            long sentUpTo = mine;
            bool told = false;

            if (heldId is not null) {
                var change = StreakAcross.ChangeOf(heldId, null, previous, me);
                if (change is not null) {
                    told = true;
                    if (!Quiet) Tell(StreakNews.From(change, nowMs));

                    // Only a reset or end with a known time closes the local run. The run is
                    // appended as (mine, at) and a new one is started at that same moment.
                    if (change.At is long f && change.Told is StreakAcross.Told.Reset or StreakAcross.Told.Off) {
                        // The closing time is clamped between the local start and now. With mine
                        // 100 and now 900, a reported 50 becomes 100.
                        long at = Math.Min(Math.Max(f, mine), nowMs);
                        IReadOnlyList<PastStreak> old = local.Past;
                        PastStreak[] more = new PastStreak[old.Count + 1];
                        int n = 0;
                        foreach (var p in old) more[n++] = p;
                        more[n] = new(mine, at);
                        landed = new(at, more);
                        sentUpTo = at;
                    }
                }
            }
            // Example: with mine 0 and nothing told, a call at 60_000 returns null, while one at
            // 130_000 queues a START at 0.
            if (!told && nowMs - sentUpTo < StreakLedger.InFlightMs) return null;

            // The START uses the local start, or the closing moment when a reset or end was taken.
            Ops.Add(new StreakAcross.Op(Start, null, sentUpTo, NewId()));

            return landed;
        } finally { Quiet = false; }
    }

    /// <summary>
    /// Take the farm's running streak as the local one; what was running
    /// locally before it is closed into the past.
    /// </summary>
    internal static LocalStreak Adopt(ServerStreak running, LocalStreak local, long? endedAt, long nowMs) {
        // The server start is capped at now, the same as in AlreadyReset.
        long mine = Math.Min(running.StartMs, nowMs);
        var past = local.Past;
        if (local.StartMs is long was && mine > was) {
            // Example: was 100, mine 400 and endedAt null keep (100,400). An endedAt of 250 keeps
            // (100,250).
            long kept = Math.Min(Math.Max(endedAt ?? mine, was), mine);
            IReadOnlyList<PastStreak> old = past;
            PastStreak[] yes = new PastStreak[old.Count + 1];
            int i = 0;
            foreach (var p in old) yes[i++] = p;
            yes[i] = new(was, kept);
            past = yes;
        }
        return new(mine, past);
    }

    /// <summary>Put down what just happened, for whichever program reloads the ledger next.</summary>
    public void Tell(StreakNews news) { News = news; }

    /// <summary>
    /// Another owner: drop every queued op but starts, and what we held,
    /// and keep the next reconcile quiet.
    /// </summary>
    public void SwitchOwner(string owner) {
        // The first owner, coming from null, is only recorded and clears nothing.
        if (Owner == owner) return;
        if (Owner is not null) {
            // START ops stay queued. Everything tied to the old owner's held streak, news and beat
            // is dropped, and Quiet holds until Reconcile gets past its queued-ops check.
            Ops.RemoveAll(o => o.Kind != Start);
            NotBefore = [];
            HeldId = null;
            News = null;
            LastBeatMs = null;
            Quiet = true;
        }
        Owner = owner;
    }

    /// <summary>A fresh op id.</summary>
    static string NewId() => Guid.NewGuid().ToString().ToUpperInvariant();

    // --- reading it back ------------------------------------------------

    public StreakLedger Copy() => new()
    { Owner = Owner, HeldId = HeldId, Ops = Ops.ToList(), NotBefore = new(NotBefore), Known = Known,
      News = News, LastBeatMs = LastBeatMs, Quiet = Quiet };

    /// <summary>
    /// NotBefore is compared as key/value pairs regardless of order. Known and News use their own
    /// Equals.
    /// </summary>
    public bool Equals(StreakLedger? other) => other is not null
        && Owner == other.Owner && HeldId == other.HeldId
        && Ops.SequenceEqual(other.Ops) && NotBefore.Count == other.NotBefore.Count
        && NotBefore.All(p => other.NotBefore.TryGetValue(p.Key, out long a) && a == p.Value)
        && Equals(Known, other.Known) && Equals(News, other.News)
        && LastBeatMs == other.LastBeatMs && Quiet == other.Quiet;

    public override bool Equals(object? obj) => Equals(obj as StreakLedger);
    /// <summary>
    /// Only fields that Equals also compares are hashed, with Ops reduced to its count, so equal
    /// ledgers always hash alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Owner, HeldId, Ops.Count, LastBeatMs, Quiet);

    /// <summary>
    /// The ledger as JSON.
    /// </summary>
    public string ToJson() =>
        System.Text.Json.JsonSerializer.Serialize(this, StreakJson.Default.StreakLedger);

    /// <summary>Reload what <see cref="ToJson"/> wrote, or null where it
    /// cannot be read.</summary>
    public static StreakLedger? FromJson(string json) {
        // Only a JsonException becomes null here. The JSON literal null also deserializes to null.
        try {
            return System.Text.Json.JsonSerializer.Deserialize(json, StreakJson.Default.StreakLedger);
        } catch (System.Text.Json.JsonException) { return null; }
    }
}
