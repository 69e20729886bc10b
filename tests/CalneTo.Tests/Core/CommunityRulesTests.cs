/*
 * Tests the community chat's sync merge through CommunityStore, the way the app's link drives it:
 * a cold read, a catch-up that brings a new message and a delete, and the warm start that gives
 * the room back only to the reader it was kept for.
 */
using System.Text.Json.Nodes;
using CalneTo.Core.Community;
using CalneTo.Core.Kip;

namespace CalneTo.Tests.Core;

/// <summary>Community chat rules, through the store the app's link builds.</summary>
public sealed class CommunityRulesTests
{
    private static JsonObject Row(string id, long seq) => new()
    {
        ["message_id"] = id, ["seq"] = seq, ["user_id"] = "u" + id,
        ["message"] = "hi " + id, ["created_at"] = $"2025-03-10T10:00:{seq:00}.000Z",
    };

    /// <summary>A server that answers the cold read and then one sync from cursor 2.</summary>
    private static Task<KipAnswer> Server(KipRequest request) => Task.FromResult(
        request.Path.StartsWith("community/messages/sync?after_seq=2&", StringComparison.Ordinal)
            ? new KipAnswer(200, new JsonObject { ["data"] = new JsonObject
            {
                ["messages"] = new JsonArray(Row("c", 3)), ["last_seq"] = 3L, ["next_event_seq"] = 7L,
                ["mutations"] = new JsonArray(new JsonObject { ["event_seq"] = 7L, ["message_id"] = "a", ["kind"] = "deleted" }),
            } })
            : request.Path.StartsWith("community/messages?", StringComparison.Ordinal)
                ? new KipAnswer(200, new JsonObject { ["messages"] = new JsonArray(Row("b", 2), Row("a", 1)) })
                : new KipAnswer(404, null));

    /// <summary>A catch-up merges new rows and applies deletes after them; the kept room comes
    /// back for the same reader only.</summary>
    [Fact]
    public async Task Catch_up_merges_and_keeps_for_the_same_reader()
    {
        var files = CommunityFiles.Memory();
        var me = new CommunityStore.Reader("me", "Me");
        var store = new CommunityStore(Server, files);
        store.Read(me);

        await store.LoadAsync();
        await store.CatchUpAsync();

        Assert.Equal(["b", "c"], store.Room.Messages.Select(m => m.Id));
        Assert.Equal(3, store.Room.LastSeq);
        Assert.Equal(7, store.Room.EventSeq);

        var again = new CommunityStore(Server, files);
        Assert.Empty(again.Room.Messages);
        again.Read(me);
        Assert.Equal(["b", "c"], again.Room.Messages.Select(m => m.Id));
    }
}
