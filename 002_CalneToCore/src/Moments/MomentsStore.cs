/*
 * Keeps the client's copy of the server's moments state for whichever account is signed in, plus a
 * device-local memory of cursor, plays, visibility time, quiet day, page keys and at most one
 * pending ack, all persisted as JSON through MomentsFiles. RefreshAsync adopts the account,
 * flushes page keys and any started ack, then reads state unless the ack's own answer already
 * replaced it. Judge builds the planner input from the cached state and local memory, then stamps
 * visibility and queues holdout or quiet acks. Started records a played show as the pending ack,
 * and FinishedAsync closes and sends it. Every change to the local memory ends in Save, so a
 * relaunch resumes from the same queue.
 */
namespace CalneTo.Core.Moments;

using System.Text.Json.Nodes;
using CalneTo.Core.Kip;
using CalneTo.Core.Streak;
using WireTime = CalneTo.Core.Streak.WireTime;

/// <summary>
/// The client half of the wire contract in moments.md: a cache of <c>/api/moments/state</c>,
/// one queued ack, the local cursor, and the per-account play memory. The server's lists always
/// win; ours only survive to show where they're ahead or where an ack didn't make it.
/// </summary>
public sealed class MomentsStore
{
  /// <summary>How long a played key is remembered on this device: sixty days.</summary>
  public const long PlayedKeptMs = 60 * MomentsPlanner.DayMs;

  /// <summary>
  /// Only the network-type exceptions it throws are absorbed, by TryAsync; any other exception
  /// reaches the caller.
  /// </summary>
  readonly KipTransport _send;
  /// <summary>
  /// Queried at each refresh and send rather than once, so a sign-in or account switch is picked
  /// up; a null or empty id stops the refresh and the ack send.
  /// </summary>
  readonly Func<string?> _account;
  /// <summary>
  /// Holds state.json, the owner-tagged server cache, and local.json, the Local memory; without one
  /// given, an in-memory store is used.
  /// </summary>
  readonly MomentsFiles _files;
  readonly Func<DateTimeOffset> _now;
  /// <summary>
  /// Replaced wholesale by Adopt when the account changes between two known owners.
  /// </summary>
  private Local _local;
  /// <summary>
  /// Owner of the cached State, restored from state.json at construction, or else from local.json.
  /// </summary>
  private string? _owner;
  /// <summary>
  /// In memory only, so a new process refreshes at once; _fetchedAt throttles for 15 minutes after
  /// a success, _failedAt for 5 minutes after a failure.
  /// </summary>
  private DateTimeOffset? _fetchedAt, _failedAt;

  /// <summary>
  /// Null when nothing was cached, and again after an account switch.
  /// </summary>
  public MomentsState? State { get; private set; }

  /// <summary>
  /// The cached state loads only when state.json carries a string owner; local.json is read
  /// independently of it.
  /// </summary>
  public MomentsStore(KipTransport send, Func<string?> account, MomentsFiles? files = null, Func<DateTimeOffset>? now = null)
  {
    _send = send;
    _account = account;
    _files = files ?? MomentsFiles.Memory();
    _now = now ?? (() => DateTimeOffset.UtcNow);
    // A failed read is a cold start: the session window and the server simply answer again.
    if (_files.Read("state.json") is JsonObject cached
        && cached["owner"] is JsonValue o && o.TryGetValue<string>(out var owner))
    {
      _owner = owner;
      State = MomentsState.Parse(cached["state"]);
    }
    _local = ReadLocal() ?? new Local();
    _owner ??= _local.Owner;
  }

  private long NowMs => _now().ToUnixTimeMilliseconds();

  /// <summary>The gate: absent or disabled switches close it; absent kinds mean every kind.</summary>
  public MomentGates Gates
  {
    get
    {
      var s = State?.Switches;
      // A missing State, missing switches or Enabled other than true all give a closed gate with
      // no holdout and no kind filter.
      if (s is not { Enabled: true }) return new(false, false, null);
      // Kind names that KindOf does not map are dropped, so a present list of only unknown names
      // yields an empty set rather than null.
      var kinds = s.Kinds == null ? null : s.Kinds.Select(MomentNames.KindOf).OfType<MomentKind>().ToHashSet();
      return new(Enabled: true, Holdout: s.Holdout, Kinds: kinds);
    }
  }

