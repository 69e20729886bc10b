/*
 * Keeps the notifications list, its paging, the unread count and per-opening "new" dots, and
 * reports every change through Changed. OpenAsync reloads the first page and then marks everything
 * read once. MoreAsync appends later pages without duplicates, and Tapped marks a single row read
 * in the background. Delete, Undo and CommitDelete share the pending Deleting item and its old
 * index: the row leaves the list at once, and the server delete happens only in CommitDelete,
 * which puts the row back if the server refuses.
 */
using CalneTo.Core.Community;
using CalneTo.Core.Kip;
using CalneTo.Core.Languages;

namespace CalneTo.Core.Community.People;

// The one Notifications reader the bell and the popup share. The bell
// is only ever a lens on this; closing the popup marks nothing read and clears
// the "new" dots of that opening.
public sealed class InboxCenter(KipTransport send)
{
    public const double UndoSeconds = 5;

    public enum Phase { Loading, Ready, Failed }

    public enum Failure { Offline, Session, Other }

    private readonly KipTransport _send = send;
    public Phase State { get; private set; }
    public Failure? Failed { get; private set; }
    public IReadOnlyList<InboxItem> Items { get; private set; } = Array.Empty<InboxItem>();
    public bool HasMore { get; private set; }
    public bool LoadingMore { get; private set; }
    public int? Unread { get; private set; }
    public event Action? Changed;
    /// <summary>
    /// Ids shown with a "new" dot; they build up across refreshes until Closed clears them.
    /// </summary>
    private readonly HashSet<string> _dotted = new();
    public IReadOnlySet<string> Dotted => _dotted;

    // A pending delete removes the row at once and writes NOTHING until the
    // 5-second window ends — Undo restores it exactly where it was.
    public InboxItem? Deleting { get; private set; }
    public string? Notice { get; set; }

    private int _generation;
    /// <summary>
    /// Index the pending row had before removal, so Undo or a failed delete can put it back in
    /// place.
    /// </summary>
    private int? _deletedAt;

    public async Task OpenAsync()
    {
        // The generation guards against an older OpenAsync finishing late. Loading is shown only
        // for an empty list, so a refresh keeps the existing rows on screen.
        var gen = ++_generation;
        if (Items.Count == 0)
        {
            State = Phase.Loading;
        }
        Changed?.Invoke();
        Failure? failure = null;
        InboxPage? page = null;
        try
        {
            var answer = await _send(InboxApi.Page(0));
            // A null answer counts as a session problem, the same as 401 or 403. Other statuses
            // map to Other, transport exceptions to Offline, and an Ok body that cannot be read to
            // Other.
            if (answer is null)
            {
                failure = Failure.Session;
            }
            else if (!answer.Ok)
            {
                failure = answer.Status is 401 or 403 ? Failure.Session : Failure.Other;
            }
            else
            {
                page = InboxPage.Read(answer.Json);
            }
            if (answer is { Ok: true } && page is null)
            {
                failure = Failure.Other;
            }
        }
        catch (HttpRequestException)
        {
            failure = Failure.Offline;
        }
        catch (TaskCanceledException)
        {
            failure = Failure.Offline;
        }
        if (gen != _generation)
        {
            return;
        }
        if (page is null)
        {
            // With nothing to show the inbox fails outright; with rows already shown it keeps them
            // and only sets a notice.
            if (Items.Count == 0)
            {
                State = Phase.Failed;
                Failed = failure;
            }
            else
            {
                Notice = NoticeWords(failure ?? Failure.Other);
            }
            Changed?.Invoke();
            return;
        }
        // A successful open replaces the list with the first page alone, so rows from pages loaded
        // earlier are dropped.
        Items = page.Items;
        HasMore = page.HasMore;
        State = Phase.Ready;
        Failed = null;
        // The rows that arrived unread are the ones the bell announced — these
        // are the dots. Then mark-all-read, fired exactly once per opening.
        var unreadIds = page.Items.Where(i => !i.IsRead).Select(i => i.Id).ToList();
        _dotted.UnionWith(unreadIds);
        Changed?.Invoke();
        // Read-all is sent if any row on the page is unread or the server's count is above zero.
        // On success every held row becomes read and Unread is 0; on failure Unread keeps the
        // server's count.
        if (unreadIds.Count > 0 || page.Unread > 0)
        {
            var read = false;
            try
            {
                var marked = await _send(InboxApi.ReadAll());
                read = marked is { Ok: true };
            }
            catch (HttpRequestException)
            {
            }
            catch (TaskCanceledException)
            {
            }
            if (read)
            {
                Unread = 0;
                Items = [.. Items.Select(i => i with { IsRead = true })];
            }
            else
            {
                Unread = page.Unread;
            }
        }
        else
        {
            Unread = 0;
        }
        Changed?.Invoke();
    }

