/*
 * Describes a signed, single-use emergency release token and decides whether a presented code may
 * release anything. Verify first decodes the base64 payload and signature and checks the signature
 * against the pinned keys named by kid. Only then does it parse the JSON and check, in order, the
 * schema, device, trusted clock, time window, spent nonces, owner account and lock start. The
 * first check that fails throws an UnlockRefusedException carrying that refusal. The token itself
 * is a plain record; Scopes turns its scope string into what it actually releases.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalneTo.Core.Policy;

/// A one-time emergency release, signed, for one device, one scope and a
/// stated time.
///
/// It releases one thing, and only that thing for a stated time: one value,
/// or the whole lock.
public sealed record UnlockToken : IJsonOnDeserialized
{
	public const string CurrentSchema = "unlock/v1";

	/// <summary>
	/// Used when the properties are filled by an object initializer or by deserialization; because
	/// the members are required, the compiler demands every one of them there.
	/// </summary>
	public UnlockToken()
	{
	}

	/// <summary>
	/// SetsRequiredMembers lets callers use this constructor without an initializer, and Schema is
	/// always stamped with CurrentSchema.
	/// </summary>
	[SetsRequiredMembers]
	public UnlockToken(
		string device,
		string scope,
		string reason,
		DateTimeOffset issuedAt,
		DateTimeOffset notBefore,
		DateTimeOffset expiresAt,
		string nonce,
		string? account = null)
	{
		Schema = CurrentSchema;
		Device = device;
		Account = account;
		Scope = scope;
		Reason = reason;
		IssuedAt = issuedAt;
		NotBefore = notBefore;
		ExpiresAt = expiresAt;
		Nonce = nonce;
	}

	[JsonPropertyName("schema")]
	public required string Schema { get; init; }

	/// The device this is for. A token is not transferable between machines.
	[JsonPropertyName("device")]
	public required string Device { get; init; }

	/// The account it was issued for, if the writer can say. Compared with
	/// the owner of the lock it is asked to release.
	[JsonPropertyName("account")]
	public string? Account { get; init; }

	/// What it releases, and for how long (`notBefore` to `expiresAt`).
	///
	/// Exactly one of these:
	///   lock_open                    -- the whole lock comes off.
	///   loosen:<value>               -- that one value only,
	///                                   for its length.
	[JsonPropertyName("scope")]
	public required string Scope { get; init; }

	[JsonPropertyName("reason")]
	public required string Reason { get; init; }

	[JsonPropertyName("issuedAt")]
	public required DateTimeOffset IssuedAt { get; init; }

	[JsonPropertyName("notBefore")]
	public required DateTimeOffset NotBefore { get; init; }

	[JsonPropertyName("expiresAt")]
	public required DateTimeOffset ExpiresAt { get; init; }

	/// Single use.
	[JsonPropertyName("nonce")]
	public required string Nonce { get; init; }

	/// <summary>
	/// Computed on every read and never serialized, so only Scope travels in the JSON.
	/// </summary>
	[JsonIgnore]
	public UnlockScopes Scopes
	{
		get
		{
			// Matching is ordinal and exact, so "Lock_Open" or a scope with extra spaces is
			// unknown and releases nothing; "loosen:abc" yields the single value "abc".
			if (Scope == "lock_open")
				return new UnlockScopes(true, null);
			if (Scope.StartsWith("loosen:", StringComparison.Ordinal))
			{
				return new UnlockScopes(
					false,
					new[] { Scope["loosen:".Length..] });
			}
			// Unknown scope: it releases nothing.
			return UnlockScopes.None;
		}
	}

	/// <summary>
	/// Required members only demand that each property is present, and an explicit JSON null would
	/// still get through, so this rejects those nulls as well.
	/// </summary>
	void IJsonOnDeserialized.OnDeserialized()
	{
		if (Schema is null || Device is null || Scope is null ||
			Reason is null || Nonce is null)
		{
			throw new JsonException("An unlock token is missing a field.");
		}
	}
}

/// <summary>
/// Carries the refusal as a value, so callers can branch on the reason instead of parsing a
/// message.
/// </summary>
public sealed class UnlockRefusedException(UnlockRefusal refusal) : Exception
{
	public UnlockRefusal Refusal { get; } = refusal;
}

/// The lock a token is being asked to release.
///
/// A build that never passes a lock verifies exactly as before: every
/// argument defaults to "no extra check".
public readonly record struct UnlockLock(DateTimeOffset? StartedAt, string? Owner)
{
	/// No start and no owner, so nothing extra is checked.
	public static UnlockLock None => new(null, null);

	/// How far a token's issue time may precede the lock's start before it
	/// is refused, for honest clock skew.
	public static readonly TimeSpan Slack = TimeSpan.FromMinutes(5);
}

/// Takes a signed emergency code apart and decides whether it releases
/// anything. No IO, so the whole question is testable without a machine.
public sealed class UnlockVerifier
{
	private readonly PinnedSigningKeys _keys;

	public UnlockVerifier(IEnumerable<byte[]> publicKeys) => _keys = new PinnedSigningKeys(publicKeys);

	/// Returns the token if the code is genuine and may be used here and now.
	///
	/// <paramref name="spent"/> carries nonces already used.
	public UnlockToken Verify(
		SignedUnlock signed,
		string device,
		TrustedNow now,
		IReadOnlySet<string> spent,
		UnlockLock? lockHeld = default)
	{
		// With no lock passed, Owner and StartedAt are both null, so the account and lock-start
		// checks below are skipped.
		var held = lockHeld ?? UnlockLock.None;

		var payload = StrictBase64.Decode(signed.Payload);
		var signature = StrictBase64.Decode(signed.Sig);
		if (payload is null || signature is null)
			throw Refused(UnlockRefusal.Malformed);

		// Only these two outcomes throw; any other result falls through, so the payload is never
		// parsed until its signature has been checked.
		switch (_keys.Verify(signature, payload, signed.Kid))
		{
			case PinnedSigningKeys.Check.UnknownKey:
				throw Refused(UnlockRefusal.UnknownKey);
			case PinnedSigningKeys.Check.BadSignature:
				throw Refused(UnlockRefusal.BadSignature);
		}

		if (!PolicyJson.TryDecode(payload, PolicyJsonContext.Default.UnlockToken, out var token))
			throw Refused(UnlockRefusal.Malformed);
		if (token.Schema != UnlockToken.CurrentSchema)
			throw Refused(UnlockRefusal.UnknownSchema);
		if (token.Device != device)
			throw Refused(UnlockRefusal.WrongDevice);

		// The clock check has to come before the dates, or a machine with a
		// moved clock accepts codes it has no business accepting.
		if (!now.IsTrusted)
			throw Refused(UnlockRefusal.NotYet);
		// NotBefore is inclusive: a token with NotBefore 10:00 passes at exactly 10:00 and is
		// refused at 9:59.
		if (now.Date < token.NotBefore)
			throw Refused(UnlockRefusal.NotYet);
		// ExpiresAt is exclusive, so a release ends the moment it says it
		// does.
		if (now.Date >= token.ExpiresAt)
			throw Refused(UnlockRefusal.Expired);

		// Verify only reads the spent set and never records the nonce; a token stays reusable
		// until the caller spends it.
		if (spent.Contains(token.Nonce))
			throw Refused(UnlockRefusal.Spent);

		// A token is for the account the lock is bound to, ignoring case. A
		// token that names no account is refused here too.
		if (held.Owner is { } owner &&
			token.Account?.ToLowerInvariant() != owner.ToLowerInvariant())
		{
			// Both sides are lowercased invariantly, so an owner "ADMIN" accepts a token naming
			// "admin".
			throw Refused(UnlockRefusal.WrongAccount);
		}

		// A token issued before the lock it is asking to release is refused.
		if (held.StartedAt is { } lockStart && token.IssuedAt < lockStart - UnlockLock.Slack)
			throw Refused(UnlockRefusal.BeforeLock);

		// Reached only when every check has passed. Because of Slack, for a lock started at 12:00
		// a token issued at 11:56 passes and one issued at 11:54 is refused.
		return token;
	}

	private static UnlockRefusedException Refused(UnlockRefusal refusal)
		=> new(refusal);
}
