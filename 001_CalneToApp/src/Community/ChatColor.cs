/*
 * Builds theme-aware brushes for the chat screen. Rgb turns a 0xRRGGBB value and a 0–1 alpha into
 * a new brush, and Dyn picks the light or dark value from the current theme. Every colour property
 * and Sender goes through these two helpers, and each read makes a fresh brush, so a theme change
 * shows up on the next read.
 */
using System;
using Windows.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using CalneTo.App.Shell;

namespace CalneTo.App.Community;

/// <summary>
/// Raw colors the design specifies and the theme tokens can't express: the sixteen
/// sender tints (eight light/dark pairs) and the overlays that differ per theme.
/// </summary>
internal static class ChatColor
{
    /// <summary>
    /// Alpha is scaled and rounded: 0.42 × 255 = 107.1, giving 107. The byte casts keep the low
    /// eight bits of each shift, so 0x5957BC becomes R 0x59, G 0x57 and B 0xBC.
    /// </summary>
    public static SolidColorBrush Rgb(uint rgb, double alpha = 1) => new(Color.FromArgb(
        (byte)Math.Round(alpha * 255), (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));

    public static SolidColorBrush Dyn(uint light, uint dark, double lightAlpha = 1, double darkAlpha = 1) =>
        Rgb(Dark ? dark : light, Dark ? darkAlpha : lightAlpha);

    static bool Dark => Theme.Current == ElementTheme.Dark;

    static readonly (uint Light, uint Dark)[] Senders =
    [
        (0xB4451F, 0xF0906E), (0x1F6FA8, 0x71B7E8), (0x1F7A46, 0x6FCB92), (0xA4368A, 0xE191C6),
        (0x8A5A12, 0xDCAE63), (0x5348B8, 0xA39CF0), (0x0F6E6A, 0x5FC5C0), (0xB02F4C, 0xF0839A),
    ];

    /// <summary>
    /// A null hue falls back to the theme's SXText2Brush. Any other value indexes the eight pairs
    /// directly, so it must be between 0 and 7.
    /// </summary>
    public static Brush Sender(int? hue) => hue is { } index
        ? Dyn(Senders[index].Light, Senders[index].Dark) : Theme.Get("SXText2Brush");

    public static Brush OnSender => Dyn(0xFFFFFF, 0x1C1C1F);
    public static Brush OwnBubble => Rgb(0x5957BC);
    public static Brush OnOwn => Rgb(0xFFFFFF);
    public static Brush OnOwnMuted => Rgb(0xE7E1FD);
    public static Brush OwnQuote => Rgb(0x19171F, 0.15);
    public static Brush OwnChip => Rgb(0xFFFFFF, 0.12);
    public static Brush AdminBubble => Dyn(0xFFF9E6, 0x35302A);
    public static Brush Elevated => Dyn(0xFCFCFE, 0x2E2D32);
    public static Brush DayPill => Dyn(0xE8E6F0, 0x262529);
    public static Brush PinAccent => Dyn(0x5640C2, 0xD3C9FC);
    public static Brush StreakRing => Dyn(0x3F6B0E, 0xC4F28C);
    public static Brush Scrim => Dyn(0x19171F, 0x0B0A0E, 0.42, 0.72);

    public static Brush MenuShadowEdge => Dyn(0x19171F, 0xFFFFFF, 0.10, 0.10);
}
