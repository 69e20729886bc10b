/*
 * Policy changes over the service's pipe, decided by the running service's PolicyAuthority: a
 * tightening is accepted and is the policy in force afterwards, and the device it names is the one
 * the device op answers, while turning the adult blocker
 * off inside an uninstall lock, with no unlock, is not accepted and leaves the blocker on; inside
 * that lock the removal gate names it and a removal asked without an unlock is refused too.
 */
using System.Text.Json.Nodes;
using CalneTo.Core.Ipc;
using Xunit;

namespace CalneTo.Tests.Service;

[Collection("CalneTo.Service")]
public sealed class ServicePolicyTests(ServiceFixture service) : IClassFixture<ServiceFixture>
{
    private static async Task<JsonObject> PolicyAsync()
        => JsonNode.Parse((await ServiceClient.AskAsync("policy")).Answer!.Body!)!.AsObject();

    private static async Task<JsonObject> ProposeAsync(JsonObject policy, string op, string? device = null)
    {
        var body = new JsonObject { ["policy"] = policy, ["op"] = op, ["device"] = device }.ToJsonString();
        var (answer, _, error) = await ServiceClient.AskAsync("propose", body);
        Assert.Null(error);
        return JsonNode.Parse(answer!.Body!)!.AsObject();
    }

    [Fact]
    public async Task ATighteningIsAcceptedAndKeptAndItsDeviceIsBound()
    {
        JsonObject policy = await PolicyAsync();
        policy["blocker"]!["strict"] = true;
        JsonObject decision = await ProposeAsync(policy, "tighten-" + Guid.NewGuid().ToString("N"), "device-1");
        Assert.Equal("accepted", decision["outcome"]!.GetValue<string>());
        Assert.True((await PolicyAsync())["blocker"]!["strict"]!.GetValue<bool>());
        var device = JsonNode.Parse((await ServiceClient.AskAsync("device")).Answer!.Body!)!;
        Assert.Equal("device-1", device["id"]!.GetValue<string>());
    }

    [Fact]
    public async Task InsideALockTurningTheAdultBlockerOffOrRemovingIsNotAccepted()
    {
        Assert.True(service.First.AdultBlocker);
        JsonObject locking = await PolicyAsync();
        // Times go on the wire as Unix milliseconds.
        locking["locks"]!["uninstallUntil"] = DateTimeOffset.UtcNow.AddDays(2).ToUnixTimeMilliseconds();
        Assert.Equal("accepted", (await ProposeAsync(locking, "lock-" + Guid.NewGuid().ToString("N")))["outcome"]!.GetValue<string>());
        Assert.True((await ServiceClient.StatusAsync())!.LockHolds);

        JsonObject policy = await PolicyAsync();
        policy["blocker"]!["adult"] = false;
        JsonObject decision = await ProposeAsync(policy, "loosen-" + Guid.NewGuid().ToString("N"));
        Assert.NotEqual("accepted", decision["outcome"]!.GetValue<string>());
        Assert.True((await ServiceClient.StatusAsync())!.AdultBlocker);

        // The removal flow's gate names the lock, and a removal asked without an unlock is refused.
        var gate = JsonNode.Parse((await ServiceClient.AskAsync("removal-gate")).Answer!.Body!)!;
        Assert.Equal("LockedUntil", gate["kind"]!.GetValue<string>());
        var removal = JsonNode.Parse((await ServiceClient.AskAsync("remove")).Answer!.Body!)!;
        Assert.NotEqual("accepted", removal["outcome"]!.GetValue<string>());
        Assert.True((await ServiceClient.StatusAsync())!.AdultBlocker);
    }
}
