/*
 * Reads the server's friends and Sparks replies into TrailFriend, FriendsRead and SparkGot values.
 * Each reader first unwraps an optional data object, so wrapped and bare replies read alike.
 * Missing fields fall back to defaults: settings on, ten Sparks left, no day. Entries without a
 * usable id are skipped, and a repeated id is kept once.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using CalneTo.Core.Community.People;
using CalneTo.Core.Kip;

namespace CalneTo.Core.Journey.Friends;

/// Friends' payloads as the server wrote them, Sparks
/// included.
public static class FriendsWire
{
	/// One person in the trail; nothing when there is no
	/// id.
	public static TrailFriend? Friend(JsonNode? node)
	{
		// An entry that is not an object, or has a missing or empty user_id, gives null, so Read
		// skips it.
		if (node is not JsonObject body ||
			Wire.Str(body["user_id"])
				is not { Length: > 0 } id)
		{
			return null;
		}

		var away = Wire.Bool(body["away"], false);
		var day = Wire.Int(body["day"]);

		// The day is kept only when the friend is not away and it is zero or more. For example,
		// day 3 with away false gives 3, while away true or day -1 gives null. A missing name
		// becomes empty, and times that do not parse become null.
		return new TrailFriend(
			id,
			(Wire.Str(body["name"]) ?? "").Trim(),
			Photo(Wire.Str(body["photo"])),
			!away && day is >= 0 ? day : null,
			Wire.Bool(body["running"], false),
			Wire.Bool(body["hidden"], false),
			Time(Wire.Str(body["spark_sent_at"])),
			Time(Wire.Str(body["since"])));
	}

	/// The friends on the trail, the settings, and the
	/// Sparks left.
	public static FriendsRead Read(JsonNode? json)
	{
		var data = Data(json);

		// Two copies of one friend's trail never stand for
		// two people.
		var seen = new HashSet<string>(
			StringComparer.Ordinal);

		var list = new List<TrailFriend>();

		if (data?["friends"] is JsonArray many)
		{
			foreach (var node in many)
			{
				// When an id repeats, the first copy wins and later ones are skipped, even if
				// their fields differ.
				if (Friend(node) is not { } friend ||
					!seen.Add(friend.Id))
				{
					continue;
				}

				list.Add(friend);
			}
		}

		var options =
			data?["settings"] as JsonObject;

		// Missing settings default to on, and a missing sparks_left defaults to 10. A negative
		// count is raised to 0, so -2 reads as 0.
		return new FriendsRead(
			list,
			Wire.Bool(
				options?["walk_with_friends"],
				true),
			Wire.Bool(options?["sparks"], true),
			Math.Max(
				Wire.Int(data?["sparks_left"]) ?? 10,
				0));
	}

	/// The two settings a friend may set for themselves.
	public static (bool Walking, bool Sparks) Settings(
		JsonNode? json)
	{
		// Unlike Read, both flags are read straight from the unwrapped body rather than from a
		// settings object. A missing flag counts as on.
		var data = Data(json);

		return (
			Wire.Bool(
				data?["walk_with_friends"],
				true),
			Wire.Bool(data?["sparks"], true));
	}

	/// What of a day's quota is left, or nothing when
	/// this server never says.
	public static int? SparksLeft(JsonNode? json) =>
		Wire.Int(Data(json)?["sparks_left"]);

	/// Sparks with an id newer than <paramref name="after" />,
	/// each id once. Oldest first.
	public static IReadOnlyList<SparkGot> Sparks(
		JsonNode? json, long after)
	{
		List<SparkGot>? got = [];

		if (Data(json)?["sparks"]
			is JsonArray lost)
		{
			foreach (var node in lost)
			{
				// An item is dropped when it is not an object, its id is missing or not positive,
				// its sender has no user_id, or its id is not above after. With after 5, ids 3 and
				// 5 are dropped and 6 is kept.
				if (node is not JsonObject item ||
					Wire.Long(item["spark_id"])
						is not { } id ||
					id <= 0 ||
					item["from"] is not JsonObject from ||
					Wire.Str(from["user_id"])
						is not { Length: > 0 } who ||
					id <= after)
				{
					continue;
				}

				got.Add(new SparkGot(
					id,
					who,
					(Wire.Str(from["name"]) ?? "")
						.Trim(),
					Photo(
						Wire.Str(from["photo"]))));
			}
		}

		// DistinctBy keeps the first item for each id before the ascending sort, so a Spark
		// repeated in the reply appears once.
		return [.. got
			.DistinctBy(spark => spark.Id)
			.OrderBy(spark => spark.Id)];
	}

	/// Whether this build asks for the trail at all.
	public static bool TrailOn(JsonNode? json) =>
		json is JsonObject body &&
		Wire.Bool(body["friends_trail"], false);

	/// What a failure was, from the server's reply; null
	/// was none.
	public static string? Error(JsonNode? json)
	{
		if (json is not JsonObject body)
		{
			return null;
		}

		var text = Wire.Str(body["error"]);
		var code = Wire.Str(body["code"]);

		// Whichever of error and code looks like a lowercase code is preferred, error first. For
		// example, error "Not allowed" with code "not_allowed" gives "not_allowed". If neither is
		// a code, the error text is returned, which may be null.
		return IsCode(text)
			? text
			: IsCode(code)
				? code
				: text;
	}

	/// A lowercase code, as servers write one.
	static bool IsCode(string? text) =>
		!string.IsNullOrEmpty(text) &&
		text.All(c =>
			c >= 'a' && c <= 'z' ||
			c >= '0' && c <= '9' ||
			c == '_');

	/// What comes back inside one data wrapper when there
	/// is one.
	static JsonObject? Data(JsonNode? json) =>
		json is not JsonObject whole
			? null
			: whole["data"] as JsonObject ?? whole;

	/// The photo a card can show.
	static string? Photo(string? text) =>
		PersonLogic.Photo(text);

	/// When an ISO time parses, or nothing was said.
	static DateTimeOffset? Time(string? text) =>
		string.IsNullOrEmpty(text) ||
		!DateTimeOffset.TryParse(
			text,
			CultureInfo.InvariantCulture,
			DateTimeStyles.AssumeUniversal |
			DateTimeStyles.AdjustToUniversal,
			out var at)
			? null
			: at;
}
