/*
 * The service's pipe operations a CalneTo program in the install folder may use, each through
 * Core's ServiceClient against the running service: recheck runs a check and answers the status
 * after it; identify answers a null for a path that isn't a full path on disk; usage answers
 * one count per id asked; a rules manifest whose bundle doesn't verify against the pinned keys
 * is refused and the rules in force are kept; a time the
 * time source signed with a key that isn't pinned is refused and the clock stays untrusted; the
 * agent's beat carries the policy version and a rest report naming no app is answered; and the
 * browser operations turn away a program that is neither the app nor the host.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using CalneTo.Core.Ipc;
using Xunit;

namespace CalneTo.Tests.Service;

[Collection("CalneTo.Service")]
public sealed class ServiceOpsTests(ServiceFixture service) : IClassFixture<ServiceFixture>
{
    [Fact]
    public async Task RecheckRunsACheckAndAnswersTheStatusAfterIt()
    {
        var (answer, _, error) = await ServiceClient.AskAsync("recheck", timeout: TimeSpan.FromSeconds(60));
        Assert.Null(error);
        Assert.True(answer!.Ok);
        Assert.True(answer.Status!.CheckedAt > service.First.CheckedAt);
    }

    [Fact]
    public async Task IdentifyAnswersNoIdForAPathThatIsNotAFullPathOnDisk()
    {
        string body = JsonSerializer.Serialize(new { paths = new[] { "relative.exe", "/nowhere/at/all.exe" } });
        var (answer, _, _) = await ServiceClient.AskAsync("identify", body);
        var ids = JsonNode.Parse(answer!.Body!)!["ids"]!.AsArray();
        Assert.Equal(2, ids.Count);
        Assert.All(ids, id => Assert.Null(id));
    }

    [Fact]
    public async Task IdentifyRefusesMoreThanThreeHundredPaths()
    {
        string body = JsonSerializer.Serialize(new { paths = Enumerable.Repeat("/x", 301) });
        var (answer, _, _) = await ServiceClient.AskAsync("identify", body);
        Assert.False(answer!.Ok);
    }

    [Fact]
    public async Task UsageAnswersOneCountPerIdAsked()
    {
        string body = JsonSerializer.Serialize(new { ids = new[] { "a", "b", "c" } });
        var (answer, _, _) = await ServiceClient.AskAsync("usage", body);
        Assert.True(answer!.Ok);
        Assert.Equal(3, JsonNode.Parse(answer.Body!)!["seconds"]!.AsArray().Count);
    }

    [Fact]
    public async Task ABundleThatDoesNotVerifyIsRefusedAndTheRulesInForceKept()
    {
        // Magic and format bytes, then nothing any pinned key signed.
        byte[] bundle = [.. "SXRB"u8, 1, 0, .. RandomNumberGenerator.GetBytes(250)];
        File.WriteAllBytes(Path.Combine(service.Run.RulesFolder, "unsigned.sxrb"), bundle);
        File.WriteAllText(Path.Combine(service.Run.RulesFolder, "latest.json"), JsonSerializer.Serialize(new
        {
            schema = "rules-manifest/v1",
            channel = "macos",
            version = 999_999_999UL,
            sha256 = Convert.ToHexStringLower(SHA256.HashData(bundle)),
            size = bundle.Length,
            url = service.Run.Web.Base + "rules/unsigned.sxrb",
        }));

        var (answer, _, _) = await ServiceClient.AskAsync("check-rules", timeout: TimeSpan.FromSeconds(60));
        Assert.Equal("bundle refused: signature or version", answer!.Status!.RulesCheck);
        Assert.Equal(service.First.RulesVersion, answer.Status.RulesVersion);
    }

    [Fact]
    public async Task ATimeSignedByNoPinnedKeyIsRefusedAndTheClockStaysUntrusted()
    {
        ProtectionStatus status = service.First;
        for (int i = 0; i < 40 && status.TimeCheck == "not asked yet"; i++)
        {
            await Task.Delay(250);
            status = (await ServiceClient.StatusAsync())!;
        }
        Assert.Equal("refused: UnknownKey", status.TimeCheck);
        Assert.False(status.TimeTrusted);
    }

    [Fact]
    public async Task TheAgentsBeatAndARestWithNoAppAreAnswered()
    {
        var (beat, _, _) = await ServiceClient.AskAsync("agent");
        Assert.Equal(service.First.PolicyVersion, JsonNode.Parse(beat!.Body!)!["policyVersion"]!.GetValue<long>());

        var (rest, _, _) = await ServiceClient.AskAsync("rest", JsonSerializer.Serialize(new { pid = 0, front = true, idle = 5 }));
        Assert.True(rest!.Ok);
        Assert.Null(JsonNode.Parse(rest.Body!)!["kind"]);
    }

    [Theory]
    [InlineData("browser-take")]
    [InlineData("browser-pass")]
    [InlineData("browser-usage")]
    [InlineData("browser-watch")]
    public async Task BrowserOperationsTurnAwayAProgramThatIsNeitherTheAppNorTheHost(string op)
    {
        var (answer, _, _) = await ServiceClient.AskAsync(op, "{}");
        Assert.False(answer!.Ok);
        Assert.StartsWith("not CalneTo", answer.Error);
    }
}
