/*
 * Immutable record holding the values sent to create a challenge, with an optional Cap.
 */
namespace CalneTo.Core.Challenges;

public sealed record NewChallenge(
    string Title,
    long Start,
    long End,
    int? Cap,
    bool IsPublic);
