/*
 * Turns a fetched page of community chat messages into display rows, reading the clock and local
 * time zone only when now or zone is omitted. Rows orders the page with Order unless told it is
 * already ordered, applies local hiding of people and messages, and parses each timestamp with
 * Date. It then inserts a day divider whenever the zoned calendar day changes and marks where each
 * sender's run starts and ends. Each message goes through Line, which picks its content kind and
 * derives name, initials, hue, time, reply preview and reaction chips from the helpers above it.
 */
using System.Globalization;
using CalneTo.Core.Languages;

namespace CalneTo.Core.Community;

/// <summary>
/// Pure community logic — client-side sort of the newest-80 page and display derivations. No I/O,
/// clock or platform state: every shell and the tests compute identically.
/// </summary>
public static class CommunityLogic
{
    /// <summary>
    /// Orders the page for display: oldest first, with epoch seq (client clock skew overrides
    /// createdAt) and the input order — the server order — as tie-breakers, Swift's stable sort.
    /// </summary>
    public static IReadOnlyList<CommunityMessage> Order(IEnumerable<CommunityMessage> messages)
    {
        // Pairs each message with its input position and parsed date once, so the comparator never
        // reparses and keeps the server order; the index breaks the remaining ties by input order.
        var keyed = messages.Select((m, i) => (i, m, d: Date(m.CreatedAt))).ToList();
        InsertionSort(keyed, (a, b) =>
        {
            // Seq decides only when both messages have a positive seq and they differ, so seq 3
            // sorts before seq 5 even if its createdAt is later; a missing or zero seq on either
            // side falls through to the dates.
            if (a.m.Seq is > 0 and var x && b.m.Seq is > 0 and var y && x != y) return x.CompareTo(y);
            // Dates decide only when both parsed and differ, so an unparseable timestamp falls
            // back to input order against its neighbour.
            if (a.d is { } d1 && b.d is { } d2 && d1 != d2) return d1.CompareTo(d2);
            return a.i.CompareTo(b.i);
        });
        return keyed.Select(e => e.m).ToList();
    }

    private static void InsertionSort<T>(List<T> list, Comparison<T> compare)
    {
        for (var i = 1; i < list.Count; i++)
        {
            var item = list[i];
            var j = i - 1;
            while (j >= 0 && compare(list[j], item) > 0) { list[j + 1] = list[j]; j--; }
            list[j + 1] = item;
        }
    }