    // The round closes at once: the dots are for THIS opening only.
    public void Closed()
    {
        _dotted.Clear();
    }

    public async Task MoreAsync()
    {
        // Skips the call while the list is not Ready, a load is already running or there is
        // nothing more to fetch.
        if (!HasMore || LoadingMore || State != Phase.Ready)
        {
            return;
        }
        LoadingMore = true;
        Changed?.Invoke();
        try
        {
            // The offset is the number of rows held, e.g. 20 rows asks from 20. Rows whose id is
            // already held are skipped, so a shift caused by new arrivals cannot duplicate them.
            // Failures are silent.
            var answer = await _send(InboxApi.Page(Items.Count));
            if (answer is { Ok: true } && InboxPage.Read(answer.Json) is { } page)
            {
                var have = Items.Select(i => i.Id).ToHashSet();
                Items = [.. Items, .. page.Items.Where(i => !have.Contains(i.Id))];
                HasMore = page.HasMore;
            }
        }
        catch (HttpRequestException)
        {
        }
        catch (TaskCanceledException)
        {
        }
        LoadingMore = false;
        Changed?.Invoke();
    }

    public InboxLanding Tapped(InboxItem item)
    {
        // Only a held, unread row is changed, and the read call runs in the background without
        // being awaited. The returned landing comes from the item passed in, even if the row is no
        // longer held.
        var row = Items.FirstOrDefault(i => i.Id == item.Id);
        if (row is { IsRead: false })
        {
            Items = [.. Items.Select(i => i.Id == item.Id ? i with { IsRead = true } : i)];
            _ = Quietly(InboxApi.Read(item.Id));
            Changed?.Invoke();
        }
        return item.Landing;
    }

    public void Delete(InboxItem item)
    {
        // Any earlier pending delete is committed first, so at most one row is ever pending.
        CommitDelete();
        // The index is taken before removal, e.g. the third row gives 2; an item not in the list
        // is ignored.
        var at = Items.ToList().FindIndex(x => x.Id == item.Id);
        if (at < 0)
        {
            return;
        }
        Items = [.. Items.Where(x => x.Id != item.Id)];
        Deleting = item;
        _deletedAt = at;
        Changed?.Invoke();
    }

    public void Undo()
    {
        if (Deleting is not { } item)
        {
            return;
        }
        var list = Items.ToList();
        // The index is capped at the current count, e.g. an old index of 5 in a 3-row list puts
        // the row at the end.
        list.Insert(Math.Min(_deletedAt ?? 0, list.Count), item);
        Items = list;
        Deleting = null;
        _deletedAt = null;
        Changed?.Invoke();
    }

    public async Task CommitDelete(InboxItem? only = null)
    {
        var item = Deleting;
        // With only given, the commit proceeds only if that item is still the pending one, so a
        // commit meant for an earlier delete cannot write a later one.
        if (item is null || only is not null && only.Id != item.Id)
        {
            return;
        }
        var at = _deletedAt;
        // Pending state is cleared before the request, so Undo does nothing once the write has
        // begun.
        Deleting = null;
        _deletedAt = null;
        Changed?.Invoke();
        bool failed;
        try
        {
            var answer = await _send(InboxApi.Delete(item.Id));
            // A null answer is not counted as failed; only a non-Ok answer or a transport error
            // brings the row back.
            failed = answer is not null && !answer.Ok;
        }
        catch (HttpRequestException)
        {
            failed = true;
        }
        catch (TaskCanceledException)
        {
            failed = true;
        }
        if (!failed)
        {
            return;
        }
        var list = Items.ToList();
        list.Insert(Math.Min(at ?? 0, list.Count), item);
        Items = list;
        Notice = Lang.T("Couldn’t delete that one, so it’s back.");
        Changed?.Invoke();
    }

    /// <summary>
    /// Sends a request whose answer is ignored, swallowing transport and cancellation errors.
    /// </summary>
    private async Task Quietly(KipRequest request)
    {
        try
        {
            await _send(request);
        }
        catch (HttpRequestException)
        {
        }
        catch (TaskCanceledException)
        {
        }
    }

    /// <summary>
    /// Any failure other than Offline or Session gets the generic retry wording.
    /// </summary>
    public static string NoticeWords(Failure failure) => failure switch
    {
        Failure.Offline => Lang.T("You’re offline. These are the ones saved on your PC."),
        Failure.Session => Lang.T("Sign in again to see new notifications."),
        _ => Lang.T("Couldn’t refresh. Try again in a moment."),
    };
}
