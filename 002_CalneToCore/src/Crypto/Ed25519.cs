/*
 * Signs and checks Ed25519 signatures (RFC 8032, pure Ed25519) for the rules bundles and the
 * policy keys. The arithmetic is BouncyCastle's, which is managed code and so loads the same on
 * x64 and arm64; this class only hands the bytes over and turns a malformed key or signature into
 * a failed check.
 */
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace CalneTo.Core.Crypto;

/// <summary>Ed25519 signing and verification over whole messages.</summary>
public static class Ed25519
{
    /// <summary>The length of a public key and of a private key's seed, in bytes.</summary>
    public const int KeySize = 32;

    /// <summary>The length of a signature, in bytes.</summary>
    public const int SignatureSize = 64;

    /// <summary>
    /// Whether <paramref name="signature"/> is the signature of <paramref name="message"/> under
    /// <paramref name="publicKey"/>. A key or signature of the wrong length never verifies.
    /// </summary>
    public static bool Verify(ReadOnlySpan<byte> signature, ReadOnlySpan<byte> message, ReadOnlySpan<byte> publicKey)
    {
        if (signature.Length != SignatureSize || publicKey.Length != KeySize) return false;
        var verifier = new Ed25519Signer();
        // A 32-byte key that is no point on the curve is refused by BouncyCastle with an ArgumentException.
        try { verifier.Init(false, new Ed25519PublicKeyParameters(publicKey.ToArray())); }
        catch (ArgumentException) { return false; }
        var bytes = message.ToArray();
        verifier.BlockUpdate(bytes, 0, bytes.Length);
        return verifier.VerifySignature(signature.ToArray());
    }

    /// <summary>The 64-byte signature of <paramref name="message"/> under the 32-byte private key seed.</summary>
    public static byte[] Sign(ReadOnlySpan<byte> privateKey, ReadOnlySpan<byte> message)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, new Ed25519PrivateKeyParameters(privateKey.ToArray()));
        var bytes = message.ToArray();
        signer.BlockUpdate(bytes, 0, bytes.Length);
        return signer.GenerateSignature();
    }
}
