/*
 * Immutable records that carry display data for the garden screen: FieldWords holds its text, and
 * FieldBed holds one plant bed row.
 */
using CalneTo.Core.Garden;

namespace CalneTo.App.Garden
{
    internal sealed record FieldWords(
        string Eyebrow,
        string Total,
        string Unit,
        string Line,
        string Note,
        string Trailing,
        string Hint,
        string You,
        string Description);

    /// <summary>
    /// Count and its label CountText are separate fields, and nothing here keeps them consistent.
    /// </summary>
    internal sealed record FieldBed(
        PlantStage Stage,
        int Count,
        string Name,
        string CountText,
        string Description,
        bool Mine);
}
