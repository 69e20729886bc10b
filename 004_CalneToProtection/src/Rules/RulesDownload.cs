/*
 * Turns the update server's answers into decisions without doing any network I/O itself.
 * ReadManifest checks a manifest response: its status, its size, its schema and channel, and the
 * bundle URL it names. Wants, RefuseBundle and Adopt then decide, in that order, whether to fetch
 * the bundle, whether the fetched bytes match the manifest, and whether the verified bundle may
 * replace the one in force. Next turns the failure count and Retry-After into the next check time.
 * AtStart picks the bundle to begin with, and Serialize and Deserialize persist the download state
 * through the same source-generated JSON context.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using CalneTo.Core.Rules;

namespace CalneTo.Protection.Rules;

/// <summary>
/// What the rules download decides at each step, kept away from the socket so
/// that each case — the 304, the 200 whose bytes hash to something else, the
/// backoff — is provable in a test without one.
/// </summary>
public static class RulesDownload
{
    /// <summary>Where never changes. The bundle it names must sit on the same host, so a DNS step can't buy a download they couldn't buy otherwise.</summary>
    public static readonly Uri ManifestUrl = new("https://updates.example/rules/macos/latest.json");
    /// <summary>
    /// The normal interval between checks when nothing has failed; Next scales it by up to ten
    /// percent either way.
    /// </summary>
    public static readonly TimeSpan Every = TimeSpan.FromHours(6);
    public static readonly TimeSpan FirstRetry = TimeSpan.FromMinutes(15);

    /// <summary>
    /// The wait after <paramref name="failures"/> failures in a row: FirstRetry, doubled for each
    /// failure after the first, never past Every (15 min, 30 min, 1 h, ... 6 h).
    /// </summary>
    private static TimeSpan Backoff(int failures) =>
        TimeSpan.FromTicks(Math.Min(Every.Ticks, FirstRetry.Ticks << Math.Clamp(failures - 1, 0, 10)));

    /// <summary>
    /// One answer from the manifest, and the intent it carries into the next
    /// step. The status stops here: <c>Unchanged</c> is <i>don't fetch</i>,
    /// not <i>keep trying</i>, and <c>Retry</c> is the only constructor that
    /// may say how long to wait out the transport.
    /// </summary>
    public abstract record ManifestOutcome
    {
        /// <summary>
        /// The private constructor means the four nested records are the only possible outcomes, so
        /// a switch over them covers every case.
        /// </summary>
        private ManifestOutcome() { }

        public sealed record Manifest(RulesManifest Value, string? ETag) : ManifestOutcome;
        public sealed record Unchanged : ManifestOutcome;
        public sealed record Retry(TimeSpan? After) : ManifestOutcome;
        public sealed record Refused(string Reason) : ManifestOutcome;
    }

    /// <summary>
    /// Decides what a manifest request came back with. Off the socket: a
    /// status, a Retry-After, a manifest that names somewhere the producer
    /// does not host — each is a value to feed in rather than a thing to arrange.
    /// </summary>
    /// <remarks>
    /// The manifest's own answer is bounded before it is trusted (4 KB) and
    /// deserialized through the closed context, since a source generator with
    /// no converters is what keeps this path free of reflection the IL trimmer
    /// has to guess about.
    /// </remarks>
    public static ManifestOutcome ReadManifest(int? status, string? etag, TimeSpan? retryAfter, byte[]? body,
        Uri? manifestUrl = null)
    {
        manifestUrl ??= ManifestUrl;
        // A null Retry-After here leaves the wait to the failure count in Next.
        if (status is null) return new ManifestOutcome.Retry(default); // The transport stumbled. The ladder is what decides how long to wait.

        switch (status)
        {
            case (int)HttpStatusCode.OK: break;
            case (int)HttpStatusCode.NotModified: return new ManifestOutcome.Unchanged();
            // Every other status, whether a client or a server error, becomes Retry, carrying the
            // producer's Retry-After if one came.
            default: return new ManifestOutcome.Retry(retryAfter);
        }

        RulesManifest? manifest = null;
        // A null body or one over 4096 bytes is never parsed, so it ends up refused as
        // not_a_manifest below.
        if (body is { Length: <= 4096 })
            try { manifest = JsonSerializer.Deserialize(body, RulesJson.Default.RulesManifest); }
            catch (JsonException) { } // Not JSON, not the shape, or a field with the wrong type. All the same answer.
        if (manifest is null || manifest.Schema is null || manifest.Url is null || manifest.Sha256 is null)
            return new ManifestOutcome.Refused("not_a_manifest");

        if (manifest.Schema != "rules-manifest/v1" || manifest.Channel != "macos")
            return new ManifestOutcome.Refused("not_this_channel");

        // Size must lie between 112 and 1 << 25 (33,554,432) bytes. The hash must be exactly 64
        // lowercase hex characters, so an uppercase digest is refused here rather than failing the
        // comparison in RefuseBundle.
        if (manifest.Size is < 112 or > (1 << 25) || manifest.Sha256.Length != 64 || !manifest.Sha256.All(char.IsAsciiHexDigitLower))
            return new ManifestOutcome.Refused("bad_manifest");
        // The bundle must be an absolute URL with the manifest's scheme, the same host (compared
        // ignoring case) and a path starting with /rules/; a path such as /other/x.sxrb on the
        // right host is still refused.
        if (!Uri.TryCreate(manifest.Url, UriKind.Absolute, out var bundle) ||
            bundle.Scheme != manifestUrl.Scheme || bundle.Host is var host && !string.Equals(host, manifestUrl.Host, StringComparison.OrdinalIgnoreCase) ||
            !bundle.AbsolutePath.StartsWith("/rules/", StringComparison.Ordinal))
            return new ManifestOutcome.Refused("bundle_elsewhere");

        // The ETag from the response travels with the manifest, so the caller gets both from a
        // single value.
        return new ManifestOutcome.Manifest(manifest, etag);
    }

    /// <summary>
    /// Whether the manifest describes a bundle worth the bytes: one newer than
    /// the version in force.
    /// </summary>
    public static bool Wants(RulesManifest manifest, ulong versionInForce) => manifest.Version > versionInForce;

    /// <summary>
    /// Whether the bytes that came back are the bundle the manifest spoke
    /// about — and, when they are not, why not.
    /// </summary>
    public static string? RefuseBundle(RulesManifest manifest, int? status, byte[]? body)
    {
        if (status != (int)HttpStatusCode.OK) return "status";
        // Checking the length before hashing means a body of the wrong size is never hashed.
        if (body is null || body.Length != manifest.Size) return "size";
        // Lowercase hex output matches the lowercase-only digest that ReadManifest accepts.
        if (Convert.ToHexStringLower(SHA256.HashData(body)) != manifest.Sha256) return "sha256";
        // For a manifest that passed ReadManifest, the body is already known to be at least 112
        // bytes long, so taking the first four bytes cannot run past the end.
        if (!body.AsSpan(0, 4).SequenceEqual("SXRB"u8)) return "not_a_bundle";
        return null;
    }

    /// <summary>
    /// When to ask next. Without failures, after <see cref="Every"/>; after a
    /// failure, after the backoff for that many failures or the Retry-After the
    /// producer asked for, whichever is longer. Either way 10% of jitter
    /// either side, so that a network's laptops don't ask in step.
    /// </summary>
    public static DateTimeOffset Next(DateTimeOffset now, int failures, TimeSpan? retryAfter, double spread)
    {
        // With failures above zero, the delay is the larger of Backoff(failures) and the
        // Retry-After; a missing Retry-After counts as zero.
        var delay = failures == 0 ? Every : TimeSpan.FromTicks(Math.Max(Backoff(failures).Ticks, (retryAfter ?? TimeSpan.Zero).Ticks));
        // The spread is clamped to [-1, 1], which gives a factor between 0.9 and 1.1. For example,
        // with no failures and a spread of 0.5, six hours becomes 6.3 hours, or 6h18m.
        var interval = delay * (1 + 0.1 * Math.Clamp(spread, -1, 1));
        return now + interval;
    }

    /// <summary>
    /// Verifies a downloaded bundle against the trusted keys and takes it only
    /// when its version is not below the one in force; with no keys, a bundle
    /// that doesn't verify or an older one, the answer is null.
    /// </summary>
    public static RuleBundle? Adopt(byte[] data, IReadOnlyList<byte[]> keys, ulong? inForce)
    {
        // Without keys, nothing could be verified, so the bundle is not parsed at all.
        if (keys.Count == 0) return null;
        try
        {
            var bundle = RuleBundle.FromSigned(data, keys);
            // An equal version is accepted, and a null version in force counts as 0, so any
            // verified bundle is taken when nothing is installed.
            return bundle.RulesVersion >= (inForce ?? 0) ? bundle : null;
        }
        catch (RuleBundle.FormatException) { return null; }
    }

    /// <summary>
    /// Which bundle to start with: the downloaded one, unless the baseline
    /// built into the app is newer; whichever exists when only one does.
    /// </summary>
    public static RuleBundle? AtStart(RuleBundle? download, RuleBundle? baseline)
    {
        if (download is null) return baseline;
        if (baseline is null) return download;
        // On equal versions the downloaded bundle wins.
        return download.RulesVersion < baseline.RulesVersion ? baseline : download;
    }

    internal static byte[] Serialize(RulesDownloadState state) =>
        JsonSerializer.SerializeToUtf8Bytes(state, RulesJson.Default.RulesDownloadState);

    internal static RulesDownloadState Deserialize(byte[] data)
    {
        // A JSON null literal and unparsable bytes both give a fresh default state.
        try { return JsonSerializer.Deserialize(data, RulesJson.Default.RulesDownloadState) ?? new RulesDownloadState(); }
        catch (JsonException) { return new RulesDownloadState(); } // Damaged means re-fetchable, never fatal
    }
}
