/*
 * The service's start and its pipe. The first test starts the built program against the
 * stand-ins and waits for ProtectionHost's first protection check: the resolver listens on
 * loopback, a name on the baseline's adult list gets the block answer without asking upstream, an
 * allowed name is answered through the upstream stand-in, and the stand-in firewall holds the
 * plan's filters; the status comes back over the pipe through Core's ServiceClient, the test being
 * a program in the install folder. The second serves the pipe with an install folder the test's
 * program isn't in, and the caller is turned away unanswered, its request never handled.
 */
using CalneTo.Core.Dns;
using CalneTo.Core.Ipc;
using CalneTo.Service.Ipc;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace CalneTo.Tests.Service;

[Collection("CalneTo.Service")]
public sealed class ServiceStartTests
{
    [Fact]
    public async Task StartRunsTheFirstCheckAndAnswersStatusOverThePipe()
    {
        await using var run = ServiceRun.Start();
        ProtectionStatus status = await run.FirstCheckAsync();

        Assert.True(status.ResolverListening);
        Assert.Equal("Policy", status.Routing);
        Assert.True(status.FirewallFilters > 0, "the stand-in firewall holds no filters");

        int asked = run.Upstream.Answered;
        DnsMessage blocked = await ServiceRun.AskAsync("adult.example");
        Assert.Equal(DnsMessage.Rcodes.NxDomain, blocked.Rcode);
        Assert.Equal(asked, run.Upstream.Answered);

        DnsMessage allowed = await ServiceRun.AskAsync("example.com");
        Assert.Equal(DnsMessage.Rcodes.NoError, allowed.Rcode);
        Assert.Equal(new byte[] { 192, 0, 2, 10 }, Assert.Single(allowed.Answers).Data);

        Assert.True((await ServiceClient.StatusAsync())!.Blocked >= 1);
    }

    [Fact]
    public async Task PipeTurnsAwayACallerOutsideTheInstallFolder()
    {
        string elsewhere = Directory.CreateTempSubdirectory("calneto-install-").FullName;
        string? before = Environment.GetEnvironmentVariable("CALNETO_INSTALL_FOLDER");
        Environment.SetEnvironmentVariable("CALNETO_INSTALL_FOLDER", elsewhere);
        using var stop = new CancellationTokenSource();
        bool handled = false;
        var server = new PipeServer((request, caller) =>
        {
            handled = true;
            return Task.FromResult(new ServiceAnswer(1, request.Id, true, null, null, null));
        }, NullLogger.Instance);
        Task serving = server.RunAsync(stop.Token);
        try
        {
            var (answer, _, error) = await ServiceClient.AskAsync("status");
            Assert.Null(answer);
            Assert.Contains("own folder", error);
            Assert.False(handled);
        }
        finally
        {
            Environment.SetEnvironmentVariable("CALNETO_INSTALL_FOLDER", before);
            stop.Cancel();
            await serving;
            Directory.Delete(elsewhere);
        }
    }
}
