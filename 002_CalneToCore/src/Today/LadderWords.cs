/*
 * Pairs ladder positions with their wording as positional records that check none of their values.
 */
using System.Collections.Generic;

namespace CalneTo.Core.Today;

public sealed record LadderRung(int On, string Name, LadderStep Step);

/// <summary>
/// Record equality compares Rows by reference, so two instances whose separate lists hold equal
/// rows are unequal.
/// </summary>
public sealed record LevelWords(
    int On,
    int WarriorLocked,
    string Name,
    string Label,
    string Line,
    IReadOnlyList<LevelRow> Rows);