  /// <summary>Every moments request. <c>null</c> on throw, like the war room's <c>TryAsync</c>:
  /// THROW is network, everything else gets an answer. A 410 is STILL AN ANSWER (it tells us to
  /// re-bootstrap), and <c>EnsureSuccessStatusCode</c> would discard it as null.</summary>
  private async Task<KipAnswer?> TryAsync(KipRequest request)
  {
    // Continuations resume on the caller's context, where the code after each await updates the
    // store's fields without locking.
    try { return await _send(request).ConfigureAwait(true); }
    catch (HttpRequestException) { return null; }
    catch (TaskCanceledException) { return null; }
  }

  // -- refresh + ack machinery of the store --------------------------------------------

  /// <summary>Relaunch's refresh (15-minute cache, 5-minute back-off). The signed-out state is the
  /// same as none. A pending ack that carries a start is sent before the read, closed as killed if
  /// it never finished; when it goes through, its own answer stands in for the read. Final answers
  /// consume the ack; a retryable 401/408/429 leaves it queued.</summary>
  public async Task RefreshAsync(bool force = false)
  {
    var now = _now();
    if (!force)
    {
      // Example: fetched at 10:00, a call at 10:14 returns without a request and one at 10:15 goes
      // through; force skips both windows.
      if (_fetchedAt is { } fetched && now - fetched < TimeSpan.FromSeconds(15 * 60)) return;
      if (_failedAt is { } failed && now - failed < TimeSpan.FromSeconds(5 * 60)) return;
    }
    // Signed out returns before any network call or account adoption.
    if (_account() is not { Length: > 0 } id) return;
    // Runs before any send, so a previous account's pending ack or page keys are dropped rather
    // than posted under the new id.
    Adopt(id);
    // Surface page marks go out first, then the in-flight ack.
    await SendPageKeysAsync().ConfigureAwait(true);
    // Only an ack stamped by Started has PendingStarted; bare acks from Queue are not sent on this
    // path.
    if (_local.Pending is { } p && _local.PendingStarted is { })
    {
      // One that was still running when the process went away closes as killed.
      if (p.Show is { Closed: null } show)
        _local.Pending = p with { Show = show with { Closed = "killed" } };
      await SendPendingAsync().ConfigureAwait(true);
      // A consumed ack returns here, its answer's state already taken by SendPendingAsync; an ack
      // still queued falls through to a normal read.
      if (_local.Pending == null) return;
    }
    var answer = await TryAsync(MomentsApi.State()).ConfigureAwait(true);
    // No answer, a non-OK status or an unparsable body all start the 5-minute back-off and keep
    // the cached State.
    if (answer is not { Ok: true } || MomentsState.Parse(answer.Json) is not { } fresh)
    {
      _failedAt = _now();
      return;
    }
    Take(fresh, id);
  }

