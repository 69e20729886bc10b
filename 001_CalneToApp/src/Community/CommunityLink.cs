/*
 * Bridges the community store to the network and to disk. Live builds a CommunityStore whose KIP
 * requests go through SendAsync and whose files go through Files, then runs Follow now and on
 * every account change to pick the reader and start or stop the socket loop. RunAsync runs on a
 * pool thread and shares _socket with Send, handing open, close and decoded events to the UI
 * thread through OnUi. Enter and Leave switch the subscribed topics and start or stop the backup
 * poll. _run and _poll are the cancellation handles for those two background loops.
 */
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using Microsoft.UI.Dispatching;
using CalneTo.App.Services;
using CalneTo.Core.Community;
using CalneTo.Core.Kip;

namespace CalneTo.App.Community;

/// <summary>
/// The two transports the community room speaks over: KIP's HTTP requests and the room's WebSocket.
/// Window-shaped — it pairs the Store with the account — so the Store stays transport-free. Socket
/// events arrive on the socket's thread and marshal to the UI thread before the Store sees them.
/// A credentials close asks the account for the community restriction once before the next attempt;
/// other closes follow Core's CommunityCloses.Retries/Delay plan. While the socket is down and the
/// store reads live, a five-second poll catches the store up.
/// </summary>
public sealed class CommunityLink
{
    public CommunityStore Store { get; }

    private readonly Account _account;
    private readonly DispatcherQueue _ui;
    private ClientWebSocket? _socket;
    /// <summary>
    /// Non-null while a socket loop has been started for a member reader; Follow compares it with
    /// Reader.Member to decide whether anything changed.
    /// </summary>
    private CancellationTokenSource? _run;
    private CancellationTokenSource? _poll;

    private CommunityLink(CommunityStore store, Account account, DispatcherQueue ui)
    {
        Store = store;
        _account = account;
        _ui = ui;
    }

    /// Whether writes are held back; currently never.
    private static bool WritesHeld => false;

    /// The window's CommunityStore over the account's sign-in: KIP's requests carry the store's
    /// writes and reads, and the store's outbound frames go over the socket.
    public static CommunityLink Live(Account account, DispatcherQueue ui)
    {
        // The transport lambda captures the account, so every store request goes through SendAsync
        // with whatever sign-in the account holds at call time.
        var store = new CommunityStore(new KipTransport(request => SendAsync(account, request)), Files());
        var link = new CommunityLink(store, account, ui);
        // Say is set after the link exists because the lambda needs the link's Send; frames are
        // dropped silently when the socket is not open.
        store.Say = frame => { if (!WritesHeld) link.Send(frame); };
        // Follow runs once here for the initial reader, then again on every account change.
        link.Follow();
        account.Changed += link.Follow;
        return link;
    }

    /// A link over a given store that opens no socket.
    public static CommunityLink Pretend(CommunityStore store, Account account, DispatcherQueue ui) => new(store, account, ui);

    /// One of the room page's own requests (post, edit, delete, react, report) over KIP's wire.
    public Task<KipAnswer?> AskAsync(KipRequest request) => SendAsync(_account, request);

    /// KIP's wire. A held write does not go out; GETs still pass. Signed in, the request goes through
    /// the account's call; otherwise only a GET goes out, as a raw read.
    private static async Task<KipAnswer?> SendAsync(Account account, KipRequest request)
    {
        if (request.Method != "GET" && WritesHeld) return null;
        if (account.SignedIn)
        {
            var answer = await account.CallAsync(
                (api, t) => api.SendTextAsync(new HttpMethod(request.Method), request.Path, request.Body, t));
            // A null answer from the account maps to a null KipAnswer, which the store receives as
            // no response.
            return answer == null ? null : new KipAnswer((int)answer.Status, answer.Json);
        }
        // Signed out, writes have no credentials to go out with, so only reads are attempted.
        if (request.Method != "GET") return null;
        var raw = await account.GetRawAsync(request.Path);
        if (raw == null) return null;
        System.Text.Json.Nodes.JsonNode? parsed = null;
        // An empty body or text that fails to parse as JSON yields a null body, but the status is
        // still passed on: a 404 with no body becomes KipAnswer(404, null).
        try { parsed = raw.Body.Length == 0 ? null : System.Text.Json.Nodes.JsonNode.Parse(raw.Body); }
        catch (System.Text.Json.JsonException) { }
        return new KipAnswer((int)raw.Status, parsed);
    }

