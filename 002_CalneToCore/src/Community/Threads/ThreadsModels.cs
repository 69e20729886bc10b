/*
 * Holds the outcome vocabulary of the threads surface: the sort order, the closed
 * ThreadsRefusalKind set, ThreadsOutcome for list operations, ThreadsRefusal with its mapping from
 * an HTTP answer, and ThreadsResult<T>, which carries either a value or a refusal. ThreadsCall
 * passes every non-OK answer to ThreadsRefusal.Of. Of prefers the body's error field, then its
 * code field, and otherwise falls back on the status through Fallback. Known codes map through
 * OfCode, and an unknown code also ends at Fallback, so every answer lands on exactly one kind.
 * Offline is never produced here; only ThreadsCall creates it, when the transport fails.
 */
using System.Text.Json.Nodes;
using CalneTo.Core.Kip;

namespace CalneTo.Core.Community.Threads;

/// <summary>A closed refusal the threads surface names — every server refusal maps onto
/// exactly one of these, or onto the local four.</summary>
/// <example>
/// A stock client switches on the value, never on the wire code:
/// <code>
/// switch (refusal.Kind)
/// {
///     case ThreadsRefusalKind.Off: row.Remove(); break;   // sweep the list
///     case ThreadsRefusalKind.Unavailable: ShowPausedNotice(); break;
///     default: ShowError(T.Phrase(Pala.Translated.Instance, refusal.Kind)); break;
/// }
/// </code>
/// </example>
public enum ThreadsRefusalKind
{
    /// <summary>
    /// Comes from "threads_off", or from a 404 whose body has neither error nor code, so an unknown
    /// route reads as the surface being off rather than as a missing item.
    /// </summary>
    Off,
    /// <summary>
    /// Comes from "threads_unavailable", or from a 503 with no recognised code.
    /// </summary>
    Unavailable,
    AccountRequired,
    /// <summary>
    /// Both "consent_required" and "consent_version" land here.
    /// </summary>
    ConsentRequired,
    AdultRequired,
    Restricted,
    MembersOnly,
    NotAuthor,
    Locked,
    NotOpen,
    OthersReplied,
    /// <summary>
    /// Comes from "version_mismatch", or from a 412 with no recognised code.
    /// </summary>
    VersionMismatch,
    /// <summary>
    /// Comes from "precondition_required", or from a 428 with no recognised code.
    /// </summary>
    PreconditionRequired,
    Duplicate,
    AlreadyReported,
    /// <summary>
    /// Comes from the wire code "too_many_replies" and is not a throttle, so it never carries
    /// RetryAfter.
    /// </summary>
    Full,
    /// <summary>
    /// Comes from any of three wire codes, with RetryAfter taken from the body. A 429 with no
    /// recognised code also lands here, but with RetryAfter null.
    /// </summary>
    RateLimited,
    /// <summary>
    /// Besides RateLimited, this is the only kind that keeps the body's retry_after.
    /// </summary>
    SlowMode,
    ContactDetails,
    /// <summary>
    /// Comes from the plural "links_not_allowed"; the singular code maps to LinkNotAllowed, so keep
    /// the two arms distinct.
    /// </summary>
    LinksLocked,
    /// <summary>
    /// Comes from "link_not_allowed" or "adult_link".
    /// </summary>
    LinkNotAllowed,
    /// <summary>
    /// The only kind that keeps the body's reason label.
    /// </summary>
    ContentRefused,
    TitleLength,
    BodyLength,
    NoteLength,
    BadVisibility,
    BadCursor,
    /// <summary>
    /// Comes from "not_found" or "unknown_topic", or from a 404 whose code is not recognised; a 404
    /// with no code at all is Off instead.
    /// </summary>
    NotFound,
    /// <summary>
    /// Comes from "gone", or from a 410 with no recognised code.
    /// </summary>
    Gone,
    /// <summary>
    /// Every 401 lands here, whatever its body says.
    /// </summary>
    SignedOut,
    /// <summary>
    /// The catch-all for statuses Fallback does not name; ThreadsCall also returns it when the
    /// reader yields null.
    /// </summary>
    Failed,
    /// <summary>
    /// Only ThreadsCall returns this, when the transport threw.
    /// </summary>
    Offline,
}

