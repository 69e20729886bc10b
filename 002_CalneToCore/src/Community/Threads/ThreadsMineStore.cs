/*
 * Keeps the paged list of everything the member wrote, with its load phase, a standing failure or
 * trouble note, and the set of rows being deleted. LoadAsync and LoadIfNeededAsync go through
 * ReadFirstPageAsync, which replaces the list, while LoadMoreAsync appends the next page by
 * cursor. Both share _generation, so a first-page read started later makes any read still in
 * flight discard its result. DeleteAsync sends one delete per row and drops the row only when the
 * server confirms it or reports it gone or not the member's.
 */
using CalneTo.Core.Community.Threads;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CalneTo.Core.Kip;

namespace CalneTo.Core.Community.Threads;

/// <summary>
/// "Your stuff"
/// — the list of every thread and reply the member wrote. A table rather than a feed, so
/// there is no "latest" to chase; a member hunting one of their own replies can page through
/// until they find it. Deleting is a state the view must show, so the deleting set lives here.
/// </summary>
public sealed class ThreadsMineStore : ThreadsStoreBase
{
    readonly KipTransport _send;
    /// <summary>
    /// Bumped by each first-page read; every read compares the value it started with against the
    /// current one to learn whether a newer first-page read has begun since.
    /// </summary>
    int _generation;

    public ThreadsMineStore(KipTransport send)
    {
        _send = send;
        Items = Array.Empty<ThreadMineItem>();
        Deleting = new HashSet<string>();
    }

    public ThreadsPhase Phase { get; private set; }
    public ThreadsRefusal? Failure { get; private set; }
    public IReadOnlyList<ThreadMineItem> Items { get; private set; }
    public string? NextCursor { get; private set; }
    public bool HasMore => NextCursor is not null;
    public bool LoadingMore { get; private set; }
    public ThreadsRefusal? Trouble { get; private set; }
    public HashSet<string> Deleting { get; }

    /// <summary>
    /// Filters Items afresh on every access, copying the matches into a new array.
    /// </summary>
    public IReadOnlyList<ThreadMineItem> Threads =>
        Items.Where(i => i.Kind == ThreadMineKind.Thread).ToArray();

    public IReadOnlyList<ThreadMineItem> Replies =>
        Items.Where(i => i.Kind == ThreadMineKind.Reply).ToArray();

