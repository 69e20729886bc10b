/*
 * The browser operations over the pipe, each asked by the program the service serves it to: a
 * copy of the example client installed as the browser host (Browsers/calneto-nmh.exe) and one
 * installed as the app (CalneTo.exe). A request the host hands in is kept for the signed-in user
 * and is what the app takes; the host's beat and watch are answered with the extension's view;
 * the app's 3-minute pass is answered; and the app-only take is refused to the host.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using CalneTo.Core.Extension;
using Xunit;

namespace CalneTo.Tests.Service;

/// <summary>The service with an install folder holding the app and host copies.</summary>
public sealed class InstalledServiceFixture : IAsyncLifetime
{
    public string Install { get; } = ServiceRun.InstallFolderWithClients();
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
    public async Task ARequestFromTheHostIsKeptAndTakenByTheApp()
    {
        var request = new HostRequest(HostRequestKind.Adopt, "chrome", "Default", ["kept.example"], [], null, DateTimeOffset.UtcNow);
        var (kept, keptSaid) = await ServiceRun.AskAsAsync(service.Host, "browser-request",
            JsonSerializer.Serialize(request, ExtensionJson.Default.HostRequest));
        Assert.True(kept == 0, keptSaid);

        var (taken, takenSaid) = await ServiceRun.AskAsAsync(service.App, "browser-take");
        Assert.True(taken == 0, takenSaid);
        var requests = Body(takenSaid)["requests"]!.AsArray();
        Assert.Contains(requests, r => r!["sites"]!.AsArray().Any(site => site!.GetValue<string>() == "kept.example"));
    }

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
    public async Task TheAppOnlyTakeIsRefusedToTheHost()
    {
        var (code, said) = await ServiceRun.AskAsAsync(service.Host, "browser-take");
        Assert.Equal(1, code);
        Assert.Equal("not CalneTo", JsonNode.Parse(said)!["error"]!.GetValue<string>());
    }
}
