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

    /// <summary>Live frames that land while a catch-up is out stay, deletes included; the
    /// catch-up's older answer does not replace them.</summary>
    [Fact]
    public async Task Stale_catch_up_keeps_the_live_frames()
    {
        CommunityStore store = null!;
        store = new CommunityStore(request =>
        {
            if (request.Path.StartsWith("community/messages/sync", StringComparison.Ordinal))
            {
                store.Receive(new CommunityEvent.Message(CommunityMessage.From(Row("c", 3))!));
                store.Receive(new CommunityEvent.Message(CommunityMessage.From(Row("d", 4))!));
                store.Receive(new CommunityEvent.Deleted("c"));
            }
            return Server(request);
        }, CommunityFiles.Memory());
        store.Read(new CommunityStore.Reader("me", "Me"));

        await store.LoadAsync();
        await store.CatchUpAsync();

        Assert.Equal(["b", "d"], store.Room.Messages.Select(m => m.Id));
        Assert.Equal(4, store.Room.LastSeq);
    }

    /// <summary>A page whose seqs run against createdAt, every other message without a seq,
    /// keeps its order when the room orders it again.</summary>
    [Fact]
    public void Mixed_seq_page_keeps_its_order_when_ordered_again()
    {
        var page = Enumerable.Range(0, 19).Select(i => new CommunityMessage
        {
            Id = "m" + i, Seq = i % 2 == 0 ? 19 - i : null, CreatedAt = $"2025-03-10T10:00:{i:00}.000Z",
        }).ToList();

        var once = CommunityLogic.Order(page);

        Assert.Equal(once.Select(m => m.Id), CommunityLogic.Order(once).Select(m => m.Id));
    }
}