    /// The DATA_FOLDER/community files the store saves to and reloads from: written off the calling
    /// thread, atomically, each write landing after the one before it.
    private static CommunityFiles Files()
    {
        var folder = Path.Combine(AppInfo.DataFolder, "community");
        // last is the tail of a chain of writes; each new write is continued from it, so writes
        // run one at a time in the order they were requested.
        var last = Task.CompletedTask;
        var gate = new object();
        return new CommunityFiles(
            name =>
            {
                Task pending;
                lock (gate) pending = last;  // a load waits out a pending write — never the old text
                // Blocks the caller until every write queued so far has finished; a write queued
                // after this point is not waited for.
                pending.Wait();
                // A missing file or folder raises an IOException subtype, so a first run reads
                // null rather than throwing.
                try { return File.ReadAllText(Path.Combine(folder, name)); }
                catch (IOException) { return null; }
                catch (UnauthorizedAccessException) { return null; }
            },
            (name, text) =>
            {
                // ContinueWith runs the next write whether the previous one succeeded or faulted,
                // so one failed write does not stop later ones.
                lock (gate) last = last.ContinueWith(_ => WriteFile(folder, name, text), TaskScheduler.Default);
            });
    }

    private static void WriteFile(string folder, string name, string text)
    {
        try
        {
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, name);
            var temp = path + ".tmp";
            // Writing to a temp file and then moving it over the target means a reader sees either
            // the whole old text or the whole new text.
            File.WriteAllText(temp, text);
            File.Move(temp, path, overwrite: true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// The reader follows the account's credentials: a signed-in, non-guest user with an id is a
    /// member and gets the socket; everyone else reads as Reader.Guest.
    private void Follow()
    {
        var raw = _account.SignedIn ? _account.User : null;
        var reader = raw is { IsGuest: false, Id.Length: > 0 }
            ? new CommunityStore.Reader(raw.Id, raw.Name ?? "")
            : CommunityStore.Reader.Guest;
        // Nothing to do when the reader is the same and the loop's state already matches: a guest
        // with no loop running, or the same member with one running.
        if (reader == Store.Who && (_run != null) == reader.Member)
        {
            return;
        }
        Store.Read(reader);
        // The old loop is always stopped before a new reader's loop starts, so two sockets never
        // run for different readers.
        Stop();
        if (reader.Member)
        {
            Start();
        }
        if (Store.InRoom)
        {
            Store.LoadAsync();
        }
    }

    public void Enter()
    {
        Store.Enter();
        Send(CommunitySay.Subscribe(CommunitySay.RoomTopics));
        // Cancelling any previous poll keeps a single poll running even if Enter is called twice.
        _poll?.Cancel();
        var stop = _poll = new CancellationTokenSource();
        // Not awaited: the poll runs on after Enter returns until Leave or the next Enter cancels
        // it.
        PollAsync(stop.Token);
    }

    public void Leave()
    {
        Store.Leave();
        Send(CommunitySay.Subscribe(CommunitySay.AwayTopics));
        _poll?.Cancel();
        _poll = null;
    }

    /// The poll backs the room up: while the store reads live and the socket has been down for at
    /// least five seconds, one CatchUpAsync rereads, then the poll backs off.
    private async Task PollAsync(CancellationToken stop)
    {
        try
        {
            while (!stop.IsCancellationRequested)
            {
                await Task.Delay(5000, stop);
                // Each pass waits five seconds, then skips unless the store reads live and the
                // socket is reported down with a recorded time at least five seconds old.
                if (!Store.ReadsLive || Store.SocketUp || Store.SocketDownSince is not { } down || DateTimeOffset.UtcNow - down < TimeSpan.FromSeconds(5))
                {
                    continue;
                }
                await Store.CatchUpAsync();
                // After a catch-up the next check comes no sooner than fifteen seconds later: ten
                // here plus the five at the top of the loop.
                await Task.Delay(10000, stop);  // and back off after the read lands
            }
        }
        catch (OperationCanceledException) { }
    }

    private void Start()
    {
        var stop = _run = new CancellationTokenSource();
        // Runs the loop off the UI thread; the token is captured here so a later Stop cancels this
        // loop even after _run is replaced.
        _ = Task.Run(() => RunAsync(stop.Token));
    }

    private void Stop()
    {
        _run?.Cancel();
        _run = null;
        // Abort unblocks a pending ConnectAsync or ReceiveAsync at once instead of waiting for the
        // token to be noticed.
        try { _socket?.Abort(); } catch (Exception) { }
        _socket = null;
        // The store is told of the close only if it currently believes the socket is up, so it
        // does not see a second close.
        if (Store.SocketUp)
        {
            Store.SocketClosed();
        }
    }

    private void OnUi(Action action) => _ui.TryEnqueue(() => action());

    private void Send(string frame)
    {
        // Reads the field once so a concurrent reset by the loop cannot swap the socket between
        // the check and the send.
        var socket = _socket;
        if (socket is not { State: WebSocketState.Open })
        {
            return;
        }
        _ = socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(frame)), WebSocketMessageType.Text, true, CancellationToken.None)
            .ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
    }

