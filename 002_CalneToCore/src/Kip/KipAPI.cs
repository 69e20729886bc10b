/*
 * Pick wraps an optional piece id, with Nothing meaning none; Caption pairs a kind with a value
 * that defaults to zero.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CalneTo.Core.Kip;

public readonly record struct Pick(string? Piece)
{
    public static Pick Of(string id) => new(id);
    public static readonly Pick Nothing = new((string?)null);
    public bool IsNothing => Piece is null;
}

public readonly record struct Caption(CaptionKind Kind, int Value = 0);
