/*
 * Picked badges, each flagged earned, plus a separately stored earned count and optional total and
 * next goal.
 */
using System.Collections.Generic;

namespace CalneTo.Core.Me;

public sealed record ShelfBadge
(
    BadgeCell Cell,
    bool Earned
);

public sealed record BadgeShelf
(
    IReadOnlyList<ShelfBadge> Picks,
    int Earned,
    int? Total,
    int? Next
);
