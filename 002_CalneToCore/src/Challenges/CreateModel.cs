/*
 * Immutable snapshot of the challenge creation form that compares by value, except that Week
 * compares by list reference rather than by its contents.
 */
using System.Collections.Generic;

namespace CalneTo.Core.Challenges;

public sealed record CreateModel(
    int Days,
    double Fraction,
    int? Stop,
    long Start,
    long Last,
    long End,
    StartWord StartWord,
    IReadOnlyList<long> Week,
    int? WeekIndex,
    string Name,
    bool Suggested,
    int NameCount,
    bool CanSend,
    bool IsPublic,
    bool PublicAllowed,
    int Cap,
    bool FewerDays,
    bool MoreDays,
    bool Fewer,
    bool More);
