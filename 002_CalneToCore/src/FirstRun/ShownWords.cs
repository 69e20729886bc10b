namespace CalneTo.Core.FirstRun;

/// <summary>
/// What the tour is reading aloud at an instant — the passages themselves rather than
/// the shield's coordinates: the introduction beat every pause leaves standing so the
/// schedule never sits in silence, followed by the target's heading. Before anything is
/// shown both are <see langword="null"/>.
/// <para>
/// Clocked against the same schedule the pointing follows, so an assertion on the words
/// and one on the indicator disagree only when the tour itself does.
/// </para>
/// </summary>
/// <param name="Said">The introduction beat ("Hi! A quick 30 seconds.") once it is due, else null.</param>
/// <param name="SaidT">
/// How far into the playback <see cref="Said"/> began.
/// <see cref="Play"/>'s own publish placed it at the playback's start;
/// <see cref="Played"/> once said — and the schedule pauses later — lets the
/// introduction lapse while the target is still talking.
/// </param>
/// <param name="Heading">Which target is being described — the introduction's heading once it lapses.</param>
/// <param name="HeadT">How far into the playback <paramref name="Heading"/> began.</param>
public sealed record ShownWords(
    IReadOnlyList<Said> Said,
    double SaidT,
    Said? Heading,
    double? HeadT);