/// <summary>A list operation's end state: done (refusal null) or busy — a request of that
/// kind is already running and this one was not sent.</summary>
/// <remarks>
/// A dedicated result rather than a raw <c>bool</c>, so a fresh enum member widens the
/// switch instead of self-inverting a <c>true</c> test — and never nests as
/// <c>Result&lt;Result&lt;T, ThreadsRefusal&gt;, ThreadsRefusal&gt;</c>.
/// </remarks>
/// <example>
/// <code>
/// switch (await client.Join("tech news"))
/// {
///     case { IsDone: true }:   StopSpin(); break;
///     case { Busy: true }:     break; // the in-flight run owns the spinner
///     case { Refusal: { } r }: ShowError(T.Phrase(Pala.Translated.Instance, r.Kind)); break;
/// }
/// </code>
/// </example>
/// <param name="Refusal">The refusal, or null when the operation completed.</param>
/// <param name="Busy">True when a request of this operation's kind was already running.</param>
public sealed record ThreadsOutcome(ThreadsRefusal? Refusal = null, bool Busy = false)
{
    /// <summary>Settled with no refusal.</summary>
    public static readonly ThreadsOutcome Done = new();
    /// <summary>Already running — nothing was sent.</summary>
    public static readonly ThreadsOutcome AlreadyBusy = new(Busy: true);

    /// <summary>True only when the request completed without a refusal.</summary>
    public bool IsDone => Refusal is null && !Busy;
}

