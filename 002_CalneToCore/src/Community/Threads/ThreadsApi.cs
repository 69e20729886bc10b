/*
 * Builds one KipRequest per threads operation, holding the HTTP method, a relative path and
 * optional JSON body text, and sends nothing itself; a caller runs the request through
 * ThreadsCall.RunAsync. Ids in the path pass through Seg. Query values pass through Query, which
 * escapes them and drops any that are null or empty. Bodies are JsonObjects turned into text by
 * Body. Optional fields are added only when the caller supplied them, so an omitted value leaves
 * the choice to the server. Create and reply requests carry an op id in lowercase hyphenated form,
 * and a retry must reuse the same Guid.
 */
using System.Text.Json.Nodes;
using CalneTo.Core.Community.People;
using CalneTo.Core.Kip;

namespace CalneTo.Core.Community.Threads;

/// <summary>Every community-threads endpoint, pure and stateless — one builder per
/// operation, no client, no session, no network. Account auth is implicit (the Session
/// rides every request), so no builder takes a token: that is what keeps this surface
/// out of every tier's authenticated-route allowlist. Path segments ride through
/// <see cref="PeopleApi.Segment"/> (RFC 3986 percent-encoding).</summary>
/// <remarks>One endpoint is deliberately absent: the per-session, per-thread read-bump
/// (<c>community/threads/{id}/views</c>). It is the only write the roadmap names that can
/// outlive logout — its deactivation is forward-deleted on arrival and its thread
/// residue reconciles up to a day later — so it is served to neither stock client. It
/// rejoins the door on the same condition that closed it: a client that dies when the
/// account session does.</remarks>
public static class ThreadsApi
{
    /// <summary>One path segment, per RFC 3986.</summary>
    private static string Seg(string id) => PeopleApi.Segment(id);

    /// <summary>
    /// Appends the kept pairs in the order given: [("parent", null), ("cursor", "p2")] yields path
    /// + "?cursor=p2", and an all-empty list returns the path bare, with no trailing "?". Keys go
    /// out unescaped, which works because every caller here passes a fixed literal key.
    /// </summary>
    private static string Query(string path, IEnumerable<(string key, string? value)> items)
    {
        // A null value and an empty string are treated alike and never sent. Values are escaped
        // with Uri.EscapeDataString, so anything outside the unreserved set is percent-encoded,
        // including the comma in "de,tr".
        var q = items
            .Where(i => !string.IsNullOrEmpty(i.value))
            .Select(i => i.key + "=" + Uri.EscapeDataString(i.value!))
            .ToList();
        return q.Count == 0 ? path : path + "?" + string.Join("&", q);
    }

    /// <summary>
    /// Produces compact JSON text and keeps the object's key order, so each body serialises in the
    /// order its builder adds fields.
    /// </summary>
    private static string Body(JsonObject o) => o.ToJsonString();

    /// <summary>GET the caller's best-known effective config.</summary>
    public static KipRequest Config() => new("GET", "community/threads/config", null);

    /// <summary>GET the curated topic catalogue, with the caller's join state.</summary>
    public static KipRequest Topics() => new("GET", "community/topics", null);

    /// <summary>Join a topic. Idempotent. <paramref name="notify"/> left out keeps the
    /// server default, which is quiet.</summary>
    public static KipRequest Join(string slug, bool? notify = null)
    {
        // With notify left out, the PUT still carries a body: the empty object "{}", not null.
        var body = new JsonObject();
        // Only a bool that has a value is written, and false goes out as false; omitting the field
        // is what gives the server default.
        if (notify is { } n) body["notify"] = n;
        return new("PUT", "community/topics/" + Seg(slug) + "/membership", Body(body));
    }

    /// <summary>Leave a topic. Idempotent.</summary>
    public static KipRequest Leave(string slug) =>
        new("DELETE", "community/topics/" + Seg(slug) + "/membership", null);

    /// <summary>The caller's community agent name — null-named when none is set.</summary>
    public static KipRequest PublicProfile() => new("GET", "community/public-profile", null);

    /// <summary>Set or clear the community agent name.</summary>
    public static KipRequest SetPublicProfile(int consentVersion, bool adult = true) =>
        new("PUT", "community/public-profile", Body(new JsonObject
        {
            ["consent_version"] = consentVersion,
            ["adult"] = adult,
        }));

