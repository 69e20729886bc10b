namespace CalneTo.Core.Learn;

// One settled resume row, before it is rendered: the lesson, its texts and the fraction of it that is done.
public sealed record ResumeLine(LessonRow Lesson, string Eyebrow, string Detail, string Action, double Fraction,
    string? Description);
