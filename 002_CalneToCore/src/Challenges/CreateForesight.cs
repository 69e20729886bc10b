/*
 * Defines the challenge creation form as an immutable record, which defaults to 30 days, a cap of
 * 20 and a start of Now. Beside it is a record of creation facts: the current time, whether public
 * challenges are allowed, and an optional Clean value.
 */
using CalneTo.Core.Community;
using CalneTo.Core.Languages;
using System.Text.Json.Nodes;

namespace CalneTo.Core.Challenges;

public sealed record CreateForm
{
    public int Days { get; init; } = ChallengeForms.DefaultDays;
    public string Name { get; init; } = "";
    public bool Typed { get; init; }
    public StartPick Start { get; init; }
    public long? Picked { get; init; }
    public bool IsPublic { get; init; }
    public int Cap { get; init; } = ChallengeForms.DefaultCap;
}

public sealed record CreateFacts(long Now, bool PublicAllowed = false, int? Clean = null);