    /// <summary>Browse visible threads, newest or most helpful. A non-null
    /// <paramref name="topic"/> narrows to one topic, joined or not.</summary>
    /// <remarks>
    /// <para>Filters are sent exactly as given — a client is NOT to silently add anything
    /// the user did not choose. A native-first build that letters every headline in one
    /// tongue re-censors the globally played news this surface exists to give a home.
    /// So to resolve "my tongue, else none" the caller OMITS
    /// <paramref name="langs"/>: on the All feed the server falls back to the profile's
    /// reading languages, then to no filter; on Following an omitted filter resolves to the
    /// caller's own reading list, exactly as an empty list would.</para>
    /// <para>A single entry still rides the <c>lang</c> alias, so one-language callers keep
    /// the contract they were built against.</para>
    /// </remarks>
    /// <param name="langs">The story languages to keep. Empty — and this is what you mean
    /// when you want no filter — restores the default described above; empty entries are
    /// dropped.</param>
    /// <param name="feed">Whose stories to show. Omit it to leave the choice to the
    /// server's remembered preference — a new account browses All.</param>
    /// <param name="cursor">The <c>next_cursor</c> of the previous page.</param>
    /// <param name="tz">An IANA zone the server may use to refine "nearby" within the
    /// cell, which is otherwise whole metro areas coarse. Only the For You feed reads it:
    /// on All and Following it is accepted and does nothing, because those feeds are
    /// always worldwide.</param>
    /// <example>
    /// Two tongues a reader holds:
    /// <code>
    /// WelretecClient.Threads.Threads(langs: ["de", "tr"]);   // serialises langs=de,tr
    /// </code>
    /// </example>
    public static KipRequest Threads(
        string? topic = null, ThreadSort? sort = null,
        IReadOnlyList<string>? langs = null, ThreadFeed? feed = null,
        string? cursor = null, string? tz = null)
    {
        // Empty entries mean "filter nothing" and are simply ignored, never sent; the rest
        // go out in the order given.
        var tongues = (langs ?? [])
            .Where(l => l.Length > 0)
            .ToList();
        // A null topic is dropped by Query, so the listing is not narrowed to one topic.
        var query = new List<(string key, string? value)>
        {
            ("topic", topic),
        };
        // The For You feed always runs newest-first; a sort selector has no meaning there
        // and the server rejects one, so drop it rather than let a stale value ride along.
        if (sort is { } s && feed != ThreadFeed.ForYou) query.Add(("sort", ThreadsKeys.Of(s)));
        // `lang` is the pre-existing one-tongue contract; a single entry still rides it so
        // a client that has not moved hears exactly what it always did.
        if (tongues.Count == 1) query.Add(("lang", tongues[0]));
        // A single entry goes out under both names: ["de"] gives lang=de&langs=de, while ["de",
        // "tr"] gives only langs, with the values joined by a comma. An empty or all-empty list
        // adds neither, and that is how a caller asks for the server's default.
        if (tongues.Count > 0) query.Add(("langs", string.Join(",", tongues)));
        // A null feed adds nothing, which leaves the feed to the server's remembered preference.
        if (feed is { } f) query.Add(("feed", ThreadsKeys.Of(f)));
        // The cursor is always added here; Query drops it when it is null or empty, so a first
        // page carries no cursor.
        query.Add(("cursor", cursor));
        // A zone means "nearby" only inside For You; sending it on the worldwide feeds
        // would be meaningless and it is deliberately never persisted, so the caller
        // supplies it per request.
        if (feed == ThreadFeed.ForYou) query.Add(("tz", tz));
        // Parameters leave in a fixed order: topic, sort, lang, langs, feed, cursor, tz. For
        // example, sort Helpful with feed ForYou and a zone sends feed and then tz, with no sort
        // at all. With no arguments the path goes out bare.
        return new("GET", Query("community/threads", query), null);
    }

    /// <summary>GET one thread, with visibility computed for the caller — which is how a
    /// newcomer reads the terms before they are anyone.</summary>
    public static KipRequest Thread(string id) =>
        new("GET", "community/threads/" + Seg(id), null);

    /// <summary>GET one page of a thread's replies (<paramref name="parent"/> omitted) or
    /// one page of a single reply's children.</summary>
    public static KipRequest Replies(string threadId, string? parent = null, string? cursor = null) =>
        new("GET", Query("community/threads/" + Seg(threadId) + "/replies",
                [("parent", parent), ("cursor", cursor)]), null);

    /// <summary>GET the caller's own posts: everything live, hidden included, plus the few
    /// deactivated that a developer has yet to act on.</summary>
    public static KipRequest Mine(string? cursor = null) =>
        new("GET", Query("community/threads/mine", [("cursor", cursor)]), null);

