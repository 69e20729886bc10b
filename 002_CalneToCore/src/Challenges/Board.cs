/*
 * Immutable records describe a challenge board: each row pairs a target (what it opens) with a
 * lead (whose colours it wears), sections group rows under an optional footer link, and a strip
 * holds now, next and past rows plus a results count. The strip's Shows adds Now and Next counts
 * and one for any positive Results, then tests for more than one; one running row with three
 * results gives 2 and shows, a lone running row gives 1 and hides, and Past rows never count.
 */
using System.Collections.Generic;

namespace CalneTo.Core.Challenges;

/// <summary>Which wordmark a row earns on the board. Kind, not provenance:
/// where the row came from is <see cref="RowLead.Official"/>'s business.</summary>
public sealed record RowTarget(TargetKind Kind, string? Id = null)
{
    /// <summary>
    /// Shared targets for the kinds that carry no id; records compare by value, so a fresh
    /// new(TargetKind.Results) still equals Results.
    /// </summary>
    static public readonly RowTarget Results = new(TargetKind.Results);
    static public readonly RowTarget Longest = new(TargetKind.Longest);
    static public readonly RowTarget Create  = new(TargetKind.Create);
    static public readonly RowTarget Join    = new(TargetKind.Join);

    /// <summary>
    /// Only this kind carries an id, and BoardRow.Challenge returns it only for this kind.
    /// </summary>
    static public RowTarget Show(string id) => new(TargetKind.Challenge, id);
}

/// <summary>
/// Whose lead colors a row. Provenance, not kind: the wordmark says what the row
/// is, the colors say who sent it. A challenge's colors are its own.
/// </summary>
public sealed record RowLead(LeadKind Kind, bool Official = false, int Hue = 0)
{
    /// <summary>
    /// Copies the challenge's Official flag and Hue, so the row takes its colours from that
    /// challenge.
    /// </summary>
    static public RowLead Of(Challenge c) => new(LeadKind.Challenge, c.Official, c.Hue);
}

/// <param name="Joinable">lead's user id when the journey takes another rider</param>
public sealed record BoardRow(RowTarget Target, string Title, string? Sub, RowLead Lead, string? Joinable = null)
{
    /// <summary>The challenge id, when this row is one (for choosing the leaflet colours).</summary>
    public string? Challenge => Target.Kind == TargetKind.Challenge ? Target.Id : null;
}

/// <summary>
/// One section of the board and its rows.
/// </summary>
/// <param name="Link">a footer line on the board itself (<see cref="LinkTarget"/>:
/// tapping it goes there).</param>
public sealed record BoardSection(string Id, string Title, IReadOnlyList<BoardRow> Rows, string? Link = null,
                                  RowTarget? LinkTarget = null);

/// <summary>
/// The strip over the sections: what is running now, what departs next, and
/// what has already departed.
/// </summary>
/// <param name="Results">how many results the strip can point to</param>
public sealed record BoardStrip(IReadOnlyList<BoardRow> Now, IReadOnlyList<BoardRow> Next,
                                IReadOnlyList<BoardRow> Past, int Results)
{
    /// <summary>More than one thing is on the strip: the strip is worth showing.</summary>
    public bool Shows => Now.Count + Next.Count + (Results > 0 ? 1 : 0) > 1;
}
