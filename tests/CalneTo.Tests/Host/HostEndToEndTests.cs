/*
 * The built browser host end to end, started as a browser starts it (the calling extension's
 * origin as its argument, native-messaging frames on its stdin, as stubs/browser/browser.py does)
 * against the service started for the test, with the host laid out in the install folder's
 * Browsers/. CalneTo's extension gets its first view; its request is answered once the service
 * keeps it as browser-request, and is what the app then takes; stdin closed ends the host with 0.
 * Another extension's origin is not served: no reply, exit 0.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using CalneTo.Core.Extension;
using CalneTo.Tests.Service;

namespace CalneTo.Tests.Host;

/// <summary>The service with the built host in its install folder's Browsers/.</summary>
public sealed class HostServiceFixture() : InstalledServiceFixture(true);

[Collection("CalneTo.Service")]
public sealed class HostEndToEndTests(HostServiceFixture service) : IClassFixture<HostServiceFixture>
{
    private static Process StartHost(string host, string extensionId)
    {
        var start = new ProcessStartInfo(host)
        {
            ArgumentList = { $"chrome-extension://{extensionId}/" },
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        if (Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") is { } dotnet)
            start.Environment["DOTNET_ROOT"] = Path.GetDirectoryName(dotnet);
        return Process.Start(start)!;
    }

    private static async Task SendAsync(Process host, string json)
    {
        await host.StandardInput.BaseStream.WriteAsync(NativeFraming.Frame(Encoding.UTF8.GetBytes(json)));
        await host.StandardInput.BaseStream.FlushAsync();
    }

    /// <summary>Reads the host's frames until one of <paramref name="type"/> comes, for at most 30 seconds.</summary>
    private static async Task<JsonNode> ReplyAsync(Process host, string type)
    {
        using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        byte[] head = new byte[4];
        for (;;)
        {
            await host.StandardOutput.BaseStream.ReadExactlyAsync(head, limit.Token);
            byte[] body = new byte[BinaryPrimitives.ReadInt32LittleEndian(head)];
            await host.StandardOutput.BaseStream.ReadExactlyAsync(body, limit.Token);
            JsonNode frame = JsonNode.Parse(body)!;
            if (frame["type"]!.GetValue<string>() == type) return frame;
        }
    }

    private static async Task<int> ExitAsync(Process host)
    {
        using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await host.WaitForExitAsync(limit.Token);
        return host.ExitCode;
    }

    [Fact]
    public async Task CalneTosExtensionGetsItsViewAndItsRequestIsKeptForTheApp()
    {
        using Process host = StartHost(service.Host, CalneToExtension.ChromeId);
        await SendAsync(host, """{"type":"hello","v":1}""");
        Assert.True((await ReplyAsync(host, "policy"))["toggles"]!["adult"]!.GetValue<bool>());

        await SendAsync(host, """{"type":"adopt","v":1,"sites":["host-kept.example"],"keywords":[]}""");
        await ReplyAsync(host, "adopted");
        var (_, taken) = await ServiceRun.AskAsAsync(service.App, "browser-take");
        Assert.Contains("host-kept.example", taken);

        host.StandardInput.Close();
        Assert.Equal(0, await ExitAsync(host));
    }

    [Fact]
    public async Task AnotherExtensionsOriginIsNotServed()
    {
        using Process host = StartHost(service.Host, "abcdefghijklmnopabcdefghijklmnop");
        try { await SendAsync(host, """{"type":"hello","v":1}"""); }
        catch (IOException) { } // it may have left already
        using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        Assert.Equal("", await host.StandardOutput.ReadToEndAsync(limit.Token));
        Assert.Equal(0, await ExitAsync(host));
    }
}