    /// <summary>
    /// The server's createdAt as a date; null when unparseable. An explicit RoundtripKind parse,
    /// not DateTimeOffset.Parse.
    /// </summary>
    public static DateTimeOffset? Date(string text)
    {
        // A cheap shape check before parsing: at least 20 characters, with the date dashes, the T
        // separator in either case and the time colons in fixed places; anything else is null
        // without calling the parser.
        if (text is null || text.Length < 20 || text[4] != '-' || text[7] != '-'
            || text[10] is not ('T' or 't') || text[13] != ':' || text[16] != ':')
            return null;
        // A fractional tail longer than any runtime parses.
        var dot = text.IndexOf('.', 19);
        // Only a dot directly after the seconds counts as a fraction, since the search from 19
        // could also find a dot later in the string.
        if (dot == 19)
        {
            var e = dot + 1;
            while (e < text.Length && char.IsAsciiDigit(text[e])) e++;
            // Keeps the first seven fraction digits and whatever follows them, such as Z or an
            // offset, so nine digits then Z become seven digits then Z.
            if (e - dot - 1 > 7) text = text[..(dot + 8)] + text[e..];
        }
        // AssumeUniversal reads a string with no Z or offset as UTC rather than local time; a
        // failed parse gives null instead of throwing.
        return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal,
            out var at)
            ? at : null;
    }

    /// <summary>
    /// The epoch stamp for a timestamp (optimistic rows): UTC, millisecond
    /// precision, no offset.
    /// </summary>
    public static string Stamp(DateTimeOffset at) =>
        at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    /// <summary>A message's clock time in the given zone, 24-hour.</summary>
    public static string Time(DateTimeOffset at, TimeZoneInfo zone) =>
        TimeZoneInfo.ConvertTime(at, zone).ToString("HH:mm", CultureInfo.InvariantCulture);

    /// <summary>The avatar initials: the first letter of the first two words, "?" for a blank name.</summary>
    public static string Initials(string name)
    {
        // A null separator array splits on any whitespace, and dropping empty entries means
        // leading, trailing or repeated spaces add no words and an all-blank name gives none.
        var words = name.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return "?";
        // Takes the first text element rather than the first char, so a surrogate pair or a letter
        // with a combining mark stays whole.
        var first = StringInfo.GetNextTextElement(words[0]);
        if (words.Length == 1) return first.ToUpperInvariant();
        // Only the first two words count, so a three-word name still gives two letters.
        return (first + StringInfo.GetNextTextElement(words[1])).ToUpperInvariant();
    }

    /// <summary>
    /// The sender's avatar hue index: a 32-bit FNV-1a hash of the user id,
    /// modulo 8; null for a blank id (the neutral fallback).
    /// </summary>
    public static int? Hue(string userId)
    {
        if (string.IsNullOrEmpty(userId)) return null;
        ulong hash = 2166136261UL;   // FNV offset basis
        // Hashes each UTF-16 code unit, not UTF-8 bytes, and masks after every multiply so the
        // ulong holds exactly the 32-bit value; another shell must hash the same units to get the
        // same hue.
        foreach (var c in userId) { hash ^= c; hash = unchecked(hash * 16777619UL) & 4294967295UL; }
        // The 32-bit hash modulo 8 gives a hue index from 0 to 7.
        return (int)(hash % 8);
    }

    /// <summary>The grouped reaction chips (CommunityMessages.reactionCounts): first-appearance order, tile chrome.</summary>
    public static IReadOnlyList<ChatChip> ReactionCounts(
        IEnumerable<CommunityReaction> reactions, string? mine)
    {
        // One entry per distinct emoji, kept in first-appearance order; the list position is that
        // order.
        var counts = new List<(string emoji, int count, bool mine)>();
        foreach (var r in reactions)
        {
            // Reactions with an empty emoji are dropped before counting.
            if (r.Emoji.Length == 0) continue;
            var i = counts.FindIndex(c => c.emoji == r.Emoji);
            // The mine flag was set when the emoji first appeared, and later entries carry the
            // same emoji, so only the count changes.
            if (i >= 0) counts[i] = (counts[i].emoji, counts[i].count + 1, counts[i].mine);
            else counts.Add((r.Emoji, 1, r.Emoji == mine));
        }
        // Sorts by count descending, then the viewer's own emoji first, then first appearance; for
        // reactions A, B, B with mine = A, B (2) comes before A (1, mine).
        return counts.Select((x, i) => (x, i)).OrderByDescending(x => x.x.count)
            .ThenByDescending(x => x.x.mine).ThenBy(x => x.i)
            .Select(x => new ChatChip(x.x.emoji, x.x.count, x.x.mine)).ToList();
    }

    /// <summary>The day-divider caption (ChatTime.dayLabel): Today / Yesterday / N days ago /
    /// a shown date.</summary>
    public static string DayLabel(DateTime day, DateTime today)
    {
        // Counts whole calendar days from the Date parts, so times of day don't matter; a future
        // day gives a negative count and, like seven or more, falls through to a shown date.
        var days = (int)(today.Date - day.Date).TotalDays;
        if (days == 0) return Lang.T("Today");
        if (days == 1) return Lang.T("Yesterday");
        if (days is >= 2 and <= 6) return Lang.F("{0} days ago", days);
        // "en" shows the canonical English format; an unfilled translation falls through to the
        // native one — never an English format inside a non-English entry.
        var format = Lang.Current == "en" ? CultureInfo.InvariantCulture : CultureInfo.CurrentCulture;
        // The year is shown only when the day lies in a different year from today.
        return day.Year == today.Year ? day.ToString("MMM d", format) : day.ToString("MMM d, yyyy", format);
    }

    /// <summary>The community's presence caption (CommunityCard.presenceCaption): "N members ·
    /// N online", "N members", and null with no member count.</summary>
    public static string? Presence(CommunityPresence p)
    {
        // Zero or negative participants gives no caption, whatever the online count.
        if (p.Participants <= 0) return null;
        // N0 in the invariant culture groups thousands with commas, so 1234 becomes "1,234
        // members" in every locale.
        var members = p.Participants == 1
            ? Lang.T("1 member")
            : Lang.F("{0} members", p.Participants.ToString("N0", CultureInfo.InvariantCulture));
        // An online count, even zero, is appended after a middle dot; a null count leaves only the
        // members part.
        return p.Online is { } online
            ? members + " · " + Lang.F("{0} online", online.ToString("N0", CultureInfo.InvariantCulture))
            : members;
    }

    /// <summary>The plain-text summary of a gallery attachment (CommunityMessages.mediaSummary) —
    /// chat preview, download fallback and accessibility label.</summary>
    public static string MediaSummary(IReadOnlyList<CommunityMedia> items)
    {
        // Kinds other than image and video count in neither total.
        var images = items.Count(m => m.Kind == CommunityMediaKind.Image);
        var videos = items.Count(m => m.Kind == CommunityMediaKind.Video);
        // A single item is named by its kind, and every kind other than image or video is
        // captioned as a voice note.
        if (items.Count == 1)
            return items[0].Kind switch
            {
                CommunityMediaKind.Image => "📷 " + Lang.T("Photo"),
                CommunityMediaKind.Video => "🎥 " + Lang.T("Video"),
                _ => "🎤 " + Lang.T("Voice note"),
            };
        if (videos == 0) return "📷 " + Lang.F("{0} photos", images);
        if (images == 0) return "🎥 " + Lang.F("{0} videos", videos);
        // A mix of photos and videos is captioned with the total item count.
        return "📷 " + Lang.F("{0} photos and videos", items.Count);
    }

    /// <summary>The admin user ids (CommunityViewModel.communityAdminIds) — the Admin badge.
    /// Keep member lists in parity across shells.</summary>
    public static readonly IReadOnlySet<string> AdminIds = new HashSet<string>
    {
        "90268fcd-ec46-41ec-8466-43536a25f105",
    };

    /// <summary>The community's row language (CommunityHome.chatRows): messages → day dividers +
    /// display lines.</summary>
    public static IReadOnlyList<ChatRow> Rows(
        IEnumerable<CommunityMessage> messages, CommunityHidden? hidden = null,
        string? me = null, IReadOnlySet<string>? pending = null,
        IReadOnlyDictionary<string, string>? keys = null, DateTimeOffset? now = null,
        TimeZoneInfo? zone = null, bool ordered = false)
    {
        // Passing both zone and now gives fixed output independent of the machine.
        zone ??= TimeZoneInfo.Local;
        // Already-ordered input (the Room's paged windows — Order is monotone across pages)
        // skips the sort; a fresh fetch is unordered.
        var inOrder = ordered ? messages.ToList() : Order(messages);
        // The Room's context re-resolution: parent authors/hues resolve against ALL
        // fetched messages, the visible ones included.
        var authors = new Dictionary<string, string>();
        // TryAdd keeps the first author for a repeated id, and the map is filled before hiding, so
        // a reply to a hidden person's message still resolves its parent author.
        foreach (var m in inOrder) authors.TryAdd(m.Id, m.UserId);
        // Today is the calendar date of now in the display zone, computed the same way as each
        // message's day below.
        var today = TimeZoneInfo.ConvertTime(now ?? DateTimeOffset.UtcNow, zone).Date;
        var shaped = new List<(CommunityMessage r, DateTimeOffset? d, DateTime? day)>(inOrder.Count);
        foreach (var ask in inOrder)
        {
            // Hiding replaces m with a modified copy made by with, so the caller's messages are
            // not changed.
            var m = ask;
            // Local hiding.
            if (hidden?.People is { Count: > 0 } people)
            {
                // A hidden person's messages are dropped entirely, so they never become neighbours
                // when runs are computed.
                if (people.ContainsKey(m.UserId)) continue;                     // incl. mine
                // Reactions by hidden people are filtered out, and a copy is made only when at
                // least one such reaction exists.
                if (m.Reactions.Any(r => people.ContainsKey(r.UserId)))
                    m = m with { Reactions = m.Reactions.Where(r => !people.ContainsKey(r.UserId)).ToList() };
            }
            // A deleted message keeps its tombstone even when hidden; any other listed message is
            // flagged for the collapsed caption.
            if (hidden?.Messages is { Count: > 0 } set && set.Contains(m.Id) && !m.IsDeleted)
                m = m with { IsHidden = true };
            var at = Date(m.CreatedAt);
            // The day is the calendar date in the display zone; an unparseable timestamp gives a
            // null day.
            shaped.Add((m, at, at is { } d ? TimeZoneInfo.ConvertTime(d, zone).Date : null));
        }
        var rows = new List<ChatRow>(shaped.Count + 8);
        DateTime? dividerDay = null;
        for (var i = 0; i < shaped.Count; i++)
        {
            var (r, at, day) = shaped[i];
            // A divider is added only when a dated message lands on a different day from the last
            // divider; undated messages add none and leave the tracked day as it was.
            if (day is { } dt && dt != dividerDay)
            {
                // Midnight of that day in the zone as an instant; its Unix seconds become the
                // divider's id, so the same day always gets the same id.
                var instant = new DateTimeOffset(DateTime.SpecifyKind(dt, DateTimeKind.Unspecified),
                    zone.GetUtcOffset(dt));
                rows.Add(new ChatRow.Day(instant.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture),
                    DayLabel(dt, today)));
                dividerDay = dt;
            }
            // The run seams: break on a new user or, with both sides dated, a new day.
            bool SameRun(string aUser, DateTime? aDay, string bUser, DateTime? bDay) =>
                aUser == bUser && aUser.Length > 0 && (aDay == null || bDay == null || aDay == bDay);
            // A run continues only for the same non-empty user, and a day change breaks it only
            // when both neighbours are dated; an empty user id always starts and ends its own run.
            var first = i == 0 || !SameRun(r.UserId, day, shaped[i - 1].r.UserId, shaped[i - 1].day);
            var last = i == shaped.Count - 1 || !SameRun(r.UserId, day, shaped[i + 1].r.UserId, shaped[i + 1].day);
            // The parent author comes from the whole fetched page and is null when the parent is
            // not in it.
            var parent = r.ParentMessageId is { } p && authors.TryGetValue(p, out var a) ? a : null;
            rows.Add(new ChatRow.Line(Line(r, at, first, last, zone, me, pending?.Contains(r.Id) == true,
                parent, keys?.TryGetValue(r.Id, out var k) == true ? k : null)));
        }
        return rows;
    }

    /// <summary>One message onto its display line (CommunityHome.chatLine).</summary>
    public static ChatLine Line(
        CommunityMessage m, DateTimeOffset? at, bool first, bool last, TimeZoneInfo zone,
        string? me = null, bool pending = false, string? parentAuthor = null, string? key = null)
    {
        // Hidden gets its own content kind: collapsed-caption CHROME, not the Deleted tombstone.
        var content = m.IsDeleted ? ChatContent.Deleted : m.IsHidden ? ChatContent.Hidden : ChatContent.Text;
        // The message's UserReaction wins; otherwise the viewer's reaction is looked up among the
        // already filtered reactions, and with no viewer id there is none.
        var mine = m.UserReaction ?? (me is null ? null : m.Reactions.FirstOrDefault(r => r.UserId == me)?.Emoji);
        var text = content == ChatContent.Text;
        // Hidden messages keep their reply fields; only deleted ones lose them.
        var reply = m.ParentMessageId is not null && content != ChatContent.Deleted;
        // For non-text content the text, reactions, mentions and media are emptied; ReplyHue
        // prefers the parent author's hue and falls back to hashing the parent's user name;
        // Outgoing needs a non-empty viewer id equal to the sender; TextFallback also requires
        // attached media.
        return new ChatLine
        {
            Id = m.Id,
            RowId = key ?? m.Id,   // disambiguates an echo and its confirmed message
            UserId = m.UserId,
            Name = m.UserName.Length == 0 ? "?" : m.UserName,
            Initials = CommunityLogic.Initials(m.UserName),
            Hue = Hue(m.UserId),
            Photo = m.UserPhoto is { Length: > 0 } of ? of : null,
            Streak = m.HasActiveStreak,
            Content = content,
            Text = text ? m.Text : "",   // nothing renders for media/tombstones
            Admin = AdminIds.Contains(m.UserId),
            Time = at is { } t ? Time(t, zone) : "",
            Edited = m.EditedAt is not null && content != ChatContent.Deleted,
            // The reply preview, the "no content" placeholder when unresolvable
            ReplyName = reply ? m.ParentUserName ?? "" : null,
            ReplyPreview = reply ? m.ParentPreview ?? "" : null,
            // Against the whole fetched page, parents outside the visible window included.
            ReplyHue = (parentAuthor is null ? null : Hue(parentAuthor)) ?? Hue(m.ParentUserName ?? ""),
            // ChatTombstone.reply(: nil): a deleted message's quote is suppressed
            ParentId = content == ChatContent.Deleted ? null : m.ParentMessageId,
            // ChatTombstone.reactions(: []): chips on a deleted message hid behind its my-only menu
            Reactions = text ? ReactionCounts(m.Reactions, mine) : [],
            First = first,
            Last = last,
            Outgoing = me is { Length: > 0 } && me == m.UserId,
            Pending = pending,
            Mine = mine,
            Mentions = text ? m.Mentions : [],
            Media = text ? m.AllMedia : [],   // ChatTombstone.media(: [])
            ReactionsOnly = m.ReactionsOnly,
            TextFallback = text && m.TextFallback && m.AllMedia.Count > 0,
        };
    }
}
