/*
 * Holds the open community room for one reader and keeps it current. LoadAsync reads the newest
 * page whole; CatchUpAsync folds in what changed since the room's cursors, paging while the server
 * says there is more; Receive applies one live socket frame and catches up when the frame shows a
 * gap. The room is kept in room.json through CommunityKeep after every read, and restored only for
 * the same reader. Blocked people are kept in hidden.json. The window's link feeds the socket's
 * state in through SocketOpened and SocketClosed, and hands the store its socket writer as Say.
 */
using System.Text.Json.Nodes;
using CalneTo.Core.Kip;

namespace CalneTo.Core.Community;

/// <summary>
/// The community room as one reader sees it, over KIP's requests and the community files. The
/// store holds no socket: the link hands it decoded frames and the socket's comings and goings.
/// </summary>
public sealed class CommunityStore
{
    /// <summary>Who reads the room: a member with an id and name, or the guest.</summary>
    public sealed record Reader(string Id, string Name)
    {
        /// <summary>The signed-out reader; reads the room but writes nothing.</summary>
        public static readonly Reader Guest = new("", "");

        /// <summary>A reader with an id is a member and gets the socket.</summary>
        public bool Member => Id.Length > 0;
    }

    /// <summary>The file the blocked people are kept in.</summary>
    public const string HiddenFile = "hidden.json";

    private readonly KipTransport _send;
    private readonly CommunityFiles _files;
    private bool _loaded;
    private bool _syncing;

    /// <summary>A store for the guest, showing the guest's kept room if there is one.</summary>
    public CommunityStore(KipTransport send, CommunityFiles files)
    {
        _send = send;
        _files = files;
        Room = Restore(Who);
        Hidden = ReadHidden(files.Read(HiddenFile));
    }

    /// <summary>Where the frames the store writes over the socket go; set by the window's link.</summary>
    public Action<string>? Say { get; set; }

    /// <summary>Raised after the room, the reader or the blocked list changed.</summary>
    public event Action? Changed;

    /// <summary>The reader the room is read as.</summary>
    public Reader Who { get; private set; } = Reader.Guest;

    /// <summary>The room as last read.</summary>
    public CommunityRoom Room { get; private set; }

    /// <summary>People and messages this device hides.</summary>
    public CommunityHidden Hidden { get; }

    /// <summary>Whether the room page is open.</summary>
    public bool InRoom { get; private set; }

    /// <summary>The room page is open and its room has been read once, so it can be caught up.</summary>
    public bool ReadsLive => InRoom && _loaded;

    /// <summary>Whether the link's socket is open.</summary>
    public bool SocketUp { get; private set; }

    /// <summary>When the socket last closed, or null while it is up or was never open.</summary>
    public DateTimeOffset? SocketDownSince { get; private set; }

    /// <summary>
    /// Read as another reader: their kept room comes back if there is one, otherwise an empty
    /// room. The same reader again changes nothing.
    /// </summary>
    public void Read(Reader reader)
    {
        if (reader == Who) return;
        Who = reader;
        Room = Restore(reader);
        _loaded = false;
        Changed?.Invoke();
    }

    /// <summary>The room page opened.</summary>
    public void Enter()
    {
        InRoom = true;
        Changed?.Invoke();
    }

    /// <summary>The room page closed; the room is kept as it stands.</summary>
    public void Leave()
    {
        InRoom = false;
        Keep();
        Changed?.Invoke();
    }

    /// <summary>The socket opened.</summary>
    public void SocketOpened()
    {
        SocketUp = true;
        SocketDownSince = null;
        Changed?.Invoke();
    }

    /// <summary>The socket closed; the time is kept so the link's poll knows how long it has been down.</summary>
    public void SocketClosed()
    {
        SocketUp = false;
        SocketDownSince = DateTimeOffset.UtcNow;
        Changed?.Invoke();
    }

