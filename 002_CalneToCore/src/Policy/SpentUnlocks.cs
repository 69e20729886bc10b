/*
 * Records used nonces against their token's expiry, so one emergency code releases nothing twice.
 * Spend adds or overwrites an entry, All hands Verify a fresh copy of the keys, and Prune trims
 * the dictionary back to Limit once it grows past it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalneTo.Core.Policy;

/// The nonces already used, so an emergency code releases nothing twice.
public sealed class SpentUnlocks : IJsonOnDeserialized
{
	public const int Limit = 2000;

	[JsonPropertyName("nonces")]
	[JsonRequired]
	[JsonInclude]
	public Dictionary<string, DateTimeOffset> Nonces { get; internal set; } =
		new(StringComparer.Ordinal);

	[JsonIgnore]
	public IReadOnlySet<string> All =>
		Nonces.Keys.ToHashSet(StringComparer.Ordinal);

	public void Spend(UnlockToken token)
		=> Nonces[token.Nonce] = token.ExpiresAt;

	public void Prune(TrustedNow now)
	{
		if (Nonces.Count <= Limit)
			return;
		// Keeps the Limit entries with the latest expiry: with 2001 entries, the one expiring
		// earliest is dropped.
		Nonces = Nonces.OrderByDescending(pair => pair.Value)
			.Take(Limit)
			.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
	}

	void IJsonOnDeserialized.OnDeserialized()
	{
		if (Nonces is null)
			throw new JsonException("The spent list needs its nonces.");
	}
}
