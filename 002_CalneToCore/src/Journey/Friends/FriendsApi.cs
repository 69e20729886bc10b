/*
 * Builds KipRequest values for the friends trail, its settings, hiding a friend and Sparks. Each
 * holds a method, a relative path and an optional JSON body, and nothing is sent here. Numbers are
 * written with the invariant culture, and a negative trail day becomes 0. Ids pass through
 * PeopleApi.Segment before they join a path. Hiding uses POST and showing again uses DELETE on the
 * same path.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using CalneTo.Core.Community.People;
using CalneTo.Core.Kip;

namespace CalneTo.Core.Journey.Friends;

/// Friends' requests to this server, Sparks included.
public static class FriendsApi
{
	/// Your friends' trail around the given day.
	public static KipRequest Trail(int around) =>
		new(
			"GET",
			"users/me/friends/trail" +
				"?around=" +
				Math.Max(around, 0).ToString(
					CultureInfo.InvariantCulture),
			null);

	/// Reads your walking and Spark settings.
	public static KipRequest Settings() =>
		new(
			"GET",
			"users/me/friends/trail/settings",
			null);

	/// Changes only the settings that are given.
	public static KipRequest SetSettings(
		bool? walking, bool? sparks)
	{
		// A null setting leaves its key out, so only given settings are sent. When both are null,
		// the body is an empty object.
		var body = new JsonObject();

		if (walking is { } walk)
		{
			body["walk_with_friends"] = walk;
		}

		if (sparks is { } spark)
		{
			body["sparks"] = spark;
		}

		return new KipRequest(
			"PUT",
			"users/me/friends/trail/settings",
			body.ToJsonString());
	}

	/// Hides a friend from your trail, or shows them again.
	public static KipRequest Hide(
		string id, bool hidden) =>
		new(
			hidden ? "POST" : "DELETE",
			"users/me/friends/trail/hidden/" +
				PeopleApi.Segment(id),
			null);

	/// Sends a friend a Spark.
	public static KipRequest Spark(string id) =>
		new(
			"POST",
			"users/" + PeopleApi.Segment(id) +
				"/spark",
			null);

	/// The Sparks with an id after the given one, at most
	/// limit of them.
	public static KipRequest Sparks(
		long after, int limit = 20) =>
		new(
			"GET",
			string.Create(
				CultureInfo.InvariantCulture,
				$"users/me/sparks?after={after}&limit={limit}"),
			null);
}
