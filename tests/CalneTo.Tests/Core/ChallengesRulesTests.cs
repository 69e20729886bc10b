/*
 * Tests the challenges store the way the app's challenges place drives it: an account switch while
 * the overview is out.
 */
using System.Text.Json.Nodes;
using CalneTo.Core.Challenges;
using CalneTo.Core.Kip;

namespace CalneTo.Tests.Core;

/// <summary>Challenges rules, through the store the app's link builds.</summary>
public sealed class ChallengesRulesTests
{
    /// <summary>An overview asked for one account and answered after a switch and a redraw is not
    /// shown to the next account; the next account's own overview is.</summary>
    [Fact]
    public async Task Overview_asked_before_a_switch_is_not_shown_after_it()
    {
        string? who = "ann";
        var calls = 0;
        var late = new TaskCompletionSource();
        var store = new ChallengesStore(async _ =>
        {
            var answer = new KipAnswer(200, new JsonObject { ["data"] = new JsonObject
            {
                ["yours"] = new JsonArray(new JsonObject { ["challenge_id"] = who + "-run" }),
            } });
            if (calls++ == 0) await late.Task;
            return answer;
        }, () => who);

        var load = store.LoadAsync();
        who = "bea";
        store.Facts(ChallengeStreaks.None);
        late.SetResult();
        await load;

        Assert.Equal(["bea-run"], store.Overview!.Yours.Select(r => r.Id));
    }
}
