namespace CalneTo.Core.Learn;

// The "Up next" card's settled shape, before it is rendered.
public sealed record UpNextCard(
    LessonRow Lead,
    ResumeLine Inside,
    string Eyebrow,
    string Line,
    string Meta,
    string Action);
