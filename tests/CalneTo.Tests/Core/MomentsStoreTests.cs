/*
 * Tests the moments store in Core: a relaunch under another account with only local.json kept.
 */
using CalneTo.Core.Kip;
using CalneTo.Core.Moments;

namespace CalneTo.Tests.Core;

/// <summary>MomentsStore through the refresh the app runs at launch.</summary>
public sealed class MomentsStoreTests
{
    /// <summary>The last account's pending ack is dropped, not sent under the new one.</summary>
    [Fact]
    public async Task Relaunch_as_another_account_drops_the_old_pending_ack()
    {
        var files = new Dictionary<string, string>
        {
            ["local.json"] = """{"owner":"a","pending":{"client_id":"c1"},"pendingStarted":1}""",
        };
        var sent = new List<string>();
        var store = new MomentsStore(r => { sent.Add(r.Path); return Task.FromResult(new KipAnswer(500, null)); },
            () => "b", new MomentsFiles(n => files.GetValueOrDefault(n), (n, t) => files[n] = t, n => files.Remove(n)));

        await store.RefreshAsync();

        Assert.DoesNotContain("moments/ack", sent);
    }
}
