/*
 * SOS finish kinds, Usual or LongNight, and four choices of finish wording.
 */
namespace CalneTo.Core.Sos;

public enum SosDoneKind
{
    /// <summary>A plain finish, or a window that ran out anyway: the calm and the reasons sit side by side.</summary>
    Usual,

    /// <summary>Long enough that the day needs nothing else — the calm fills in, the reasons step back.</summary>
    LongNight,
}

public enum SosDoneWords { Passed, Gone, Easing, StillThere }
