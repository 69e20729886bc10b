/*
 * Turns a deep link's screen key, or an inbox item's type, together with a string dictionary of
 * parameters, into an InboxLanding that names where the app should go. FromScreen and FromType
 * both read parameters through Param, so an absent key and an empty value both count as missing.
 * FromScreen passes a "home" link's tab on to Home, while FromType tries several keys in order
 * through Lookup. Thread ids must pass IsThreadId before they route to a thread, and otherwise the
 * landing falls back to a tab or the chat. Unknown screens and types land None.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalneTo.Core.Kip;

namespace CalneTo.Core.Community.People;

/// <summary>
/// Where a tap on an inbox item lands.
/// </summary>
/// <param name="Kind">Where it goes.</param>
/// <param name="Id">Which one, when there is one.</param>
/// <param name="Name">Whose, when there is one.</param>
/// <param name="Extra">A sub-id (the reply a thread link points to).</param>
public sealed record InboxLanding(
    LandingKind Kind,
    string? Id = null,
    string? Name = null,
    string? Extra = null
)
{
  /// <summary>
  /// Nowhere.
  /// </summary>
  public static readonly InboxLanding None = new(LandingKind.None);

  /// <summary>
  /// Turns an empty value into null, the same as an absent key, so no landing ever carries an empty
  /// id: {"tab": ""} gives null, and Home then lands the today tab.
  /// </summary>
  private static string? Param(IReadOnlyDictionary<string, string> p, string key)
    => p.TryGetValue(key, out var v) && v.Length > 0 ? v : null;

  /// <summary>A thread id: 8 lowercase base36 characters. Checked before routing on it.</summary>
  public static bool IsThreadId(string? id)
    => id is { Length: 8 } && id.All(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9'));

  /// <summary>
  /// Where a deep link lands.
  /// </summary>
  /// <param name="screen">The app's screen key.</param>
  public static InboxLanding FromScreen(
        string? screen,
        IReadOnlyDictionary<string, string> p,
        string? actorName = null
    ) => screen switch
    {
      "home" => Home(Param(p, "tab")),
      // A thread reference lands the thread opened, on the reply when one came with it.
      "chat" or "community" => Param(p, "thread_id") is { } t && IsThreadId(t)
            ? new(LandingKind.Thread, t, Extra: Param(p, "reply_id"))
            : new(LandingKind.Chat, Param(p, "message_id")),
      "premium" => new(LandingKind.Warrior, Param(p, "grant_id")),
      "profile" => Param(p, "user_id") is { } id
            ? new(LandingKind.Profile, id, Param(p, "user_name") ?? actorName)
            : new(LandingKind.Tab, "today"),
      "season" => new(LandingKind.Tab, "challenges"),
      "challenge" => Param(p, "challenge_id") is { } c
            ? new(LandingKind.Challenge, c)
            : new(LandingKind.Tab, "challenges"),
      "account" or "settings" => new(LandingKind.Settings),
      "notifications" or "admin_chat" => new(LandingKind.Inbox),
      "accountability" => new(LandingKind.Partner),
      "relapse" => new(LandingKind.Tab, "journey"),
      "url" => Param(p, "url") is { } u && Uri.TryCreate(u, UriKind.Absolute, out var abs)
              && abs.Scheme == "https" && abs.Host.Length > 0
            ? new(LandingKind.Web, u)
            : new(LandingKind.Tab, "today"),
      _ => None,
    };

  /// <summary>
  /// Several aliases share one tab here, and a null or unknown tab falls to the today tab rather
  /// than None, so a home link always lands somewhere.
  /// </summary>
  private static InboxLanding Home(string? tab) => tab switch
  {
    "community" or "chat" => new(LandingKind.Chat),
    "premium" => new(LandingKind.Warrior),
    "profile" or "account" or "settings" or "me" => new(LandingKind.Settings),
    "journey" or "learn" or "garden" => new(LandingKind.Tab, "journey"),
    "protect" or "blocking" => new(LandingKind.Tab, "protect"),
    "season" or "events" or "challenges" or "leaderboard" => new(LandingKind.Tab, "challenges"),
    _ => new(LandingKind.Tab, "today"),
  };

  /// <summary>
  /// Where an item lands from its type and payload.
  /// </summary>
  public static InboxLanding FromType(
        string? type,
        IReadOnlyDictionary<string, string> data
    )
  {
    // Returns the first key with a non-empty value, so earlier keys win. With message_id "" and
    // reference_id "m7", a mention lands the chat on "m7". With both missing it gives null, and
    // the chat types then still land the chat, with no id.
    string? Lookup(params string[] keys) => keys.Select(k => Param(data, k)).FirstOrDefault(v => v is not null);
    // Arms are tried from the top down, so each "when" arm for new_follower, profile_view and
    // challenge_join must sit above the plain arm for the same type. A challenge_join without an
    // id reaches the shared challenges-tab arm. A null type matches no named arm and is not in
    // PartnerKinds, so it lands None.
    return type switch
    {
      "community_mention" or "message_reply" or "message_react" or "reaction" =>
              new(LandingKind.Chat, Lookup("message_id", "reference_id")),
      "community_restriction" => new(LandingKind.Chat),
      "new_follower" when Lookup("follower_id", "reference_id") is { } f =>
              new(LandingKind.Profile, f, Lookup("follower_name")),
      "new_follower" => None,
      "friend_spark" => new(LandingKind.Tab, "journey"),
      "profile_view" when Lookup("viewer_id", "reference_id") is { } v =>
              new(LandingKind.Profile, v, Lookup("viewer_name")),
      "profile_view" => None,
      "challenge_join" when Lookup("challenge_id", "reference_id") is { } c =>
              new(LandingKind.Challenge, c),
      "challenge_join" or "season_rescue" or "season_cut" or "season_rank" => new(LandingKind.Tab, "challenges"),
      "growth_offer" or "offer" => new(LandingKind.Warrior, Lookup("grant_id")),
      "achievement_unlocked" => new(LandingKind.Settings),
      // A missing or unparseable thread id lands the today tab.
      "community_new_threads" or "thread_reply" or "reply_reply" =>
              Lookup("thread_id") is { } t && IsThreadId(t)
                  ? new(LandingKind.Thread, t, Extra: Lookup("reply_id"))
                  : new(LandingKind.Tab, "today"),
      "admin_chat_response" => new(LandingKind.Inbox),
      _ when PartnerKinds.Contains(type!) => new(LandingKind.Partner),
      _ => None,
    };
  }

  /// <summary>
  /// Item types that all open the partner screen. They are checked only after every named type,
  /// with the default case-sensitive comparison, so "Ward_streak_started" lands None.
  /// </summary>
  private static readonly HashSet<string> PartnerKinds =
    [
        "accountability_partner_added", "ward_streak_started",
        "ward_streak_ended", "emergency_unlock_issued", "emergency_unlock_used", "ward_kip_removed",
    ];
}
