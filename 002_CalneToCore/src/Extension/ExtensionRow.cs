/*
 * Immutable record of one browser's extension status row, with two flags derived from it.
 */
using CalneTo.Core.Protect;

namespace CalneTo.Core.Extension;

/// <summary>
/// One row of a securities panel reduced to the fields the renderer and the tests use.
/// Kept apart from the renderer so the flow is a pure function.
/// </summary>
public sealed record ExtensionRow(
    LockedBrowser Browser,
    RowMark Mark,
    ExtensionLine Line,
    string Text,
    ExtensionAction? Primary = null,
    ExtensionAction? Secondary = null,
    int Profiles = 0)
{
    /// <summary>
    /// Looks only at Line, while NeedsAnything looks only at Mark, so the two can disagree.
    /// </summary>
    public bool NeedsCalneTo => Line is ExtensionLine.AddAndConnect or ExtensionLine.SwitchedOff or ExtensionLine.NotConnected;
    public bool NeedsAnything => Mark.Kind is MarkKind.Value or MarkKind.SetUp or MarkKind.Off;
}
