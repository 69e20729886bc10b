/*
 * Turns one friends trail reading into compact JSON text and back, so it can be kept between runs.
 * ToJson writes arrived, myDay, the days sorted by ordinal key, and the read time as Unix
 * milliseconds. FromJson reverses that and falls back to an empty reading when the text cannot be
 * read. Days is never null once a record is built.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using CalneTo.Core.Kip;

namespace CalneTo.Core.Journey.Friends;

/// What your friend last gave you, so the trail can be
/// drawn instantly again after the app restarts.
///
/// <param name="Arrived">
/// The trail was over, or net down and nothing newer
/// known.
/// </param>
/// <param name="MyDay">
/// The day the count was about, when you were out; <see
/// langword="null" /> when you were arrived.
/// </param>
/// <param name="At">
/// When the count was read.
/// </param>
public sealed record FriendSeen(
	bool Arrived = false,
	int? MyDay = null,
	IReadOnlyDictionary<string, int>? Days = null,
	DateTimeOffset At = default)
{
	/// Day numbers by key; empty when none were given.
	public IReadOnlyDictionary<string, int> Days { get; init; } =
		Days ?? new Dictionary<string, int>();

	/// Saved as it was read, with the days ordered by key.
	public string ToJson() =>
		new JsonObject {
			["arrived"] = Arrived,
			["myDay"] = MyDay,
			["days"] = new JsonObject(
				[.. (Days ?? new Dictionary<string, int>())
					.OrderBy(
						pair => pair.Key,
						StringComparer.Ordinal)
					.Select(
						pair => new KeyValuePair<
							string, JsonNode?>(
								pair.Key,
								(JsonNode?)(
									pair.Value)))]),
			["at"] = At.ToUnixTimeMilliseconds(),
		}.ToJsonString();

	/// The saved reading, or an empty one when the text
	/// is not a saved reading.
	public static FriendSeen FromJson(string? text)
	{
		// Malformed text makes JsonNode.Parse throw a JsonException, which the catch below turns
		// into an empty reading instead of failing the restart.
		try
		{
			// Blank text, or JSON whose root is an array or a plain value, counts as no saved
			// reading.
			if (string.IsNullOrWhiteSpace(text) ||
				JsonNode.Parse(text) is not JsonObject root)
			{
				return new FriendSeen();
			}

			var days =
				new Dictionary<string, int>();

			// A missing days object leaves the map empty, and any entry Wire.Int gives nothing for
			// is dropped alone, so one bad day keeps the rest.
			if (root["days"] is JsonObject map)
			{
				foreach (
					var (id, node) in map)
				{
					if (Wire.Int(node)
						is { } day)
					{
						days[id] = day;
					}
				}
			}

			// A missing or unreadable at gives the default time. A default At that was saved comes
			// back as that same default, because it was written as a large negative millisecond
			// count.
			return new FriendSeen(
				Wire.Bool(
					root["arrived"],
					false),
				Wire.Int(root["myDay"]),
				days,
				Wire.Long(root["at"]) is { } at
					? DateTimeOffset
						.FromUnixTimeMilliseconds(
							at)
					: default);
		}
		catch (JsonException)
		{
			return new FriendSeen();
		}
	}
}