/// <summary>A closed refusal as clients switch on it, never on the wire name.</summary>
/// <example>
/// Into a stock client's own closed set, so that switch — which has no fallback arm on
/// most — cannot hit an unknown value:
/// <code>
/// switch (refusal.Kind)   // ThreadsRefusalKind, the client's own vocabulary
/// {
///     case ThreadsRefusalKind.Off:     row.Remove();         break; // sweep the list
///     case ThreadsRefusalKind.Locked:  SayLocked();          break;
///     case ThreadsRefusalKind.Gone:    SayRemoved();         break;
///     default:                         SayGenericError();    break;
/// }
/// </code>
/// </example>
/// <param name="Kind">The closed refusal family.</param>
/// <param name="RetryAfter">Seconds to wait, present only on the throttling refusals.</param>
/// <param name="Reason">The content scanner's reason label, on
/// <see cref="ThreadsRefusalKind.ContentRefused"/> — the one refusal shown verbatim
/// because the user must fix what they wrote.</param>
public sealed record ThreadsRefusal(
    ThreadsRefusalKind Kind, int? RetryAfter = null, string? Reason = null)
{
    /// <summary>The request never reached the service.</summary>
    public static readonly ThreadsRefusal Offline = new(ThreadsRefusalKind.Offline);
    /// <summary>Any other failure — a stock client's generic error seam.</summary>
    public static readonly ThreadsRefusal Failed = new(ThreadsRefusalKind.Failed);
    /// <summary>The thread or reply is gone.</summary>
    public static readonly ThreadsRefusal NotFound = new(ThreadsRefusalKind.NotFound);

    /// <summary>A bare kind as its refusal, with no wait and no reason.</summary>
    public static implicit operator ThreadsRefusal(ThreadsRefusalKind kind) => new(kind);

    /// <summary>A threads-less answer (an unknown route — a pre-deploy service, or the
    /// surface withdrawn) is OFF, not an error.</summary>
    public static ThreadsRefusal Of(int status, JsonNode? body)
    {
        // The 401 check runs before the body is read, so no body code can override it; Fallback's
        // own 401 arm is reached only when OfCode is called directly with an unknown code.
        if (status == 401) return new(ThreadsRefusalKind.SignedOut);
        // The error field wins, and code is consulted only when error is null or empty.
        var code = Wire.Str(body?["error"]);
        if (string.IsNullOrEmpty(code)) code = Wire.Str(body?["code"]);
        // With no usable code, a 404 becomes Off and any other status goes to Fallback; for
        // example, a bare 503 becomes Unavailable.
        if (string.IsNullOrEmpty(code))
            return new(status == 404
                ? ThreadsRefusalKind.Off
                : Fallback(status));
        // retry_after and reason are read for every code, but OfCode keeps RetryAfter only for the
        // throttle kinds and Reason only for content_refused;
        // {"error":"slow_mode","retry_after":30} gives SlowMode with RetryAfter 30.
        return OfCode(status, code, Wire.Int(body?["retry_after"]), Wire.Str(body?["reason"]));
    }

    /// <summary>Map a closed wire code onto its refusal.</summary>
    public static ThreadsRefusal OfCode(
        int status, string code, int? retryAfter = null, string? reason = null) => code switch
    {
        "threads_off" => new(ThreadsRefusalKind.Off),
        "threads_unavailable" => new(ThreadsRefusalKind.Unavailable),
        "account_required" => new(ThreadsRefusalKind.AccountRequired),
        "consent_required" or "consent_version" => new(ThreadsRefusalKind.ConsentRequired),
        "adult_required" => new(ThreadsRefusalKind.AdultRequired),
        "restricted" => new(ThreadsRefusalKind.Restricted),
        "members_only" => new(ThreadsRefusalKind.MembersOnly),
        "not_author" => new(ThreadsRefusalKind.NotAuthor),
        "locked" => new(ThreadsRefusalKind.Locked),
        "not_open" => new(ThreadsRefusalKind.NotOpen),
        "others_replied" => new(ThreadsRefusalKind.OthersReplied),
        "version_mismatch" => new(ThreadsRefusalKind.VersionMismatch),
        "precondition_required" => new(ThreadsRefusalKind.PreconditionRequired),
        "duplicate" => new(ThreadsRefusalKind.Duplicate),
        "already_reported" => new(ThreadsRefusalKind.AlreadyReported),
        "too_many_replies" => new(ThreadsRefusalKind.Full),
        "rate_limit_exceeded" or "rate_limited" or "too_many" => new(ThreadsRefusalKind.RateLimited, retryAfter),
        "slow_mode" => new(ThreadsRefusalKind.SlowMode, retryAfter),
        "contact_details" => new(ThreadsRefusalKind.ContactDetails),
        "links_not_allowed" => new(ThreadsRefusalKind.LinksLocked),
        "link_not_allowed" or "adult_link" => new(ThreadsRefusalKind.LinkNotAllowed),
        "content_refused" => new(ThreadsRefusalKind.ContentRefused, Reason: reason),
        "title_length" => new(ThreadsRefusalKind.TitleLength),
        "body_length" => new(ThreadsRefusalKind.BodyLength),
        "note_length" => new(ThreadsRefusalKind.NoteLength),
        "bad_visibility" => new(ThreadsRefusalKind.BadVisibility),
        "bad_cursor" => new(ThreadsRefusalKind.BadCursor),
        "not_found" or "unknown_topic" => new(ThreadsRefusalKind.NotFound),
        "gone" => new(ThreadsRefusalKind.Gone),
        _ => new(Fallback(status)),
    };

    /// <summary>A refusal with no body: the status is the whole answer.</summary>
    private static ThreadsRefusalKind Fallback(int status) => status switch
    {
        401 => ThreadsRefusalKind.SignedOut,
        404 => ThreadsRefusalKind.NotFound,
        410 => ThreadsRefusalKind.Gone,
        412 => ThreadsRefusalKind.VersionMismatch,
        428 => ThreadsRefusalKind.PreconditionRequired,
        429 => ThreadsRefusalKind.RateLimited,
        503 => ThreadsRefusalKind.Unavailable,
        _ => ThreadsRefusalKind.Failed,
    };
}

/// <summary>A refusal-closed outcome: a value, or a refusal.</summary>
/// <param name="Value">The answer, present only when <see cref="Ok"/>.</param>
/// <param name="Refusal">The refusal, present only when <see cref="Ok"/> is false.</param>
public readonly record struct ThreadsResult<T>(T? Value, ThreadsRefusal? Refusal)
{
    /// <summary>True when the operation completed and <see cref="Value"/> is set.</summary>
    public bool Ok => Refusal is null;
}
