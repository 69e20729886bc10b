using CalneTo.Core.Languages;

namespace CalneTo.Core.Journey;

/// <summary>
/// A suggested fix, and the trigger it answers.
/// </summary>
public sealed record SlipSuggestion(SlipFix Fix, SlipTrigger Because);

/// <summary>
/// What the speech needs, reduced from what the app knows and nothing
/// more. A separate type rather than the app's own, so Core does not
/// learn the shape of data it does not own.
/// </summary>
public sealed record SlipFacts(
    int? Day,
    int Best,
    IReadOnlyList<int> Kept,
    int Urges,
    IReadOnlyDictionary<SlipFix, bool> Fixes,
    int SleepStart,
    int SleepEnd);
