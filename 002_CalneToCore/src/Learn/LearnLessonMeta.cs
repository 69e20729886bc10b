/*
 * Lesson metadata; Suits accepts days from DayFrom to DayTo inclusive (3 to 7 takes 7, not 8), and
 * any day unless both bounds are set.
 */
namespace CalneTo.Core.Learn;

public sealed record LearnLessonMeta(
    string Slug,string Course,string Title,string Subtitle,
    int Minutes,bool Premium,int SortOrder,string Summary,
    int? DayFrom,int? DayTo,bool HasQuiz,int StepCount,
    string Rev,string Lang,string Cta)
{
    public bool Suits(int day)
        =>DayFrom is {} a && DayTo is {} b
            ? day >= a && day <= b
            : true;
}