  /// <summary>The whole battery for one launch; the app rolls the deck only for what is
  /// returned, and calls <see cref="Started(MomentShow, MomentPlan, MomentEntry)"/> only once
  /// something has PLAYED. The quiet window is NOT a judge outcome (judging stays pure); it is
  /// acked here, while every input is still in hand.</summary>
  public (MomentShow? Show, MomentPlan Plan) Judge(MomentEntry entry, long? streakStart,
    IReadOnlyList<ChallengeFinish>? challenges = null,
    IReadOnlySet<string>? pageSaw = null, bool slipRestarted = false)
  {
    // Plays past the kept window are forgotten, against the SAME now the planner uses.
    var now = NowMs;
    // With the 60-day window of 5,184,000,000 ms, a key played 61 days before now is dropped
    // before the seen set is built.
    _local.Played = _local.Played.Where(kv => now - kv.Value < PlayedKeptMs)
      .ToDictionary(kv => kv.Key, kv => kv.Value);
    var state = State;
    // The server cursor is used only when its streak start parses as wire time; otherwise the
    // planner gets none.
    var serverCursor = state?.Cursor is { } sc && WireTime.Ms(sc.StreakStart) is { } ms
      ? new StreakCursor(ms, sc.SeenDay, sc.StageDay) : null;
    // Only badge rows with a payload become BadgeMoments; a missing EarnedAt becomes 0 and a
    // missing ExpiresAt becomes one day after now.
    var badges = (state?.UnseenRows ?? []).Where(u => u.Kind == "badge" && u.Payload != null)
      .Select(u => new BadgeMoment(u.Id, u.Payload!.UserAchievementId, u.Payload.Key,
        u.Payload.Tier, u.Payload.Title, WireTime.Ms(u.Payload.EarnedAt) ?? 0,
        u.Payload.ChallengeId, u.Payload.ChallengeTitle, WireTime.Ms(u.ExpiresAt) ?? now + 86_400_000)).ToList();
    // The SHOWN record (SeenKeys plus this account's own plays) is the floor under every later
    // judgement, so a stale snapshot that still lists a card cannot replay one; a page's marks
    // join NOW rather than waiting for a relaunch.
    var seen = new HashSet<string>(state?.SeenKeys ?? []);
    seen.UnionWith(_local.Played.Keys);
    if (pageSaw != null) seen.UnionWith(pageSaw);
    var input = new MomentsInput
    {
      Now = now, Entry = entry, Gates = Gates, StreakStart = streakStart,
      LocalCursor = _local.Cursor, ServerCursor = serverCursor,
      ServerVisible = WireTime.Ms(state?.Cursor?.LastVisibleAt),
      LocalVisible = _local.VisibleMs,
      SeenKeys = seen, Challenges = challenges ?? [], Badges = badges, SlipRestarted = slipRestarted,
    };
    var plan = MomentsPlanner.Plan(input);
    Note(plan.Quiet); // the quiet window's idea of the screen joins the cursor before it is acked
    // Stamped after planning, so this launch's plan saw the previous launch's time, not its own.
    MarkVisible();
    // The pruned plays and noted cursor were already saved by MarkVisible; nothing is queued.
    if (!Gates.Open) return (null, plan);

    if (plan.Show is { Holdout: true } show)
    {
      // A holdout launch plays nothing, but still acks the scenes it would have shown.
      Queue(new MomentsAck(Guid.NewGuid().ToString(), WireTime.Text(now), AckCursor(plan.Quiet),
        [], [], "launch", new MomentsAck.ShowPart([.. show.Scenes.Select(x => MomentNames.Name(x.Kind))],
          false, MomentNames.Name(entry))));
      // Not awaited: Judge returns at once. If Queue kept an older pending ack, that older one is
      // what goes out.
      _ = SendPendingAsync();
      return (null, plan);
    }

    if (plan.Show == null && plan.Quiet is { } quiet)
    {
      // Acked HERE, without waiting for a play: a quiet launch that earns nothing
      // acks no show, so the dim window's only memory would otherwise be _local.Cursor,
      // a memory wiped by every slip, sign-out, install and second device.
      var asked = serverCursor != null && serverCursor.IsFor(quiet.StreakStart) ? serverCursor.LookDay : -1;
      // Example: server look day 3 and quiet look day 4 queue one ack and set QuietDay to 4; later
      // launches that day find QuietDay 4 and queue nothing.
      if (quiet.LookDay > asked && _local.QuietDay != quiet.LookDay)
      {
        _local.QuietDay = quiet.LookDay;
        Queue(new MomentsAck(Guid.NewGuid().ToString(), WireTime.Text(now),
          AckCursor(quiet), [], [], "launch", null));
        _ = SendPendingAsync();
      }
    }
    // Persists QuietDay and the pruned plays on the paths that reach here.
    Save();
    return (plan.Show, plan);
  }

  /// <summary>Stamp play, ack, and stamp the badges (the SERVER started theirs; the local map is
  /// what keeps a scene from replaying before the pending ack clears).</summary>
  public void Started(MomentShow show, MomentPlan plan, MomentEntry entry)
  {
    // The plan's full cursor is noted here, where Judge noted only the quiet one.
    Note(plan.Cursor);
    var now = NowMs;
    // Stamped locally so the next Judge treats these keys as seen even if the server snapshot
    // still lists them; they age out after PlayedKeptMs.
    foreach (var key in show.ChallengeKeys.Concat(show.Badges.Select(b => b.Key)).Concat(show.RekindleKeys))
      _local.Played[key] = now;
    // Assigned directly rather than through Queue, so it replaces any bare pending ack; its show
    // part is marked played, unlike the holdout ack's.
    _local.Pending = new MomentsAck(Guid.NewGuid().ToString(), WireTime.Text(now), AckCursor(plan.Cursor),
      [.. show.Badges.Select(b => b.ServerId)], show.ChallengeKeys, "launch",
      new MomentsAck.ShowPart([.. show.Scenes.Select(x => MomentNames.Name(x.Kind))],
        true, MomentNames.Name(entry)));
    // The start of the play, from which the dwell is measured when it finishes.
    _local.PendingStarted = now;
    Save();
  }

  /// <summary>End of dwell. The pending ack is closed with the given reason and the WALL dwell
  /// measured from its start, saved, and sent.</summary>
  public async Task FinishedAsync(string closed)
  {
    if (_local.Pending is { } p)
    {
      // Example: started at 1,000 ms and finished at 4,500 ms gives 3,500; an ack with no start
      // reports null.
      var msOnScreen = _local.PendingStarted is { } started ? (int)(NowMs - started) : (int?)null;
      // An ack without a show part is sent unchanged.
      _local.Pending = p with { Show = p.Show is null ? null : p.Show with { Closed = closed, MsOnScreen = msOnScreen } };
      // Saved before sending so the closed reason survives if the process ends mid-request.
      Save();
      await SendPendingAsync().ConfigureAwait(true);
    }
  }

