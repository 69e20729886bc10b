/*
 * Decides who may edit or delete a chat message and whether text may be sent, builds reply
 * previews and share text, and orders the emoji picker. Picker and Remember work as a pair:
 * Remember keeps a short most-recent-first list that the caller stores and passes back into
 * Picker, which puts those picks ahead of the rest of Extra. Every member depends only on its
 * arguments and the static lists, so the caller supplies the clock, the time zone and the current
 * user.
 */
using System.Globalization;

namespace CalneTo.Core.Community;

public static class CommunityRules
{
    // Messages stay editable for thirty minutes after sending.
    public static readonly TimeSpan EditWindow = TimeSpan.FromMinutes(30);

    // Longest message, counted in text elements.
    public const int MessageLimit = 1000;

    // The quick reactions. ❤️ stays in front.
    public static readonly IReadOnlyList<string> Quick = new[] { "❤️", "👍", "🔥", "🙏", "💪", "😁" };

    /// <summary>
    /// Only emoji in this list can enter the recent strip; Quick reactions are never remembered and
    /// never appear in the picker result.
    /// </summary>
    public static readonly IReadOnlyList<string> Extra = new[]
    {
        // heart & affection
        "🥰", "👏", "✨", "🎉", "😍", "🤝", "🫡", "😊", "🤩", "🥳", "😇", "🫂", "💖", "💫",
        // growth & motivation
        "🧠", "⭐", "💯", "🚀", "🌱", "🛡️", "🏆", "🥇", "📈", "🎯", "🗿", "🏋️", "🧗", "⚡",
        // moods
        "😮", "😢", "🤔", "😂", "🙌", "🤗", "☕", "🤣", "😆", "😭", "😔", "😥", "😳", "🤯",
        "😴", "🥲", "😅", "🫶", "🕊️", "🧘", "💤",
        // gestures
        "🤲", "👐", "✊", "🤛", "✌️", "🤞", "👌",
        // nature & elements
        "🌳", "🍀", "🌸", "🌻", "🦋", "🌈", "🌊", "🌙", "☀️", "⛰️", "❄️", "💧",
        // faith & awe
        "🕯️", "🪔", "🕉️", "☯️", "☮️", "📿", "🛕", "🔱",
        // lifestyle & study
        "🪞", "🍵", "🥛", "🍎", "📚", "✍️", "📖", "🗓️", "⏰", "⏳", "🧭", "🔑", "🎧", "🎵",
        // faces
        "👀", "🤨", "😐", "😬", "🙃", "🤐", "🤫", "😑",
        // disapproval
        "👎"
    };

    // Most recently used first, topped up from the static list, without a repeat.
    public static IReadOnlyList<string> Picker(IReadOnlyList<string> recent)
    {
        // Recent entries not in Extra are dropped and at most seven are kept, then Extra follows
        // without those seven, so each emoji appears once; for example recent [🎉, ❤️, 🚀] gives 🎉,
        // 🚀 and then Extra minus both.
        var known = Extra.ToHashSet();
        var front = recent.Where(known.Contains).Take(7).ToList();
        var result = new List<string>(front);

        result.AddRange(Extra.Where(e => !front.Contains(e)));

        return result;
    }

    // Moves the chosen frequent emoji to the front, keeping the strip small.
    public static IReadOnlyList<string> Remember(string emoji, IReadOnlyList<string> recent)
    {
        // An emoji outside Extra leaves the recent list untouched, and the same instance is
        // returned.
        if (!Extra.Contains(emoji))
        {
            return recent;
        }

        var result = new List<string>();
        // The pick goes first and any earlier copy is removed before trimming to seven, so reusing
        // an emoji moves it up instead of duplicating it.
        result.AddRange(new[] { emoji }.Concat(recent.Where(e => e != emoji)).Take(7));

        return result;
    }

    // Edit is offered only to the author, only once sent and while still fresh.
    public static bool CanEdit(CommunityMessage m, string me, bool pending, DateTimeOffset now)
    {
        // A null user, someone else's message, a send still pending, or a deleted or hidden
        // message is refused before the time check.
        if (me is null || m.UserId != me || pending || m.IsDeleted || m.IsHidden)
        {
            return false;
        }

        // No value from CommunityLogic.Date means no edit; the comparison is strict, so a message
        // 29 minutes old is editable and one exactly 30 minutes old is not.
        return CommunityLogic.Date(m.CreatedAt) is { } sent && now - sent < EditWindow;
    }

    // Own messages only, not while still sending or once gone one way or another.
    public static bool CanDelete(CommunityMessage m, string me, bool pending)
    {
        return me is not null && m.UserId == me && !pending && !m.IsDeleted && !m.IsHidden;
    }

    // The limit counts what a reader sees.
    public static bool Sendable(string text)
    {
        // Whitespace-only text is refused; counting text elements means a multi-code-point emoji
        // counts once toward the 1000 limit even though it spans several chars.
        return text.Trim().Length > 0
            && new StringInfo(text).LengthInTextElements <= MessageLimit;
    }

    // A reply references a preview, not the full message.
    public static string Preview(string text)
    {
        // Cuts by UTF-16 chars, not text elements: a 51-char text becomes its first 50 chars plus
        // three dots, and 50 or fewer pass through unchanged.
        return text.Length <= 50 ? text : text[..50] + "...";
    }

    // Share renders the stored text verbatim and appends the timestamp when there is one.
    public static string ShareText(string name, string text, DateTimeOffset? sent, TimeZoneInfo zone)
    {
        if (sent is not { } at)
        {
            return $"{name}: {text}";
        }

        // Converting into the given zone shows the time in that zone; the invariant culture fixes
        // English month abbreviations and a 24-hour clock whatever the current language is.
        var local = TimeZoneInfo.ConvertTime(at, zone);

        return $"{name}: {text}\n\nSent at: {local.ToString("MMM dd, yyyy 'at' HH:mm", CultureInfo.InvariantCulture)}";
    }
}
