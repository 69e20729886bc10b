/*
 * Holds one message's render data as an immutable record with init-only properties, which a cell
 * reads directly. SameDraw lets a list diff decide whether an existing row can be patched in place
 * rather than rebuilt. Record equality would compare the list properties by reference, so SameDraw
 * compares each rendered scalar field and walks the reaction, mention and media lists element by
 * element.
 */
namespace CalneTo.Core.Community;

/// <summary>
/// The per-message presentation record — the boundary between community state and the
/// message cell view. A pure value: the data and display flags one message renders from.
/// It carries no view logic of its own — the cell renders its fields directly.
/// </summary>
public sealed record ChatLine
{
    /// <summary>
    /// Both Id and RowId are required at construction and both enter SameDraw, so a row whose key
    /// changes is reported as changed even when its message id stays the same.
    /// </summary>
    public required string Id { get; init; }   // message id
    public required string RowId { get; init; } // row key in the list

    // ---- Author identity -------------------------------------------------------------------
    public string UserId { get; init; } = "";
    public string Name { get; init; } = "?";
    /// <summary>
    /// SameDraw never compares UserId or Initials, so an update touching only these two leaves the
    /// row reported unchanged.
    /// </summary>
    public string Initials { get; init; } = "?";
    /// <summary>
    /// SameDraw compares this with nullable int equality: two nulls match, and a null never matches
    /// a value.
    /// </summary>
    public int? Hue { get; init; }
    public string? Photo { get; init; }   // null when the author has none
    public bool Streak { get; init; }     // author holds an active chat streak

    // ---- Content ---------------------------------------------------------------------------
    public ChatContent Content { get; init; }
    public string Text { get; init; } = "";
    public bool Admin { get; init; }

    // ---- Time / edited label ---------------------------------------------------------------
    public string Time { get; init; } = "";
    public bool Edited { get; init; }

    // ---- Reply anchor (null when the line has no parent message) ---------------------------
    public string? ReplyName { get; init; }
    public string? ReplyPreview { get; init; }
    public int? ReplyHue { get; init; }
    public string? ParentId { get; init; }

    // ---- Reactions -------------------------------------------------------------------------
    public IReadOnlyList<ChatChip> Reactions { get; init; } = [];

    // ---- Display flags ---------------------------------------------------------------------
    public bool First { get; init; }
    public bool Last { get; init; }  // true for the group's final row
    public bool Outgoing { get; init; }   // own bubble
    public bool Pending { get; init; }    // not yet acked by the server
    public string? Mine { get; init; }

    // ---- Inline mentions and media (empty = none) ------------------------------------------
    public IReadOnlyList<MentionRef> Mentions { get; init; } = [];
    /// <summary>
    /// SameDraw checks these lists with SequenceEqual, which uses each element's default equality,
    /// so two lists match only when they have the same length and equal items in the same order.
    /// </summary>
    public IReadOnlyList<CommunityMedia> Media { get; init; } = [];

    // ---- Render-mode flags ------------------------------------------
    public bool ReactionsOnly { get; init; }  // elide the bubble — reactions only
    public bool TextFallback { get; init; }   // media couldn't render — appended text line

    /// <summary>
    /// Only ReplyName is tested, so a line with ParentId set but ReplyName null reports no reply.
    /// </summary>
    public bool HasReply => ReplyName is not null;

    /// <summary>
    /// Value equality over exactly what the bubble cell renders — the list diff's "row can be
    /// patched in place" test. Unlike the record's equality, the reaction, mention and media
    /// lists are compared element by element rather than by reference.
    /// </summary>
    public bool SameDraw(ChatLine other) =>
        Id == other.Id && RowId == other.RowId &&
        Content == other.Content && Text == other.Text &&
        First == other.First && Last == other.Last && Edited == other.Edited &&
        Admin == other.Admin && ParentId == other.ParentId &&
        Outgoing == other.Outgoing && Pending == other.Pending && Mine == other.Mine &&
        Name == other.Name && Time == other.Time && Streak == other.Streak &&
        Photo == other.Photo && Hue == other.Hue && ReplyHue == other.ReplyHue &&
        ReplyName == other.ReplyName && ReplyPreview == other.ReplyPreview &&
        Reactions.SequenceEqual(other.Reactions) &&
        Mentions.SequenceEqual(other.Mentions) &&
        Media.SequenceEqual(other.Media) &&
        ReactionsOnly == other.ReactionsOnly && TextFallback == other.TextFallback;
}
