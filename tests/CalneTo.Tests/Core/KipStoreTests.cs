/*
 * Tests Kip's store in Core: a sign-out while a wear or a goal save is out.
 */
using System.Text.Json.Nodes;
using CalneTo.Core.Kip;

namespace CalneTo.Tests.Core;

/// <summary>KipStore through the calls the shop and the sign-out make.</summary>
public sealed class KipStoreTests
{
    /// <summary>Answers that land after a sign-out leave the store empty and throw nothing.</summary>
    [Fact]
    public async Task Sign_out_while_wear_and_goal_are_out_keeps_state_cleared()
    {
        var look = new TaskCompletionSource<KipAnswer>();
        var goal = new TaskCompletionSource<KipAnswer>();
        var store = new KipStore(r => r.Path switch
        {
            "kip/look" => look.Task,
            "kip/goal" => goal.Task,
            _ when r.Path.StartsWith("kip/state") => Task.FromResult(new KipAnswer(200,
                JsonNode.Parse("""{"enrolled":true,"closet":{"owned":["shades"],"look":{"eyes":"shades"}}}"""))),
            _ => Task.FromResult(new KipAnswer(500, null)),
        });
        await store.RefreshAsync();

        var wearing = store.TakeOffAsync(["eyes"]);
        var saving = store.SaveAsync(null);
        store.AccountLeft();
        look.SetResult(new KipAnswer(200, JsonNode.Parse("""{"result":"ok"}""")));
        goal.SetResult(new KipAnswer(200, JsonNode.Parse("""{"result":"ok"}""")));
        await wearing;
        await saving;

        Assert.Null(store.State);
    }
}
