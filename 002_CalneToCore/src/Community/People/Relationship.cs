/*
 * Holds the viewer's follow, friend and block flags toward one person, read from a JSON object and
 * moved forward by the transition properties after each action. Of makes Friends a mutual follow
 * unless the server's value is passed in. Every transition rebuilds through Of, so Friends is
 * worked out again each time rather than carried over from the server.
 */
using System.Text.Json.Nodes;
using CalneTo.Core.Kip;

namespace CalneTo.Core.Community.People;

/// <summary>
/// The viewer's relationship to another person: `YouFollow`, `FollowsYou`, `Friends` and
/// `YouBlocked`. `Friends` is the server's own field when it sends one.
/// </summary>
public sealed record Relationship(bool YouFollow, bool FollowsYou, bool Friends, bool YouBlocked)
{
  /// <summary>No relationship.</summary>
  public static readonly Relationship None = Of();

  /// <param name="friends">The server's reading; left off, reciprocal follow.</param>
  public static Relationship Of(bool youFollow = false, bool followsYou = false, bool? friends = null,
    bool youBlocked = false)
    => new(youFollow, followsYou, friends ?? (youFollow && followsYou), youBlocked);

  /// <summary>After a follow.</summary>
  public Relationship Followed => Of(true, FollowsYou);
  /// <summary>
  /// Keeps FollowsYou and the block flag. Friends becomes false, since the follow is no longer
  /// mutual.
  /// </summary>
  public Relationship Unfollowed => Of(false, FollowsYou, youBlocked: YouBlocked);

  /// <summary>
  /// After removing a follower: they no longer follow the viewer.
  /// </summary>
  public Relationship Removed => Of(YouFollow, false, youBlocked: YouBlocked);

  /// <summary>Blocking clears both follow directions.</summary>
  public Relationship Blocked => Of(false, false, youBlocked: true);

  /// <summary>Nothing to carry forward.</summary>
  public Relationship Unblocked => None;

  /// <summary>Anything that is not a JSON object reads as null.</summary>
  public static Relationship? Read(JsonNode? n)
  {
    if (n is not JsonObject o) return null;
    var youFollow = Wire.Bool(o["you_follow"]);
    var followsYou = Wire.Bool(o["follows_you"]);
    // Only a missing friends key or a JSON null falls back to a mutual follow. Any other value,
    // false included, is read through Wire.Bool and wins, even when both follow flags are true.
    return new Relationship(youFollow, followsYou,
        o["friends"] is JsonValue ? Wire.Bool(o["friends"]) : youFollow && followsYou,
        Wire.Bool(o["you_blocked"]));
  }
}
