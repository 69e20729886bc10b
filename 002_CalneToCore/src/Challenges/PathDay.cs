namespace CalneTo.Core.Challenges;

// One calendar day of a challenge path.
public sealed record PathDay(int Day, long Date, DayLook Look, Landmark? Landmark, bool Finish);