    /// <summary>The tab is opening; the first page of the member's writing.</summary>
    public async Task LoadAsync()
    {
        // The Loading phase is set only when nothing is listed yet; a reload with rows on screen
        // keeps them visible until the new page arrives.
        if (Items.Count == 0)
        {
            Phase = ThreadsPhase.Loading;
            Say();
        }
        await ReadFirstPageAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Starts true so the first LoadIfNeededAsync reads; Stale sets it back.
    /// </summary>
    bool _needsRead = true;

    /// <summary>First look at this tab — read the member's writing. While its data is still fresh
    /// the next look costs nothing; a delete on the Threads tab that removed its last thread marks
    /// this one stale (<see cref="Stale"/>), so coming back shows the truth without a reload button.</summary>
    public async Task LoadIfNeededAsync()
    {
        if (!_needsRead) return;
        // Cleared before the await, so a second call made while the read is in flight returns at
        // once instead of starting another.
        _needsRead = false;
        await LoadAsync().ConfigureAwait(true);
    }

    /// <summary>The member's writing changed behind this list's back; the next look re-reads it.</summary>
    public void Stale() => _needsRead = true;

    /// <summary>Older items, once the list's end comes into view. No-ops with a request already out,
    /// a refusal standing, a read in flight, or nothing older than what is shown.</summary>
    public async Task LoadMoreAsync()
    {
        // Only a Ready list with a cursor pages on; Loading, Empty, Failed and Off all return
        // here.
        if (Phase != ThreadsPhase.Ready || LoadingMore || NextCursor is not { } cursor) return;

        LoadingMore = true;
        Say();
        int asked = _generation;
        var result = await ThreadsCall.RunAsync(_send, ThreadsApi.Mine(cursor), ThreadMineList.Read).ConfigureAwait(true);
        if (asked != _generation) return; // a refresh overtook this read; its data is the truth

        // Cleared only after the generation check; an overtaking first-page read has already reset
        // this flag itself.
        LoadingMore = false;
        if (result.Ok)
        {
            // Keys already listed are skipped, so a row that shifted onto the next page between
            // reads is not shown twice; holding a,b and receiving b,c appends only c.
            var have = Items.Select(i => i.Key).ToHashSet();
            Items = Items.Concat(result.Value.Items.Where(i => !have.Contains(i.Key))).ToList();
            NextCursor = result.Value.NextCursor;
            Trouble = null;
        }
        else if (result.Refusal.Kind == ThreadsRefusalKind.BadCursor)
        {
            // A rejected cursor can't be continued, so the list is read from the top again and
            // that read sets all state.
            await ReadFirstPageAsync().ConfigureAwait(true);
            return;
        }
        else if (result.Refusal.Kind == ThreadsRefusalKind.Off)
        {
            Phase = ThreadsPhase.Off;
        }
        else
        {
            // The list, cursor and Ready phase stay as they were, so the next LoadMoreAsync
            // retries the same cursor.
            Trouble = result.Refusal;
        }
        Say();
    }

    /// <summary>A fresh read of the first page, settling into Ready or Empty on a good reply, Off
    /// once community is paused, or Failed when nothing was ever shown.</summary>
    async Task ReadFirstPageAsync()
    {
        int asked = ++_generation;
        // Reset here because an overtaken LoadMoreAsync returns without clearing its own flag.
        LoadingMore = false;
        var result = await ThreadsCall.RunAsync(_send, ThreadsApi.Mine(null), ThreadMineList.Read).ConfigureAwait(true);
        if (asked != _generation) return;

        if (result.Ok)
        {
            var seen = new HashSet<string>();
            // seen.Add is false for a repeated key, so only the first occurrence of each key
            // survives, in server order.
            Items = result.Value.Items.Where(i => seen.Add(i.Key)).ToList();
            NextCursor = result.Value.NextCursor;
            Trouble = null;
            Failure = null;
            Phase = Items.Count == 0 ? ThreadsPhase.Empty : ThreadsPhase.Ready;
        }
        else if (result.Refusal.Kind == ThreadsRefusalKind.Off)
        {
            Items = Array.Empty<ThreadMineItem>();
            Phase = ThreadsPhase.Off;
        }
        else if (Items.Count == 0)
        {
            // Reached only when nothing was listed, so the failure replaces the whole view; with
            // rows on screen the next branch keeps them and sets Trouble instead.
            Phase = ThreadsPhase.Failed;
            Failure = result.Refusal;
        }
        else
        {
            Trouble = result.Refusal;
        }
        Say();
    }

    /// <summary>
    /// Remove the member's own thread or reply. One at a time per row
    /// (<see cref="ThreadsOutcome.AlreadyBusy"/> the second time, with the request untouched), and
    /// the row stays until the server confirms — a refusal leaves it there to be read.
    /// </summary>
    public async Task<ThreadsOutcome> DeleteAsync(ThreadMineItem item)
    {
        // Add is false when the key is already present, so a second delete of the same row returns
        // before anything is sent.
        if (!Deleting.Add(item.Key)) return ThreadsOutcome.AlreadyBusy;
        Say();
        try
        {
            var request = item.Kind == ThreadMineKind.Thread
                ? ThreadsApi.DeleteThread(item.Id)
                : ThreadsApi.DeleteReply(item.Id);
            // A delete reply may carry no body, so a null JSON becomes an empty object for the
            // call to return.
            var result = await ThreadsCall.RunAsync(_send, request, json => json ?? new System.Text.Json.Nodes.JsonObject()).ConfigureAwait(true);
            // NotFound and NotAuthor mean this member can't delete the row again, so it is removed
            // as on success.
            if (result.Ok || result.Refusal.Kind is ThreadsRefusalKind.NotFound or ThreadsRefusalKind.NotAuthor)
            {
                Remove(item);
                return ThreadsOutcome.Done;
            }
            if (result.Refusal.Kind == ThreadsRefusalKind.Off) Phase = ThreadsPhase.Off;
            return new ThreadsOutcome(result.Refusal, false);
        }
        finally
        {
            // Runs on success, refusal or exception alike, so the row can be deleted again later.
            Deleting.Remove(item.Key);
            Say();
        }
    }

    /// <summary>Take one visible item out of the list (used after a confirmed delete).</summary>
    public void Remove(ThreadMineItem item)
    {
        Items = Items.Where(i => i.Key != item.Key).ToList();
        // Becomes Empty only when the last row goes from a Ready list with no older page; with a
        // cursor left the list stays Ready and LoadMoreAsync can still fetch more.
        if (Items.Count == 0 && Phase == ThreadsPhase.Ready && NextCursor is null)
            Phase = ThreadsPhase.Empty;
        Say();
    }

    /// <summary>
    /// Take a thread and every reply shown under it out of the list (used after a confirmed thread
    /// delete) — one locked thread is one row to remove, not N refusals.
    /// </summary>
    public void RemoveThread(string threadId)
    {
        // Drops every row whose ThreadId matches, plus the thread row itself, matched by Kind and
        // Id.
        Items = Items.Where(i => i.ThreadId != threadId && (i.Kind != ThreadMineKind.Thread || i.Id != threadId)).ToList();
        if (Items.Count == 0 && Phase == ThreadsPhase.Ready && NextCursor is null)
            Phase = ThreadsPhase.Empty;
        Say();
    }
}
