/*
 * Holds the journey screen's colours as 0xRRGGBB constants and as brush properties that pick a
 * light or dark value from the theme each time they are read. P and Pick check Dark when they are
 * called, so every getter builds a fresh SolidColorBrush, and a theme switch shows only in brushes
 * read after it. Hue clamps a chapter to 1..8 and maps it to face, edge, wash, ink and text
 * colours, with chapters 1 and 6 sharing one set and 4 and 7 using dark ink. Its Tint blends the
 * wash over the theme's surface brush.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using CalneTo.App.FirstRun;   // Pieces.Hex
using CalneTo.App.Shell;      // Theme

namespace CalneTo.App.Journey;

/// <summary>
/// The journey palette. A Hue{N} is the whole visual identity of a chapter — it
/// owns its own face, its wash, its text color. Text reads the hue and the
/// active theme.
/// </summary>
internal static class JourneyColors
{
    // ===== Scales =====
    public const uint Leaf300 = 0xC4F28C, Leaf500 = 0x7DB82F, Leaf700 = 0x3F6B0E;
    public const uint Sun300  = 0xFFDC7A, Sun500  = 0xFFC53D, Sun600  = 0xE0A21A;
    public const uint Sky500  = 0x2CA6F4, Sky700  = 0x0B6AA8;

    public const uint Grape500 = 0x8250E6, Grape600 = 0x6A3CCB, Grape800 = 0x3E1F85;
    public const uint Coral300 = 0xFFA3A6, Coral500 = 0xFF5A5F, Coral600 = 0xD93A42, Coral700 = 0xB42A31;

    // Night / Brand
    public const uint Night300 = 0xA99BEA, Night700 = 0x33297A, Night900 = 0x1B1540;
    public const uint Ink900   = 0x19171F;
    public const uint Brand300 = 0xC8BBFF, Brand500 = 0xA08CF3, Brand700 = 0x5640C2;
    public const uint OnBrand  = 0x1B1433;

    /// <summary>
    /// This is evaluated on every access, so each brush takes its colour from the theme current at
    /// the moment it is built.
    /// </summary>
    public static bool Dark => Theme.Current == ElementTheme.Dark;

    /// Color from a 0xRRGGBB hex value, via Pieces.Hex.
    public static Windows.UI.Color C(this uint rgb, double alpha = 1) => Pieces.Hex(rgb, alpha);

    /// The light/dark pair, by the active theme.
    public static Windows.UI.Color Pick(uint light, uint dark)
        => C(Dark ? dark : light);

    /// <summary>
    /// Only this overload applies alpha, and every call allocates a new brush, so callers holding
    /// an old brush will not see a later theme change.
    /// </summary>
    public static SolidColorBrush P(this uint rgb, double alpha = 1)
        => new(C(rgb, alpha));

    /// <summary>
    /// With two uint arguments, overload resolution picks this overload over the alpha one, because
    /// uint to double needs a conversion. So P(a, b) always means an opaque light/dark pair.
    /// </summary>
    public static SolidColorBrush P(uint light, uint dark)
        => new(Pick(light, dark));

    /// A theme brush by key.
    public static Brush B(string key) => Theme.Get(key);


    // =================================================================
    // The two-tone path.
    // =================================================================
    /// The path already passed.
    public static SolidColorBrush PathPassed => P(Leaf300, 0x2E5A3E);
    /// The path ahead.
    public static SolidColorBrush PathAhead  => P(0xC7C4D3, 0x4D4C54);

    // ===== Grass =====
    public static SolidColorBrush TuftA => P(Leaf300, 0x24563A);   // #C4F28C / #24563A
    public static SolidColorBrush TuftB => P(Leaf500, 0x2E7D46);   // #7DB82F / #2E7D46
    public static SolidColorBrush FutureLip => P(0xBCB9C8, 0x414047);

    // ===== Stations =====
    public static SolidColorBrush SunEdge  => P(Sun300, 0x5A4A20);
    public static SolidColorBrush FutureFace => P(0xE8E6F0, 0x262529);
    /// <summary>
    /// The order is reversed from the stations above: dark brown in light theme and Sun300 in dark,
    /// the same pair Hue.Text gives chapters 4 and 7.
    /// </summary>
    public static SolidColorBrush MedalInk => P(0x7A5000, Sun300);

    // ===== Path chrome =====
    public static SolidColorBrush Chevron => P(0x8E8A9C, 0xA6A2B3);
    public static SolidColorBrush StopDisc => P(0xFFF9E6, 0x202023);

    // ===== Learning moment — brand colored =====
    public static SolidColorBrush StopRing  => P(Brand300, 0xB3A1FF);
    public static SolidColorBrush MomentWash => P(0xF3F0FF, 0x1C1C1F);   // brand wash
    public static SolidColorBrush MomentEyebrow => P(Brand700, 0xD3C9FC);
    /// <summary>
    /// This does not follow the theme: it is Ink900's channels at alpha 0x29, about 16% opacity.
    /// </summary>
    public static SolidColorBrush DarkTrack => new(Windows.UI.Color.FromArgb(0x29, 0x19, 0x17, 0x1F));

    // =================================================================
    // Hue{N} — the chapter's whole visual identity.
    // Hue.Of clamps any chapter to 1..8.
    // =================================================================
    public readonly record struct Hue(int N)
    {
        /// Clamp to 1..8. A chapter past the last is still the last hue.
        public static Hue Of(int chapter) => new(Math.Clamp(chapter, 1, 8));

        /// The station face.
        public uint Face => N switch
        {
            1 or 6    => Leaf700,
            2         => Sky700,
            3         => Grape600,
            4         => Sun500,
            5         => Coral600,
            7         => Sun600,
            _         => Night700,
        };

        /// The station's edge.
        public uint Lip => N switch
        {
            1 or 6    => 0x165A23,
            2         => 0x08507F,
            3         => Grape800,
            4         => Sun600,
            5         => Coral700,
            7         => 0xB5800F,
            _         => Night900,
        };

        /// Chapters 4 and 7 are the dark-ink stations.
        public bool DarkInk => N is 4 or 7;

        /// On-station ink: Ink900 on the two Sun faces, white on the others.
        public SolidColorBrush Ink => DarkInk ? P(Ink900) : new(Colors.White);

        /// Tuft wash.
        public uint Wash => N switch
        {
            1 or 6    => Leaf500,
            2         => Sky500,
            3         => Grape500,
            4         => Sun500,
            5         => Coral500,
            7         => Sun600,
            _         => Night300,
        };

        /// Decorative text for this chapter, light / dark.
        public SolidColorBrush Text => N switch
        {
            1 or 6    => P(Leaf700, Leaf300),   // #3F6B0E / #C4F28C
            2         => P(Sky700, 0x8FD3FF),   // #0B6AA8 / #8FD3FF
            3         => P(Grape600, 0xBBA2FA), // #6A3CCB / #BBA2FA
            4 or 7    => P(0x7A5000, Sun300),   // #7A5000 / #FFDC7A
            5         => P(Coral700, Coral300), // #B42A31 / #FFA3A6
            _         => P(Night700, Brand300), // #33297A / #C8BBFF
        };

        /// Chapter's own page wash: Wash mixed over SXSurface at 0.16 in light
        /// and at 0.22 in dark.
        public SolidColorBrush Tint
        {
            get
            {
                // The cast requires the SXSurfaceBrush resource to be a SolidColorBrush; any other
                // brush type throws InvalidCastException.
                var page = ((SolidColorBrush)Theme.Get("SXSurfaceBrush")).Color;
                var hue = C(Wash);
                double mix = Dark ? 0.22 : 0.16;
                // This interpolates each channel linearly from page toward hue, so the result lies
                // between the two and cannot overflow a byte. For example, a page red of 255 and
                // Leaf500 red of 125 at light mix 0.16 give 255 - 20.8 = 234.2, which rounds to
                // 234.
                byte Ch(byte a, byte b) => (byte)Math.Round(a + (b - a) * mix);
                // Alpha is fixed at 0xFF, so the tint is opaque whatever the surface brush's
                // alpha.
                return new(Windows.UI.Color.FromArgb(0xFF, Ch(page.R, hue.R), Ch(page.G, hue.G), Ch(page.B, hue.B)));
            }
        }
    }
}
