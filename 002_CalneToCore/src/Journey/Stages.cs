/*
 * Maps ember stages to their first days, localized titles and four-color flame palettes, and ties
 * chapters to stages through a shared numeric value. ForDay and Chapters.Of both scan enum values
 * in declared order and keep the last one whose first day has been reached, so they rely on both
 * enums being declared in ascending first-day order. Chapter spans come from the stage thresholds:
 * a chapter opens on its stage's first day and ends the day before the next chapter opens.
 */
using System;
using System.Linq;
using CalneTo.Core.Languages;

namespace CalneTo.Core.Journey
{
    /// <summary>The ember stages and their first days.</summary>
    public static class EmberStages
    {
        /// <summary>
        /// The thresholds rise with the stages, and every unmatched value, Starfire included, gets
        /// 365. Traced through ForDay: day 23 gives Flame (14 ≤ 23 &lt; 30), day 405 gives
        /// Starfire, and a negative day matches no stage and falls back to Spark.
        /// </summary>
        public static int FromDay(this EmberStage s) => s switch
        {
            EmberStage.Spark => 0, EmberStage.Flicker => 1, EmberStage.Glow => 7,
            EmberStage.Flame => 14, EmberStage.Blaze => 30, EmberStage.Bonfire => 60,
            EmberStage.Beacon => 90, EmberStage.Sun => 180, _ => 365,
        };

        /// <summary>
        /// Each title passes its English name to Lang.T, and any value not listed shows its raw
        /// enum name.
        /// </summary>
        public static string Title(this EmberStage s) => s switch
        {
            EmberStage.Spark => Lang.T("Spark"),
            EmberStage.Flicker => Lang.T("Flicker"),
            EmberStage.Glow => Lang.T("Glow"),
            EmberStage.Flame => Lang.T("Flame"),
            EmberStage.Blaze => Lang.T("Blaze"),
            EmberStage.Bonfire => Lang.T("Bonfire"),
            EmberStage.Beacon => Lang.T("Beacon"),
            EmberStage.Sun => Lang.T("Sun"),
            EmberStage.Starfire => Lang.T("Starfire"),
            _ => s.ToString(),
        };

        /// <summary>The stage a day is in — the last whose first day it has reached.</summary>
        public static EmberStage ForDay(int day)
            => Enum.GetValues<EmberStage>().LastOrDefault(s => day >= s.FromDay(),
                                                          EmberStage.Spark);

        /// <summary>The next stage up, or null at Starfire.</summary>
        public static EmberStage? Next(this EmberStage s)
            => s == EmberStage.Starfire ? null : (EmberStage)((int)s + 1);

        /// <summary>
        /// The stage's four flame colors as 24-bit RGB. Order: core, deep, shade, rim.
        /// </summary>
        public static (uint Core, uint Deep, uint Shade, uint Rim) Palette(this EmberStage s)
            => s switch
            {
                // core, deep, shade, rim
                EmberStage.Spark     => (0xD8C6FFu, 0x8A5CEBu, 0x56309Fu, 0xE6DBFFu),
                EmberStage.Flicker   => (0xE3D2FFu, 0x9B6CF2u, 0x6A3CD6u, 0xF3EAFFu),
                EmberStage.Glow      => (0xECD6FFu, 0xAE6BF0u, 0x7A3CCBu, 0xF5EAFFu),
                EmberStage.Flame     => (0xF6CCFFu, 0xC95BE6u, 0x8A32B8u, 0xFBEAFFu),
                EmberStage.Blaze     => (0xFFC4E6u, 0xE3559Fu, 0x9A2E9Eu, 0xFFE6F4u),
                EmberStage.Bonfire   => (0xFFCFC9u, 0xF2667Au, 0xB23A6Eu, 0xFFE8E6u),
                EmberStage.Beacon    => (0xFFE0B0u, 0xFF8A3Du, 0xD9502Au, 0xFFF0DEu),
                EmberStage.Sun       => (0xFFF2B0u, 0xFFB52Eu, 0xF06A1Fu, 0xFFF8DAu),
                _                    => (0xFFFFFFu, 0xFFE27Au, 0xFFB52Eu, 0xFFFBEAu),
            };
    }

    /// <summary>The chapters, each tied to the ember stage of the same number.</summary>
    public static class Chapters
    {
        /// <summary>
        /// The array is filled once, in declared enum order, and Of depends on that order.
        /// </summary>
        public static readonly Chapter[] All = Enum.GetValues<Chapter>();

        /// <summary>
        /// This is the raw enum value, the same number Stage casts to EmberStage, so chapter and
        /// stage numbering must stay aligned. For the chapter numbered like Flame, Last is Blaze's
        /// first day 30 minus 1, which is 29.
        /// </summary>
        public static int Number(this Chapter c) => (int)c;

        /// <summary>The ember stage a chapter belongs to.</summary>
        public static EmberStage Stage(this Chapter c) => (EmberStage)c;

        /// <summary>The first journey day of a chapter — its stage's first day.</summary>
        public static int First(this Chapter c) => c.Stage().FromDay();

        /// <summary>The last day it spans — before the next chapter opens (open-ended for
        /// Starfire).</summary>
        public static int Last(this Chapter c)
            => c == Chapter.Starfire ? int.MaxValue : (((Chapter)((int)c + 1)).First() - 1);

        /// <summary>The chapter a day falls in: the latest chapter whose first day it has
        /// reached (Flicker when none has).</summary>
        public static Chapter Of(int day) => All.LastOrDefault(c => day >= c.First(),
                                                               Chapter.Flicker);
    }
}
