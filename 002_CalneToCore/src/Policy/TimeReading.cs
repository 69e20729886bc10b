/*
 * Turns one key-server exchange into either a signed envelope or a named problem, and decides when
 * the next exchange happens. The caller asks TimeAsking.ShouldAsk before a request and reports
 * Answered or Failed after it. TimeAnswer.Read classifies the status and body. TimeVerifier checks
 * the envelope's signature, schema, nonce and roundtrip before returning its server time. The
 * nonce from TimeAnswer.Nonce must be kept from the request until Verify, since the signed
 * TimeToken has to echo it.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalneTo.Core.Policy;

/// <summary>
/// What one ask to the key server came to: either a signed envelope to verify,
/// or the problem that kept one from arriving.
/// </summary>
public readonly record struct TimeReading(SignedUnlock? Envelope, TimeProblem? Problem);

/// <summary>
/// Reading the server's answer, and the nonce.
/// 
/// Works over plain values, so it can be tested with a constructed status and
/// body.
/// </summary>
public static class TimeAnswer
{
    /// <summary>
    /// What one answer said. `failed` is a transport that said nothing at all;
    /// `status` is the HTTP status otherwise.
    /// </summary>
    public static TimeReading Read(int? status, byte[]? body, bool failed)
    {
        // A missing status counts as no answer, the same as a transport failure, whatever the body
        // holds.
        if (failed || status is null) return new TimeReading(null, TimeProblem.Unreachable);

        // Checked before the 200 case. A 503 without the marker, a 200 whose body does not decode,
        // and every other status all end as NotCalneTo.
        if (status == 503 && body is not null
            && System.Text.Encoding.UTF8.GetString(body).Contains("signing_off", StringComparison.Ordinal))
            return new TimeReading(null, TimeProblem.SigningOff);

        // A 200 counts only if the body decodes as an envelope with non-empty payload and sig. The
        // signature itself is checked later, in TimeVerifier.Verify.
        if (status == 200 && body is not null
            && PolicyJson.TryDecode<SignedUnlock>(
                   body, PolicyJsonContext.Default.SignedUnlock, out var signed)
            && signed.Payload.Length > 0 && signed.Sig.Length > 0)
            return new TimeReading(signed, null);

        return new TimeReading(null, TimeProblem.NotCalneTo);
    }

    /// <summary>
    /// A fresh nonce of 32 characters from a URL-safe alphabet.
    /// </summary>
    public static string Nonce() =>
        RandomNumberGenerator.GetString(NonceAlphabet, 32);

    /// <summary>
    /// There are 64 characters, so each of the 32 positions is a uniform pick from 64, giving the
    /// nonce 192 random bits.
    /// </summary>
    private const string NonceAlphabet =
        "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_";
}

/// <summary>
/// The latch deciding when the device asks the server for the time. It is
/// pure state over plain doubles, so its tests need neither a clock nor a
/// network.
/// 
/// `now` is seconds on the caller's monotonic clock.
/// </summary>
public sealed class TimeAsking(double now)
{
    /// <summary>How often the device asks when all is well: six hours.</summary>
    public const double Refresh = 21_600.0;

    /// <summary>The first retry after nothing usable came back.</summary>
    public const double FirstRetry = 10.0;

    /// <summary>The retry ceiling: an unanswered ask is retried within 15 minutes.</summary>
    public const double LongestRetry = 900.0;

    /// <summary>
    /// A floor under the spacing of asks, so forced asks cannot drive the
    /// device to ask back to back.
    /// </summary>
    public const double MinimumGap = 5.0;

    /// <summary>The next moment an ask is wanted.</summary>
    public double? DueAt { get; private set; } = now;

    /// <summary>
    /// Failures counts consecutive failed asks since the last verified answer or poke.
    /// </summary>
    public int Failures { get; private set; }
    public bool Asking { get; private set; }
    public double? LastAskAt { get; private set; }

    /// <summary>
    /// Whether the host reported no connectivity, so an ask would be wasted.
    /// Only `Network` writes it, never a failed ask.
    /// </summary>
    public bool Offline { get; private set; }

    /// <summary>
    /// Whether to ask now, and records the attempt.
    /// 
    /// Nothing is asked while an ask is in flight, while offline, before the
    /// due moment, or within `MinimumGap` of the last ask. None of these
    /// consume the latch: it stands until an ask is actually made.
    /// </summary>
    public bool ShouldAsk(double now)
    {
        // A null DueAt blocks asking entirely. The constructor sets DueAt to the starting moment,
        // so the first call at or after it asks.
        if (Asking || Offline || DueAt is not { } due || due > now) return false;
        // Example: an ask at 100 fails at 101, and a Poke at 102 makes it due again.
        // ShouldAsk(103) still refuses because only 3 seconds have passed, and ShouldAsk(105)
        // asks.
        if (LastAskAt is { } last && now - last < MinimumGap) return false;
        // Every true result must be followed by Answered or Failed, or Asking stays set and
        // ShouldAsk keeps returning false.
        Asking = true;
        LastAskAt = now;
        return true;
    }

    /// <summary>
    /// A verified answer: reset the backoff and schedule the next ask.
    /// </summary>
    public void Answered(double now)
    {
        Asking = false;
        Failures = 0;
        DueAt = now + Refresh;
    }

    /// <summary>
    /// Nothing usable came back. The retry is parked on `DueAt`, further out
    /// with each failure.
    /// </summary>
    public void Failed(double now)
    {
        Asking = false;
        Failures += 1;
        // Example: three failures in a row, the last at 500, park the retry at 500 + 40 = 540.
        DueAt = now + Retry(Failures);
    }

    /// <summary>
    /// Reset the backoff and make the next ask due at once.
    /// </summary>
    public void Poke(double now)
    {
        // Asking is left as it is, so a poke during an ask in flight waits for that ask to end,
        // and MinimumGap still applies.
        Failures = 0;
        DueAt = now;
    }

    /// <summary>
    /// Record connectivity, making an ask due at once when the network
    /// returns. The flag is cleared before the poke, so the returned network
    /// is not seen as offline.
    /// </summary>
    public void Network(bool online, double now)
    {
        // Only an offline-to-online change pokes. Repeated online reports, or going offline, leave
        // DueAt and the backoff untouched.
        var returned = Offline && online;
        Offline = !online;
        if (returned) Poke(now);
    }

    /// <summary>
    /// One rung of the retry ladder. `failures` is 1 for the first failure;
    /// the wait doubles from `FirstRetry` and is capped at `LongestRetry`.
    /// </summary>
    public static double Retry(int failures) =>
        Math.Min(LongestRetry, FirstRetry * Math.Pow(2.0, Math.Max(0, failures - 1)));
}

/// <summary>
/// The signed payload of a /time answer: the server's time, and the `nonce`
/// of the request it answers, so a captured envelope cannot answer for a
/// request it was not made for.
/// </summary>
public sealed record TimeToken : IJsonOnDeserialized
{
    /// <summary>The only schema this client reads.</summary>
    public const string CurrentSchema = "time/v1";

    public TimeToken() { }

    [SetsRequiredMembers]
    public TimeToken(DateTimeOffset serverTime, string nonce)
    {
        Schema = CurrentSchema;
        ServerTime = serverTime;
        Nonce = nonce;
    }

    [JsonPropertyName("schema")] public required string Schema { get; init; }
    [JsonPropertyName("serverTime")] public required DateTimeOffset ServerTime { get; init; }
    [JsonPropertyName("nonce")] public required string Nonce { get; init; }

    void IJsonOnDeserialized.OnDeserialized()
    {
        // required makes the properties present in JSON but still lets them arrive as null. This
        // throw turns that case into a deserialization error.
        if (Schema is null || Nonce is null)
            throw new JsonException("A time token needs its schema and nonce.");
    }
}

/// <summary>
/// The server's time answer could not be believed, as distinct from no answer
/// having arrived at all.
/// </summary>
public sealed class TimeRefusedException(TimeRefusal refusal) : Exception($"Time answer refused: {refusal}.")
{
    public TimeRefusal Refusal { get; } = refusal;
}

/// <summary>
/// Verifies a /time answer against the pinned keys, the nonce asked with, and
/// the time the roundtrip took.
/// </summary>
public sealed class TimeVerifier(IEnumerable<byte[]> publicKeys)
{
    /// <summary>
    /// A ceiling on the request plus the answer. An answer arriving after more
    /// than this is refused, since it may have been held back and re-sent.
    /// </summary>
    public static readonly TimeSpan MaxRoundTrip = TimeSpan.FromSeconds(20);

    private readonly PinnedSigningKeys _keys = new(publicKeys);

    public DateTimeOffset Verify(SignedUnlock signed, string nonce, TimeSpan roundTrip)
    {
        var payload = StrictBase64.Decode(signed.Payload) is { } p ? p : throw Refused(TimeRefusal.Malformed);
        var sig = StrictBase64.Decode(signed.Sig) is { } s ? s : throw Refused(TimeRefusal.Malformed);

        // The signature is checked over the raw payload bytes before they are parsed, so unsigned
        // JSON never reaches the decoder. Any result other than the two listed falls through.
        switch (_keys.Verify(sig, payload, signed.Kid))
        {
            case PinnedSigningKeys.Check.UnknownKey: throw Refused(TimeRefusal.UnknownKey);
            case PinnedSigningKeys.Check.BadSignature: throw Refused(TimeRefusal.BadSignature);
        }

        if (!PolicyJson.TryDecode<TimeToken>(payload, PolicyJsonContext.Default.TimeToken, out var token))
            throw Refused(TimeRefusal.Malformed);
        if (token.Schema != TimeToken.CurrentSchema) throw Refused(TimeRefusal.UnknownSchema);
        // An empty expected nonce is refused even when the token's nonce is empty too, so a call
        // without a real nonce cannot succeed.
        if (token.Nonce != nonce || nonce.Length == 0) throw Refused(TimeRefusal.WrongNonce);

        // A negative roundtrip is refused as TooSlow too. Example: 19 or exactly 20 seconds
        // passes, and 21 seconds is refused.
        if (roundTrip < TimeSpan.Zero || roundTrip > MaxRoundTrip) throw Refused(TimeRefusal.TooSlow);

        return token.ServerTime;
    }

    private static TimeRefusedException Refused(TimeRefusal refusal) => new(refusal);
}
