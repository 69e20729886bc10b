/*
 * Tests the rules updater's decisions against a mirror played in memory: a newer bundle signed by
 * a key the updater trusts is taken into the rules in force, and one whose signature does not
 * verify against the pinned keys is refused with the old bundle kept. The trusted key is made
 * here for the test alone and handed to the updater; no key of the pinned set is made.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using CalneTo.Core.Policy;
using CalneTo.Core.Rules;
using CalneTo.Protection.Policy;
using CalneTo.Protection.Rules;
using Org.BouncyCastle.Crypto.Parameters;

namespace CalneTo.Tests.Protection;

/// <summary>RulesUpdater's manifest-then-bundle pass.</summary>
public sealed class RulesDownloadTests : IDisposable
{
    private static readonly Uri Manifest = new("http://rules.test/rules/latest.json");
    private readonly string _folder = Directory.CreateTempSubdirectory("calneto-rules-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>Serves one manifest and one bundle, as the mirror would.</summary>
    private sealed class Mirror(byte[] manifest, byte[] bundle) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new ByteArrayContent(request.RequestUri == Manifest ? manifest : bundle),
            });
    }

    private static (byte[] Bundle, byte[] Manifest) Published(byte[] seed, ulong version)
    {
        var writer = new RuleBundleWriter(version, 0, 1, 2);
        writer.SuffixHosts.Add("newly-listed.test");
        var bundle = writer.Build(seed);
        var manifest = $$"""
            {"schema":"rules-manifest/v1","channel":"macos","version":{{version}},"sha256":"{{Convert.ToHexStringLower(SHA256.HashData(bundle))}}","size":{{bundle.Length}},"url":"http://rules.test/rules/{{version}}.sxrb"}
            """;
        return (bundle, Encoding.UTF8.GetBytes(manifest));
    }

    private (RulesStore Store, RulesUpdater Updater) Updater(byte[] seed, IReadOnlyList<byte[]>? keys)
    {
        var store = new RulesStore(PolicyAuthority.RulesFor(new PolicyDocument(), Baseline.Load()));
        var (bundle, manifest) = Published(seed, store.Current.Bundle!.RulesVersion + 1);
        var http = new HttpClient(new Mirror(manifest, bundle));
        return (store, new RulesUpdater(http, store, new RulesFiles(_folder), keys, null, Manifest));
    }

    [Fact]
    public async Task Newer_bundle_signed_by_a_trusted_key_is_taken()
    {
        var seed = RandomNumberGenerator.GetBytes(32);
        var trusted = new Ed25519PrivateKeyParameters(seed, 0).GeneratePublicKey().GetEncoded();
        var (store, updater) = Updater(seed, [trusted]);

        var inForce = await updater.CheckOnceAsync(default);

        Assert.Equal(2UL, inForce);
        Assert.Equal(2UL, store.Current.Bundle!.RulesVersion);
        Assert.True(store.Current.Bundle.Contains("newly-listed.test", RuleBundle.Section.SuffixHosts));
        Assert.True(File.Exists(new RulesFiles(_folder).Bundle));
    }

    [Fact]
    public async Task Bundle_not_signed_by_a_pinned_key_is_refused_and_the_old_one_kept()
    {
        var (store, updater) = Updater(RandomNumberGenerator.GetBytes(32), null);

        await updater.CheckOnceAsync(default);

        Assert.Equal("bundle refused: signature or version", updater.LastOutcome);
        Assert.Equal(1UL, store.Current.Bundle!.RulesVersion);
        Assert.False(File.Exists(new RulesFiles(_folder).Bundle));
    }

    [Fact]
    public void Manifest_naming_a_bundle_elsewhere_is_refused()
    {
        var body = """{"schema":"rules-manifest/v1","channel":"macos","version":9,"sha256":"abababababababababababababababababababababababababababababababab","size":200,"url":"http://elsewhere.test/rules/9.sxrb"}"""u8.ToArray();

        var outcome = RulesDownload.ReadManifest(200, null, null, body, Manifest);

        Assert.Equal("bundle_elsewhere", Assert.IsType<RulesDownload.ManifestOutcome.Refused>(outcome).Reason);
    }
}
