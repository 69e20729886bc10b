/*
 * Serves the service's pipe, ServicePipe.Name, as Core's ServiceClient speaks it: one request per
 * connection, each message a four-byte little-endian length and UTF-8 JSON. RunAsync keeps one
 * instance waiting for the next caller and serves every connection on its own task, so a long
 * poll holds only its own pipe. A caller the check refuses has its request read and is closed on
 * without an answer, which ServiceClient reports as the program not running from CalneTo's
 * folder. On Windows the pipe lets signed-in users connect; elsewhere it is a Unix domain socket
 * in the temporary folder.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Extensions.Logging;
using CalneTo.Core.Ipc;

namespace CalneTo.Service.Ipc;

/// <summary>
/// The service's end of the pipe: reads each caller's one request and writes back the handler's answer.
/// </summary>
internal sealed class PipeServer(Func<ServiceRequest, PipeCaller, Task<ServiceAnswer>> handler, ILogger logger)
{
    /// <summary>How long a connected caller has to send its request.</summary>
    private static readonly TimeSpan ReadFor = TimeSpan.FromSeconds(10);

    /// <summary>Serves callers until <paramref name="stopping"/> is cancelled.</summary>
    public async Task RunAsync(CancellationToken stopping)
    {
        while (!stopping.IsCancellationRequested)
        {
            NamedPipeServerStream pipe;
            try
            {
                pipe = Create();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                logger.LogError(e, "The service's pipe couldn't be opened; trying again.");
                try { await Task.Delay(TimeSpan.FromSeconds(5), stopping).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
                continue;
            }
            try
            {
                await pipe.WaitForConnectionAsync(stopping).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                await pipe.DisposeAsync().ConfigureAwait(false);
                return;
            }
            catch (IOException e)
            {
                await pipe.DisposeAsync().ConfigureAwait(false);
                logger.LogWarning(e, "A pipe connection failed before it was served.");
                continue;
            }
            // Each connection is served on its own, and the loop goes back to wait at once.
            _ = Task.Run(() => ServeAsync(pipe, stopping), CancellationToken.None);
        }
    }

    /// <summary>Checks the caller, reads its one request and writes the answer, then closes.</summary>
    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken stopping)
    {
        await using (pipe.ConfigureAwait(false))
        {
            try
            {
                PipeCaller caller = PipeCaller.Of(pipe);
                using var reading = CancellationTokenSource.CreateLinkedTokenSource(stopping);
                reading.CancelAfter(ReadFor);
                byte[]? raw = await ServicePipe.ReadAsync(pipe, reading.Token).ConfigureAwait(false);
                // The request is taken off the pipe before the check, so a refused caller finds
                // the pipe closed on it rather than broken under its write.
                if (!CallerCheck.Accepts(caller.Pid))
                {
                    logger.LogWarning("A program outside CalneTo's folder asked the pipe (process {Pid}); turned away.",
                        caller.Pid);
                    return;
                }
                ServiceRequest? request = raw is null ? null : ServicePipe.DecodeRequest(raw);
                if (request is null) return;
                ServiceAnswer answer = await handler(request, caller).ConfigureAwait(false);
                await ServicePipe.WriteAsync(pipe, ServicePipe.Encode(answer), stopping).ConfigureAwait(false);
            }
            catch (Exception e) when (e is IOException or OperationCanceledException or InvalidDataException
                or ObjectDisposedException)
            {
                logger.LogDebug(e, "A pipe caller left before its answer.");
            }
            catch (Exception e)
            {
                logger.LogError(e, "A pipe request failed.");
            }
        }
    }

    private static NamedPipeServerStream Create()
    {
        if (!OperatingSystem.IsWindows())
            return new NamedPipeServerStream(ServicePipe.Name, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(ServicePipe.Name, PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous,
            0, 0, security);
    }
}
