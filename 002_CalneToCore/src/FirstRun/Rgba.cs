/*
 * Holds colours as unclamped double channels. Hex reads the low 24 bits as RGB, Argb also takes
 * alpha from the top byte, and Mix blends each channel, 0 keeping this colour and 1 giving o.
 */
namespace CalneTo.Core.FirstRun;

/// <summary>A color with channels in 0..1, alpha too; colors can be mixed and faded.</summary>
public readonly record struct Rgba(double R, double G, double B, double A)
{
    public static Rgba Hex(uint hex, double alpha = 1) => new(
        ((hex >> 16) & 0xFF) / 255d,
        ((hex >> 8) & 0xFF) / 255d,
        (hex & 0xFF) / 255d,
        alpha);

    /// <summary>
    /// 0x80FF0000 gives red with alpha 128/255, about 0.5.
    /// </summary>
    public static Rgba Argb(uint argb) => Hex(argb & 0xFFFFFFu, (argb >> 24) / 255d);

    public Rgba Mix(Rgba o, double f) => new(R + (o.R - R) * f, G + (o.G - G) * f, B + (o.B - B) * f, A + (o.A - A) * f);

    public Rgba WithAlpha(double a) => this with { A = a };
}
