/*
 * The browser operations over the pipe, each asked by the program the service serves it to: a
 * copy of the example client installed as the browser host (Browsers/calneto-nmh.exe) and one
 * installed as the app (CalneTo.exe). A request the host hands in is kept for the signed-in user
 * and is what the app takes; the host's usage, beat and watch are answered with the extension's
 * view; the app's copies report, its applied requests and its 3-minute pass are answered; and the
 * app-only take is refused to the host.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using CalneTo.Core.Extension;
using Xunit;

namespace CalneTo.Tests.Service;

/// <summary>The service with an install folder holding the app and host copies (or the built host).</summary>
public class InstalledServiceFixture : IAsyncLifetime
{
    public InstalledServiceFixture() : this(false) { }

    protected InstalledServiceFixture(bool realHost) => Install = ServiceRun.InstallFolderWithClients(realHost);

    public string Install { get; }
    internal ServiceRun Run { get; private set; } = null!;
    public string App => Path.Combine(Install, "CalneTo.exe");
    public string Host => Path.Combine(Install, "Browsers", "calneto-nmh.exe");

    public async Task InitializeAsync()
    {
        Run = ServiceRun.Start(Install);
        // The app copy is served, so it can wait for the first check like the tests do.
        var until = DateTime.UtcNow + TimeSpan.FromSeconds(60);
        while (DateTime.UtcNow < until)
        {
            var (code, output) = await ServiceRun.AskAsAsync(App, "status");
            if (code == 0 && JsonNode.Parse(output)?["status"]?["checkedAt"] is not null) return;
            await Task.Delay(250);
        }
        throw new TimeoutException("No first protection check. Service log:\n" + Run.Log);
    }

    public async Task DisposeAsync()
    {
        await Run.DisposeAsync();
        Directory.Delete(Install, recursive: true);
    }
}

[Collection("CalneTo.Service")]
public sealed class ServiceBrowserOpsTests(InstalledServiceFixture service) : IClassFixture<InstalledServiceFixture>
{
    private static JsonNode Body(string output) => JsonNode.Parse(JsonNode.Parse(output)!["body"]!.GetValue<string>())!;

    [Fact]
    public async Task TheHostsWatchIsAnsweredWithTheViewAtOnceWhenItsKeyIsOld()
    {
        var (code, said) = await ServiceRun.AskAsAsync(service.Host, "browser-watch",
            JsonSerializer.Serialize(new { key = "", browser = "chrome" }));
        Assert.True(code == 0, said);
        Assert.NotNull(Body(said)["policy"]);
    }

    [Fact]
    public async Task TheAppsPassIsAnswered()
    {
        var (code, said) = await ServiceRun.AskAsAsync(service.App, "browser-pass", JsonSerializer.Serialize(new { browser = "chrome" }));
        Assert.True(code == 0, said);
        Assert.False(Body(said)["open"]!.GetValue<bool>());
    }

    [Fact]
    public async Task TheHostsUsageAndBeatAndTheAppsCopiesAndAppliedAreAnswered()
    {
        // Usage and a beat are answered with the view; the policy goes along only to a host that
        // doesn't hold the version in force.
        var usage = new SiteUsage("chrome", "Default", DateTime.Now.ToString("yyyy-MM-dd"), "example.com", 60, DateTimeOffset.UtcNow);
        var (used, usedSaid) = await ServiceRun.AskAsAsync(service.Host, "browser-usage", JsonSerializer.Serialize(usage, ExtensionJson.Default.SiteUsage));
        Assert.True(used == 0, usedSaid);
        long version = Body(usedSaid)["policyVersion"]!.GetValue<long>();
        var (_, fresh) = await ServiceRun.AskAsAsync(service.Host, "browser-beat", """{"record":null,"known":-1}""");
        Assert.NotNull(Body(fresh)["policy"]);
        var (_, held) = await ServiceRun.AskAsAsync(service.Host, "browser-beat", $$"""{"record":null,"known":{{version}}}""");
        Assert.Null(Body(held)["policy"]);

        // The app's copies report is taken, one naming more than eight browsers is not.
        string Copies(int count) => JsonSerializer.Serialize(new CopiesReport(
            [.. Enumerable.Repeat(new BrowserCopiesEntry("chrome", []), count)], DateTimeOffset.UtcNow), ExtensionJson.Default.CopiesReport);
        Assert.Equal(0, (await ServiceRun.AskAsAsync(service.App, "browser-copies", Copies(1))).Code);
        Assert.Contains("unreadable copies", (await ServiceRun.AskAsAsync(service.App, "browser-copies", Copies(9))).Output);

        // A request the app reports applied is no longer handed to it.
        var request = new HostRequest(HostRequestKind.Add, "chrome", "Default", ["applied.example"], [], null, DateTimeOffset.UtcNow);
        await ServiceRun.AskAsAsync(service.Host, "browser-request", JsonSerializer.Serialize(request, ExtensionJson.Default.HostRequest));
        var (_, taken) = await ServiceRun.AskAsAsync(service.App, "browser-take");
        string id = Body(taken)["requests"]!.AsArray().Single(r => r!["sites"]![0]!.GetValue<string>() == "applied.example")!["id"]!.GetValue<string>();
        var (applied, appliedSaid) = await ServiceRun.AskAsAsync(service.App, "browser-applied", JsonSerializer.Serialize(new AppliedRequests([id]), ExtensionJson.Default.AppliedRequests));
        Assert.True(applied == 0, appliedSaid);
        Assert.DoesNotContain("applied.example", (await ServiceRun.AskAsAsync(service.App, "browser-take")).Output);
    }

    [Fact]
    public async Task TheAppOnlyTakeIsRefusedToTheHost()
    {
        var (code, said) = await ServiceRun.AskAsAsync(service.Host, "browser-take");
        Assert.Equal(1, code);
        Assert.Equal("not CalneTo", JsonNode.Parse(said)!["error"]!.GetValue<string>());
    }
}
