/*
 * Holds the friends feature's data: the device's feature state, each friend's place on the trail,
 * one trail read with its spark allowance and flags, and a spark received. FriendsState pairs a
 * kind with a read, which only the On factory fills. FriendsRead compares its friend list element
 * by element. TrailFriend counts a friend as away when the day is missing, and takes a greeting
 * name from the first space-separated word.
 */
using System.Text.Json.Serialization;

namespace CalneTo.Core.Journey.Friends;

/// Where the friends feature stands for this device. `Unknown` = not asked yet
/// (the view shows "Loading"). `Off` = disabled — the client renders NOTHING
/// (no strip, no numbers, no erase line) so it's byte-for-byte today's dial.
/// `Guest` = no api. `On` = has read the trail.
public enum FriendsKind
{
    /// <summary>
    /// As the first member it is zero, so a default FriendsKind reads as Unknown.
    /// </summary>
    Unknown,
    Off,
    Guest,
    On,
}

/// Who's on the trail right now. `Photo` is a relative path
/// ("/uploads/avatars/xxx.jpg") or "" — the shell resolves against the api base.
public sealed record TrailFriend(
    string Id,
    string Name,
    string Photo,
    int? Day,
    bool Running = true,
    bool Hidden = false,
    DateTimeOffset? SparkSentAt = null,
    DateTimeOffset? Since = null)
{
    /// Finished today (the dot goes dark, kept out of the Crew list).
    public bool Away => Day is null;

    /// First word of the name (greetings).
    public string First => FirstName(Name);

    /// First word of a display name — shared with crew-strip.js, so a
    /// double-barrelled "anna-marie" and native platform names agree.
    public static string FirstName(string name)
    {
        // Splits only on spaces and drops empty runs, so "  anna-marie smith" gives "anna-marie";
        // a name with no word falls back to the trimmed name.
        string[] words = name.Split([' '], StringSplitOptions.RemoveEmptyEntries);
        return words is { Length: > 0 } ? words[0] : name.Trim();
    }
}

/// The friends the trail read clipped to
/// what a friend is MEANT to see — the slim public shape
/// ([{ id, name, photo, day }]) with the backend's two flags: `sparks: off`
/// (running nothing affordable → before-return) and
/// `walking: false` (crew off → not at the dial). Sparks are vouchers —
/// privacy-neutral, so the trail spends them and the dial doesn't.
public sealed record FriendsRead(
    IReadOnlyList<TrailFriend> Friends,
    bool Walking = true,
    bool SparksOn = true,
    int SparksLeft = 10)
{
    /// Two reads are equal when their friends match one by one, not by list instance.
    public bool Equals(FriendsRead? other) =>
        other is not null
        && Walking == other.Walking
        && SparksOn == other.SparksOn
        && SparksLeft == other.SparksLeft
        && Friends.SequenceEqual(other.Friends);

    /// <summary>
    /// Hashes the friend count rather than each friend, which keeps equal reads hashing equal
    /// because equal sequences always have equal counts.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Friends.Count, Walking, SparksOn, SparksLeft);
}

/// The friends feature's state for this device, with the read when it is on.
public sealed record FriendsState(FriendsKind Kind, FriendsRead? Read = null)
{
    /// <summary>
    /// Shared instances for the kinds that carry no read; record equality still matches new ones
    /// built with the same kind.
    /// </summary>
    public static readonly FriendsState Off = new(FriendsKind.Off);
    public static readonly FriendsState Unknown = new(FriendsKind.Unknown);
    public static readonly FriendsState Guest = new(FriendsKind.Guest);

    /// A read is one trail — crew flag included.
    public static FriendsState On(FriendsRead read) => new(FriendsKind.On, read);
}

/// A spark for ME — a digest received while a friend is running, or a `spark`
/// socket event. Mirrors /api/calneto/sparks (`fromId` not `fromUserId`).
public sealed record SparkGot(long Id, string FromId, string FromName, string? FromPhoto = null);
