/*
 * Runs the native messaging host. Main identifies the caller, fetches a first view from the
 * service and starts a long-lived watch, then reads framed messages from stdin until the browser
 * closes its end or the session asks to exit. The read loop and the watch task both update the
 * shared policy and view and both write to stdout, so every such update and send happens under
 * Gate. On the way out a closing beat goes to the service before the watch is cancelled and
 * awaited.
 */
using System.Text;
using System.Text.Json;
using CalneTo.Core.Extension;
using CalneTo.Core.Ipc;
using CalneTo.Core.Policy;

namespace CalneTo.Host;

/// <summary>
/// The native messaging host a browser extension opens. It reads length-prefixed messages from the browser,
/// lets the session decide the replies, forwards requests, usage and beats to the service's pipe, and passes the
/// service's view of policy and status back to the extension.
/// </summary>
internal static class Program
{
    /// <summary>Guards the session and the views shared by the read loop and the watch.</summary>
    private static readonly Lock Gate = new();
    private static Stream _stdout = null!;
    private static HostSession? _session;
    private static PolicyDocument? _policy;
    private static ExtensionView? _view;

    private static async Task<int> Main(string[] args)
    {
        // The browser found from the process tree is passed in alongside the command-line
        // arguments, and a null program name still produces a caller.
        var caller = HostCaller.Identify(args, LockedBrowsers.FromProgram(Parents.BrowserProgram()));
        if (caller.ExtensionId is not null && !caller.IsCalneTo) return 0; // another extension's caller is not served
        _session = new HostSession(caller);
        // Opened before the first refresh, because Take already sends policy, door and today
        // messages to the extension.
        _stdout = Console.OpenStandardOutput();
        using var stdin = Console.OpenStandardInput();
        using var stop = new CancellationTokenSource();

        // First the extension's view of the world, and only then the stream: a message that arrived before the
        // service's answer would otherwise be decided against a host that knows no policy at all.
        await RefreshAsync(null, false, stop.Token);
        // Not awaited here: the watch runs beside the read loop and is only cancelled and awaited
        // after the loop ends.
        var watch = WatchAsync(stop.Token);

        // Bytes accumulate across reads, so a frame split over several reads is completed by later
        // chunks before it is decoded.
        var buffer = new List<byte>();
        var chunk = new byte[8192];
        var open = true;
        try
        {
            while (open)
            {
                var read = await stdin.ReadAsync(chunk, stop.Token);
                if (read == 0) break; // Chrome closed its end: the browser exited
                buffer.AddRange(chunk.AsSpan(0, read));

                List<byte[]> frames;
                try { frames = NativeFraming.Unframe(buffer); }
                catch (InvalidDataException) { break; } // one bad frame desynchronizes what follows

                foreach (var message in frames)
                    if (!await HandleAsync(message, stop.Token)) { open = false; break; }
            }
        }
        catch (IOException) { } // the stream broke mid-message; the browser is gone regardless

        Beat? closing;
        // The session decides under the gate whether a closing beat is due; null means nothing is
        // sent.
        lock (Gate) closing = _session.Closed(DateTimeOffset.UtcNow);
        // Sent with closed set and no token, so the shutdown cancellation below cannot cut it
        // short.
        if (closing is not null) await RefreshAsync(closing, true, CancellationToken.None);
        await stop.CancelAsync();
        // The watch may also be waiting in its five-second delay, which throws the same
        // cancellation when stop fires.
        try { await watch; } catch (OperationCanceledException) { }
        return 0;
    }

    /// <summary>Reply, ask the service, and reply again, strictly in that order.</summary>
    private static async Task<bool> HandleAsync(byte[] message, CancellationToken cancellation)
    {
        HostSession.Step step;
        // Replies are sent inside the gate, so they cannot interleave with frames a concurrent
        // Take writes.
        lock (Gate)
        {
            step = _session!.Handle(message, DateTimeOffset.UtcNow, _policy, _view?.Group, _view?.Door, _view?.Today, TimeZoneInfo.Local);
            Send(step.Replies);
        }

        if (step.Request is { } request)
        {
            var (answer, _, _) = await ServiceClient.AskAsync("browser-request", Encode(request), TimeSpan.FromSeconds(10), cancellation);
            // The follow-up replies depend on the service accepting the request; a failed or
            // refused answer means they are never sent.
            if (answer is { Ok: true } && step.AfterKept.Count > 0)
                lock (Gate) Send(step.AfterKept);
        }

        // A step with usage gets its refresh from that answer, so its record, if any, does not
        // also trigger a beat.
        if (step.Usage is { } usage)
            // The service's answer to a usage report carries its refreshed view.
            Take((await ServiceClient.AskAsync("browser-usage", Encode(usage), TimeSpan.FromSeconds(10), cancellation)).Item1);
        else if (step.Record is { } record)
            await RefreshAsync(record, false, cancellation);
        // A step that asks to exit makes Main stop reading and go on to the closing beat.
        return !step.Exit;
    }

