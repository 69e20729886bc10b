/*
 * Holds the pinned Ed25519 public keys and their short ids, and checks signatures against them.
 * PinnedSigningKeys keeps only the 32-byte keys it is given and pairs each with its kid from
 * SigningKeys.Kid. Verify then tries the one key the kid names or, when there is no kid, all of
 * them.
 */
using System.Security.Cryptography;

namespace CalneTo.Core.Policy
{
    /// <summary>
    /// The Ed25519 public keys a policy document may be signed with. A signed policy is cached on disk
    /// and read while unlocked, so accepting an attacker's key would let them make Settings say
    /// whatever they like about what we block; the keys are baked into the binary rather than read
    /// from that file or the network. <see cref="PinnedSigningKeys"/> does the checking; this class
    /// is public so the signing tool and the tests compute key ids the same way we do.
    /// </summary>
    public static class SigningKeys
    {
#pragma warning disable CA1861
        /// <summary>The pinned public keys, 32 bytes each. A fresh list is returned on every call;
        /// the client tolerates a key it does not know.</summary>
        public static IReadOnlyList<byte[]> Pinned => [Convert.FromBase64String(
            "8s/hpR8PA4ZGlvPnUGl9vOcLtDIQMCofpyXwNk3P5v8=")];
#pragma warning restore CA1861

        /// <summary>The 16-hex key id a signature carries as kid: the first eight bytes of the key's SHA-256.</summary>
        public static string Kid(ReadOnlySpan<byte> rawPublicKey)
            => Convert.ToHexStringLower(SHA256.HashData(rawPublicKey).AsSpan(0, 8));
    }

    /// <summary>Checks signatures against a set of pinned public keys.</summary>
    internal sealed class PinnedSigningKeys
    {
        /// <summary>
        /// Three outcomes let a caller tell a key it cannot judge apart from a signature that
        /// fails.
        /// </summary>
        public enum Check
        {
            Good,        // the bytes are signed by a key in the set
            UnknownKey,  // the signature names a kid we do not hold, so we cannot judge it
            BadSignature // the named key's signature does not match
        }

        /// <summary>
        /// Each entry holds its own copy of the key bytes, so later changes to the caller's arrays
        /// do not affect verification.
        /// </summary>
        private readonly List<(string Kid, byte[] Key)> _keys;

        /// <summary>
        /// Keys of any length other than 32 are dropped silently. Duplicates are kept, and a kid
        /// lookup uses the first match.
        /// </summary>
        public PinnedSigningKeys(IEnumerable<byte[]> raw) => _keys = raw.Where(key => key.Length == 32).Select(key => (SigningKeys.Kid(key), key.ToArray())).ToList();

        public bool IsEmpty => _keys.Count == 0;

        /// <summary>
        /// With a kid, only that key is tried: a kid we do not hold is reported as unknown, and a
        /// mismatch is bad even though another key might have verified the bytes.
        /// Without one, every key is tried.
        /// </summary>
        public Check Verify(byte[] signature, byte[] bytes, string? kid)
        {
            if (kid is not null)
            {
                // A default tuple has a null Key, which is how a missing kid shows up. The
                // comparison is case-sensitive, so an upper-case hex kid never matches Kid's
                // lower-case output.
                var entry = _keys.FirstOrDefault(entry => entry.Kid == kid);
                if (entry.Key is null)
                {
                    return Check.UnknownKey;
                }
                return Crypto.Ed25519.Verify(signature, bytes, entry.Key) ? Check.Good : Check.BadSignature;
            }
            // Any stops at the first key that verifies. With no keys at all it returns false, so a
            // check without a kid then reports BadSignature rather than UnknownKey.
            return _keys.Any(entry => Crypto.Ed25519.Verify(signature, bytes, entry.Key)) ? Check.Good : Check.BadSignature;
        }
    }
}
