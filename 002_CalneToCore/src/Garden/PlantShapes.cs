/*
 * The garden's plant and pot drawings as path data: one list of drawing ops, a list of op indexes
 * per plant stage (painted in order), and the three ops of the pot (face, shade, rim). The path
 * numbers are designer units around the plant's foot at (134, 60); the app shifts them by
 * (-134, -60) so the foot sits at its origin, plants grow up (negative y) and the pot hangs
 * below. Stage heights follow PlantStages.Height.
 */
namespace CalneTo.Core.Garden;

/// <summary>The path data the garden's plants and pots are drawn from.</summary>
public static class PlantShapes
{
    /// <summary>One drawing op: a path, its fill and stroke colours (0xRRGGBB, null for none),
    /// the stroke width, opacity, and whether ends and joins are round.</summary>
    public sealed record Op(string D, uint? Fill, uint? Stroke, double Width = 0, double Alpha = 1,
        bool Round = true, bool Join = true);

    private const uint Soil = 0x6B4A2E, Seed = 0xB07A45, Stem = 0x3F8A2E, Leaf = 0x7DB82F, LeafDark = 0x4E8F24,
        Bud = 0xF48FB1, Petal = 0xFF8FA3, Heart = 0xFFC53D, Trunk = 0x8A5A33, Crown = 0x5DA83A,
        Fruit = 0xFF5A5F, Star = 0xFFD25E;

    /// <summary>Every op; stages and the pot index into it.</summary>
    public static readonly IReadOnlyList<Op> Ops =
    [
        /* 0  soil mound */ new("M112 60 Q134 50 156 60 Z", Soil, null),
        /* 1  seed       */ new("M127 56 Q134 44 141 56 Q134 62 127 56 Z", Seed, null),
        /* 2  short stem */ new("M134 60 L134 44", null, Stem, 3),
        /* 3  first pair */ new("M134 48 Q122 38 116 46 Q124 54 134 48 Z M134 48 Q146 38 152 46 Q144 54 134 48 Z", Leaf, null),
        /* 4  stem 18    */ new("M134 60 L134 30", null, Stem, 3.5),
        /* 5  upper pair */ new("M134 36 Q118 24 110 34 Q120 44 134 36 Z M134 36 Q150 24 158 34 Q148 44 134 36 Z", LeafDark, null),
        /* 6  stem 26    */ new("M134 60 L134 22", null, Stem, 4),
        /* 7  bud        */ new("M128 22 Q134 6 140 22 Q134 28 128 22 Z", Bud, null),
        /* 8  stem 34    */ new("M134 60 L134 16", null, Stem, 4),
        /* 9  bloom      */ new("M134 16 m-14 0 a14 10 0 1 0 28 0 a14 10 0 1 0 -28 0 M134 16 m-10 -12 a10 14 0 1 0 20 0 a10 14 0 1 0 -20 0", Petal, null),
        /* 10 heart      */ new("M134 16 m-5 0 a5 5 0 1 0 10 0 a5 5 0 1 0 -10 0", Heart, null),
        /* 11 twin stem  */ new("M134 60 Q134 30 118 14 M134 60 Q134 30 150 14", null, Stem, 4),
        /* 12 twin bloom */ new("M118 14 m-11 0 a11 11 0 1 0 22 0 a11 11 0 1 0 -22 0 M150 14 m-11 0 a11 11 0 1 0 22 0 a11 11 0 1 0 -22 0", Petal, null),
        /* 13 twin heart */ new("M118 14 m-4 0 a4 4 0 1 0 8 0 a4 4 0 1 0 -8 0 M150 14 m-4 0 a4 4 0 1 0 8 0 a4 4 0 1 0 -8 0", Heart, null),
        /* 14 trunk      */ new("M130 60 L131 14 L137 14 L138 60 Z", Trunk, null),
        /* 15 crown      */ new("M134 -2 m-30 0 a30 24 0 1 0 60 0 a30 24 0 1 0 -60 0", Crown, null),
        /* 16 fruit      */ new("M122 -4 m-4 0 a4 4 0 1 0 8 0 a4 4 0 1 0 -8 0 M146 2 m-4 0 a4 4 0 1 0 8 0 a4 4 0 1 0 -8 0 M134 -14 m-4 0 a4 4 0 1 0 8 0 a4 4 0 1 0 -8 0", Fruit, null),
        /* 17 star       */ new("M134 -40 L138 -30 L149 -30 L140 -23 L143 -12 L134 -19 L125 -12 L128 -23 L119 -30 L130 -30 Z", Star, 0xE6A41A, 1.5),
        /* 18 pot face   */ new("M104 60 L164 60 L158 104 L110 104 Z", 0xE0855A, null),
        /* 19 pot shade  */ new("M104 60 L164 60 L162 72 L106 72 Z", 0xF09A6C, null, Alpha: 0.9),
        /* 20 pot rim    */ new("M100 60 L168 60", null, 0xC86E45, 6),
        /* 21 tall trunk */ new("M129 60 L130 4 L138 4 L139 60 Z", Trunk, null),
        /* 22 big crown  */ new("M134 -10 m-36 0 a36 28 0 1 0 72 0 a36 28 0 1 0 -72 0", Crown, null),
    ];

    /// <summary>Per stage (by the PlantStage value), the ops painted in order.</summary>
    public static readonly IReadOnlyList<int[]> Stages =
    [
        /* Seed   */ [0, 1],
        /* Sprout */ [0, 2, 3],
        /* Leafy  */ [0, 4, 3, 5],
        /* Bud    */ [0, 6, 3, 5, 7],
        /* Bloom  */ [0, 8, 3, 5, 9, 10],
        /* Double */ [0, 11, 3, 12, 13],
        /* Tree   */ [0, 14, 15],
        /* Fruit  */ [0, 14, 15, 16],
        /* Star   */ [0, 21, 22, 16, 17],
    ];

    /// <summary>The pot's ops: the face and shade are filled and the rim stroked, in the pot's colours.</summary>
    public static readonly int[] Pot = [18, 19, 20];
}
