namespace CalneTo.Core.Learn;

/// <summary>
/// One row on Learn's first page: a single lesson or a course, the same composition either way,
/// a title, one sentence, a spine, a minute count, and how much of it has been read.
/// </summary>
public sealed record CourseRow(
    string Key,
    string Title,
    string Subtitle,
    string IconKey,
    string Tone,
    int Lessons,
    int Minutes,
    int Done,
    int WarriorLocked = 0);
