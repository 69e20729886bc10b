using System.Text.Json.Serialization;
using CalneTo.Core.Policy;

namespace CalneTo.Core.SleepMode;

/// <summary>
/// One callout line — its words, its tone and its glyph — fetched as a whole.
/// </summary>
public sealed record SleepCallout(string Text, CalloutHue Hue, SleepGlyph Glyph);
