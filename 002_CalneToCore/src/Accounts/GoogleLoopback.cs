using System.Net;
using System.Net.Sockets;
using System.Text;

namespace CalneTo.Core.Accounts;

/// <summary>The 127.0.0.1 ear Google comes back through, however many times it comes — a fresh port
/// every attempt, so an app already listening on the last one cannot stop this sign-in. Kept apart from
/// the sign-in entry as <see cref="AppleLoopback"/> is, for the same reason: the entry only picks the
/// safe page, and overlapping them puts the Apple page on a first visit that chose Google.</summary>
public sealed class GoogleLoopback : IDisposable
{
    /// <summary>
    /// Caps the bytes read from one connection while looking for the end of the headers, at 16 ×
    /// 1024 = 16384; a longer head is cut there and only its first line is used.
    /// </summary>
    private const int MaxRequest = 16 * 1024;

    /// <summary>How long one connection may take to send its request line. Long enough that a slow loopback
    /// round-trip does not lose a legitimate return; short enough that a half-open connection — a probe, or
    /// a client that held the socket without speaking — does not hold the ear for the whole attempt.</summary>
    private static readonly TimeSpan ReadPatience = TimeSpan.FromSeconds(10);

    private readonly TcpListener _listener;

    private GoogleLoopback(TcpListener listener)
    {
        _listener = listener;
        // The listener was opened on port 0, so the real port is only known after Start, read back
        // from the bound endpoint.
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>The port the browser is sent back to — chosen by the system, so no two runs collide.</summary>
    public int Port { get; }

    public static GoogleLoopback Open()
    {
        // Binding to the loopback address keeps the listener off other network interfaces, and
        // port 0 asks the system for a free port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return new GoogleLoopback(listener);
    }

    /// <summary>Waits until the browser returns. Every other request is turned away without the answer
    /// being spent, so a stray visit or a probe cannot end the sign-in — the same stays true as Google
    /// keeps coming back through, because one page load is not one answer. Null is the
    /// window closing or the waiting being stopped, and the attempt dies with it — the answer only lives
    /// as long as the window it came in.</summary>
    public async Task<GoogleDesktop.Answer?> WaitAsync(
        GoogleDesktop.Attempt attempt, Func<GoogleDesktop.Outcome, byte[]> page,
        CancellationToken cancel)
    {
        using var windowEnds = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        windowEnds.CancelAfter(GoogleDesktop.Patience); // the window is the patience: nothing left hanging past it
        // RunContinuationsAsynchronously keeps the awaiting code from running inline on the thread
        // of whichever connection, or cancellation callback, completes the task.
        var done = new TaskCompletionSource<GoogleDesktop.Answer>(TaskCreationOptions.RunContinuationsAsynchronously);
        // When the window ends without an answer, the task is cancelled and the await below turns
        // that into null; TrySet is used because a connection may set the result at the same
        // moment.
        using var closing = windowEnds.Token.Register(() => done.TrySetCanceled());
        // Not awaited here: the loop runs alongside, and only the await on done decides when
        // waiting stops.
        var serving = AcceptAsync(attempt, page, done, windowEnds.Token);
        GoogleDesktop.Answer? answer;
        try
        {
            answer = await done.Task.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            answer = null;
        }

        // Order matters: cancelling first stops new accepts and ends every connection's read,
        // stopping the listener ends a pending accept, and awaiting the loop means it has finished
        // before the answer is returned.
        await windowEnds.CancelAsync().ConfigureAwait(false);
        _listener.Stop();
        try { await serving.ConfigureAwait(false); }
        catch (Exception) { /* the listener stopping under it */ }
        return answer;
    }

    private async Task AcceptAsync(GoogleDesktop.Attempt attempt, Func<GoogleDesktop.Outcome, byte[]> page,
        TaskCompletionSource<GoogleDesktop.Answer> done, CancellationToken cancel)
    {
        // Rechecked after each accept, so an answer set by an earlier connection ends the loop at
        // the next turn.
        while (!done.Task.IsCompleted && !cancel.IsCancellationRequested)
        {
            TcpClient client;
            // Any failure to accept, including cancellation or the listener stopping, ends the
            // loop rather than retrying.
            try { client = await _listener.AcceptTcpClientAsync(cancel).ConfigureAwait(false); }
            catch (Exception) { break; }

            // Served unawaited, so a slow or silent client cannot hold up the next accept; if
            // several connections answer, TrySetResult keeps only the first.
            _ = ServeAsync(client, attempt, page, done, cancel);
        }
    }

    private static async Task ServeAsync(TcpClient client, GoogleDesktop.Attempt attempt,
        Func<GoogleDesktop.Outcome, byte[]> page, TaskCompletionSource<GoogleDesktop.Answer> done,
        CancellationToken cancel)
    {
        using (client)
        {
            try
            {
                client.NoDelay = true;
                var stream = client.GetStream();
                using var read = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                // Each connection gets ReadPatience for reading and writing together, and also
                // ends when the window does.
                read.CancelAfter(ReadPatience);
                var line = await RequestLineAsync(stream, read.Token).ConfigureAwait(false);
                // No request line, or a target that RequestTarget rejects, is treated as NotOurs.
                var target = line is null ? null : GoogleDesktop.RequestTarget(line);
                var answer = target is not null
                    ? GoogleDesktop.Read(target, attempt)
                    : new GoogleDesktop.Answer(GoogleDesktop.Outcome.NotOurs, null);

                // NotOurs gets the not-found reply; every other outcome gets the page for that
                // outcome, including outcomes that do not end the wait.
                var reply = answer.Outcome == GoogleDesktop.Outcome.NotOurs ? GoogleDesktop.NotFound() : page(answer.Outcome);
                await stream.WriteAsync(reply, read.Token).ConfigureAwait(false);
                await stream.FlushAsync(read.Token).ConfigureAwait(false);

                // Only the answer closes the door — a stray visit or a probe on the loopback
                // must not cancel a sign-in that is still waiting on Google.
                if (answer.Outcome is GoogleDesktop.Outcome.Code or GoogleDesktop.Outcome.Cancelled or GoogleDesktop.Outcome.Refused)
                    done.TrySetResult(answer);
            }
            catch (Exception) { /* a connection that died mid-request dies without an answer */ }
        }
    }

    private static async Task<string?> RequestLineAsync(NetworkStream stream, CancellationToken cancel)
    {
        // Reads until the blank line that ends the headers, until the peer closes, or until
        // MaxRequest bytes; the whole buffer is searched each time because the terminator may
        // arrive split across reads.
        var head = new byte[MaxRequest];
        var length = 0;
        while (length < head.Length)
        {
            var read = await stream.ReadAsync(head.AsMemory(length), cancel).ConfigureAwait(false);
            if (read == 0) break;
            length += read;
            if (head.AsSpan(0, length).IndexOf("\r\n\r\n"u8) >= 0) break;
        }

        // Returns the text before the first CRLF, or null when there is none or the request starts
        // with one. A request cut at MaxRequest with no CRLF gives null, and ASCII decoding turns
        // any non-ASCII byte into '?'.
        var text = Encoding.ASCII.GetString(head, 0, length);
        var end = text.IndexOf("\r\n", StringComparison.Ordinal);
        return end > 0 ? text[..end] : null;
    }

    /// <summary>
    /// Stops the listener, for an instance that is dropped without ever waiting.
    /// </summary>
    public void Dispose() => _listener.Stop();
}
