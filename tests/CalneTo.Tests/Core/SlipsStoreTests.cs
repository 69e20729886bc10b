/*
 * Tests the slip tracker's store the app's Slip tracker page runs on: changes made while the
 * server can't be reached wait in the backlog and go out on the next load.
 */
using System.Text.Json.Nodes;
using CalneTo.Core.Kip;
using CalneTo.Core.Slips;
using WireTime = CalneTo.Core.Streak.WireTime;

namespace CalneTo.Tests.Core;

/// <summary>The slips store's backlog, through the calls the page makes.</summary>
public sealed class SlipsStoreTests
{
    /// <summary>An edit and a delete of sent entries made offline are sent before the next listing.</summary>
    [Fact]
    public async Task Offline_edits_and_deletes_of_sent_entries_go_out_on_the_next_load()
    {
        var online = true;
        var asked = new List<string>();
        var listing = new JsonArray(
            new JsonObject { ["relapse_id"] = "s1", ["timestamp"] = WireTime.Text(1_000_000) },
            new JsonObject { ["relapse_id"] = "s2", ["timestamp"] = WireTime.Text(2_000_000) });
        var store = new SlipsStore(request =>
        {
            if (!online) throw new HttpRequestException("offline");
            asked.Add($"{request.Method} {request.Path}");
            return Task.FromResult(new KipAnswer(200, request.Method == "GET" ? listing.DeepClone() : null));
        }, () => "member");
        await store.LoadAsync();
        var (first, second) = (store.Slips.Single(s => s.Id == "s1"), store.Slips.Single(s => s.Id == "s2"));

        online = false;
        await store.EditAsync(first, DateTimeOffset.FromUnixTimeMilliseconds(first.AtMs), "bored", "late night");
        await store.DeleteAsync(second);
        online = true;
        asked.Clear();
        await store.LoadAsync();

        Assert.Equal(["PUT relapses/s1", "DELETE relapses/s2", "GET relapses"], asked);
    }
}
