/*
 * One row of a followers or following list, built from a JSON object by Read or in code by Make.
 * Both make Friends a mutual follow when no server value is given, which is the same rule
 * Relationship uses.
 */
using System.Text.Json.Nodes;
using CalneTo.Core.Kip;
using CalneTo.Core.Streak;
using WireTime = CalneTo.Core.Streak.WireTime;

namespace CalneTo.Core.Community.People;

/// <summary>
/// One row on a followers or following list: who, the viewer's own relationship to them, and
/// since when. `Friends` is the server's field when it sends one.
/// </summary>
public sealed record SocialPerson(
    string UserId,
    string Name,
    string? Photo = null,
    string? Since = null,
    bool YouFollow = false,
    bool FollowsYou = false,
    bool Friends = false
)
{
  /// <param name="friends">The server's reading; left off, reciprocal follow.</param>
  public static SocialPerson Make(
        string userId,
        string name,
        string? photo = null,
        string? since = null,
        bool youFollow = false,
        bool followsYou = false,
        bool? friends = null
    ) => new(userId, name, photo, since, youFollow, followsYou, friends ?? (youFollow && followsYou));

  /// <summary>
  /// Since stays the server's string, and it is parsed through WireTime.Ms on every read.
  /// </summary>
  public long? SinceMs => WireTime.Ms(Since);

  public static SocialPerson Read(JsonObject o)
  {
    var youFollow = Wire.Bool(o["you_follow"]);
    var followsYou = Wire.Bool(o["follows_you"]);
    // A missing user_id or name becomes an empty string rather than a failure, so every object
    // still yields a row. A missing or null friends key falls back to a mutual follow.
    return new SocialPerson(
        Wire.Str(o["user_id"]) ?? "",
        Wire.Str(o["name"]) ?? "",
        // An empty photo counts as none.
        Wire.Str(o["photo"]) is { Length: > 0 } photo ? photo : null,
        Wire.Str(o["since"]),
        youFollow,
        followsYou,
        o["friends"] is JsonValue ? Wire.Bool(o["friends"]) : youFollow && followsYou);
  }
}
