/*
 * The measure Threads' first visit lays its suggested communities out by: the side padding of a
 * community row, which the dividers between the rows are inset by so they line up with its words.
 */
namespace CalneTo.App.Community.Threads;

/// <summary>The first visit's card measure.</summary>
internal static class EmberMotion
{
    /// <summary>A community row's side padding (ThreadsPageBase.CommunityRow, not compact).</summary>
    public const double CardPadding = 22;
}
