/*
 * Turns the backend's reply into an account record and derives profile figures from it. Parse
 * reads the fields of the "data" object through Text and Bool, which yield null for anything of
 * the wrong JSON kind. Known keeps loading apart from unavailable, so Best reports a number only
 * once a source is ready. Garden builds the shelf, ShareLink builds the share URL, and EditLogic
 * checks an edited name against the saved one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CalneTo.Core.Me
{
    /// <summary>The member's account as the backend reports it.</summary>
    public sealed record AccountIdentity(
        String Name,
        String Email,
        String? PhotoUrl,
        DateTimeOffset? CreatedAt,
        Boolean? PhotoShown,
        String? PhotoSource,
        Boolean PhotoHeld)
    {
        /// <summary>Out of <c>body["data"]</c>; <c>null</c> when that object is
        /// missing.</summary>
        public static AccountIdentity? Parse(System.Text.Json.Nodes.JsonNode? body)
        {
            // Yields null both when the body is null and when "data" is missing or is not a JSON
            // object.
            if (body?["data"] is not System.Text.Json.Nodes.JsonObject d) return null;
            // An absent or unparseable "created_at" leaves CreatedAt null rather than failing the
            // whole parse.
            DateTimeOffset? created =
                Text(d["created_at"]) is { } t && DateTimeOffset.TryParse(t,
                    CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var c)
                    ? c : null;
            // An empty "profile_photo" string becomes null, so consumers only need to test
            // PhotoUrl for null.
            var url = Text(d["profile_photo"]);
            return new AccountIdentity(
                Name: Text(d["name"]) ?? "",
                Email: Text(d["email"]) ?? "",
                PhotoUrl: url is { Length: > 0 } ? url : null,
                CreatedAt: created,
                PhotoShown: Bool(d["photo_shown"]),
                PhotoSource: Text(d["photo_source"]),
                PhotoHeld: Bool(d["photo_held"]) ?? false);
        }

        /// <summary>The member's photo, once the backend has stated whether it
        /// is shown.</summary>
        public String? OwnPhoto => PhotoShown.HasValue ? PhotoUrl : null;

        /// <summary>
        /// Gives null for a missing node, a number, a boolean or a nested object; only a JSON
        /// string passes.
        /// </summary>
        internal static String? Text(System.Text.Json.Nodes.JsonNode? n)
            => n is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<String>(out var s)
                ? s : null;
        /// <summary>
        /// Gives null unless the node holds a JSON boolean, which lets PhotoShown tell "not stated"
        /// apart from false.
        /// </summary>
        internal static Boolean? Bool(System.Text.Json.Nodes.JsonNode? n)
            => n is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<Boolean>(out var b)
                ? b : (Boolean?)null;
    }

    /// <summary>Loading, ready or unavailable, kept apart so that a value still
    /// loading is never taken for a missing one.</summary>
    public abstract record Known<T>
    {
        /// <summary>
        /// Loading and Unavailable carry no data, so any two instances of the same case compare
        /// equal as records.
        /// </summary>
        public sealed record Loading : Known<T>;
        public sealed record Ready(T Value) : Known<T>;
        public sealed record Unavailable : Known<T>;
    }

    /// <summary>The garden shelf: up to five of the longest kept fasts in days,
    /// the best of them, how many were kept and the days grown in all.</summary>
    public sealed record KeptShelf(
        IReadOnlyList<Int32> Shelf,
        Int32 Best,
        Int32 Kept,
        Int32 Grown)
    {
        /// <summary>Equal when the shelves hold the same counts in the same order
        /// and the figures match.</summary>
        public Boolean Equals(KeptShelf? other)
            => other is not null && Shelf.SequenceEqual(other.Shelf)
               && Best == other.Best && Kept == other.Kept && Grown == other.Grown;

        /// <summary>
        /// Shelf is left out of the hash, which still agrees with Equals because equal shelves
        /// always come with equal figures.
        /// </summary>
        public override Int32 GetHashCode() => HashCode.Combine(Best, Kept, Grown);
    }

    /// <summary>Profile's pure rules.</summary>
    public static class ProfileLogic
    {
        /// <summary>The longest streak stated as a number: the greatest of
        /// today's fast, the kept fasts and the longest streak. When neither
        /// the kept fasts nor the longest streak is known, the result is still
        /// loading or unavailable, never a zero.</summary>
        public static Known<Int32> Best(Int32? day, Known<IReadOnlyList<Int32>> kept,
                                        Known<Int32> longest)
        {
            // A Ready shelf counts as known even when it is empty; it then contributes 0.
            IReadOnlyList<Int32>? shelf = kept is Known<IReadOnlyList<Int32>>.Ready kr ? kr.Value : null;
            Int32? name = longest is Known<Int32>.Ready l ? l.Value : (Int32?)null;
            // Today's fast alone never makes the result Ready. With kept Unavailable and longest
            // Loading, the result is Loading, because Loading wins over Unavailable.
            if (shelf is null && name is null)
                return kept is Known<IReadOnlyList<Int32>>.Loading || longest is Known<Int32>.Loading
                    ? new Known<Int32>.Loading()
                    : new Known<Int32>.Unavailable();
            // For day 3, kept Ready [2, 7] and longest Loading, the shelf is known, so the result
            // is Ready(max(3, 7, 0)) = 7.
            return new Known<Int32>.Ready(Math.Max(day ?? 0,
                Math.Max(shelf is { Count: > 0 } ? shelf.Max() : 0, name ?? 0)));
        }

        /// <summary>The garden shelf out of the member's kept fasts in days;
        /// <paramref name="growing"/> adds the current fast's days to the total.
        /// <c>null</c> when nothing has been kept.</summary>
        public static KeptShelf? Garden(IReadOnlyList<Int32> kept, Int32? growing)
        {
            // Days below 1 are dropped and counted nowhere. For kept [0,4,9,2,9,1,6] and growing
            // 3, the shelf is [9,9,6,4,2], Best is 9, Kept is 6 and Grown is 31+3 = 34.
            var days = kept.Where(d => d >= 1).ToList();
            if (days.Count == 0) return null;
            IReadOnlyList<Int32> shelf = [.. days.OrderByDescending(d => d).Take(5)];
            return new KeptShelf(shelf, days.Max(), days.Count,
                days.Sum() + (growing ?? 0));
        }

        /// <summary>The Share action's link, given only to a member with an
        /// owner handle.</summary>
        public static String? ShareLink(String? owner, Boolean member,
                                        String? achievement = null)
        {
            // Gives null for a non-member and for a null or empty owner, whatever achievement
            // holds.
            if (!member || String.IsNullOrEmpty(owner)) return null;
            var link = "https://fastshare.example/profile/" + Uri.EscapeDataString(owner);
            // Both parts are escaped, so slashes or spaces in a handle cannot change the path or
            // the query.
            return achievement is null ? link : link + "?achievement=" + Uri.EscapeDataString(achievement);
        }
    }

    /// <summary>Edit's pure rules.</summary>
    public static class EditLogic
    {
        /// <summary>The longest name allowed, in text elements.</summary>
        public const Int32 NameMax = 50;
        /// <summary>
        /// Checks run in order: empty, then too long, then unchanged. Both names are trimmed before
        /// comparing, so "Ann " against a saved "Ann" gives Same. Length is counted in text
        /// elements, so a multi-code-unit emoji counts as one.
        /// </summary>
        public static NameCheck Check(String typed, String saved)
        {
            var name = typed.Trim();
            if (name.Length == 0) return NameCheck.Empty;
            if (new StringInfo(name).LengthInTextElements > NameMax) return NameCheck.TooLong;
            return name == saved.Trim() ? NameCheck.Same : NameCheck.Ok;
        }

        /// <summary>The count under the field appears once the name comes
        /// within 10 characters of the limit.</summary>
        public static Boolean ShowCount(String typed)
            => new StringInfo(typed.Trim()).LengthInTextElements >= NameMax - 10;

        /// <summary>Turns line breaks into spaces, so a pasted name cannot save
        /// with a newline inside it.</summary>
        public static String Clean(String typed) => typed.Replace('\n', ' ').Replace('\r', ' ');
    }
}
