namespace CalneTo.Core.FirstRun;

using CalneTo.Core.Journey;

/// <summary>
/// The step-13 animation the way the page's <c>renderAnimation()</c> draws it: the logo
/// in.
/// <para>
/// Step 13 renders the mark in its AT-REST state (opacity 1, identity transform) and
/// layers this on top — see <c>_tour-demo.html#L1633-L1638</c>. That is the opposite of
/// the other head-glyph steps, which animate <i>from</i> a dimmed rest; here the rest
/// state is the fully-lit brand mark and the spark cluster is the extra light.
/// </para>
/// </summary>
public readonly record struct SparkFrame(
    EmberMood Face,
    double KipY,
    double KipAlpha,
    double SparkDy,
    double SparkTurn,
    double SparkScaleX,
    double SparkScaleY,
    double SparkAlpha,
    double TrailAlpha,
    double Flare,
    double Ripple,
    double Specks,
    double Glow,
    double Tag,
    double TagAlpha);
