/*
 * Immutable display data for one learning course.
 */
namespace CalneTo.Core.Learn;

public sealed record LearnCourse(
    string Key,string Title,string Subtitle,
    string IconKey,string Tone,int SortOrder,string Lang);
