/*
 * Maps the HTTP status and parsed body of a learn endpoint's reply to an outcome. The outcome is
 * LearnSent for a progress upload, LearnFetched for a content fetch, or a list of rows for a
 * progress listing. Both records have private constructors, so each Kind comes only from its
 * factory or shared instance. Payload fields are filled only for the kinds that carry them. Body
 * parsing is handed to LearnProgressWire and LearnV2Parse, together with the caller's now.
 */
namespace CalneTo.Core.Learn;

using System.Text.Json.Nodes;

// The outcome of sending a progress row to the account.
public sealed record LearnSent
{
    private LearnSent(Kinds kind, LearnProgressRow? row = null)
    {
        Kind = kind;
        Row = row;
    }

    public Kinds Kind { get; }
    public LearnProgressRow? Row { get; }

    // Row is null when a 2xx reply carried no usable record. Distinct from Failed: the status was a success.
    public static LearnSent Merged(LearnProgressRow? row) => new(Kinds.Merged, row);
    public static readonly LearnSent NoAccount = new(Kinds.NoAccount, null);
    public static readonly LearnSent Refused = new(Kinds.Refused, null);
    public static readonly LearnSent Failed = new(Kinds.Failed, null);

    public enum Kinds { Merged, NoAccount, Refused, Failed }
}

public sealed record LearnFetched
{
    private LearnFetched(Kinds kind, byte[]? data = null, string? etag = null, bool offline = false)
    {
        Kind = kind;
        Data = data;
        ETag = etag;
        Offline = offline;
    }

    public Kinds Kind { get; }
    public byte[]? Data { get; }
    public string? ETag { get; }
    public bool Offline { get; }

    public static LearnFetched Fresh(byte[] data, string etag) => new(Kinds.Fresh, data, etag, false);
    public static readonly LearnFetched NotModified = new(Kinds.NotModified, null, null, false);
    public static readonly LearnFetched Gone = new(Kinds.Gone, null, null, false);
    /// <summary>
    /// Offline is the only flag that separates one failure from another. Fetched itself always
    /// passes false.
    /// </summary>
    public static LearnFetched Failed(bool offline) => new(Kinds.Failed, null, null, offline);

    public enum Kinds { Fresh, NotModified, Gone, Failed }
}

// The per-status interpretation of the learn endpoints' replies, kept in one place; the HTTP transport stays with
// the caller.
public static class LearnAnswers
{
    public static LearnSent Sent(int status, JsonNode? json, long now)
    {
        // Any 2xx counts as a success, so 201 and 204 also end up as Merged.
        if (status is >= 200 and < 300)
        {
            // present reports whether the reply held a record at all.
            var row = LearnProgressWire.Reply(json, out var present);
            // Progress can itself yield null, as the OfType filter in Rows shows. So Merged can
            // carry null even when present is true.
            return LearnSent.Merged(present ? LearnV2Parse.Progress(row!, now) : null);
        }
        // Any other status, such as 3xx or 500, becomes Failed.
        return status switch
        {
            401 => LearnSent.NoAccount,
            400 or 404 => LearnSent.Refused,
            _ => LearnSent.Failed,
        };
    }

    /// <summary>
    /// A 2xx passes the body and etag through exactly as the caller gave them.
    /// </summary>
    public static LearnFetched Fetched(int status, byte[]? body, string? etag) => status switch
    {
        >= 200 and < 300 => LearnFetched.Fresh(body!, etag!),
        304 => LearnFetched.NotModified,
        404 => LearnFetched.Gone,
        _ => LearnFetched.Failed(false),
    };

    // The rows to merge, leaving out any row that could not be parsed, or null when the status was not a success
    // or the bytes were not a list at all.
    public static IReadOnlyList<LearnProgressRow>? Rows(int status, JsonNode? json, long now)
    {
        // The range check matches the one in Sent, so a 204 still goes on to parsing.
        if (status < 200 || status >= 300) return null;
        var wire = LearnProgressWire.List(json);
        if (wire is null) return null;
        // If three wire rows arrive and Progress yields null for one, the result holds the other
        // two, in their original order.
        return [.. wire.Select(w => LearnV2Parse.Progress(w, now)).OfType<LearnProgressRow>()];
    }
}
