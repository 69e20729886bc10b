/*
 * Carries the outcome of one parse of what a person typed in the Add a site window. It holds the
 * sites and full words to add, counts of entries left out and why, and a refusal that blocks the
 * whole add. The positional parameters are redeclared as init properties so each can carry its own
 * comment. Words, OtherSite and OtherWord are set only through object initializers and default to
 * empty or null.
 */
using System.Collections.Generic;
using CalneTo.Core.Policy;

namespace CalneTo.Core.Protect;

/// <summary>
/// What the Add a site window shows once a person has typed: one parse owns
/// what each word really is, so nothing here re-derives what a button means.
/// </summary>
public sealed record SiteEntry(
    IReadOnlyList<string> Sites,
    bool Many = false,
    int Already = 0,
    int Skipped = 0,
    int Past = 0,
    SiteRefusal? PastReason = null,
    SiteRefusal? Refusal = null,
    string? AlreadyItem = null)
{
    public IReadOnlyList<string> Sites { get; init; } = Sites;

    /// More than one entry line parsed, adding most or every one.
    public bool Many { get; init; } = Many;

    /// Words already on this list.
    public int Already { get; init; } = Already;

    /// Redundant sub-entries left out because a broader one was added first.
    public int Skipped { get; init; } = Skipped;

    /// Words another list already covers.
    public int Past { get; init; } = Past;

    /// Why those words were not taken.
    public SiteRefusal? PastReason { get; init; } = PastReason;

    /// Why the add was not allowed at all; when set, nothing changed on any
    /// list.
    public SiteRefusal? Refusal { get; init; } = Refusal;

    /// A word that was already here when exactly one was repeated, to name.
    public string? AlreadyItem { get; init; } = AlreadyItem;

    /// Full words the list keeps apart instead of treating as sites.
    public IReadOnlyList<string> Words { get; init; } = [];

    /// A full word this list already holds, when only a site was taken.
    public string? OtherSite { get; init; }

    /// A site the keyword list already holds, when only a word was taken.
    public string? OtherWord { get; init; }

    /// <summary>
    /// True when either list would grow; a result holding only counts, a refusal or an
    /// already-listed word adds nothing.
    /// </summary>
    public bool Adds => Sites.Count > 0 || Words.Count > 0;
}
