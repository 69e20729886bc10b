/*
 * Chapters are numbered 1 to 8, so default(Chapter), which is 0, names no chapter; chapter state
 * and badge rarity follow.
 */
namespace CalneTo.Core.Journey;

public enum Chapter
{
    Flicker = 1, Glow = 2, Flame = 3, Blaze = 4, Bonfire = 5,
    Beacon = 6, Sun = 7, Starfire = 8,
}

public enum ChapterState { Done, Now, Locked }

public enum BadgeRarity { Standard, Rare, Epic, Legendary }
