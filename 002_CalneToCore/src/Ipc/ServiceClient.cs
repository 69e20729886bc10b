/*
 * AskAsync holds one conversation per connection: it connects to the local pipe, sends one framed
 * request, reads one framed reply, and returns the decoded answer with its raw UTF-8 text, or only
 * an error text. Connecting, writing and reading all share one linked token, so the timeout covers
 * the whole exchange rather than each step. StatusAsync is AskAsync with the "status" op, keeping
 * only the answer.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using CalneTo.Core.Ipc;

namespace CalneTo.Core.Ipc;

/// What a program (the launcher, the diagnostics) sees of its service.
/// When the service closes the pipe without an answer, the caller is told
/// that the program must run from CalneTo's own folder.
public static class ServiceClient
{
    /// Put a question to the service and wait for its one answer - at
    /// most ten seconds unless another timeout is given. The 'Error' is
    /// set when the service can't be reached or doesn't answer; then the
    /// 'Answer' and the 'Body' are nothing.
    public static async Task<(ServiceAnswer? Answer, string? Body, string? Error)> AskAsync(
        string op, string? body = null, TimeSpan? timeout = null,
        CancellationToken cancellation = default)
    {
        using CancellationTokenSource limit =
            CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The linked source fires on either the caller's cancellation or the timeout, which is ten
        // seconds when none is given.
        limit.CancelAfter(timeout ?? TimeSpan.FromSeconds(10));

        try
        {
            // "." means the local machine; the pipe is disposed when the try block is left,
            // including on the early return.
            await using NamedPipeClientStream pipe = new(
                ".", ServicePipe.Name, PipeDirection.InOut, PipeOptions.Asynchronous);

            await pipe.ConnectAsync(limit.Token).ConfigureAwait(false);
            // The request id is always 1 here, because each connection carries exactly one
            // request.
            await ServicePipe.WriteAsync(
                    pipe, ServicePipe.Encode(new ServiceRequest(ServicePipe.Version, 1, op, body)),
                    limit.Token)
                .ConfigureAwait(false);
            byte[]? reply = await ServicePipe.ReadAsync(pipe, limit.Token).ConfigureAwait(false);
            // Null means the stream ended before a whole frame arrived.
            if (reply is null)
            {
                return (null, null,
                    "CalneTo Service closed the pipe "
                    + "(this program must run from CalneTo's own folder).");
            }
            // DecodeAnswer gives null for JSON that doesn't match, so Answer can be null while
            // Body holds the text and Error is null.
            return (ServicePipe.DecodeAnswer(reply), Encoding.UTF8.GetString(reply), null);
        }
        catch (Exception oops) when (oops is OperationCanceledException or IOException
            or TimeoutException or UnauthorizedAccessException or InvalidDataException)
        {
            // Only these exception types become an error text, and a timeout arrives as
            // OperationCanceledException; any other exception propagates to the caller.
            return (null, null, "CalneTo Service didn't answer: " + oops.Message);
        }
    }

    /// The service's protection status - 'null' when the service can't be
    /// found, doesn't answer or sends no status.
    public static async Task<ProtectionStatus?> StatusAsync(
        CancellationToken cancellation = default)
    {
        (ServiceAnswer? answer, _, _) = await AskAsync("status", null, null,
            cancellation).ConfigureAwait(false);
        // Null whenever AskAsync produced no decoded answer or the answer has no status.
        return answer?.Status;
    }
}
