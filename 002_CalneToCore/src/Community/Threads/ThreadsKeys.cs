/*
 * Converts thread enums to and from the string codes used on the wire, plus two small helpers for
 * decoding JSON. Writers fall back to a default code for any value they don't list; readers give
 * null or a default for codes they don't know.
 */
using System.Text.Json.Nodes;
namespace CalneTo.Core.Community.Threads;
// Wire keys shared by the decoders and the requests — in one place, so neither
// drifts.
public static class ThreadsKeys {
    /// <summary>
    /// Every visibility except Public is written as "members", and Visibility reads anything but
    /// "public", null included, as Members.
    /// </summary>
    public static string Of (ThreadVisibility v) => v == ThreadVisibility.Public ? "public" : "members";
    public static ThreadVisibility Visibility (string? wire) => wire == "public"
        ? ThreadVisibility.Public : ThreadVisibility.Members;
    // Unknown reads as null — a new state never shows a post that was removed.
    public static ThreadPostState? State (string? wire) => wire switch {
        "published" => ThreadPostState.Published, "held" => ThreadPostState.Held,
        "pending" => ThreadPostState.Pending, "removed" => ThreadPostState.Removed,
        "deleted" => ThreadPostState.Deleted, _ => null
    };
    /// <summary>
    /// Any unlisted reason writes "other"; Reason reads "other" back as Other, but any unknown code
    /// becomes null.
    /// </summary>
    public static string Of (ThreadReportReason r) => r switch {
        ThreadReportReason.Spam => "spam", ThreadReportReason.Harassment => "harassment",
        ThreadReportReason.Sexual => "sexual", ThreadReportReason.PersonalInfo => "personal_info",
        ThreadReportReason.SelfHarm => "self_harm", ThreadReportReason.Minor => "minor",
        _ => "other"
    };
    public static ThreadReportReason? Reason (string? wire) => wire switch {
        "spam" => ThreadReportReason.Spam, "harassment" => ThreadReportReason.Harassment,
        "sexual" => ThreadReportReason.Sexual, "personal_info" => ThreadReportReason.PersonalInfo,
        "self_harm" => ThreadReportReason.SelfHarm, "minor" => ThreadReportReason.Minor,
        "other" => ThreadReportReason.Other, _ => null
    };
    /// <summary>
    /// Active and any unlisted sort both write "active".
    /// </summary>
    public static string Of (ThreadSort s) => s switch {
        ThreadSort.New => "new", ThreadSort.TopWeek => "top_week", _ => "active"
    };
    /// <summary>
    /// Every feed except ForYou and Joined writes "all".
    /// </summary>
    public static string Of (ThreadFeed f) => f switch {
        ThreadFeed.ForYou => "for_you", ThreadFeed.Joined => "joined", _ => "all"
    };
    /// <summary>
    /// Null and the empty string both come back as null.
    /// </summary>
    internal static string? NonEmpty (string? s) => string.IsNullOrEmpty(s) ? null : s;
    /// <summary>
    /// A node that is not an array, null included, gives an empty list; elements that are not
    /// objects are skipped, and items the reader returns as null are dropped, so an array holding
    /// two objects and a number, one object read as null, yields one item.
    /// </summary>
    internal static IReadOnlyList<T> List<T> (JsonNode? node, Func<JsonObject, T> read)
        where T : class
        => node is not JsonArray arr
            ? Array.Empty<T>()
            : arr.OfType<JsonObject>().Select(read).OfType<T>().ToList();
}
