/*
 * Holds the immutable records behind the challenges view: a challenge as the fetching user sees
 * it, the facts the view is built from, and a note of the day last seen for each challenge. A
 * challenge can be copied into an optimistic joined state, and it maps its id to one of five
 * colour slots through a static hash that other code can also call on a bare id.
 */
using System;
using System.Collections.Generic;

namespace CalneTo.Core.Challenges;

/// <summary>
/// A challenge in the hub, as seen from the fetching user's <see cref="ChallengeRole"/>.
/// <para>
/// Immutable <b>positional</b> record — built once from a relay payload, read everywhere.
/// </para>
/// </summary>
public sealed record Challenge(
    string Id,
    string Title,
    bool Official,
    ChallengeRole Role,
    long Start,
    long End,
    string? Creator = null,
    long? CancelledAt = null,
    int? People = null,
    int? Cap = null,
    int? Standing = null,
    int? Rank = null,
    int? SharedWith = null,
    IReadOnlyList<Face>? Faces = null,
    bool SharedAtLeast = false,
    Face? CreatorFace = null)
{
    /// <summary>Faces as a list — empty when the payload carried no faces array.</summary>
    public IReadOnlyList<Face> FaceList => Faces ?? Array.Empty<Face>();

    /// <summary>Optimistic +1 after taking a step: outside becomes member (any other role is
    /// kept), People is bumped by one for an outsider.</summary>
    public Challenge Joined() => this with
    {
        Role = Role == ChallengeRole.Outside ? ChallengeRole.Member : Role,
        People = People is null ? null : People.Value + (Role == ChallengeRole.Outside ? 1 : 0),
    };

    /// <summary>Five palette roles per challenge: a deterministic 31-multiplier hash of the id,
    /// mod 5 — stable across sessions.</summary>
    public int Hue => HueOf(Id);

    /// <summary>
    /// Folds each char code into a running int, multiplying by 31 at every step; for id "a", h ends
    /// at 97 and the slot is 2.
    /// </summary>
    public static int HueOf(string id)
    {
        // An empty id leaves h at zero, which gives slot 0.
        int h = 0;
        foreach (char c in id)
        {
            h = h * 31 + c; // deliberate int wraparound (Int/Int32 semantics)
        }
        // A C# remainder keeps the sign of h, so adding 5 and taking the remainder again maps -7
        // through -2 to 3, keeping every result within 0 to 4.
        return ((h % 5) + 5) % 5;
    }
}

/// <summary>
/// The input facts for the challenges view. Seen and TabSeen default to null.
/// </summary>
public sealed record ChallengesFacts(
    long Now,
    bool SignedIn,
    IReadOnlyList<Challenge> Challenges,
    IReadOnlyList<Span> MyStreaks,
    bool ProtectionOn,
    IReadOnlyDictionary<string, SeenNote>? Seen = null,
    IReadOnlyDictionary<string, int>? TabSeen = null);

/// <summary>
/// How I last saw a challenge's day.
/// </summary>
public sealed record SeenNote(int Day, int? Rank = null, bool Seed = false, bool Finished = false);