    /// <summary>
    /// One beat to the service, carrying what the extension recorded and the policy version this host holds. A
    /// failure is not fatal: the extension keeps what memory holds, and the watch keeps asking side by side.
    /// </summary>
    private static async Task RefreshAsync(Beat? record, bool closed, CancellationToken cancellation)
    {
        long known;
        // -1 stands for no policy held yet.
        lock (Gate) known = _policy?.Version ?? -1;
        var question = new BeatAsk(record, known, closed);
        Take((await ServiceClient.AskAsync("browser-beat", JsonSerializer.Serialize(question, ExtensionJson.Default.BeatAsk), TimeSpan.FromSeconds(10), cancellation)).Item1);
    }

    /// <summary>
    /// Asks the service, naming this browser and the view already held, to answer when something changes while the
    /// browser is open. Answers are waited for up to <see cref="ExtensionOps.WatchFor"/>; a failure waits and asks again.
    /// </summary>
    private static async Task WatchAsync(CancellationToken cancellation)
    {
        while (!cancellation.IsCancellationRequested)
        {
            string known, browser;
            lock (Gate)
            {
                known = _view?.Key ?? "";
                // The browser name falls back in order: the one the session's last beat reported,
                // then the wire name of the browser locked from the process tree, then "other".
                browser = _session!.Beat?.Browser ?? (_session.Caller.Browser is { } locked ? LockedBrowsers.Wire(locked) : null) ?? "other";
            }
            // The timeout is the service's longest watch plus ten seconds, so a watch held the
            // full WatchFor is not cut off by the client first.
            var (answer, _, _) = await ServiceClient.AskAsync("browser-watch", JsonSerializer.Serialize(new WatchAsk(known, browser), ExtensionJson.Default.WatchAsk), ExtensionOps.WatchFor + TimeSpan.FromSeconds(10), cancellation);
            // Waits five seconds after a failure or refusal before asking again, so an unreachable
            // service is not polled in a tight loop.
            if (answer is not { Ok: true }) { await Task.Delay(TimeSpan.FromSeconds(5), cancellation); continue; }
            Take(answer);
        }
    }

    private static void Take(ServiceAnswer? answer)
    {
        // Only an accepted answer with a body changes anything; refusals and empty bodies leave
        // the held view and policy as they were.
        if (answer is not { Ok: true, Body: { } body }) return;
        ExtensionView? view;
        try { view = JsonSerializer.Deserialize(body, ExtensionJson.Default.ExtensionView); }
        catch (JsonException) { return; } // a malformed answer changes nothing: memory holds what was decided last
        if (view is null) return;
        lock (Gate)
        {
            // A view without a policy, or with one that fails to decode, keeps the previously held
            // policy while the rest of the view is still replaced.
            if (view.Policy is not null && PolicyJson.TryDecode(Encoding.UTF8.GetBytes(view.Policy), PolicyJsonContext.Default.PolicyDocument, out var document))
            {
                // The version comes from the view rather than from the decoded document, and
                // RefreshAsync reports it back on the next beat.
                document.Version = view.PolicyVersion;
                _policy = document;
            }
            _view = view;
            var now = DateTimeOffset.UtcNow;
            // All three change notifications go out on every accepted view, and the session
            // decides what each produces to send.
            Send(_session!.PolicyChanged(_policy, now));
            Send(_session.DoorChanged(view.Door));
            Send(_session.TodayChanged(view.Today));
        }
    }

    private static string Encode(HostRequest request) => JsonSerializer.Serialize(request, ExtensionJson.Default.HostRequest);

    private static string Encode(SiteUsage usage) => JsonSerializer.Serialize(usage, ExtensionJson.Default.SiteUsage);

    /// <summary>Frames straight to the browser's stdout; callers hold the gate.</summary>
    private static void Send(List<byte[]> messages)
    {
        foreach (var message in messages)
        {
            if (message.Length > NativeFraming.MaxOutgoing) continue; // refuse to build a frame Chrome would kill us for
            try
            {
                _stdout.Write(NativeFraming.Frame(message));
                _stdout.Flush();
            }
            catch (IOException) { } // browser gone; the read loop ends on the next read
        }
    }
}
