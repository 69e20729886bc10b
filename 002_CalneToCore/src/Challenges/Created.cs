/*
 * Immutable record of a created challenge, pairing its Id and Code with its stored settings.
 */
namespace CalneTo.Core.Challenges;

public sealed record Created(
    string Id,
    string Title,
    string Code,
    long Start,
    long End,
    int? Cap,
    bool IsPublic);
