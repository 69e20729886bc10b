/*
 * Builds request descriptions for the challenge, streak, statistics and invite endpoints but never
 * sends them. Each static method returns a KipRequest made from an HTTP method, a relative path
 * and, for writes, a JSON body string. Ids and invite codes go through Uri.EscapeDataString, so a
 * slash or question mark stays inside one path segment instead of changing the route. Create and
 * ChangeEnd both pass their times through ChallengeMapping.Rfc3339. No state is kept, so the
 * builders can be called in any order.
 */
using System.Text.Json.Nodes;
using CalneTo.Core.Kip;

// Preview/Challenges — request builders for the challenges endpoints. Each
// builder returns the method, the relative path (ids escaped) and, where the
// endpoint takes one, a JSON body.

namespace CalneTo.Core.Challenges;

/// <summary>
/// Leaderboard interpolates limit as given without a range check, so zero or a negative number is
/// sent unchanged.
/// </summary>
public static class ChallengesApi {
  /// <summary>GET `challenges/overview`: the user's challenges overview, no body.</summary>
  public static KipRequest Overview() =>
    new("GET", "challenges/overview");

  /// <summary>GET `challenges/{id}`: one challenge's detail, no body.</summary>
  public static KipRequest Detail(string id) =>
    new("GET", "challenges/" + Uri.EscapeDataString(id));

  /// <summary>POST `challenges/{id}/join`, no body.</summary>
  public static KipRequest Join(string id) =>
    new("POST", "challenges/" + Uri.EscapeDataString(id) + "/join");

  /// <summary>POST `challenges/{id}/leave`, no body.</summary>
  public static KipRequest Leave(string id) =>
    new("POST", "challenges/" + Uri.EscapeDataString(id) + "/leave");

  /// <summary>GET `streaks/leaderboard?limit=N` (50 by default), no body.</summary>
  public static KipRequest Leaderboard(int limit = 50) =>
    new("GET", $"streaks/leaderboard?limit={limit}");

  /// <summary>GET `statistics`: the statistics tab, no body.</summary>
  public static KipRequest Statistics() =>
    new("GET", "statistics");

  /// <summary>GET `challenge-invites/{code}`: a challenge by its invite code, no body.</summary>
  public static KipRequest Invite(string code) =>
    new("GET", "challenge-invites/" + Uri.EscapeDataString(code));

  /// <summary>POST `challenges`: create, body `{ title, start_time, end_time, max_participants? }` with the times as RFC3339 instants and the cap key omitted unless set.</summary>
  public static KipRequest Create(NewChallenge n) {
    // Start and End are passed through separately, and nothing here checks that End comes after
    // Start.
    var body = new JsonObject
    {
      ["title"] = n.Title,
      ["start_time"] = ChallengeMapping.Rfc3339(n.Start),
      ["end_time"] = ChallengeMapping.Rfc3339(n.End),
    };
    // The pattern matches only when Cap has a value, so an unset cap omits the key rather than
    // sending null; Cap = 10 adds "max_participants":10.
    if (n.Cap is { } cap) body["max_participants"] = cap;
    // ToJsonString writes compact JSON with keys in insertion order: title, start_time, end_time,
    // then the optional cap.
    return new KipRequest("POST", "challenges", body.ToJsonString());
  }

  /// <summary>PATCH `challenges/{id}/title`: rename, body `{ "title": … }`.</summary>
  public static KipRequest Rename(string id, string title) =>
    new("PATCH", "challenges/" + Uri.EscapeDataString(id) + "/title",
      new JsonObject { ["title"] = title }.ToJsonString());

  /// <summary>PATCH `challenges/{id}/end-time`: change the end, body `{ "end_time": … }` as an RFC3339 instant.</summary>
  public static KipRequest ChangeEnd(string id, long end) =>
    new("PATCH", "challenges/" + Uri.EscapeDataString(id) + "/end-time",
      new JsonObject { ["end_time"] = ChallengeMapping.Rfc3339(end) }.ToJsonString());

  /// <summary>POST `challenges/{id}/cancel`, no body.</summary>
  public static KipRequest Cancel(string id) =>
    new("POST", "challenges/" + Uri.EscapeDataString(id) + "/cancel");
}