    /// One socket at a time: the loop reconnects until the token cancels, and a credentials close
    /// asks the account once before the next attempt.
    private async Task RunAsync(CancellationToken stop)
    {
        var attempt = 0;
        var refreshed = false;
        var jitter = new Random();
        while (!stop.IsCancellationRequested)
        {
            // The token is reread on every attempt, so a credentials refresh below takes effect on
            // the next connection; no token ends the loop.
            string? token = _account.SocketToken;
            if (token == null)
            {
                break;
            }
            var socket = new ClientWebSocket();
            socket.Options.SetRequestHeader("Authorization", "Bearer " + token);
            socket.Options.SetRequestHeader("User-Agent", "CalneTo-Windows/" + AppInfo.Version);
            socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
            socket.Options.KeepAliveTimeout = TimeSpan.FromSeconds(10);
            var close = CommunityClose.Dropped;
            try
            {
                await socket.ConnectAsync(CommunityApi.SocketUrl, stop);
                // _socket is published only after the connect succeeds, so Send never writes to a
                // socket that is still connecting.
                _socket = socket;
                attempt = 0;
                // A successful connect resets both the backoff count and the one-refresh
                // allowance.
                refreshed = false;
                OnUi(() =>
                {
                    Store.SocketOpened();
                    // The subscription matches where the store is now, and a room reader also
                    // catches up on whatever was missed while the socket was down.
                    Send(CommunitySay.Subscribe(Store.InRoom ? CommunitySay.RoomTopics : CommunitySay.AwayTopics));
                    if (Store.InRoom)
                    {
                        Store.CatchUpAsync();
                    }
                });
                var buffer = new byte[64 * 1024];
                var message = new MemoryStream();
                while (!stop.IsCancellationRequested && socket.State == WebSocketState.Open)
                {
                    var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), stop);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        break;
                    }
                    message.Write(buffer, 0, result.Count);
                    // A message over 1 MiB (1,048,576 bytes) ends the read; with no close status
                    // set, the close is then classed as Dropped.
                    if (message.Length > 1 << 20)
                    {
                        break;
                    }
                    if (!result.EndOfMessage)
                    {
                        continue;
                    }
                    // GetBuffer avoids a copy; only the first Length bytes are valid, and
                    // SetLength(0) reuses the stream for the next message.
                    var data = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                    message.SetLength(0);
                    // Frames that do not decode to an event are dropped.
                    if (CommunityEvent.Decode(data) is { } decoded)
                    {
                        OnUi(() => Store.Receive(decoded));
                    }
                }
                close = socket.CloseStatus is { } code ? CommunityCloses.Of((int)code) : CommunityClose.Dropped;
            }
            catch (WebSocketException e) when (e.Message.Contains("401") || e.Message.Contains("403"))
            {
                close = CommunityClose.TokenExpired;
            }
            catch (OperationCanceledException) { break; }
            catch (Exception) { close = CommunityClose.Dropped; }
            finally
            {
                // Clears the shared field only if it still points to this socket, since Stop may
                // already have cleared it.
                if (_socket == socket)
                {
                    _socket = null;
                }
                socket.Dispose();
            }
            // A cancelled run is stopping for Stop, which has already told the store, so it
            // neither reports a close nor retries.
            if (stop.IsCancellationRequested)
            {
                break;
            }
            OnUi(Store.SocketClosed);
            // A credentials close asks the account for the community restriction once and
            // reconnects at once; a second one in a row ends the loop. Other closes follow Core's plan.
            if (close is CommunityClose.TokenExpired)
            {
                if (refreshed)
                {
                    break;
                }
                refreshed = true;
                // The answer is not used; the call is made for its effect on the account, and the
                // refreshed token is read at the top of the next pass.
                await _account.CallAsync((api, t) => api.GetAsync("community/restriction", t));
                continue;
            }
            if (!CommunityCloses.Retries(close))
            {
                break;
            }
            try
            {
                // attempt counts consecutive failed connections and feeds Core's delay; it is
                // bumped only after a delay runs to completion.
                await Task.Delay(CommunityCloses.Delay(close, attempt, jitter.NextDouble()), stop);
                attempt++;
            }
            catch (OperationCanceledException) { break; }
        }
        // A loop that ends by itself clears _run so the next account change can start a new one.
        OnUi(() =>
        {
            if (_run != null && _run.Token == stop)
            {
                _run = null;
            }
        });
    }
}