    /// <summary>Read the newest page whole and take it as the room. A failed read leaves the room as it was.</summary>
    public async Task LoadAsync()
    {
        var reader = Who;
        var answer = await Ask(CommunityApi.Messages());
        // A reader switch while the read was out makes its answer someone else's.
        if (answer is not { Ok: true } || reader != Who) return;
        Room.Take(CommunityFeed.From(CommunityApi.Data(answer.Json)));
        _loaded = true;
        Keep();
        Changed?.Invoke();
    }

    /// <summary>
    /// Fold in what changed since the room's cursors, paging while the server has more and the
    /// cursor moves. A room never read is read whole instead. One catch-up runs at a time.
    /// </summary>
    public async Task CatchUpAsync()
    {
        if (Room.LastSeq == 0)
        {
            await LoadAsync();
            return;
        }
        if (_syncing) return;
        _syncing = true;
        try
        {
            var reader = Who;
            bool more = true;
            while (more)
            {
                long from = Room.LastSeq;
                var answer = await Ask(CommunityApi.Sync(from, Room.EventSeq ?? 0));
                if (answer is not { Ok: true } || reader != Who) return;
                more = Room.Take(CommunitySync.From(CommunityApi.Data(answer.Json)), Me) && Room.LastSeq > from;
                _loaded = true;
            }
            Keep();
            Changed?.Invoke();
        }
        finally
        {
            _syncing = false;
        }
    }

    /// <summary>
    /// Apply one live frame. A frame that shows a gap, or a new head past the room while the page
    /// is open, starts a catch-up.
    /// </summary>
    public void Receive(CommunityEvent frame)
    {
        bool behind = frame is CommunityEvent.Head head
            ? InRoom && head.Seq > Room.LastSeq
            : Room.Take(frame, Me) == CommunityRoom.Follow.CatchUp;
        Changed?.Invoke();
        if (behind) _ = CatchUpAsync();
    }

    /// <summary>Show a blocked person's messages again, and keep the shorter list.</summary>
    public void Unblock(string id)
    {
        if (!Hidden.People.Remove(id)) return;
        _files.Write(HiddenFile, HiddenJson(Hidden));
        Changed?.Invoke();
    }

    /// <summary>Hide a person's messages on this device, and keep the longer list.</summary>
    public void Block(string id, string name)
    {
        Hidden.People[id] = name;
        _files.Write(HiddenFile, HiddenJson(Hidden));
        Changed?.Invoke();
    }

    /// <summary>The reader's id for their own reactions, or null for the guest.</summary>
    private string? Me => Who.Member ? Who.Id : null;

    /// <summary>One request; no answer and a failed transport both read as null.</summary>
    private async Task<KipAnswer?> Ask(KipRequest request)
    {
        try { return await _send(request); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return null; }
    }

    /// <summary>Keep the room for a warm start.</summary>
    private void Keep() => _files.Write(CommunityKeep.File, CommunityKeep.Write(Room, Who));

    /// <summary>The kept room when it was kept for this reader, otherwise an empty one.</summary>
    private CommunityRoom Restore(Reader reader) =>
        CommunityKeep.Read(_files.Read(CommunityKeep.File)) is { } kept && kept.Reader == reader
            ? kept.Room
            : new CommunityRoom();

    /// <summary>The blocked list from its file: people by id with their names, and hidden message ids.</summary>
    private static CommunityHidden ReadHidden(JsonNode? node)
    {
        var hidden = new CommunityHidden();
        if (node?["people"] is JsonObject people)
            foreach (var (id, name) in people)
                hidden.People[id] = Wire.Str(name) ?? "";
        if (node?["messages"] is JsonArray messages)
            foreach (var id in messages.Select(m => Wire.Str(m)).OfType<string>())
                hidden.Messages.Add(id);
        return hidden;
    }

    /// <summary>The blocked list as its file holds it.</summary>
    private static JsonObject HiddenJson(CommunityHidden hidden) => new()
    {
        ["people"] = new JsonObject(hidden.People.Select(p => KeyValuePair.Create(p.Key, (JsonNode?)p.Value))),
        ["messages"] = new JsonArray(hidden.Messages.Select(m => (JsonNode?)m).ToArray()),
    };
}
