/*
 * Keeps one room's message window, pins, presence and posting restriction, and updates them from
 * four inputs through overloads of Take: a full feed, an incremental sync, an older history page
 * and a single live frame. Every path funnels messages through Upsert or CommunityLogic.Order and
 * finishes with Trim, so the list stays ordered and capped at Keep. LastSeq, Live and EventSeq are
 * shared cursor state: syncs reset or raise them, and live frames advance LastSeq only when the
 * cursors are contiguous. Edit, Tombstone, Hide and Remove touch both the window and Pinned, so
 * the two copies of a message never drift apart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CalneTo.Core.Community;

/// <summary>
/// The live picture of one community room:
/// a server-ordered list of messages plus the ephemeral surfaces.
/// Events apply in arrival order; a seq gap means a frame was dropped — ask for a fresh sync.
/// </summary>
public sealed class CommunityRoom
{
    /// <summary>What a live event means for the client.</summary>
    public enum Follow
    {
        None,
        /// <summary>A gap or an out of range change — re-fetch the window.</summary>
        CatchUp,
    }

    // Newest last, ascending by seq. Kept in one list so it's the same order the server serves.
    private List<CommunityMessage> _messages = new();

    /// <summary>
    /// Exposes the private list as read-only, so callers can only change it through Take, Add and
    /// the other methods here.
    /// </summary>
    public IReadOnlyList<CommunityMessage> Messages => _messages;

    /// <summary>The room's pinned messages shown in the banner.</summary>
    public List<CommunityMessage> Pinned { get; set; } = new();

    public CommunityPresence? Presence { get; set; }
    public bool RoomClosed { get; set; }

    /// <summary>Highest seq held — the next live event must be exactly this + 1.</summary>
    public long LastSeq { get; private set; }

    /// <summary>Edit/delete cursor returned by the last sync snapshot.</summary>
    public long? EventSeq { get; private set; }

    /// <summary>True when older history exists behind the loaded window.</summary>
    public bool HasOlder { get; private set; }

    /// <summary>
    /// Written only through SetRestriction, which keeps it paired with RestrictionEnds.
    /// </summary>
    public CommunityRestriction? Restriction { get; private set; }

    /// <summary>When a timed restriction lifts — the local clock ticks it to zero.</summary>
    public DateTimeOffset? RestrictionEnds { get; private set; }

    /// <summary>
    /// False when frames may have been missed (app backgrounded, or the socket reconnected) — the
    /// window could span a gap. <see cref="LastSeq"/> is no proof of continuity: the server trims an
    /// inactive socket, so catching up only the newest missed frame would advance past the rest.
    /// </summary>
    public bool Live { get; private set; }

    /// <summary>
    /// A copy with its own lists, for save-in-place edits that must not write through shared
    /// references (a reaction toggle touches both the messages and <see cref="Pinned"/>).
    /// </summary>
    public CommunityRoom Copy() => new()
    {
        _messages = _messages.ToList(),
        Pinned = Pinned.ToList(),
        Presence = Presence,
        RoomClosed = RoomClosed,
        LastSeq = LastSeq,
        EventSeq = EventSeq,
        HasOlder = HasOlder,
        Restriction = Restriction,
        RestrictionEnds = RestrictionEnds,
        Live = Live,
    };

    public CommunityRoom() { }

    // ─── Construction ──────────────────────────────────────────────────────

    internal static CommunityRoom Kept(
        IReadOnlyList<CommunityMessage> messages,
        IReadOnlyList<CommunityMessage> pinned,
        CommunityPresence? presence,
        bool roomClosed,
        long lastSeq,
        long? eventSeq,
        bool hasOlder,
        bool live,
        CommunityRestriction? restriction,
        DateTimeOffset? restrictionEnds)
    {
        // RestrictionEnds is dropped whenever there is no restriction, so a stale end time can't
        // outlive the restriction it belonged to.
        var room = new CommunityRoom
        {
            _messages = CommunityLogic.Order(messages).ToList(),
            Pinned = pinned.ToList(),
            Presence = presence,
            RoomClosed = roomClosed,
            LastSeq = lastSeq,
            EventSeq = eventSeq,
            HasOlder = hasOlder,
            Live = live,
            Restriction = restriction,
            RestrictionEnds = restriction is null ? null : restrictionEnds,
        };
        // A restored room may hold more than Keep messages, so it is capped right away and
        // HasOlder is forced true if anything is cut.
        room.Trim();
        return room;
    }

    /// <summary>Replace the whole page — a cold sync (open, cursor expiry, or exact image reload).</summary>
    public void Take(CommunityFeed feed)
    {
        _messages = CommunityLogic.Order(feed.Messages).ToList();
        Pinned = feed.Pinned.ToList();
        Presence = feed.Presence ?? Presence;
        RoomClosed = feed.RoomClosed;
        // Messages without a cursor count as 0, and an empty feed gives 0: cursors 5, 9 and null
        // give LastSeq 9.
        LastSeq = _messages.Select(m => m.Cursor ?? 0).DefaultIfEmpty(0).Max();
        // A feed with no cursored messages leaves the room not Live, so the next incremental sync
        // takes the snapshot branch.
        Live = LastSeq > 0;
        EventSeq = null;
        // Older history is assumed to exist whenever anything cursored was loaded, and none when
        // the page is empty.
        HasOlder = Live;
        SetRestriction(null);
    }

    /// <summary>
    /// Fold the delta since <paramref name="sync"/>'s cursor into the window.
    /// Returns HasMore — page again until false when catching up after a long gap.
    /// </summary>
    public bool Take(CommunitySync sync, string? me)
    {
        // An incremental sync carrying deletions from an older cursor than ours races any live
        // event we already applied: replacing the window with its (possibly pre-delete)
        // snapshot would resurrect what that event deleted — and, Live having just become
        // true again, nothing downstream repairs it. For a frame we have never archived the
        // sync is still the authoritative bulk source, though: applying nothing (the old
        // fallback) dropped the newest messages whenever a sync was the first thing to run.
        bool stale = sync.LastSeq > 0 && sync.LastSeq < LastSeq;
        // Any one of these replaces the window instead of merging: not Live, nothing held, or a
        // server demand, unless the sync is stale. Example: LastSeq 40 and sync.LastSeq 35 is
        // stale, so it only adds messages not already held that are not behind the live cursor.
        bool snapshot = !stale && (!Live || LastSeq == 0 || sync.SnapshotRequired);
        if (snapshot)
        {
            _messages = CommunityLogic.Order(sync.Messages).ToList();
            HasOlder = _messages.Count > 0;
        }
        else if (stale)
            Upsert(sync.Messages.Where(m => Message(m.Id) is null
                && (!Live || m.Cursor is not { } s || s > LastSeq)).ToList());
        else Upsert(sync.Messages);
        // Mutations run after the messages are placed, so an edit or delete can land on a message
        // that arrived in this same sync.
        foreach (var mutation in sync.Mutations) Apply(mutation);

        Live = true;
        // On a merge, LastSeq never drops. On a snapshot the old value is ignored. Merge example:
        // LastSeq 40, sync 45, newest message 44 gives 45. Stale example: LastSeq 40 and a sync
        // at 35 keeps 40.
        LastSeq = Math.Max(Math.Max(snapshot ? 0 : LastSeq, sync.LastSeq),
            _messages.Select(m => m.Cursor ?? 0).DefaultIfEmpty(0).Max());
        // A positive cursor from the server replaces EventSeq. Otherwise an existing value is
        // kept, and only a null becomes 0.
        if (sync.NextEventSeq > 0) EventSeq = sync.NextEventSeq;
        else EventSeq ??= 0;
        Pinned = sync.Pinned.ToList();
        // A sync without presence keeps the presence already held.
        if (sync.Presence is { } presence) Presence = presence;
        RoomClosed = sync.RoomClosed;
        SetRestriction(sync.Restriction);
        Trim();
        // The caller keeps paging while this is true. Trim has already run, so a long catch-up
        // cannot grow the window past Keep.
        return sync.HasMore;
    }

    /// <summary>Prepend an older page. Same-id messages become older copies kept once at the right cursor.</summary>
    public void Take(CommunityHistory page)
    {
        // When an id in the page is already loaded, the loaded copy is kept and the page's copy is
        // skipped.
        var held = _messages.Select(m => m.Id).ToHashSet();
        _messages = CommunityLogic.Order(page.Messages.Where(m => !held.Contains(m.Id)).Concat(_messages)).ToList();
        // An empty page ends older paging even if the server reports more.
        HasOlder = page.HasMore && page.Messages.Count > 0;
    }

    /// <summary>Cursor of the oldest loaded message — the page-older pivot.</summary>
    public long? OldestSeq => _messages.Select(m => m.Cursor).Where(c => c != null).Min();

    // ─── Live events (community:event broadcasts) ──────────────────────────

    /// <summary>Apply one live frame. Returns whether the window must be re-fetched.</summary>
    public Follow Take(CommunityEvent frame, string? me)
    {
        switch (frame)
        {
            case CommunityEvent.Message(var message):
                // A cursor gap means a broadcast was dropped (projection failure on our end, a
                // client bug) — re-fetching beats silently missing a message.
                var gap = message.Cursor is { } c && LastSeq > 0 && c > LastSeq + 1;
                // The message is shown even on a gap, but LastSeq stays put so the catch-up sync
                // still starts from the last contiguous cursor.
                Upsert([message]);
                if (!gap && message.Cursor is { } seq) LastSeq = Math.Max(LastSeq, seq);
                Trim();
                return gap ? Follow.CatchUp : Follow.None;

            case CommunityEvent.Edited edit:
                // EditedAt keeps the first edit time once one is set. Otherwise it uses the
                // frame's millisecond time, or the local clock when the frame has none.
                Edit(edit.Id, m => m with
                {
                    Text = edit.Text,
                    Mentions = edit.Mentions ?? m.Mentions,
                    TextFallback = edit.TextFallback ?? m.TextFallback,
                    EditedAt = m.EditedAt ?? CommunityLogic.Stamp(edit.EditedAtMillis is {} ms
                        ? DateTimeOffset.FromUnixTimeMilliseconds(ms)
                        : DateTimeOffset.UtcNow),
                });
                return Follow.None;

            // The three removals differ: Tombstone and Hide keep the row but empty its content and
            // flag it, while Deleted drops it entirely. All three unpin the message.
            case CommunityEvent.Tombstoned t: Tombstone(t.Id); return Follow.None;
            case CommunityEvent.Hidden h: Hide(h.Id); return Follow.None;
            case CommunityEvent.Deleted d: Remove(d.Id); return Follow.None;

            // Your own reaction is re-read from the new list, so if it is absent it becomes null.
            // Without a user id the old value is kept.
            case CommunityEvent.Reactions(var id, var reactions):
                Edit(id, m => m with
                {
                    Reactions = reactions,
                    UserReaction = me is null
                        ? m.UserReaction
                        : reactions.FirstOrDefault(r => r.UserId == me)?.Emoji,
                });
                return Follow.None;

            case CommunityEvent.Restricted r:
                SetRestriction(r.Status);
                return Follow.None;

            case CommunityEvent.Presence p:
                Presence = p.Value;
                return Follow.None;

            // Returns CatchUp only while Live and when the server's cursor is ahead. Otherwise it
            // does nothing.
            case CommunityEvent.Hello(var cursor, _):
                // Behind the server (it reconnects and re-greets a healthy socket) → re-fetch.
                return Live && cursor > LastSeq ? Follow.CatchUp : Follow.None;
        }
        // Frame kinds not matched above are ignored.
        return Follow.None;
    }

    /// <summary>Append a locally accepted message without waiting for the broadcast echo.</summary>
    public void Add(CommunityMessage m)
    {
        Upsert([m]);
        // LastSeq moves only on the exact next cursor. With LastSeq 10, cursor 11 sets 11, but
        // cursor 13 leaves it at 10, so a later live event with cursor 11 is still not a gap.
        if (m.Cursor is { } seq && seq == LastSeq + 1) LastSeq = seq;
        Trim();
    }

    /// <summary>Fold a local reaction response now; the matching `community:event` is idempotent.</summary>
    public void SetReaction(string? emoji, string id, string? me, string? name) =>
        Edit(id, m =>
        {
            // The list is built fresh and set on a copy, so the record already held in the
            // window or Pinned is never mutated in place.
            var reactions = new List<CommunityReaction>();
            // Drops any earlier reaction from this user, so each user has at most one. A null
            // emoji then only removes it, and a null user gets an empty id on the new entry.
            reactions.AddRange(m.Reactions.Where(r => r.UserId != me));
            reactions.AddRange(emoji is null ? [] : [new CommunityReaction(me ?? "", emoji, name)]);
            return m with { Reactions = reactions, UserReaction = emoji };
        });

    /// <summary>Put back a whole held message, e.g. when a delete is rejected upstream.</summary>
    public void Replace(CommunityMessage m) => Edit(m.Id, _ => m);

    /// <summary>Undo an optimistic reaction that upstream rejected.</summary>
    public void RestoreReactions(CommunityMessage from) => Edit(from.Id, m => m with
    {
        Reactions = from.Reactions,
        UserReaction = from.UserReaction,
    });

    /// <summary>
    /// The loaded window is checked first, then Pinned, so a pinned message still resolves after it
    /// is trimmed out of the window.
    /// </summary>
    public CommunityMessage? Held(string id) =>
        Message(id) ?? Pinned.FirstOrDefault(m => m.Id == id);

    /// <summary>
    /// Clear, or arm, the local restriction state. A timed lift is a countdown from now — the
    /// server's absolute timestamp can sit behind the device clock for a whole minute, which
    /// would make every duration read one tick short.
    /// </summary>
    public void SetRestriction(CommunityRestriction? status, DateTimeOffset? now = null)
    {
        // A null status and one with Restricted false both clear the restriction and its end time.
        if (status is not { Restricted: true })
        {
            Restriction = null;
            RestrictionEnds = null;
            return;
        }
        Restriction = status;
        // A positive relative duration wins over the absolute time. Example: 90 seconds at
        // 12:00:00 ends at 12:01:30. Otherwise RestrictedUntil is parsed by CommunityLogic.Date.
        RestrictionEnds = status.ExpiresInSeconds is { } seconds && seconds > 0
            ? (now ?? DateTimeOffset.UtcNow).AddSeconds(seconds)
            : CommunityLogic.Date(status.RestrictedUntil);
    }

    /// <summary>BeforeSeq page empty — no older rows exist behind the window.</summary>
    public void NoOlder() => HasOlder = false;

    // ─── Ops ──────────────────────────────────────────────────────────────

    public void Tombstone(string id)
    {
        // Empties text, reactions and media so nothing of a deleted message remains readable.
        Edit(id, m => m with { IsDeleted = true, Text = "", Reactions = Array.Empty<CommunityReaction>(), Media = null, MediaItems = Array.Empty<CommunityMedia>() });
        Pinned.RemoveAll(m => m.Id == id);
    }

    public void Hide(string id)
    {
        // Same clearing as Tombstone but flags IsHidden instead.
        Edit(id, m => m with { IsHidden = true, Text = "", Reactions = Array.Empty<CommunityReaction>(), Media = null, MediaItems = Array.Empty<CommunityMedia>() });
        Pinned.RemoveAll(m => m.Id == id);
    }

    public void Remove(string id)
    {
        // An id that isn't held is a no-op in both lists.
        _messages.RemoveAll(m => m.Id == id);
        Pinned.RemoveAll(m => m.Id == id);
    }

    public CommunityMessage? Message(string id) => _messages.FirstOrDefault(m => m.Id == id);

    // ─── Internals ────────────────────────────────────────────────────────

    private void Apply(CommunityMutation mutation)
    {
        // Unlike a live edit, a sync mutation may lack text (the old text is kept), leaves
        // Mentions alone and stamps the local time.
        switch (mutation.Kind)
        {
            case CommunityMutationKind.Edited:
                Edit(mutation.MessageId, m => m with
                {
                    Text = mutation.Message ?? m.Text,
                    TextFallback = mutation.TextFallback ?? m.TextFallback,
                    EditedAt = m.EditedAt ?? CommunityLogic.Stamp(DateTimeOffset.UtcNow),
                });
                // Mutation kinds not listed here are ignored.
                break;

            case CommunityMutationKind.Tombstoned: Tombstone(mutation.MessageId); break;
            case CommunityMutationKind.Hidden: Hide(mutation.MessageId); break;
            case CommunityMutationKind.Deleted: Remove(mutation.MessageId); break;
        }
    }

    /// <summary>
    /// Insert (or replace by id) and keep the list ordered — ties kept in arrival order.
    /// The common case — one event past the end — is O(1); a bulk sync falls back to a rebuild.
    /// </summary>
    private void Upsert(IReadOnlyList<CommunityMessage> incoming)
    {
        // An empty batch leaves the list and its order untouched.
        if (incoming.Count == 0) return;

        // The fast path appends only a single message whose cursor is strictly beyond the last
        // loaded cursor. Otherwise the list is rebuilt.
        if (incoming.Count == 1 && incoming[0].Cursor is { } c && _messages.Count > 0 &&
            _messages[^1].Cursor is { } end && c > end)
        {
            _messages.Add(incoming[0]);
            return;
        }

        // Each id keeps the position where it first appeared, but takes the latest copy. Example:
        // [a, b] plus [b', c] gives a, b', c, which is then ordered by CommunityLogic.Order.
        var byId = new Dictionary<string, CommunityMessage>();
        var order = new List<string>();
        foreach (var m in _messages.Concat(incoming))
        {
            if (!byId.ContainsKey(m.Id)) order.Add(m.Id);
            byId[m.Id] = m;
        }
        _messages = CommunityLogic.Order(order.Select(id => byId[id])).ToList();
    }

    /// <summary>
    /// The change is called separately for the window and for Pinned, so each list gets its own
    /// result. An id found in neither list is a no-op.
    /// </summary>
    private void Edit(string id, Func<CommunityMessage, CommunityMessage> change)
    {
        var i = _messages.FindIndex(m => m.Id == id);
        if (i >= 0) _messages[i] = change(_messages[i]);
        var p = Pinned.FindIndex(m => m.Id == id);
        if (p >= 0) Pinned[p] = change(Pinned[p]);
    }

    /// <summary>Cap the window — older pages reload on scroll.</summary>
    private void Trim()
    {
        // Drops the oldest messages from the front. Example: 1005 loaded removes the first 5, and
        // HasOlder is set so they can be paged back in.
        if (_messages.Count <= Keep) return;
        _messages.RemoveRange(0, _messages.Count - Keep);
        HasOlder = true;
    }

    /// <summary>Keep at most this many loaded messages.</summary>
    public const int Keep = 1000;
}