  /// <summary>A stage celebration that played is the narrative show of its bout: remember it so the
  /// next launch's plan does not replay the same bout, on this device, just as the badges remember
  /// their own.</summary>
  public void StageCelebrated(long streakStart, int day)
  {
    // The stage axis takes the planner's gate for this day and never drops below a stage day
    // already stored for the streak.
    var gated = MomentsPlanner.GateAtMost(day);
    // The deck is per streak: only this streak's cursor carries over.
    var at = StreakCursor.Merge(_local.Cursor, null, streakStart);
    // The look day comes from this streak's local cursor when there is one, otherwise from day.
    Note(new StreakCursor(streakStart, at?.LookDay ?? day, Math.Max(gated, at?.StageDay ?? 0)));
    Save();
  }

  /// <summary>The LOCAL screen memory, stamped at a launch's plan time: without it, the quiet
  /// window's "already read today" had no memory at all whenever the server cursor was clear.</summary>
  public void MarkVisible()
  {
    // Epoch milliseconds from the same clock Judge plans against.
    _local.VisibleMs = NowMs;
    Save();
  }

  /// <summary>Record the plan's cursor advance, merged with the local one so that neither axis
  /// regresses.</summary>
  private void Note(StreakCursor? cursor)
  {
    if (cursor == null) return;
    // Merge is asked to keep the incoming cursor's streak; when it returns null, the incoming
    // cursor is taken as is.
    _local.Cursor = StreakCursor.Merge(_local.Cursor, cursor, cursor.StreakStart) ?? cursor;
  }

  /// <summary>
  /// A null cursor stays null, so the ack carries no cursor part.
  /// </summary>
  private static MomentsAck.CursorPart? AckCursor(StreakCursor? c) =>
    c is null ? null : new MomentsAck.CursorPart(WireTime.Text(c.StreakStart), c.LookDay, c.StageDay);

  /// <summary>FIRST-ORDER queueing only: a pending ack's reveals must not be reported with a
  /// narrative other than the one that was shown, so a second launch's ack waits its turn by
  /// simply not replacing the first.</summary>
  private void Queue(MomentsAck ack)
  {
    if (_local.Pending != null) return; // one in flight; the next launch re-judges and acks then
    _local.Pending = ack;
    _local.PendingStarted = null; // a bare ack carries no start
    Save();
  }

  /// <summary>
  /// Examples: 204 and 410 are final; 401, 408, 429, every 5xx and any 1xx or 3xx are not, so those
  /// keep the ack queued.
  /// </summary>
  private static bool Final(int status) => status is >= 200 and < 300
    || (status is >= 400 and < 500 && status is not (401 or 408 or 429));

  /// <summary>POST the pending ack if one exists, and adopt the response state when present.
  /// <b>FINAL responses</b> (2xx, and every 4xx but 401/408/429): the ack is consumed, because
  /// retrying a 410 can never succeed and a stuck batch would block all later ones. <b>RETRYABLE
  /// ones</b> (401/408/429): the ack stays queued for the next launch. <b>NO ANSWER</b>: stays.</summary>
  private async Task SendPendingAsync()
  {
    // The owner is captured before the await so the response state is cached under the account
    // that sent it.
    if (_local.Pending is not { } ack || _account() is not { Length: > 0 } owner) return;
    var answer = await TryAsync(MomentsApi.Ack(ack)).ConfigureAwait(true);
    if (answer == null) return;
    // The ClientId check keeps an ack that replaced this one during the await, such as from
    // Started, from being cleared by the older answer.
    if (Final(answer.Status) && _local.Pending?.ClientId == ack.ClientId)
    {
      _local.Pending = null;
      _local.PendingStarted = null;
      Save(); // a failed save re-sends next launch; the server's rule redelivers
    }
    // Only an OK answer's body is adopted; a final 4xx consumes the ack without touching State.
    if (answer.Ok && MomentsState.Parse(answer.Json) is { } fresh)
      Take(fresh, owner);
  }

