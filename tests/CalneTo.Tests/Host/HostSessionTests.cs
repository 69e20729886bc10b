/*
 * Tests HostSession's decision for each kind of message the extension sends the host: what it
 * replies, what it asks the service for, and when it tells the host to exit.
 */
using System.Text;
using System.Text.Json;
using CalneTo.Core.Extension;
using CalneTo.Core.Policy;

namespace CalneTo.Tests.Host;

/// <summary>HostSession.Handle, one message kind at a time, as the host's read loop calls it.</summary>
public sealed class HostSessionTests
{
    private static readonly DateTimeOffset Now = new(2025, 3, 4, 12, 0, 0, TimeSpan.Zero);

    private static HostSession Session() => new(new HostCaller(LockedBrowser.Chrome, CalneToExtension.ChromeId));

    private static PolicyDocument Policy(long version) => new() { Version = version, Sites = [new SiteRule("youtube.com", RuleKind.Limit, 30)] };

    private static HostSession.Step Handle(HostSession session, string json, PolicyDocument? policy = null, bool? door = null)
        => session.Handle(Encoding.UTF8.GetBytes(json), Now, policy!, "g1", door, null!, TimeZoneInfo.Utc);

    private static string[] Types(IEnumerable<byte[]> messages)
        => messages.Select(m => JsonDocument.Parse(m).RootElement.GetProperty("type").GetString()!).ToArray();

    /// <summary>A hello is greeted once, then sends the whole state: policy, lock and door.</summary>
    [Fact]
    public void Hello_is_welcomed_with_the_whole_state()
    {
        var step = Handle(Session(), """{"type":"hello","v":1,"browser":"edge","profile":"work"}""", Policy(7), door: true);

        Assert.Equal(["welcome", "policy", "lock", "door"], Types(step.Replies));
        Assert.Equal(("chrome", "work"), (step.Record.Browser, step.Record.Profile)); // the locked browser wins
        Assert.Null(step.Request);
    }

    /// <summary>A beat after the greeting sends only what changed since the last push.</summary>
    [Fact]
    public void Beat_sends_only_what_changed()
    {
        var session = Session();
        Handle(session, """{"type":"hello","v":1}""", Policy(7), door: true);

        var same = Handle(session, """{"type":"beat","v":1}""", Policy(7), door: true);
        var newer = Handle(session, """{"type":"beat","v":1}""", Policy(8), door: true);

        Assert.Empty(same.Replies);
        Assert.Equal(["policy"], Types(newer.Replies));
    }

    /// <summary>Adopt, add and open become one request to forward; only adopt has a reply once it is kept.</summary>
    [Theory]
    [InlineData("""{"type":"adopt","v":1,"sites":["Example.com","bad"],"keywords":["x"]}""", HostRequestKind.Adopt, "example.com", null, 1)]
    [InlineData("""{"type":"add","v":1,"site":"https://www.example.org/x"}""", HostRequestKind.Add, "www.example.org", null, 0)]
    [InlineData("""{"type":"open","v":1,"page":"nowhere"}""", HostRequestKind.Open, null, "browsers", 0)]
    public void Request_is_forwarded(string json, HostRequestKind kind, string? site, string? page, int afterKept)
    {
        var step = Handle(Session(), json, Policy(7));

        Assert.NotNull(step.Request);
        Assert.Equal((kind, "chrome", page), (step.Request.Kind, step.Request.Browser, step.Request.Page));
        Assert.Equal(site is null ? [] : [site], step.Request.Sites);
        Assert.Equal(afterKept, step.AfterKept.Count);
        Assert.Empty(step.Replies);
    }

    /// <summary>Usage is reported only for a site the policy limits, under the rule's own host.</summary>
    [Theory]
    [InlineData("www.youtube.com", "youtube.com")]
    [InlineData("example.com", null)]
    public void Usage_is_kept_for_limited_sites(string host, string? kept)
    {
        var step = Handle(Session(), $$"""{"type":"usage","v":1,"day":"2025-03-04","host":"{{host}}","seconds":60}""", Policy(7));

        Assert.Equal(kept, step.Usage?.Host);
        Assert.NotNull(step.Record);
    }

    /// <summary>A block counts only when its kind is one of the adult kinds.</summary>
    [Theory]
    [InlineData("adult_url", 1)]
    [InlineData("ad_banner", 0)]
    public void Blocked_counts_adult_kinds(string kind, int counted)
    {
        var step = Handle(Session(), $$"""{"type":"blocked","v":1,"kind":"{{kind}}"}""");

        Assert.Equal(counted, step.Record.BlockedSinceLaunch);
    }

    /// <summary>Bye keeps the refreshed record and asks the host to exit.</summary>
    [Fact]
    public void Bye_exits()
    {
        var step = Handle(Session(), """{"type":"bye","v":1}""");

        Assert.True(step.Exit);
        Assert.NotNull(step.Record);
    }

    /// <summary>Another extension's caller is never served: nothing is read, the host exits.</summary>
    [Fact]
    public void Other_extension_is_not_served()
    {
        var session = new HostSession(new HostCaller(LockedBrowser.Chrome, "abcdefghijklmnopabcdefghijklmnop"));

        var step = Handle(session, """{"type":"hello","v":1}""", Policy(7));

        Assert.True(step.Exit);
        Assert.Empty(step.Replies);
        Assert.Null(session.Beat);
    }

    /// <summary>A message that isn't JSON, names an unknown type, or has no version gives an empty step.</summary>
    [Theory]
    [InlineData("not json")]
    [InlineData("""{"type":"Hello","v":1}""")]
    [InlineData("""{"type":"hello","v":0}""")]
    public void Unreadable_message_changes_nothing(string json)
    {
        var session = Session();

        var step = Handle(session, json, Policy(7));

        Assert.False(step.Exit);
        Assert.Empty(step.Replies);
        Assert.Null(session.Beat);
    }
}
