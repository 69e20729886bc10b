namespace CalneTo.Core.Protect;

/// <summary>One row on a page: its title, its line of text and its mark.
/// <para><see cref="Opens"/> says whether the row opens a page of its own.</para></summary>
public sealed record ProtectRow(
    ProtectRowId Id,
    string Title,
    string Line,
    RowMark Mark,
    bool Opens);

/// <summary>One section of the Protect page: the heading, whether it belongs to
/// the Warrior plan, and its rows in order.</summary>
public sealed record ProtectSection(
    ProtectSectionId Id,
    string Title,
    bool Warrior,
    IReadOnlyList<ProtectRow> Rows);