  /// <summary>A finished narrative page's viewed card keys go out as one "page" ack carrying only
  /// the keys, re-sent until the answer is final, so the next launch plans no replay. Nothing is
  /// sent while no account is signed in.</summary>
  private async Task SendPageKeysAsync()
  {
    if (_local.PageKeys is not { Count: > 0 } keys || _account() == null) return;
    // The page ack carries no time, cursor or show, only a copy of the keys.
    var answer = await TryAsync(MomentsApi.Ack(new MomentsAck(Guid.NewGuid().ToString(), null, null,
      [], [.. keys], "page", null))).ConfigureAwait(true);
    // No answer or a retryable status keeps every key for the next refresh.
    if (answer is not { } a || !Final(a.Status)) return;
    // Remove only what was sent.
    var remaining = (_local.PageKeys ?? []).Where(k => !keys.Contains(k)).ToList();
    // An emptied list is stored as null.
    _local.PageKeys = remaining.Count == 0 ? null : remaining;
    Save();
  }

  private void Take(MomentsState fresh, string owner)
  {
    State = fresh;
    // Resets both throttles, so the next unforced refresh waits 15 minutes.
    _fetchedAt = _now();
    _failedAt = null;
    // Tagged with the owner so the constructor loads it only together with its account.
    _files.Write("state.json", new JsonObject { ["owner"] = owner, ["state"] = fresh.ToJson() });
  }

  /// <summary>The memory follows the account: adopting an owner over a DIFFERENT cached one
  /// drops the cached state and the local memory (plays, cursor, pending ack), so a stranger's
  /// state never surfaces.</summary>
  private void Adopt(string id)
  {
    if (_owner == id) return;
    // A first adoption, with no prior owner, keeps the existing local memory and stamps it with
    // the id; only a switch between two accounts wipes it.
    if (_owner != null)
    {
      State = null;
      _files.Remove("state.json");
      // Plays, cursor, pending ack, quiet day and page keys reset together, and are saved at once
      // so a restart cannot reload the old account's memory.
      _local = new Local { Owner = id };
      Save();
    }
    _owner = id;
    _local.Owner = id;
  }

  private void Save()
  {
    // local.json is rewritten in full on every call.
    var json = new JsonObject
    {
      ["owner"] = _local.Owner, ["visibleMs"] = _local.VisibleMs,
      ["played"] = new JsonObject(_local.Played.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)kv.Value))),
      ["pending"] = _local.Pending?.ToJson(),
      ["pendingStarted"] = _local.PendingStarted,
      ["quietDay"] = _local.QuietDay,
      ["pageKeys"] = _local.PageKeys == null ? null : new JsonArray([.. _local.PageKeys.Select(k => (JsonNode?)k)]),
    };
    // Written only when present; ReadLocal needs all three cursor fields to restore it.
    if (_local.Cursor is { } c)
      json["cursor"] = new JsonObject { ["streakStart"] = c.StreakStart, ["lookDay"] = c.LookDay, ["stageDay"] = c.StageDay };
    _files.Write("local.json", json);
  }

  private Local? ReadLocal()
  {
    if (_files.Read("local.json") is not JsonObject o) return null;
    // Each field is read on its own, so a missing or wrongly typed value becomes null while the
    // rest still restore.
    var l = new Local
    {
      Owner = StringOf(o["owner"]), VisibleMs = LongOf(o["visibleMs"]),
      Pending = MomentsAck.FromJson(o["pending"]), PendingStarted = LongOf(o["pendingStarted"]),
      QuietDay = (int?)LongOf(o["quietDay"]),
      PageKeys = (o["pageKeys"] as JsonArray)?.Select(StringOf).OfType<string>().ToList(),
    };
    if (o["played"] is JsonObject played)
      foreach (var (k, v) in played)
        if (LongOf(v) is { } ms) l.Played[k] = ms;
    if (o["cursor"] is JsonObject c && LongOf(c["streakStart"]) is { } s
        && LongOf(c["lookDay"]) is { } d && LongOf(c["stageDay"]) is { } g)
      l.Cursor = new StreakCursor(s, (int)d, (int)g);
    return l;
  }

  /// <summary>
  /// A string or other non-numeric value gives null.
  /// </summary>
  internal static long? LongOf(JsonNode? n) =>
    n is JsonValue v && v.TryGetValue<long>(out var x) ? x : null;

  internal static string? StringOf(JsonNode? n) =>
    n is JsonValue v && v.TryGetValue<string>(out var x) ? x : null;

  /// <summary>
  /// Per-device memory for one owner; every field round-trips through Save and ReadLocal.
  /// </summary>
  private sealed class Local
  {
    public string? Owner;
    public StreakCursor? Cursor;
    public long? VisibleMs;
    public MomentsAck? Pending;
    public long? PendingStarted;
    public int? QuietDay;
    public List<string>? PageKeys;
    /// <summary>
    /// Each card key maps to the epoch milliseconds when it played.
    /// </summary>
    public Dictionary<string, long> Played = [];
  }
}