    /// <summary>Create a thread, or hand back the one an earlier attempt with the same
    /// <paramref name="opId"/> created. <paramref name="lang"/> and <paramref name="tz"/>
    /// are device evidence the server persists verbatim; a client reports what it has,
    /// maintains the last-known value itself, and never invents one — on unknowable
    /// content that is what decides whether the story reaches anyone's feed at all.</summary>
    public static KipRequest CreateThread(
        string topic, string title, string body, ThreadVisibility visibility, Guid opId,
        string? lang = null, string? tz = null)
    {
        // The required fields come first; visibility goes through ThreadsKeys.Of rather than using
        // the enum member's name.
        var b = new JsonObject
        {
            ["topic"] = topic,
            ["title"] = title,
            ["body"] = body,
            ["visibility"] = ThreadsKeys.Of(visibility),
        };
        // A null or empty lang is left out rather than sent as an empty value, so the request
        // reports only what the caller supplied.
        if (!string.IsNullOrEmpty(lang)) b["lang"] = lang;
        // The op id is always sent; retrying with the same Guid lets the server hand back the
        // thread the earlier attempt made instead of creating a second.
        b["op_id"] = OpId(opId);
        // The zone follows the same rule as lang: a missing zone is omitted, never filled in.
        if (!string.IsNullOrEmpty(tz)) b["tz"] = tz;
        // With neither lang nor tz given, the body holds topic, title, body, visibility and op_id,
        // in that order.
        return new("POST", "community/threads", Body(b));
    }

    /// <summary>DELETE a thread you wrote — non-destructively. Every reply, your own
    /// included, is deactivated as well: a hidden parent orphans every reply under it, and
    /// nobody else's reply is yours to take down.</summary>
    public static KipRequest DeleteThread(string id) =>
        new("DELETE", "community/threads/" + Seg(id), null);

    /// <summary>Reply to a thread — directly, or under <paramref name="parentId"/>, which
    /// must be a top-level reply of the SAME thread. <paramref name="lang"/> is optional
    /// device evidence; only a story's first language feeds auto-translation.</summary>
    public static KipRequest Reply(
        string threadId, string body, Guid opId, string? parentId = null, string? lang = null)
    {
        var b = new JsonObject();
        // A null or empty parentId sends no parent_id, which makes this a direct reply to the
        // thread.
        if (!string.IsNullOrEmpty(parentId)) b["parent_id"] = parentId;
        b["body"] = body;
        // Unlike parentId, lang is tested only for null, so an empty string goes out as "lang":""
        // instead of being left out.
        if (lang is not null) b["lang"] = lang;
        // As with CreateThread, reuse the same Guid when retrying so the earlier reply can be
        // handed back.
        b["op_id"] = OpId(opId);
        return new("POST", "community/threads/" + Seg(threadId) + "/replies", Body(b));
    }

    /// <summary>Edit a reply's body — your own post, within the edit window, while live.</summary>
    public static KipRequest EditReply(string id, string body) =>
        new("PATCH", "community/replies/" + Seg(id), Body(new JsonObject { ["body"] = body }));

    /// <summary>DELETE a reply — your own, any depth. Marks it deleted and drops it from
    /// every live read, but neither its replies nor anyone else's move.</summary>
    public static KipRequest DeleteReply(string id) =>
        new("DELETE", "community/replies/" + Seg(id), null);

    /// <summary>Mark or unmark a thread or reply helpful — an idempotent set, one per
    /// author.</summary>
    public static KipRequest Helpful(ThreadTarget target, bool on) =>
        new(on ? "PUT" : "DELETE", target.Path + "/helpful", null);

    /// <summary>Report a thread or reply. Idempotent per author and target.</summary>
    public static KipRequest Report(ThreadTarget target, ThreadReportReason reason, string? note = null)
    {
        // The reason is always sent, mapped through ThreadsKeys.Of.
        var body = new JsonObject { ["reason"] = ThreadsKeys.Of(reason) };
        // A null or empty note is left out rather than sent blank.
        if (!string.IsNullOrEmpty(note)) body["note"] = note;
        // The route comes from ThreadTarget.Path, so one builder serves both kinds of target; a
        // reply target yields community/replies/{id}/report.
        return new("POST", target.Path + "/report", Body(body));
    }

    /// <summary>Mute or unmute notifications for one thread you participate in. Muting is
    /// per participant and says nothing to anyone else.</summary>
    public static KipRequest SetSubscription(string threadId, bool muted) =>
        new("PUT", "community/threads/" + Seg(threadId) + "/subscription",
            Body(new JsonObject { ["muted"] = muted }));

    /// <summary>The RFC 9562 canonical form of an operation id.</summary>
    public static string OpId(Guid id) => id.ToString("D").ToLowerInvariant();
}
