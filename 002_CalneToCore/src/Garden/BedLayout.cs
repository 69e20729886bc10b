namespace CalneTo.Core.Garden;

/// <summary>A rectangle in window coordinates, with Y growing down.</summary>
public readonly record struct FieldRect(double X, double Y, double Width, double Height)
{
    /// <summary>The left edge plus half the width.</summary>
    public double MidX => X + Width / 2;

    /// <summary>The top edge plus the height - the bottom edge, since Y grows down.</summary>
    public double MaxY => Y + Height;

    /// <summary>The top edge (not the highest point: smaller is higher on the screen).</summary>
    public double MinY => Y;
}

/// <summary>The horizontal extent a bed walks over.</summary>
public readonly record struct BedSpan(double Lower, double Upper)
{
    /// <summary>The span's width.</summary>
    public double Width => Upper - Lower;

    /// <summary>True when x lies within the span, edges included.</summary>
    public bool Contains(double x) => x >= Lower && x <= Upper;
}
